/*
 * Chooses which of three cell templates DistributePage shows for each VisitaPrestador item.
 * Negotiation status is checked before the emergency flag, so a visit in negotiation gets that
 * template even if it is also emergency.
 */
using LORRERA.Extensions;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using LORRERA.Forms;
using LORRERA.Services.Responses;
using LORRERA.API;
using Xamarin.Essentials;
using System.Reactive;
using Xamvvm;

namespace LORRERA
{
    public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>, IActivatable
    {
        class CellSelector : DataTemplateSelector
        {
            public DataTemplate EmNegociacaoContent { get; set; }
            public DataTemplate NormalContent { get; set; }
            public DataTemplate EmergencialContent { get; set; }

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                // Items must be VisitaPrestador; any other type gives null here, and the next line
                // throws.
                var visitaPrestador = (item as VisitaPrestador);

                if (visitaPrestador.ID_STATUS_MOBILE == StatusMobile.EM_NEGOCIACAO)
                {
                    return EmNegociacaoContent;
                }
                else if (visitaPrestador.TIPO_VISITA.FL_EMERGENCIAL == 1)
                {
                    return EmergencialContent;
                }

                // Reached when the status is not EM_NEGOCIACAO and FL_EMERGENCIAL is anything but
                // 1, e.g. 0.
                return NormalContent;
            }
        }
    }
}
