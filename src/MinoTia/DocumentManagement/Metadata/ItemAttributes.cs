/*
 * Item attribute flags, combinable bitwise; Default sets none.
 */
using System;

namespace MinoTia.DocumentManagement.Metadata
{
    [Flags]
    public enum ItemAttributes
    {
        Default = 0,
        ReadOnly = 1,
        System = 2
    }
}
