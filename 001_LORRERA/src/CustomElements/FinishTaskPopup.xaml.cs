/*
 * Shows a popup page that, when its command runs with a button value, closes itself and hands a
 * yes-or-no answer to a caller awaiting a task.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Forms;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FinishTaskPopup : PopupPage
    {
        public static readonly BindableProperty FinishCommandProperty = BindableProperty.Create(nameof(FinishCommand), typeof(ICommand), typeof(PhotoValidationPopup));

        public ICommand FinishCommand
        {
            get { return (ICommand)GetValue(PhotoValidationPopup.FinishCommandProperty); }
            set { SetValue(PhotoValidationPopup.FinishCommandProperty, value); }
        }

        /// <summary>
        /// The caller awaits Promise.Task for the answer, so it must be assigned before
        /// FinishCommand executes.
        /// </summary>
        public TaskCompletionSource<bool> Promise { get; set; }

        public FinishTaskPopup()
        {
            InitializeComponent();

            FinishCommand = ReactiveCommand.CreateFromTask<string, Unit>(async (string button) =>
            {
                // Popping first means the awaiting caller resumes only after the popup has been
                // removed.
                await PopupNavigation.Instance.PopAsync(true);

                // A parameter of "1" gives true; any other string, including null, gives false.
                Promise.SetResult(button == "1");

                return Unit.Default;
            });
        }
    }
}
