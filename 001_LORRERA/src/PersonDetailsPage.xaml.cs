/*
 * Shows a person's details without a navigation bar. Setting ViewModel subscribes to its Tecnico
 * property and loads the PERFIL_BUCKET_AWS address into ImagePicture with caching off. List
 * selections are cleared as soon as they happen.
 */
using System;
using System.Reactive.Linq;
using FFImageLoading.Forms;
using ReactiveUI;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class PersonDetailsPage : ContentPage, IBasePage<PersonDetailsPageModel>
    {
        PersonDetailsPageModel _ViewModel;

        public PersonDetailsPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            this.InitializeComponent();
        }


        public PersonDetailsPageModel ViewModel
        {
            get { return _ViewModel; }
            set
            {
                _ViewModel = value;

                // Null Tecnico values and null or empty addresses are filtered out, so the image
                // changes only when an address arrives.
                this.ViewModel
                       .WhenAnyValue(x => x.Tecnico)
                       .Where(x => x != null)
                       .Select(x => x.PERFIL_BUCKET_AWS)
                       .Where(img => !string.IsNullOrEmpty(img))
                       .Select(img => new Uri(img))
                       .Subscribe(uri => {

                           ImagePicture.Source = new UriImageSource()
                           {
                               CachingEnabled = false,
                               Uri = uri
                           };

                       });
            }
        }

        /// <summary>
        /// The explicit IViewFor.ViewModel is its own auto-property and does not read or write
        /// _ViewModel.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            // Clearing the selection lets the same row be tapped again.
            this.MainList.SelectedItem = null;
        }
    }
}
