/*
 * Backs the tutorial carousel popup: CloseCommand records the user's choice not to see it again,
 * then closes the popup.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LORRERA.PageModels
{
    public class CarouselPopupModel : LORRERAPageModel
    {
        bool _DontShowAgain;
        public bool DontShowAgain
        {
            get => _DontShowAgain;
            set => this.RaiseAndSetIfChanged(ref _DontShowAgain, value);
        }



        ICommand _CloseCommand;
        public ICommand CloseCommand
        {
            get => _CloseCommand;
            set => this.RaiseAndSetIfChanged(ref _CloseCommand, value);
        }

        public CarouselPopupModel() 
        {

            CloseCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async (CancellationToken _) =>
            {
                // The preference is written only when the box is ticked; closing with it unticked
                // leaves any earlier value in place.
                if (DontShowAgain)
                {
                    Preferences.Set("check_dont_show_tutorial", "1");
                }

                // Pops the topmost popup from the Rg.Plugins.Popup navigation stack.
                await PopupNavigation.Instance.PopAsync();
               
            });

            
        }
    }
}
