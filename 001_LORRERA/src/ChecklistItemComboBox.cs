/*
 * Renders a single-choice question as a picker filled with the descriptions from the question's
 * combo list, placed under the view returned by AddLabel. When the selection changes, the matching
 * combo entry supplies the answer's id and text, and a selection with no match clears both. For
 * mandatory questions, the view from AddLabel is shown while the answer text is empty and hidden
 * once it has text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ReactiveUI;
using LORRERA.API;
using Xamarin.Forms;

namespace LORRERA
{
    public class ChecklistItemComboBox : CheckListItemView
    {
        Picker _picker;
        protected override void UpdateInterface()
        {
            var errorLabel = AddLabel();

            // Update Combo Components
            var answers = Question?.LISTA_COMBO == null ? new List<string>() : Question.LISTA_COMBO.Select(x => x.dsMultEscolha).ToList();

            _picker = new Picker
            {
                ItemsSource = answers,
                Title = "Selecione uma opção",
                TextColor = Color.Black,
                BackgroundColor = Color.White
            };

            try
            {
                BatchBegin();
                for (int i = 0; i < answers.Count; i++)
                {
                    if (!answers[i].Equals(Answer.DS_RESPOSTA))
                    {
                        _picker.SelectedIndex = i;
                        _picker.SelectedItem = Answer.DS_RESPOSTA;
                        break;
                    }
                }
                BatchCommit();
            }
            catch (Exception)
            {

            }

            _picker.SelectedIndexChanged += (sender, e) =>
            {
                var selectedAnswer = _picker.SelectedItem as string;

                // Matching is by description text, so if two entries share a description, the
                // first one's id is stored.
                var selection = Question.LISTA_COMBO.FirstOrDefault(q => q.dsMultEscolha == selectedAnswer);
                if (selection != null)
                {
                    Answer.ID_RESPOSTA = selection.nrRespMulti;
                    Answer.DS_RESPOSTA = selectedAnswer;
                }
                else
                {
                    // Clearing to an empty string rather than null means the mandatory check below
                    // shows the error view.
                    Answer.ID_RESPOSTA = null;
                    Answer.DS_RESPOSTA = "";
                }
                
                if (Question.FL_OBRIGATORIO == 1)
				{
					errorLabel.Opacity = string.IsNullOrEmpty(Answer.DS_RESPOSTA) ? 1 : 0;
				}
            };

            this.Children.Add(_picker);
        }
    }
}
