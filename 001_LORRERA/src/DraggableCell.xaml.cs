/*
 * Shows one visit as a card that can be reordered by dragging. The card can also copy the visit's
 * geocoded address to the clipboard or open it in a map, and it fills a picker with start times.
 * The hosting list must set KeyPositions, CurrentPosition, ScrollViewContent, ScrollView and
 * CurrentContent before a drag starts. During a pan, the dragged card swaps slot indices with the
 * sibling cards that share ScrollViewContent. On release, the children are rebuilt in slot order
 * and OnDropEnded runs. The "DisableScroll" and "EnableScroll" messages are sent at the start and
 * end of each drag.
 */
using FFImageLoading.Forms;
using ReactiveUI;
using ReactiveUI.XamForms;
using DorvoLio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using LORRERA.Services.Responses;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DraggableCell : ReactiveContentView<VisitaPrestador>
    {
        /// <summary>
        /// Y coordinates of the slots, one per index. A drag picks the index whose entry is nearest
        /// to the card's top edge.
        /// </summary>
        public List<double> KeyPositions;

        /// <summary>
        /// Slot index updated live while dragging. ResortCells orders children by it and then
        /// copies it into InitialPosition.
        /// </summary>
        public int CurrentPosition;
        public int InitialPosition;

        public Command OnDropEnded;
        public Command OnOpenMapCommand;

        /// <summary>
        /// Y that Content animates to on release. It starts at Content.Y and shifts by the height
        /// of each sibling that is swapped past.
        /// </summary>
        private double destination;
        /// <summary>
        /// Last clamped drag position, used to detect the direction of movement and to skip
        /// repeated events. It is not reset between drags.
        /// </summary>
        private double lastY;

        public bool IsOpenMapVisible
        {
            get => LabelOpenMap.IsVisible && CopyCurrentAddress.IsVisible;
            set
            {
                LabelOpenMap.IsVisible = value;
                CopyCurrentAddress.IsVisible = value;
            }
        }

        public bool IsCallBaseVisible
        {
            get => LabelCallBase.IsVisible;
            set => LabelCallBase.IsVisible = value;
        }

        public bool IsScheduleRowVisible
        {
            get => ScheduleRow.IsVisible;
            set
            {
                ScheduleRow.IsVisible = value;
                // The static schedule view is shown exactly when the picker row is hidden, so only
                // one of them is visible.
                ScheduleStatic.IsVisible = !value;
            }
        }

        public bool isIssues { get; set; }

        public bool Encaixe { get; set; }

        public DraggableCell PreviousItem { get; set; }
        public DraggableCell NextItem { get; set; }
        public StoppableScrollView ScrollView { get; set; }

        public StackLayout ScrollViewContent { get; set; }

        public View CurrentContent { get; set; }

        [Preserve]
        public DraggableCell()
        {
            InitializeComponent();

            CopyCurrentAddress.Text = "COPIAR END.";
            LabelOpenMap.FormattedText = AppData.LabelWithImage("\uF278", "VER MAPA", Color.White, 14);

            // Reverse-geocodes the stored coordinates, takes the first placemark and copies a
            // single address line. The postal code is padded to 8 characters with zeros, so
            // "12345" becomes "12345000". Any exception, including a missing placemark, ends in
            // the alert.
            CopyCurrentAddress.AddCommand(ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
            {
                try
                {
                    if (ViewModel == null)
                        return Unit.Default;

                    var dados = (await Geocoding.GetPlacemarksAsync(Convert.ToDouble(ViewModel.ENDERECO_VISITA.NR_LATITUDE), Convert.ToDouble(ViewModel.ENDERECO_VISITA.NR_LONGITUDE))).FirstOrDefault();

                    await Clipboard.SetTextAsync($"{dados.Thoroughfare}, {ViewModel.ENDERECO_VISITA.NUMERO} - {dados.SubLocality} - {dados.SubAdminArea} - {dados.CountryName} - {dados.PostalCode.PadRight(8, '0')}");
                    await Application.Current.MainPage.DisplayToastAsync("copiado", 3000);
                }
                catch
                {
                    await Application.Current.MainPage.DisplayAlert("LORRERA", "Não foi possível copiar o endereço.", "ok");
                }

                return Unit.Default;
            }));

            // First tries the platform map with the geocoded placemark, with the house number and
            // postal code merged into its fields. If that throws, it falls back to the external
            // maps plugin using the stored address fields, and shows an alert only when both
            // attempts fail.
            LabelOpenMap.AddCommand(ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
            {
                try
                {
                    if (ViewModel == null)
                        return Unit.Default;

                    var dados = (await Geocoding.GetPlacemarksAsync(Convert.ToDouble(ViewModel.ENDERECO_VISITA.NR_LATITUDE), Convert.ToDouble(ViewModel.ENDERECO_VISITA.NR_LONGITUDE))).FirstOrDefault();

                    dados.Thoroughfare = $"{dados.Thoroughfare}, {ViewModel.ENDERECO_VISITA.NUMERO}";
                    dados.CountryName = dados.CountryName;
                    dados.Locality = $"{dados.SubLocality} - {dados.SubAdminArea} - {dados.PostalCode.PadRight(8, '0')}";

                    await Map.OpenAsync(dados);
                }
                catch
                {
                    try
                    {
                        var nomeCliente = ViewModel.CHAMADO.NOME;
                        var latitude = ViewModel.ENDERECO_VISITA.NR_LATITUDE ?? default;
                        var longitude = ViewModel.ENDERECO_VISITA.NR_LONGITUDE ?? default;


                        await Plugin.ExternalMaps.CrossExternalMaps.Current.NavigateTo(nomeCliente, ViewModel.ENDERECO_VISITA.LOGRADOURO, ViewModel.ENDERECO_VISITA.MUNICIPIO, ViewModel.ENDERECO_VISITA.ESTADO, ViewModel.ENDERECO_VISITA.CEP.PadRight(8, '0'), "Brasil", "pt-BR", Plugin.ExternalMaps.Abstractions.NavigationType.Default);

                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    catch
                    {
                        await Application.Current.MainPage.DisplayAlert("LORRERA", "Não foi possível abrir o mapa.", "ok");
                    }
                }

                return Unit.Default;
            }));

            // Each time a non-null view model is assigned, the period label and colour are
            // refreshed and the picker is filled.
            this.WhenAnyValue(xs => xs.ViewModel)
                .Subscribe(visita =>
                {
                    if (visita != null)
                    {
                        LabelTipoVisita.Text = visita.GetVisitaPeriodoDescricao();
                        LabelTipoVisita.TextColor = visita.GetVisitaPeriodoColor();

                        CreateTimesFromPeriod(visita.VISITA_PERIODO, visita.HORA_INICIO);
                    }
                });
        }

        /// <summary>
        /// Fills the picker only once, because it returns as soon as any items exist. Times run
        /// from the period's start to its end in 15-minute steps, end included when aligned. For
        /// example, 08:00 to 09:00 gives 08:00, 08:15, 08:30, 08:45 and 09:00. The counter caps the
        /// loop at 101 passes.
        /// </summary>
        private void CreateTimesFromPeriod(VisitaPrestador.VisitaPeriodo periodo, string horaInicio)
        {
            if (SchedulePicker.Items.Any())
                return;

            if (periodo != default)
            {
                var horarios = periodo.Schedules();
                var inicio = horarios.Item1;
                var fim = horarios.Item2;

                var intervalo = TimeSpan.Parse("00:15:00");
                int counter = 0;
                var now = DateTime.Now.TimeOfDay;
                do
                {
                    // For today's date, only times later than the current time of day are offered.
                    // For any other date, every slot is offered.
                    if (ViewModel.Date != DateTime.Today.Date || inicio > now)
                        SchedulePicker.Items.Add(inicio.ToString("c").Split('.').First());

                    inicio = inicio.Add(intervalo);

                    if (inicio > fim)
                        break;
                } while (counter++ < 100);

            }
            // The stored start time is added when it is missing from the list, so it can still be
            // selected even if it lies outside the period or has already passed today.
            if (!string.IsNullOrEmpty(horaInicio) && !SchedulePicker.Items.Contains(horaInicio))
                SchedulePicker.Items.Add(horaInicio);

            SchedulePicker.SelectedItem = horaInicio;
        }

        public DraggableCell(VisitaPrestador v) : this()
        {
            ViewModel = v;
        }

        /// <summary>
        /// Drag bounds for Content's translation, computed when a pan starts so the card stays
        /// inside ScrollViewContent.
        /// </summary>
        public double minY { get; set; }
        public double maxY { get; set; }

        public void DisableTap()
        {
            MainContent.GestureRecognizers.Clear();
        }

        public void DisableOpacity()
        {
            MainGrid.Opacity = 1;
        }

        /// <summary>
        /// Edit mode shows the drag handle, greys the card and opens a 45-unit column for the
        /// handle.
        /// </summary>
        public bool EditMode
        {
            get => Handle.IsVisible;
            set
            {
                Handle.IsVisible = value;
                MainGrid.BackgroundColor = (value ? Color.FromHex("#e7e7e7") : Color.White);
                HandleSpace.Width = value ? 45 : 0;
            }
        }

        /// <summary>
        /// Handles the whole drag: the start sets bounds and raises the card, each move swaps slots
        /// with the sibling at the nearest key position, and the end settles the card and re-sorts
        /// the list. The method is async void, so its awaited animations can overlap later pan
        /// events.
        /// </summary>
        private async void Handle_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (e.StatusType == GestureStatus.Started)
            {
                MessagingCenter.Send<string>("string", "DisableScroll");

                // Example: with CurrentContent.Y = 120, height 60 and a content height of 400,
                // minY is -120 and maxY is 220.
                minY = (int)-CurrentContent.Y;
                maxY = (int)(ScrollViewContent.Height - (CurrentContent.Y + CurrentContent.Height));

                destination = Content.Y;

                // Raising the card draws it above its siblings while it moves.
                ScrollViewContent.RaiseChild(this);
            }

            if (e.StatusType == GestureStatus.Running)
            {
                var position = Content.Y + e.TotalY;

                if (position < minY)
                    position = minY;

                if (position > maxY)
                    position = maxY;

                // Moves of 2 units or less are not animated, which reduces the number of
                // translation animations.
                if (Math.Abs(position - lastY) > 2)
                {
                    await Content.TranslateTo(0, position, 32);
                }

                if (lastY == position)
                    return;

                var isMovingUp = lastY > position;
                lastY = position;

                var i = 0;
                var nearestPosition = -1;

                // The card's top in container coordinates, compared against KeyPositions.
                var itemTopPosition = Y + position;
                var distance = double.MaxValue;

                foreach (var yPosition in KeyPositions)
                {
                    var itemDistance = Math.Abs(itemTopPosition - yPosition);
                    if (itemDistance < distance)
                    {
                        nearestPosition = i;
                        distance = itemDistance;
                    }

                    i++;
                }

                // Nothing is swapped while the card is still nearest its own slot.
                if (CurrentPosition == nearestPosition)
                    return;

                DraggableCell cellToChange;
                if (isMovingUp)
                {                 
                    // First needs a sibling whose CurrentPosition equals the chosen index, so slot
                    // indices must stay a contiguous match for the KeyPositions indices.
                    cellToChange = ScrollViewContent.Children.OfType<DraggableCell>().First(x => x.CurrentPosition == nearestPosition);

                    if (cellToChange == this)
                        return;

                    // The sibling moves down by one card height into the vacated slot, and the two
                    // slot indices are exchanged.
                    await cellToChange.TranslateTo(0, cellToChange.TranslationY + Height, 250);
                    cellToChange.CurrentPosition = cellToChange.CurrentPosition + 1;
                    
                    CurrentPosition = Math.Max(0, CurrentPosition - 1);
                    destination -= cellToChange.Height;
                }
                else
                {
                    cellToChange = ScrollViewContent.Children.OfType<DraggableCell>().First(x => x.CurrentPosition == nearestPosition);
                    
                    if (cellToChange == this)
                        return;

                    await cellToChange.TranslateTo(0, cellToChange.TranslationY - Height, 250);
                    cellToChange.CurrentPosition = cellToChange.CurrentPosition - 1;
                    

                    // The index is clamped to the last slot. Moving up mirrors this with a clamp
                    // at 0.
                    CurrentPosition = Math.Min(KeyPositions.Count() - 1, CurrentPosition + 1);
                    destination += cellToChange.Height;
                }
            }

            if (e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
            {
                Opacity = 1.0;

                // Snaps Content to the slot position accumulated during the swaps before the
                // children are rebuilt.
                await Content.TranslateTo(0, destination, 75, Easing.CubicInOut);

                ResortCells();
                MessagingCenter.Send<string>("string", "EnableScroll");
            }
        }

        /// <summary>
        /// Turns the visual swaps into real child order. Cells are sorted by slot, re-added inside
        /// one batch so layout runs once, and their translations are cleared so layout alone places
        /// them. The scroll view is then forced to re-measure and OnDropEnded is executed.
        /// </summary>
        void ResortCells()
        {
            var cellList = new List<DraggableCell>(ScrollViewContent.Children.OfType<DraggableCell>());
            // Subtracting the indices orders them ascending, which is fine for small slot numbers.
            cellList.Sort((x, y) => x.CurrentPosition - y.CurrentPosition);

            ScrollViewContent.BatchBegin();
            ScrollViewContent.Children.Clear();

            foreach (DraggableCell cell in cellList)
            {
                cell.InitialPosition = cell.CurrentPosition;

                ScrollViewContent.Children.Add(cell);
                cell.Content.TranslationY = 0;
                cell.TranslationY = 0;
            }

            ScrollViewContent.BatchCommit();

            ScrollView.ForceLayout();

            OnDropEnded?.Execute(null);
        }
    }
}
