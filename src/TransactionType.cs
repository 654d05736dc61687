/*
 * Values start at 1, so default(TransactionType) is an unnamed 0.
 */
using System;

namespace IxviRo
{
    public enum TransactionType
    {
        Sale = 1,
        Refund = 2,
        Void = 3
    }
}
