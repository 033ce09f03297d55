/*
 * Builds a vertical list of checklist controls from a questionnaire. Assigning Questions queues
 * UpdateChecklist on the main thread, and it creates one item view per question according to its
 * DS_TIPO. A null questionnaire or question list clears the layout, while a layout that already
 * has children is left unchanged.
 */
using Xamarin.Forms;
using LORRERA.API.ResponseTypes;

namespace LORRERA
{
    public class ChecklistView : StackLayout
    {
        /// <summary>
        /// The change callback is empty, so only assignments made through the Questions setter
        /// build the list.
        /// </summary>
        public static readonly BindableProperty QuestionsProperty =
            BindableProperty.Create(
                propertyName: "Questions",
                returnType: typeof(Questionario),
                declaringType: typeof(ChecklistView),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: (bindable, oldValue, newValue) => { }
                );
        
        public Questionario Questions
        {
            get
            {
                return (Questionario)GetValue(QuestionsProperty);
            }
            set
            {
                SetValue(QuestionsProperty, value);
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateChecklist(value);
                });
            }
        }

        void UpdateChecklist(Questionario questions)
        {
            if (questions == null || questions.LISTA_PERGUNTA == null)
            {
                Children.Clear();
                return;
            }
            // Items are built only once, so a later non-null questionnaire does not replace the
            // existing children.
            if (Children.Count > 0) return;
            foreach (var question in questions.LISTA_PERGUNTA)
            {
                // A question type outside the five handled below leaves item null, and that
                // question gets no view.
                IChecklistItem item = null;

                if (question.DS_TIPO == "LABEL")
                {
                    item = new ChecklistItemLabel();
                }
                if (question.DS_TIPO == "COMBOBOX")
                {
                    item = new ChecklistItemComboBox();
                }
                if (question.DS_TIPO == "BUTTON")
                {
                    item = new ChecklistItemPills();
                }
                if (question.DS_TIPO == "TEXTO")
                {
                    item = new ChecklistItemEntry();
                }
                if (question.DS_TIPO == "BOOLEAN")
                {
                    item = new ChecklistItemBool();
                }
                if (item != null)
                {
                    item.Question = question;
                    _ = item;
                    // Each add is queued again on the main thread, so the views are attached after
                    // this loop and the ForceLayout call have run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Children.Add(item as View);
                    });
                }
            }
            ForceLayout();
        }
    }
}
