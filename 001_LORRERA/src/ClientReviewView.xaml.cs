/*
 * Shows a read-only summary of a visit's pre-visit and post-visit questionnaire answers, plus a
 * tappable checkbox tied to the view model's Accept flag. When the page activates, it watches the
 * view model's Visita and rebuilds the two summary StackLayouts through FillSummary. It also
 * watches Accept to swap the checkbox image. The tap command only flips Accept, and the image then
 * updates through that same subscription. OnAppearing locks the device to portrait each time the
 * page is shown.
 */
using System;
using System.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using ReactiveUI.XamForms;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DorvoLio.Utils;
using LORRERA.API.ResponseTypes;
using SkiaSharp;
using LORRERA.API;
using LORRERA.Custom_Elements;
using LORRERA.Services.Responses;
using SignaturePad.Forms;
using Xamarin.CommunityToolkit.Effects;
using LORRERA.CustomElements.Tasks;
using LORRERA.CustomElements.Materials;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClientReviewView : ReactiveContentPage<ClientReviewPageModel>
    {
        public ClientReviewView()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            Cell.DisableTap();
            Cell.DisableOpacity();
            // The subscriptions below use ViewModel directly, so they rely on it being set by the
            // time the page activates.
            this.WhenActivated(disposables =>
            {
                ViewModel
                    .WhenAnyValue(x => x.Visita)
                    .Subscribe((visita) =>
                    {
                        // A null visit empties both sections, because FillSummary clears its
                        // container before it checks for null.
                        if (visita == null)
                        {
                            FillSummary(ContentPreVisita, null);
                            FillSummary(ContentPosVisita, null);
                            return;
                        }
                        else
                        {
                            // The pre-visit section always comes from the SERVICO_INICIADO annex,
                            // whatever the visit's status.
                            FillSummary(ContentPreVisita, visita.Anexos[StatusMobile.SERVICO_INICIADO].Perguntas);
                            // Only a finished visit or one lost for a product defect fills the
                            // post-visit section. For any other status that section is not touched
                            // and keeps whatever it last showed.
                            if (visita.ID_STATUS_MOBILE == StatusMobile.SERVICO_FINALIZADO)
                            {
                                FillSummary(ContentPosVisita, visita.Anexos[StatusMobile.SERVICO_FINALIZADO].Perguntas);
                            }
                            if (visita.ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO)
                            {
                                FillSummary(ContentPosVisita, visita.Anexos[StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO].Perguntas);
                            }
                        }
                    }
                    );
                // Maps Accept to an image name: true gives ic_check_box_selected and false gives
                // ic_check_box_outline.
                ViewModel
                    .WhenAnyValue(x=>x.Accept)
                    .Select(x => x ? "ic_check_box_selected" : "ic_check_box_outline")
                    .Subscribe((value) =>
                    {
                        FakeImage.Source = value;
                    });
            });
            
            // Tapping toggles Accept, and the image changes through the Accept subscription above
            // rather than here. The null check covers taps that happen before a view model is set.
            this.FakeCheckbox.AddCommand(new Command(() => {
                if (ViewModel != null)
                    ViewModel.Accept = !ViewModel.Accept;
            }));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Portrait is forced on every appearance, and then the layout is recomputed.
            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            ForceLayout();
        }
        /// <summary>
        /// Rebuilds the content from scratch, with one StackLayout per question in list order. A
        /// null questionnaire leaves the content empty.
        /// </summary>
        private void FillSummary(StackLayout content, Questionario questions)
        {
            content.Children.Clear();
            if (questions == null)
                return;
            
            // BatchBegin and BatchCommit group the child additions, so layout is applied once at
            // the commit instead of after each added child.
            content.BatchBegin();
            foreach (var q in questions.LISTA_PERGUNTA)
            {
                var stack = new StackLayout()
                {
                    Spacing = 0
                };
                // LABEL entries are headings that show only the question text, at size 15. Every
                // other type shows the question and its answer, at size 14.
                if(q.DS_TIPO == ("LABEL"))
                {
                    stack.Children.Add(new Label
                    {
                        Text = q.DS_PERGUNTA,
                        FontSize = 15,
                        TextColor = Color.Black,
                        Margin = new Thickness(0,0,0,0),
                        FontAttributes = FontAttributes.Bold
                    });
                }
                else
                {
                    stack.Children.Add(new Label
                    {
                        Text = q.DS_PERGUNTA ,
                        FontSize = 14,
                        TextColor = Color.Black,
                        Margin = new Thickness(0, 0, 0, 0),
                        FontAttributes = FontAttributes.Bold
                    });
                    // The answer's bottom margin of 4 separates one question block from the next,
                    // since each stack has zero spacing.
                    stack.Children.Add(new Label
                    {
                        Text = q.ANSWER.DS_RESPOSTA,
                        FontSize = 14,
                        TextColor = Color.Black,
                        Margin = new Thickness(0, 0, 0, 4),
                        FontAttributes = FontAttributes.None
                    });
                }
                content.Children.Add(stack);
            }
            content.BatchCommit();
        }
    }
}
