/*
 * Extends a cachable item with a settable last-use timestamp held as a DateTimeOffset.
 */
using System;

namespace Cyravo.CymeVo
{
    public interface ILruCachable : ICachable
    {
        DateTimeOffset LastRecentlyUsedAt { get; set; }
    }
}
