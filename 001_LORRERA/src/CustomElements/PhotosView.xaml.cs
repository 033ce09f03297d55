/*
 * Shows the photos attached to the visit's current mobile status in a two-column grid: one row per
 * photo, with the image on the left and a tap-to-remove overlay on the right. Photos is looked up
 * through ViewModel.Anexos by ID_STATUS_MOBILE, so ViewModel must be set before any method touches
 * it. AddPhoto checks camera and storage permissions, applies a five-photo limit, then picks,
 * caches and appends a photo on the main thread. RemovePhoto deletes a photo by index and rebuilds
 * every row with ResetStatus, because each row's remove gesture carries a fixed index. Page is the
 * surface used for all alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Reactive;
using LORRERA.Services;
using ReactiveUI.XamForms;
using LORRERA.Services.Responses;
using LORRERA.Helpers;
using DorvoLio.Utils;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotosView : ReactiveContentView<VisitaPrestador>
    {
        /// <summary>
        /// One command instance is shared by every row's remove overlay, and the row index arrives
        /// as its parameter.
        /// </summary>
        ICommand RemovePhotoCommand;
        public ICommand OnAddPhotoCommand { get; set; }
        public ICommand OnRemovePhotoCommand { get; set; }

        public PhotosView()
        {
            InitializeComponent();

            RemovePhotoCommand = ReactiveCommand.CreateFromTask<object, Unit>(RemovePhoto);
            LabelAddPhoto.AddCommand(ReactiveCommand.CreateFromTask<Unit, Unit>(AddPhoto));

            LabelAddPhoto.FormattedText =
               AppData.LabelWithImage("\uF030", "ADICIONAR FOTO", Color.White, 14);
        }

        /// <summary>
        /// The property-changed callback does nothing; Page only supplies DisplayAlert, so it must
        /// be set before any permission or error alert can appear.
        /// </summary>
        public static readonly BindableProperty PageProperty = BindableProperty.Create("Page", typeof(ContentPage), typeof(PhotosView),
        defaultValue: null, BindingMode.TwoWay, propertyChanged: (obj, oldValue, newValue) =>
        {
        });

        public ContentPage Page
        {
            get { return (ContentPage)GetValue(PageProperty); }
            set { SetValue(PageProperty, value); }
        }

        /// <summary>
        /// This is resolved again on every access, so it always follows the current
        /// ID_STATUS_MOBILE entry.
        /// </summary>
        IList<string> Photos => ViewModel.Anexos[ViewModel.ID_STATUS_MOBILE].Fotos;

        public void ResetStatus()
        {
            var photos = Photos;

            // Batching delays layout until every row has been rebuilt, instead of relaying out
            // once per added child.
            MainGrid.BatchBegin();
            MainGrid.Children.Clear();
            MainGrid.RowDefinitions.Clear();

            var counter = 0;
            // The counter is both the grid row and the list position; with three photos the rows
            // are 0, 1 and 2, and each remove tap carries the matching index.
            foreach (var photo in photos)
            {
                DisplayPhoto(counter, photo);

                counter++;
            }

            MainGrid.BatchCommit();
        }

        async Task<Unit> RemovePhoto(object obj)
        {
            var photos = Photos;

            // Any parameter that is not a boxed int becomes -1 and is ignored, as is an
            // out-of-range index (with four photos, index 4 is rejected).
            var itemToRemove = obj as int? ?? -1;

            if (itemToRemove < 0 || itemToRemove >= photos.Count)
            {
                return Unit.Default;
            }

            Photos.RemoveAt(itemToRemove);
            // A full rebuild is needed because later rows shift down: after removing index 1 from
            // [a, b, c], c sits at position 1, but its old overlay still carried 2.
            ResetStatus();

            return Unit.Default;
        }

        async Task<bool> CheckPermission(Xamarin.Essentials.Permissions.BasePermission permission, string message)
        {
            if (permission == null)
            {
                throw new ArgumentNullException(nameof(permission));
            }

            var hasPermissions = false;

            try
            {

                var status = await permission.CheckStatusAsync();
                // If access is not yet granted, a rationale may be shown first, and then the user
                // is asked.
                if (status != PermissionStatus.Granted)
                {
                    if (permission.ShouldShowRationale())
                    {
                        await Page.DisplayAlert("Acesso a recurso do dispositivo", message, "OK");
                    }

                    // Prompt the user to grant the permission.
                    status = await permission.RequestAsync();
                }

                if (status == PermissionStatus.Granted)
                {
                    hasPermissions = true;
                }
                else if (status != PermissionStatus.Unknown)
                {
                    hasPermissions = false;
                }
            }
            catch (Exception)
            {
                hasPermissions = false;
            }

            return hasPermissions;
        }

        async Task<Unit> AddPhoto(Unit a)
        {
            bool hasCameraAccess = await CheckPermission(new Xamarin.Essentials.Permissions.Camera(),
                 "Acessar a camera");

            bool hasPhotoLibAccess;
            // On Android with a major version of 13 or higher, the storage permission check is
            // skipped and library access is assumed.
            if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major >= 13)
            {
                hasPhotoLibAccess = true; // fotos
            }
            else
            {
                hasPhotoLibAccess = await CheckPermission(new Xamarin.Essentials.Permissions.StorageWrite(),
                     "Acessar as fotos");
            }

            if (!hasCameraAccess || !hasPhotoLibAccess)
            {
                await Page.DisplayAlert("Recursos indisponíveis",
                        "O acesso a câmera e fotos é necessário para adicionar os anexos.", "OK");
                return Unit.Default;
            }

            // The five-photo limit applies only while Page is set.
            if (Page != null && Photos.Count >= 5)
            {
                await Page.DisplayAlert("Adicionar foto", "Limite de fotos atingido.", "OK");
                return Unit.Default;
            }

            // Picking and grid updates are posted to the main thread, so this method returns
            // before a photo is chosen and the command completes early.
            Device.BeginInvokeOnMainThread(async () =>
            {
                string file;
                try
                {
                    file = await LorreraMediaPicker.GetPhotoAsync();
                }
                catch
                {
                    await Page.DisplayAlert("Adicionar foto", "Ocorreu um erro ao incluir a foto", "OK");
                    return;
                }
                if (file != null)
                {
                    try
                    {
                        // The index is taken before Add, so it equals the new photo's position:
                        // with two photos, the new one goes to row 2.
                        var index = Photos.Count;
                        Photos.Add(file);
                        await CacheManager.CacheFile(file);
                        DisplayPhoto(index, file);
                    }
                    catch
                    {
                        await Page.DisplayAlert("Adicionar foto", "Ocorreu um erro ao incluir a foto", "OK");
                    }
                }

            });


            return Unit.Default;
        }

        void DisplayPhoto(int index, string photoURL)
        {
            // The image is downsampled to a height of 200 device-independent units to limit memory
            // use.
            var image = new CachedImage
            {
                DownsampleUseDipUnits = true,
                Source = photoURL,
                Aspect = Aspect.AspectFit,
                DownsampleToViewSize = true,
                DownsampleHeight = 200
            };
            var grid = new StackLayout();
            grid.Children.Add(image);

            var removeIconSize = 14;
            var closeLabel = new Label
            {
                TextColor = Color.White,
                BackgroundColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                Style = Application.Current.Resources["AwesomeText"] as Style,
                Text = "\uF00D",
                FontSize = removeIconSize
            };

            string fontFamily = null;

            // Android gets a font file path and fixed 200x200 sizes, and iOS a font family name;
            // on other platforms the font family stays null.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:

                    fontFamily = "FontAwesome.otf#FontAwesome";

                    image.HeightRequest = 200;
                    grid.HeightRequest = 200;
                    grid.WidthRequest = 200;
                    break;

                case Device.iOS:
                    fontFamily = "FontAwesome";
                    break;
            }

            closeLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span{
                        Text = "\uF00D",
                        ForegroundColor = Color.White,
                        FontSize = removeIconSize,
                        FontFamily = fontFamily
                    }
                }
            };

            AbsoluteLayout overlay = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.Black,
                HeightRequest = 30,
                WidthRequest = 30
            };

            overlay.Children.Add(closeLabel);
            AbsoluteLayout.SetLayoutFlags(closeLabel, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(closeLabel, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            var tapRecognizer = new TapGestureRecognizer();
            // The index is boxed as int? so that the as-int cast in RemovePhoto recovers it.
            tapRecognizer.CommandParameter = (int?)index;
            tapRecognizer.Command = RemovePhotoCommand;
            overlay.GestureRecognizers.Add(tapRecognizer);

            // Android rows get a fixed height of 200 to match the image size set above, while
            // other platforms size each row to its content.
            if (Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                // Inserting at the index works because rows are added in order: after ResetStatus
                // clears the grid, and after AddPhoto, the index equals the current row count.
                MainGrid.RowDefinitions.Insert(index, new RowDefinition
                {
                    Height = new GridLength(200)
                });
            }
            else
            {
                MainGrid.RowDefinitions.Insert(index, new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }

            // Column 0 holds the photo and column 1 holds its remove overlay, both in the same
            // row.
            MainGrid.Children.Add(grid, 0, index);
            MainGrid.Children.Add(overlay, 1, index);
        }
    }
}
