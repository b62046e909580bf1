/*
 * Receipt modes start at 1, so the default value 0 matches no member.
 */
using System;

namespace VelleLia.Entity
{
    public enum ReceiptModeEnum
    {
        Sale = 1,
        PoRa = 2,
        Return = 3,
        Void = 4,
        Pharmacie = 5,
        Pharmacie_storno = 6,
        Restaurant = 7
    }
}
