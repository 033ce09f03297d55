/*
 * Shows a checklist response as plain text in one label. Whenever the bindable Checklist property
 * changes, the callback joins every item's question and answer into a single string and writes it
 * to ChecklistContentLabel; it clears the label when there is no checklist or no item list.
 */
using System.Linq;
using LORRERA.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class ChecklistAgendamentoView : ContentView
    {
        /// <summary>
        /// Binds two-way by default, and ChecklistPropertyChanged rebuilds the label text after
        /// each change.
        /// </summary>
        public static readonly BindableProperty ChecklistProperty = BindableProperty.Create (nameof(Checklist), typeof(ChecklistAgendamentoResponse), typeof(ChecklistAgendamentoView), default(ChecklistAgendamentoResponse), BindingMode.TwoWay, null, ChecklistPropertyChanged);

        public ChecklistAgendamentoResponse Checklist
        {
            get => (ChecklistAgendamentoResponse)GetValue (ChecklistProperty);
            set => SetValue (ChecklistProperty, value);
        }

        static void ChecklistPropertyChanged (BindableObject bindable, object oldValue, object value)
        {
            var this_ = (ChecklistAgendamentoView)bindable;
            this_.Checklist = (ChecklistAgendamentoResponse)value;

            if (this_.Checklist == null || this_.Checklist.Items == null)
            {
                this_.ChecklistContentLabel.Text = "";
                return;
            }

            // Each item becomes "question\nanswer", with "N/A" for a null answer, and items are
            // separated by a blank line; two items give "Q1\nA1\n\nQ2\nN/A".
            var text = string.Join ("\n\n", this_.Checklist.Items.Select (xs => $"{xs.Pergunta}\n{xs.Resposta ?? "N/A"}"));

            this_.ChecklistContentLabel.Text = text;
        }

        public ChecklistAgendamentoView ()
        {
            InitializeComponent ();
        }
    }
}
