/*
 * A page whose constructor creates a command that opens a routing popup filled with fixed route
 * data, and publishes that command as a bindable property so the page's XAML can bind to it. It
 * also exposes a bindable, typed ViewModel property for its page model. The command is created
 * only after InitializeComponent has run.
 */
using ReactiveUI;
using ReactiveUI.XamForms;
using System;
using System.Reactive.Concurrency;
using System.Windows.Input;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using LORRERA.PageModels;
using Rg.Plugins.Popup.Services;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericContentPage : ContentPage, IBasePage<GenericContentPageModel>, IViewFor<GenericContentPageModel>
    {
        /// <summary>
        /// Bindable property holding the popup command. Its default is null, and the change
        /// callback is wired in here.
        /// </summary>
        public static readonly BindableProperty OpenRoutingModalCommandProperty =
            BindableProperty.Create("OpenRoutingModalCommand",
            typeof(ICommand),
            typeof(GenericContentPage),
            null,
            propertyChanged: OpenRoutingModalCommandChanged);
        /// <summary>
        /// CLR wrapper that reads and writes the bindable store, so XAML bindings and code see the
        /// same value.
        /// </summary>
        public ICommand OpenRoutingModalCommand
        {
            get { return (ICommand)GetValue(OpenRoutingModalCommandProperty); }
            set { SetValue(OpenRoutingModalCommandProperty, value); }
        }

        /// <summary>
        /// Writes the new value back through the CLR setter. Because the store already holds that
        /// value, this adds no further change.
        /// </summary>
        static void OpenRoutingModalCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((GenericContentPage)bindable).OpenRoutingModalCommand = (ICommand)newValue;
        }


        public GenericContentPage()
        {
            // Loads the compiled XAML first, so any bindings it declares to
            // OpenRoutingModalCommand exist before the command is assigned below.
            InitializeComponent();
            // ReactiveCommand reports that it cannot execute while its task runs, so repeated taps
            // during the push do not stack popups. The task ends when the push completes, not when
            // the popup is closed.
            OpenRoutingModalCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Builds a RoutingModal with a fixed date, a technician id and a GeneralInfoRoute,
                // then pushes it with animation enabled. Each AddressRoute carries text fields and
                // a LocationRouting with latitude and longitude in degrees.
                await PopupNavigation.Instance.PushAsync(new Custom_Elements.Routing.RoutingModal()
                {
                    Date = new DateTime(2022,05,11),
                    TechnicianId = "5346",
                    GeneralInfoRoute = new Services.WebService.GeneralInfoRoute()
                    {
                        providerAddress = new Services.WebService.AddressRoute()
                        {
                            address = "Rua Teste do prestador",
                            number = "0000",
                            neighborhood = "Bairro",
                            city = "Cidade",
                            state = "Estado",
                            
                            latLng = new Services.WebService.LocationRouting()
                            {
                                lat = -23.17144086682569,
                                lng = -46.92349165489512,
                            },
                        },
                            
                        technicianAddress = new Services.WebService.AddressRoute()
                        {
                            address = "Rua Teste do técnico",
                            number = "0000",
                            neighborhood = "Bairro",
                            city = "Cidade",
                            state = "Estado",
                            
                            latLng = new Services.WebService.LocationRouting()
                            {
                                lat = -23.52097380721289,
                                lng = -46.60207638996872,
                            },
                        },

                        lastLocations = new System.Collections.Generic.List<Services.WebService.AddressRoute>() { 
                            
                        new Services.WebService.AddressRoute()
                        {
                            // lastLocations holds two AddressRoute entries in list order. They
                            // differ in number and coordinates.
                            address = "Rua Teste ultima localizaçao",
                            number = "0001",
                            neighborhood = "Bairro",
                            city = "Cidade",
                            state = "Estado",
                            
                            latLng = new Services.WebService.LocationRouting()
                            {
                                lat = -23.320006777968764,
                                lng = -51.16031204524131,
                            },
                        },
                        new Services.WebService.AddressRoute()
                        {
                            address = "Rua Teste ultima localizaçao",
                            number = "0002",
                            neighborhood = "Bairro",
                            city = "Cidade",
                            state = "Estado",
                            
                            latLng = new Services.WebService.LocationRouting()
                            {
                                lat = -23.21207996012652,
                                lng = -45.89174566343692,
                            },
                        },
                        }
                    }
                }, true);
            });
        }


        /// <summary>
        /// The explicit IViewFor.ViewModel is a plain auto-property with its own storage. It is
        /// separate from the bindable ViewModel below, so setting one does not change the other.
        /// </summary>
        object IViewFor.ViewModel { get; set; }
        /// <summary>
        /// Bindable storage for the typed page model. Its default is null.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            nameof(ViewModel),
            typeof(GenericContentPageModel),
            typeof(GenericContentPage),
            null);

        /// <summary>
        /// Typed accessor over ViewModelProperty. The cast in the getter yields null until a model
        /// is assigned.
        /// </summary>
        public GenericContentPageModel ViewModel
        {
            get { return (GenericContentPageModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

    }
}
