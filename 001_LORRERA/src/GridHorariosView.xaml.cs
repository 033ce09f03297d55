/*
 * Fills a two-column grid with one row per status recorded in the visit's Anexos, with the time on
 * the left and the status name on the right. The grid is cleared and rebuilt on each ViewModel
 * assignment or RefreshInterface call. Rows follow the order of the StatusMobile enum values, not
 * the time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GridHorariosView : ReactiveContentView<VisitaPrestador>
    {
        public GridHorariosView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel).Subscribe(UpdateInterface);
        }

        public void RefreshInterface()
        {
            this.UpdateInterface(this.ViewModel);
        }

        private void UpdateInterface(VisitaPrestador visita)
        {
            // Clearing first keeps a redraw from adding rows on top of the previous ones, and a
            // null visit leaves the grid empty.
            this.MainGrid.Children.Clear();

            if (visita == null)
                return;

            List<API.StatusMobile> anexosDateTime = visita.Anexos.Keys.ToList();
            // Sort orders keys by their underlying enum values, which sets the top-to-bottom row
            // order.
            anexosDateTime.Sort();

            var thisCulture = new System.Globalization.CultureInfo("pt-BR");

            int row = 0;

            // BatchBegin and BatchCommit group every child added in the loop into one layout
            // update. Both calls are needed because the loop adds two children per row.
            this.BatchBegin();
            foreach (API.StatusMobile key in anexosDateTime)
            {
                // Entries dated before 2017 are skipped, for example a default DateTime whose year
                // is 1. Because row only advances for rows that are drawn, skipped entries leave
                // no gaps.
                if (visita.Anexos[key].Date.Year < 2017)
                    continue;

                string status = "";
                // Any status without a case here still gets a row, but with an empty status label.
                switch (key)
                {
                    case API.StatusMobile.A_CAMINHO:
                        status = "A caminho";
                        break;
                    case API.StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                        status = "Visita perdida (ausência)";
                        break;
                    case API.StatusMobile.SERVICO_INICIADO:
                        status = "Serviço iniciado";
                        break;
                    case API.StatusMobile.SERVICO_FINALIZADO:
                        status = "Serviço finalizado";
                        break;
                    case API.StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                        status = "Visita perdida (defeito no produto)";
                        break;
                }

                // The custom format gives 24-hour time with a literal h, so 14:05 becomes "14h05".
                string datetime = visita.Anexos[key].Date.ToString("HH'h'mm", thisCulture);

                MainGrid.Children.Add(new Label()
                {
                    BackgroundColor = Color.FromHex("#E8A32C"),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FormattedText = AppData.LabelWithImage("\uF017", datetime, Color.Black, 14),

                }, 0, row);

                MainGrid.Children.Add(new Label()
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = status,

                }, 1, row);

                row++;
            }

            this.BatchCommit();
        }
    }
}
