/*
 * Builds the header row for a grouped list. The row is a 40-unit-high cell on a light grey grid: a
 * rounded badge in a narrow left column and a bold caption in the wide right column. Both labels
 * bind by property name to whatever object becomes the cell's binding context, so the same layout
 * serves every group.
 */
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Akavache;
using Flurl;
using Flurl.Http;
using ImageCircle.Forms.Plugin.Abstractions;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using LORRERA.Models;
using LORRERA.Pages;
using PCLCrypto;
using Plugin.ExternalMaps;
using PCLStorage;
using Polly;
using ReactiveUI;
using ReactiveUI.XamForms;
using SignaturePad.Forms;
using Splat;
using Xamarin.Forms;
using Com.OneSignal;
using Plugin.ExternalMaps.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using LORRERA.Commands;
using Xamvvm;
using LORRERA.CustomElements;
using Image = Xamarin.Forms.Image;
using MessagingCenter = Xamarin.Forms.MessagingCenter;
using LORRERA.Custom_Elements.StopWatchControl;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Device = Xamarin.Forms.Device;
using Settings = LORRERA.Models.Settings;
using LORRERA.Custom_Elements;
using Rg.Plugins.Popup.Extensions;
using SQLite;

using System.Reactive;
using CustomElements.CurvedCornersControl;
using Group = LORRERA.Models.Group;
using XamvvmCore;
using LORRERA.Helpers;
using XFCurvedCornersLabelControl;

namespace LORRERA
{
    public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>, IViewFor, IActivatable
    {
        /// <summary>
        /// Holds no state; its one method only constructs views.
        /// </summary>
        private sealed class TurnoverGroupHeaderTemplate
        {
            /// <summary>
            /// Returns a new cell and control tree on each call, so no two headers share controls.
            /// The return type is object, not ViewCell.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell
                {
                    Height = 40
                };

                // The grid's HeightRequest of 40 matches the cell height, so the grey background
                // fills the whole row.
                var grid = new Grid
                {
                    HeightRequest = 40,
                    BackgroundColor = Color.FromRgb(231, 231, 231)
                };
                // The fixed 30-unit first column holds the count badge; the star column takes all
                // remaining width for the caption.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var stackLayout = new StackLayout
                {
                    Padding = new Thickness(6, 0, 0, 0),
                    Spacing = 0,
                    Margin = new Thickness(0),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(stackLayout, 0);

                var countLabel = new CurvedCornersLabel
                {
                    FontSize = 16,
                    CurvedCornerRadius = 8,
                    CurvedBackgroundColor = Color.FromRgb(28, 233, 182),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Black
                };
                // Binds by path string, so the badge shows the context's Count property.
                countLabel.SetBinding(Label.TextProperty, "Count");
                stackLayout.Children.Add(countLabel);
                grid.Children.Add(stackLayout);

                var keyLabel = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.Black,
                    FontSize = 16
                };
                // Putting the caption in column 1 keeps it beside the badge rather than on top of
                // it in column 0.
                Grid.SetColumn(keyLabel, 1);
                keyLabel.SetBinding(Label.TextProperty, "Key");
                grid.Children.Add(keyLabel);

                // The grid becomes the cell's only view; the cell, not the grid, is returned.
                cell.View = grid;
                return cell;
            }
        }
    }
}
