/*
 * Lets a caller set, but not read, the completion Action.
 */
using System;

namespace LORRERA {
    public interface IVisitaCompletionHandlerSupport {
        Action CompletionHandler { set; }
    }
}
