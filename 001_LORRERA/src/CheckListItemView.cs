/*
 * Abstract base for checklist question views: assigning Question rebuilds the layout by clearing
 * its children and calling the subclass's UpdateInterface. AddLabel gives subclasses a title row
 * with a required-field marker.
 */
using System.Reactive.Linq;

using Xamarin.Forms;

using LORRERA.API.Models;
using LORRERA.API.ResponseTypes;

namespace LORRERA
{
    public abstract class CheckListItemView : StackLayout, IChecklistItem
    {
        private Pergunta _Question;

        public Pergunta Question
        {
            set
            {
                _Question = value;

                // The rebuild is posted to the main thread, so the setter can run off it while the
                // new value is stored at once.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Children.Clear();
                    UpdateInterface();
                });
            }

            get
            {
                return _Question;
            }
        }
        /// <summary>
        /// Reads through Question, so it throws while no question is set.
        /// </summary>
        public RespostaQuestao Answer { get { return Question.ANSWER; } }

        protected abstract void UpdateInterface();

        protected Label AddLabel()
        {
            // The marker is opaque only when FL_OBRIGATORIO is 1; otherwise it is invisible but
            // still reserves its space.
            var warningLabel = new Label
            {
                Style = Application.Current.Resources["FormValidationErrorIcon"] as Style,
                Opacity = Question.FL_OBRIGATORIO == 1 ? 1 : 0,
                VerticalOptions = LayoutOptions.End,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 0)
            };

            // The title gets the remaining width and wraps, while the marker's column fits its
            // content.
            var labelContainer = new Grid();
                labelContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                labelContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                labelContainer.Children.Add(new Label() { Margin = new Thickness(0, 12,0,0),TextColor = Color.Black, Text = Question.DS_PERGUNTA, FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap }, 0, 0);
                labelContainer.Children.Add(warningLabel, 1, 0);

            Children.Add(labelContainer);

            return warningLabel;
        }


    }
}
