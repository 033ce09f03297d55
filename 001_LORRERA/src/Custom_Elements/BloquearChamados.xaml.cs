/*
 * A Xamarin.Forms control lets the current user mark themselves absent until one of four dates, or
 * clear that mark. The constructor builds the date options and seeds the checkbox state and date
 * key from the current user. It then wires ReactiveUI subscriptions: changes to IsSelected or
 * Selected call the web service when AutoSave is on, and changes to the user's
 * LISTA_PRESTADOR_AUSENCIA copy the user's values back into the control. Opacity works as a busy
 * flag: saving and LoadInformation run only at opacity 1, and they dim the control and disable
 * Picker and Checkbox until the service call ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BloquearChamados : FlexLayout, INotifyPropertyChanged
    {
        public static readonly BindableProperty AutoSaveProperty = BindableProperty.Create(nameof(AutoSave), typeof(bool), typeof(BloquearChamados), false, BindingMode.TwoWay);
        public bool AutoSave
        {
            get => (bool)GetValue(AutoSaveProperty);
            set => SetValue(AutoSaveProperty, value);
        }

        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(BloquearChamados), false, BindingMode.OneWayToSource);
        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public static readonly BindableProperty SelectedProperty = BindableProperty.Create(nameof(Selected), typeof(string), typeof(BloquearChamados), "init", BindingMode.OneWayToSource, propertyChanged: SelectedPropertyChanged);
        /// <summary>
        /// Keeps SelectedItem in step with a key set from code. A key that matches no option gives
        /// FirstOrDefault's default pair, whose Key and Value are null. Writing through SetValue
        /// skips the SelectedItem CLR setter, so this does not loop back into Selected.
        /// </summary>
        private static void SelectedPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var input = (BloquearChamados)bindable;
            var selected = (string)newvalue;
            if (selected != input.SelectedItem.Key)
            {
                input.SetValue(SelectedItemProperty, input.Options.FirstOrDefault(x => x.Key == selected));
            }
        }
        public string Selected
        {
            get => (string)GetValue(SelectedProperty);
            set => SetValue(SelectedProperty, value);
        }

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(KeyValuePair<string, string>), typeof(BloquearChamados), null, BindingMode.TwoWay);
        public KeyValuePair<string, string> SelectedItem
        {
            get => (KeyValuePair<string, string>)GetValue(SelectedItemProperty);
            // Only assignments made through this property also update Selected. The value is
            // copied before SetValue, and its Key becomes the Selected string.
            set
            {
                var saveString = value;
                SetValue(SelectedItemProperty, value);
                Selected = saveString.Key;
            }
        }

        public ICommand ToggleCheckboxCommand { get; set; }
        public ICommand SaveCommand { get; set; }

        public System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> Options { get; set; }

        public BloquearChamados()
        {
            // Keys "0" to "3" are day offsets from now, each labelled with its date as dd/MM/yyyy.
            // For example, key "2" shows the date two days ahead.
            var today = DateTime.Now;
            Options = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>()
            {
                new System.Collections.Generic.KeyValuePair<string,string>("0", today.ToString("dd/MM/yyyy")),
                new System.Collections.Generic.KeyValuePair<string,string>("1", today.AddDays(1).ToString("dd/MM/yyyy")),
                new System.Collections.Generic.KeyValuePair<string,string>("2", today.AddDays(2).ToString("dd/MM/yyyy")),
                new System.Collections.Generic.KeyValuePair<string,string>("3", today.AddDays(3).ToString("dd/MM/yyyy")),
            };

            ToggleCheckboxCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                IsSelected = !IsSelected;
            });

            // Falls back to a fresh WebService when the app holds none.
            var Service = ((App)Application.Current).Service ?? new WebService();
            var User = ((App)Application.Current).Data?.CurrentUser;

            if (User != null)
            {
                // This seeding runs before any subscription exists, so it triggers no save.
                IsSelected = User.PrestadorAusente;
                Selected = User.FimPrestadorAusente;
            }

            SaveCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                // The opacity test drops any change that arrives while a save or load is running
                // instead of queuing it. The finally block restores the controls even if the
                // service call throws.
                if (this.Opacity == 1 && AutoSave && User != null)
                {
                    this.Opacity = .5;
                    Picker.IsEnabled = Checkbox.IsEnabled = false;
                    try
                    {
                        // When the box is checked but no date key is set, nothing is sent.
                        if (IsSelected && Selected != null)
                        {
                            await Service.MarcarPrestadorAutente(User.ID_PRESTADOR, Selected, User.PrestadorAusenteUUID);
                        }
                        else if(IsSelected == false)
                        {
                            await Service.DesmarcarPrestadorAutente(User.ID_PRESTADOR);
                        }
                    }
                    finally
                    {
                        Picker.IsEnabled = Checkbox.IsEnabled = true;
                        this.Opacity = 1;
                    }
                }
            });

            InitializeComponent();
            // Both subscriptions capture this flag. It is cleared while the user's values are
            // copied in, so the second subscription does not save them straight back.
            var canEdit = true;
            if (User != null)
            {
                User.WhenAnyValue(x => x.LISTA_PRESTADOR_AUSENCIA)
                    .Subscribe(x =>
                    {
                        // Copies the user's values in only when they differ from the control's,
                        // which avoids needless property changes.
                        if (User != null && (this.IsSelected != User.PrestadorAusente || this.Selected != User.FimPrestadorAusente))
                        {
                            canEdit = false;
                            IsSelected = User.PrestadorAusente;
                            Selected = User.FimPrestadorAusente;
                            canEdit = true;
                        }
                    });
            }

            // WhenAnyValue also emits the current values when it subscribes. A save follows only
            // if the control's values differ from the user's, so the seeded state alone does not
            // send anything.
            this.WhenAnyValue(x => x.IsSelected, x => x.Selected)
                .Subscribe(x =>
                {
                    if (canEdit && AutoSave && User != null && (this.IsSelected != User.PrestadorAusente || this.Selected != User.FimPrestadorAusente))
                    {
                        SaveCommand.Execute(System.Reactive.Unit.Default);
                    }
                });
        }

        /// <summary>
        /// Calls the service only when no save or load is in progress (opacity 1) and a current
        /// user exists. The controls are disabled and dimmed for the duration.
        /// </summary>
        public async void LoadInformation()
        {
            var Service = ((App)Application.Current).Service ?? new WebService();
            var User = ((App)Application.Current).Data?.CurrentUser;

            if (this.Opacity == 1 && User != null)
            {
                this.Opacity = .5;
                Picker.IsEnabled = Checkbox.IsEnabled = false;
                try
                {
                    await Service.GetPrestadorAutente(User.ID_PRESTADOR);
                }
                finally
                {
                    Picker.IsEnabled = Checkbox.IsEnabled = true;
                    this.Opacity = 1;
                }
            }
        }
    }
}
