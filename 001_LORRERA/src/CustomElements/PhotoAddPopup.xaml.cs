/*
 * A popup page that carries an add command and an image-orientation object, whose FL_OBRIGATORIO
 * flag decides whether the Required element is shown. Required is kept in step both when the
 * property is assigned in code and when a binding changes it.
 */
using System.Windows.Input;
using Rg.Plugins.Popup.Pages;
using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoAddPopup : PopupPage
	{

        /// <summary>
        /// With no default value given, AddCommand reads as null until code or a binding sets it.
        /// </summary>
        public static readonly BindableProperty AddCommandProperty = BindableProperty.Create("AddCommand", typeof(ICommand), typeof(PhotoAddPopup));

        public ICommand AddCommand
        {
            get { return (ICommand)GetValue(AddCommandProperty); }
            set { SetValue(AddCommandProperty, value); }
        }

        /// <summary>
        /// This callback fires on every value change, including changes made through bindings.
        /// </summary>
        public static readonly BindableProperty TarefaImagemOrientacaoProperty = BindableProperty.Create("TarefaImagemOrientacao", typeof(TarefaImagemOrientacao), typeof(PhotoAddPopup),
            propertyChanged: (bindable, oldValue, newValue) => ((PhotoAddPopup)bindable).Required.IsVisible = ((TarefaImagemOrientacao)newValue).FL_OBRIGATORIO);


        public TarefaImagemOrientacao TarefaImagemOrientacao
        {
            get { return (TarefaImagemOrientacao)GetValue(TarefaImagemOrientacaoProperty); }
            set
            {
                // Only assignments in code run this setter; a binding calls SetValue directly and
                // Required is then updated by the property-changed callback. A null value throws here.
                this.Required.IsVisible = value.FL_OBRIGATORIO;
                SetValue(TarefaImagemOrientacaoProperty, value);
            }
        }

        public PhotoAddPopup ()
		{
            // This must run first, because both update paths use Required.
            InitializeComponent ();
		}
	}
}
