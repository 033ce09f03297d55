/*
 * Xamarin.Forms page with a collapsible list box that opens or closes through a shared toggle
 * command, run both from the list box and when an item is selected. On activation it answers the
 * view model's offline interaction with an alert. When the emergency feature flag is set, it also
 * shows or hides the accept-with-conditions button from the current visit's type.
 */
using DorvoLio.Utils;
using ReactiveUI;
using ReactiveUI.XamForms;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq.Expressions;
using Xamvvm;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SimpleAcceptAndDistributePage : ReactiveContentPage<SimpleAcceptAndDistributePageModel>, IBasePage<SimpleAcceptAndDistributePageModel>
    {
        private CompositeDisposable Bag { get; }

		/// <summary>
		/// Starts false; each toggle flips it and then updates both the chevron glyph and the list
		/// visibility from it.
		/// </summary>
		bool IsListBoxOpen;
        ICommand ToggleListBoxCommand;
        ICommand TryAcceptCommand;

        public SimpleAcceptAndDistributePage ()
		{
            NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent ();

            ToggleListBoxCommand = new Command(() =>
            {
                IsListBoxOpen = !IsListBoxOpen;
                VerticalChevron.Text = IsListBoxOpen ? "\uF077" : "\uF078";
                ListBoxList.IsVisible = IsListBoxOpen;
            });

            this.WhenActivated(disposable =>
            {
                // SetOutput marks the interaction as handled, so the view model's awaiting call
                // resumes after the alert is dismissed.
                this.ViewModel.OfflineInteraction.RegisterHandler(async arg =>
                {
                    await DisplayAlert("Distribuir",arg.Input,"OK");
                    arg.SetOutput(System.Reactive.Unit.Default);
                });

                if (FeatureFlags.Current.Emergencial)
                {
                    var vm = this.WhenAnyValue(xs => xs.ViewModel);
                    var button = this.WhenAnyValue(xs => xs.ButtonAcceptWithConditions);


                    // Emits the view model only while the button exists; a null button yields
                    // null, which the next filter drops.
                    vm.CombineLatest(button, (SimpleAcceptAndDistributePageModel arg, Button c) => (c != null) ? arg : null)
                        .Where(xs => xs != null)
                        .Select(xs => xs.Visita)
                        .Where(xs => xs != null)
                        .Subscribe(visita => {
                            // A null FL_EMERGENCIAL counts as 0, so the button hides only when the
                            // flag is exactly 1; the update is posted to the UI thread.
                            Device.BeginInvokeOnMainThread(() => ButtonAcceptWithConditions.IsVisible = (visita.TIPO_VISITA.FL_EMERGENCIAL ?? 0) != 1);
                        })
                        .DisposeWith(disposable);
                }

            });

            // Runs after InitializeComponent, which creates ListBox.
            DorvoLio.Utils.Utils.AddCommand(ListBox, ToggleListBoxCommand);
        }

        /// <summary>
        /// Builds two red 14pt spans: the icon in the platform's FontAwesome family (null on other
        /// platforms) followed by the caption.
        /// </summary>
        private FormattedString LabelWithImage(string image, string caption)
        {
            string family = null;

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    family = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    family = "FontAwesome";
                    break;
            }

            var formattedString = new FormattedString();
            formattedString.Spans.Add(new Span { Text = String.Format("{0} ", image), ForegroundColor = Color.Red, FontSize = 14, FontFamily = family });
            formattedString.Spans.Add(new Span { Text = String.Format(caption), ForegroundColor = Color.Red, FontSize = 14 });
            return formattedString;
        }
        
        /// <summary>
        /// Any selection runs the toggle, so picking an item while the list is open closes it.
        /// </summary>
        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ToggleListBoxCommand.Execute(null);
        }
    }
}
