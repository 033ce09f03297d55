/*
 * Implicit-use kind flags; Default combines Access, Assign and fixed-signature instantiation:
 * 1|2|4 = 7.
 */
using System;

namespace LORRERA.Annotations {
    [Flags]
    public enum ImplicitUseKindFlags {
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }
}
