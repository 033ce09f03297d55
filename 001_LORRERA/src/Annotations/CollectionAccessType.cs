/*
 * Collection access flags; UpdatedContent, 6, includes ModifyExistingContent's bit 2.
 */
using System;

namespace LORRERA.Annotations {
    [Flags]
    public enum CollectionAccessType {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = 6,
    }
}
