/*
 * Lists visits to distribute, choosing each row's template by visit status, and shows the view
 * model's offline, connection-error and stale-data messages as alerts. The template selector is
 * built once in the constructor. The alert handlers are registered each time a view model is
 * assigned.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
	public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>
	{
		class CellSelector : DataTemplateSelector
		{
			public DataTemplate NormalContent { get; set; }
			public DataTemplate EmNegociacaoContent { get; set; }
			public DataTemplate EmergencialContent { get; set; }

			protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
			{
				// A null item or one that is not a VisitaPrestador throws on the status check
				// below. Negotiation status is checked first, so a visit that is both under
				// negotiation and emergency gets the negotiation style.
				var visitaPrestador = (item as LORRERA.Services.Responses.VisitaPrestador);

				if (visitaPrestador.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.EM_NEGOCIACAO)
				{
					return EmNegociacaoContent;
				}
				else if (visitaPrestador.TIPO_VISITA.FL_EMERGENCIAL == 1)
				{
					return EmergencialContent;
				}
				return NormalContent;
			}

		}

		DistributePageModel _ViewModel;
		CellSelector Selector;

		public DistributePage()
		{
			NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent();
		
			// With the Emergencial feature flag off, emergency visits get the ADistribuir template
			// and look like normal rows.
			Selector = new CellSelector()
			{
				EmNegociacaoContent = Resources["EmNegociacao"] as DataTemplate,
				NormalContent = Resources["ADistribuir"] as DataTemplate,
				EmergencialContent = FeatureFlags.Current.Emergencial ? Resources["Emergencial"] as DataTemplate : Resources["ADistribuir"] as DataTemplate,
			};

			MainList.ItemTemplate = Selector;

		}

		public DistributePageModel ViewModel
		{
			get => _ViewModel;
			set
			{
				_ViewModel = value;
				// A null value throws here, because Configure reads the interactions from the view
				// model.
				Configure();
			}
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (DistributePageModel)value;
		}

		void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing the selection at once stops rows from staying highlighted, and lets the
			// same row raise ItemSelected again.
			MainList.SelectedItem = null;
		}

		void Configure()
		{
			// Each handler completes its interaction only after the user dismisses the alert, so
			// whatever awaits it in the view model resumes at that point.
			ViewModel.OfflineInteraction.RegisterHandler(async (r) =>
			{
				await DisplayAlert("Distribuir", r.Input, "OK");
				r.SetOutput(Unit.Default);
			});
			ViewModel.ConnectionErrorInteraction.RegisterHandler(async (r) =>
			{
				await DisplayAlert("Distribuir", r.Input, "OK");
				r.SetOutput(Unit.Default);
			});
			ViewModel.StaleDataInteraction.RegisterHandler(async (r) =>
			{
				await DisplayAlert("Distribuir", r.Input, "OK");
				r.SetOutput(Unit.Default);
			});
		}
	}
}
