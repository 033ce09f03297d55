/*
 * Popup page whose layout comes from compiled XAML and which exposes a remove command, a task
 * image file and an editable flag as bindable properties, so callers or bindings can configure it
 * before it is shown; the constructor only loads the layout.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoDetailPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
		/// <summary>
		/// Defaults to null and binds TwoWay by default, so a binding on this property also writes
		/// changes back to its source.
		/// </summary>
		public static readonly BindableProperty RemoveCommandProperty = BindableProperty.Create(nameof(RemoveCommand), typeof(System.Windows.Input.ICommand), typeof(PhotoDetailPopup), null, BindingMode.TwoWay);
		public System.Windows.Input.ICommand RemoveCommand
		{
			get { return (System.Windows.Input.ICommand)GetValue(RemoveCommandProperty); }
			set { SetValue(RemoveCommandProperty, value); }
		}

		public static readonly BindableProperty TarefaArquivoProperty = BindableProperty.Create(nameof(TarefaArquivo), typeof(LORRERA.Services.Responses.VisitaPrestador.TarefaImagemArquivo), typeof(PhotoAlertPopup), null, BindingMode.TwoWay);
		public LORRERA.Services.Responses.VisitaPrestador.TarefaImagemArquivo TarefaArquivo
		{
			get { return (LORRERA.Services.Responses.VisitaPrestador.TarefaImagemArquivo)GetValue(TarefaArquivoProperty); }
			set { SetValue(TarefaArquivoProperty, value); }
		}

		/// <summary>
		/// Reads false until a value is set or bound.
		/// </summary>
		public static readonly BindableProperty EditableProperty = BindableProperty.Create(nameof(Editable), typeof(bool), typeof(PhotoDetailPopup), false, BindingMode.TwoWay);
		public bool Editable
		{
			get { return (bool)GetValue(EditableProperty); }
			set { SetValue(EditableProperty, value); }
		}

		public PhotoDetailPopup()
		{
			
			// Builds the XAML-defined layout and its named elements; nothing in the page exists
			// before this call.
			InitializeComponent();
		}
	}
}
