/*
 * Shows the question text as a bold heading with no input and no AddLabel call, so it never writes
 * an answer.
 */
using Xamarin.Forms;
using LORRERA.API;
using Newtonsoft.Json;
using ReactiveUI;

namespace LORRERA
{
    public class ChecklistItemLabel : CheckListItemView
    {
        protected override void UpdateInterface()
        {
            this.Children.Add(new Label
            {
                Text = Question.DS_PERGUNTA,
                FontSize = 20,
                TextColor = Color.Black,
                Margin = new Thickness(0, 16, 0, 4),
                FontAttributes = FontAttributes.Bold
            });
        }
    }
}
