/*
 * Shows a popup page whose finish command closes it and reports false through a caller-supplied
 * TaskCompletionSource. The two bindable properties let XAML or callers supply the command and the
 * validation list, and the constructor installs a default command. A caller sets Promise, pushes
 * the popup, and awaits Promise.Task.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoValidationPopup : PopupPage
    {
        public static readonly BindableProperty FinishCommandProperty =
           BindableProperty.Create(nameof(FinishCommand), typeof(ICommand), typeof(PhotoValidationPopup));

        /// <summary>
        /// Has no default value, so the list reads null until someone assigns or binds it.
        /// </summary>
        public static readonly BindableProperty ListaTarefaValidacoesProperty =
            BindableProperty.Create(nameof(ListaTarefaValidacoes), typeof(IEnumerable<TarefaValidacao>), typeof(PhotoValidationPopup));

        public ICommand FinishCommand
        {
            get => (ICommand)GetValue(FinishCommandProperty);
            set => SetValue(FinishCommandProperty, value);
        }

        /// <summary>
        /// Must be assigned before FinishCommand runs, because the command calls SetResult on it
        /// without a null check.
        /// </summary>
        public TaskCompletionSource<bool> Promise { get; set; }

        public IEnumerable<TarefaValidacao> ListaTarefaValidacoes
        {
            get => (IEnumerable<TarefaValidacao>)GetValue(ListaTarefaValidacoesProperty);
            set => SetValue(ListaTarefaValidacoesProperty, value);
        }


        public PhotoValidationPopup()
        {
            InitializeComponent();

            FinishCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Popping before SetResult means code awaiting Promise resumes only after the
                // popup has left the stack. A second run on the same Promise throws, since
                // SetResult fails on an already completed source.
                await PopupNavigation.Instance.PopAsync();
                Promise.SetResult(false);
                return Unit.Default;
            });
        }
    }
}
