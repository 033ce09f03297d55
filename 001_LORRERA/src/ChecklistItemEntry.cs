/*
 * Renders a free-text question as an auto-growing editor prefilled with the stored answer text.
 * Every edit is copied straight into the answer, and for mandatory questions the view from
 * AddLabel is shown whenever the text is empty.
 */
using Xamarin.Forms;
using LORRERA.API;
using Newtonsoft.Json;


namespace LORRERA
{
	public class ChecklistItemEntry : CheckListItemView
	{
		Entry entry;

		protected override void UpdateInterface()
		{
			var errorLabel = AddLabel();

			Editor ed = new Editor
            {
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                PlaceholderColor = Color.Gray,
                Keyboard = Keyboard.Text,
                Text = Answer.DS_RESPOSTA ?? "",
                AutoSize = EditorAutoSizeOption.TextChanges,
            };

            ed.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                Answer.DS_RESPOSTA = ed.Text;

                if (Question.FL_OBRIGATORIO == 1)
                {
                    errorLabel.Opacity = string.IsNullOrEmpty(ed.Text) ? 1 : 0;
                }
            };

            this.Children.Add(ed);
        }
	}
}
