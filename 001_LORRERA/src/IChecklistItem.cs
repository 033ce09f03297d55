using LORRERA.API.Models;
using LORRERA.API.ResponseTypes;

namespace LORRERA {

    /// <summary>
    /// Defines a model capable of representing a checklist item
    /// </summary>
    public interface IChecklistItem {
        Pergunta Question { get; set; }
        /// <summary>
        /// Read-only, so an item cannot swap out its answer object.
        /// </summary>
        RespostaQuestao Answer { get; }
    }
}
