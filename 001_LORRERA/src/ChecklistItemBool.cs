/*
 * Renders a yes/no question as two pills, "Sim" and "Não", under the question label. Tapping a
 * pill runs a shared command that highlights only that pill and stores the choice in the answer as
 * both a flag and text.
 */
using System;
using ReactiveUI;
using LORRERA.API;
using LORRERA.Custom_Elements;
using Xamarin.Forms;

namespace LORRERA
{
    public class ChecklistItemBool : CheckListItemView
    {
        FlexLayout flex;
        protected override void UpdateInterface()
        {
            AddLabel();

            flex = new FlexLayout
            {
                JustifyContent = FlexJustify.SpaceBetween,
                AlignItems = FlexAlignItems.Stretch,
            };

            flex.Children.Add(new CheckListPill
            {
                Text = "Sim"
            });

            flex.Children.Add(new CheckListPill
            {
                Text = "Não"
            });

            var selectPillCommand = ReactiveCommand.Create<string>(selected =>
            {
                foreach (CheckListPill pill in flex.Children)
                {
                    pill.Selected = selected == pill.Text;
                }

                // Only "Sim" counts as yes, so the flag is 1 for "Sim" and 0 for anything else.
                Answer.FL_RESPOSTA = selected == "Sim" ? (int?)1 : (int?)0;
                Answer.DS_RESPOSTA = selected;
            });

            // update pills
            foreach (CheckListPill pill in flex.Children)
            {
                // With two pills, each basis is 0.95 / 2 = 0.475 of the row width, and
                // SpaceBetween spreads the leftover space between them.
                FlexLayout.SetBasis(pill, new FlexBasis(0.95f / flex.Children.Count, true));
                // A null flag equals neither 1 nor 0, so an unanswered question starts with no
                // pill selected.
                pill.Selected = Answer.FL_RESPOSTA == (pill.Text == "Sim" ? 1 : 0);
                pill.SelectPill = selectPillCommand;
            }

            this.Children.Add(flex);
        }
    }
}
