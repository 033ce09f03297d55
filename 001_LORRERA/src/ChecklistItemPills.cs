/*
 * Shows a checklist question as a row of pills, one for each multiple-choice option, and writes
 * the chosen option into the answer. UpdateInterface adds the label first and then builds a flex
 * row. It fills the row inside a batch, then gives every pill one shared command. Running that
 * command marks only the tapped pill as selected and stores that option's id and text on Answer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using LORRERA.API.ResponseTypes;
using LORRERA.Custom_Elements;
using Xamarin.Forms;

namespace LORRERA
{
    public class ChecklistItemPills : CheckListItemView
    {
        private FlexLayout flex;

        protected override void UpdateInterface()
        {
            AddLabel();

            flex = new FlexLayout()
            {
                Direction = FlexDirection.Row,
                JustifyContent = FlexJustify.SpaceBetween,
                AlignItems = FlexAlignItems.Stretch,
            };

            List<string> options;
            // When Question or its LISTA_COMBO is null, the options list is empty, so the row
            // holds no pills.
            if (Question?.LISTA_COMBO != null)
            {
                options = Question.LISTA_COMBO
                    .Select(x => x.dsMultEscolha)
                    .ToList();
            }
            else
            {
                options = new List<string>();
            }

            BatchBegin();
            foreach (var option in options)
            {
                flex.Children.Add(new CheckListPill
                {
                    Text = option,
                });
            }
            BatchCommit();

            var selectedCommand = ReactiveCommand.Create((string selected) =>
            {
                // The option is looked up by its display text, so if two options share a text, the
                // first one's nrRespMulti is stored.
                var combo = Question.LISTA_COMBO.FirstOrDefault(q => q.dsMultEscolha == selected);
                foreach (var pill in flex.Children)
                {
                    if (pill is CheckListPill p)
                    {
                        // Each pill is compared with the chosen text, so choosing one pill clears
                        // the selection on all the others.
                        p.Selected = selected == p.Text;
                    }
                }

                Answer.ID_RESPOSTA = combo.nrRespMulti;
                Answer.DS_RESPOSTA = selected;
                return Unit.Default;
            });

            for (int i = 0; i < flex.Children.Count; i++)
            {
                var pill = (CheckListPill)flex.Children[i];
                // Each pill gets a relative basis of 0.95 divided by the pill count, so together
                // they fill 95% of the row and SpaceBetween spreads the rest as gaps. For example,
                // 4 pills get 0.2375 each.
                FlexLayout.SetBasis(pill, new FlexBasis(0.95f / flex.Children.Count, true));
                
                // The pill that matches the existing answer text starts out selected.
                pill.Selected = Answer.DS_RESPOSTA == pill.Text;
                pill.SelectPill = selectedCommand;
            }


            Children.Add(flex);
        }
    }
}
