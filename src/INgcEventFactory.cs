/*
 * Declares factories for INgcEvent objects: from XML through the inherited interface, from
 * name/value items into one event or a sequence of events, and, in the second variant, from an
 * event type name, with a settable notif creator.
 */
using System.Collections.Generic;

namespace Cyravo.CymeVo
{
    public interface INgcEventFactory : IFactoryFromXml<INgcEvent>
    {
        INgcEvent Create(IEnumerable<KeyValuePair<string, object>> items);
        IEnumerable<INgcEvent> CreateAll(IEnumerable<KeyValuePair<string, object>> items);
    }

    public interface INgcEventFactory2 : INgcEventFactory, IFactoryFromXml<INgcEvent>
    {
        INgcEvent CreateFromType(string evType);
        INotifCreator Creator { get; set; }
    }
}
