using System.Collections.Generic;

namespace Cyravo.CymeVo
{
    /// <summary>
    /// Describes a chainable event processor that takes events one at a time or in batches, with
    /// Output naming the next processor.
    /// </summary>
    public interface INgcEventProcessor : INgcEventsListener
    {
        bool Poste(INgcEvent ev);
        bool Poste(IEnumerable<INgcEvent> evs);
        INgcEventProcessor Output { get; set; }
    }
}
