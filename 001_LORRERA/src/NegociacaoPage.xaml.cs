/*
 * Builds a negotiation page that shows alerts for the view model's validation and processing
 * interactions and keeps a three-column grid of extra values in step with the model. Each non-null
 * item the model publishes through UltimoAdicionalAdicionado becomes a new grid row: a label, an
 * entry bound to the item, and a tappable glyph. Tapping the glyph removes the row, closes the gap
 * and asks the model to drop the item. RowCount is shared between adding and removing and tracks
 * the next free row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI.XamForms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using System.Reactive;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace LORRERA
{
	public partial class NegociacaoPage : ReactiveContentPage<NegociacaoPageModel>
	{
		/// <summary>
		/// Next free row in GridAdicionais; for example, after three additions and one removal it
		/// is 2.
		/// </summary>
		int RowCount;

		public NegociacaoPage()
		{
			NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent ();
			// On iOS the picker commits its selection only when it is dismissed, not while
			// scrolling.
			iOSSpecific.Picker.SetUpdateMode(PickerAdicional.On<iOS>(), iOSSpecific.UpdateMode.WhenFinished);

			this.WhenActivated(disposables =>
			{
				InitObservables();
			});
		}

		private void InitObservables()
		{
			ViewModel
				.WhenAnyValue(x => x.UltimoAdicionalAdicionado)
				.Subscribe(AddItem);

			// The alert is posted to the main thread and the interaction is completed at once, so
			// the model does not wait for the user to close the alert.
			ViewModel.InvalidKmValueInteraction.RegisterHandler(arg =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					DisplayAlert("Negociação", "Valor inválido para negociação de quilometragem.", "OK");
				});

				arg.SetOutput(Unit.Default);
			});

			ViewModel.InvalidPedagioValueInteraction.RegisterHandler(arg =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					DisplayAlert("Negociação", "Valor inválido para o pedágio.", "OK");
				});

				arg.SetOutput(Unit.Default);
			});

			ViewModel.ProcessingErrorInteraction.RegisterHandler(arg =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					DisplayAlert("Negociação", "Problema no cálculo, por favor contate o(a) analista de rede de sua região.", "OK");
				});

				arg.SetOutput(Unit.Default);
			});
		}

		private void AddItem(LORRERA.Services.Responses.TipoValorAdicionalResponse.Item item)
		{
			if (item == null)
				return;

			var entry = new Entry
				{
					Margin = new Thickness(0, 8)
				};
			entry.BindingContext = item;
			// Binding by name to VL_ADICIONAL lets edits in the entry write back to the item the
			// model holds.
			entry.SetBinding(Entry.TextProperty, "VL_ADICIONAL");
			var label = new Label()
			{
				Text = item.DS_TIPO_VALOR,

				FontSize = 14,
				FontAttributes = FontAttributes.Bold,

				VerticalOptions = LayoutOptions.Center,

				Margin = new Thickness(0, 8)
			};

			var button = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				TextColor = Color.White,
				BackgroundColor = Color.Black,
				HeightRequest = 30,
				WidthRequest = 30,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Start,
				FontAttributes = FontAttributes.Bold,
				Style = Application.Current.Resources["AwesomeText"] as Style,
				Text = "\uF00D",
				FontSize = 14,
				Margin = new Thickness(0, 8)
			};

			// Android and iOS name the font differently; on other platforms it stays null and the
			// span uses the default font.
			string fontFamily = null;
			switch (Device.RuntimePlatform)
			{
				case Device.Android:
					fontFamily = "FontAwesome.otf#FontAwesome";
					break;

				case Device.iOS:
					fontFamily = "FontAwesome";
					break;
			}

			button.FormattedText = new FormattedString
				{
					Spans =
					{
						new Span
						{
							Text = "\uF00D",
							ForegroundColor = Color.White,
							FontSize = 14,
							FontFamily = fontFamily
						}
					}
				};

			if (Device.RuntimePlatform == Device.Android)
				button.Effects.Add(new LORRERA.Effects.CenteredEffect());

			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.CommandParameter = item;
			tapGestureRecognizer.Command = new Command(() => 
				{
					// The row is read at tap time because earlier removals may have moved this row
					// up.
					RemoveRow(Grid.GetRow(label));
					ViewModel.RemoveItem(item);
					RowCount--;
				});
			button.GestureRecognizers.Add(tapGestureRecognizer);

			GridAdicionais.Children.Add(label, 0, RowCount);
			GridAdicionais.Children.Add(entry, 1, RowCount);
			GridAdicionais.Children.Add(button, 2, RowCount);
			RowCount++;
		}

		private void RemoveRow(int row)
		{
			// Children is copied first, since removing from it while enumerating it would fail.
			var children = GridAdicionais.Children.ToList();

			foreach (var child in children.Where(child => Grid.GetRow(child) == row))
			{
				GridAdicionais.Children.Remove(child);
			}

			// Later rows move up by one, so removing row 1 of 3 moves row 2 to row 1 and keeps the
			// rows contiguous with RowCount.
			foreach (var child in children.Where(child => Grid.GetRow(child) > row))
			{
				Grid.SetRow(child, Grid.GetRow(child) - 1);
			}
		}

		void Handle_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			var last = ViewModel.UltimoAdicionalAdicionado;
		}
	}
}
