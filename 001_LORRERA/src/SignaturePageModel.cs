/*
 * Page model for the signature screen. The constructor sets the header and tab flags, and it
 * replaces GoBackCommand so the page is popped first and the device is then forced back to
 * portrait.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;
using ReactiveUI;
using LORRERA.Services;

namespace LORRERA
{
    public class SignaturePageModel : LORRERAPageModel
    {
        private ICommand _DoneCommand;
        /// <summary>
        /// RaiseAndSetIfChanged raises a change notification only when a different command is
        /// assigned, so bindings pick up a command set after construction.
        /// </summary>
        public ICommand DoneCommand
        {
            get => _DoneCommand;
            set => this.RaiseAndSetIfChanged(ref _DoneCommand, value);
        }
        
        public SignaturePageModel()
        {

            this.PageTitle = "Assinatura";
            this.PageTitleVisible = true;
            this.TabBarVisible = false;               
            this.HasBackButton = true;
            this.HasHeader = false;

            // Forcing portrait goes through the platform IOrientationHandler. It runs only after
            // Pop completes and returns Unit.Default so the command produces a value.
            this.GoBackCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
            {
                await this.Pop();

                DependencyService.Get<IOrientationHandler>()
                                 .ForcePortrait();

                return Unit.Default;
            });
        }
    }
}
