/*
 * Pairs a provider that exposes a string Id with a factory that builds one from an ordered list of
 * name/value arguments.
 */
using System.Collections.Generic;

namespace Cyravo.CymeVo
{
    public interface IEventSourceIdProvider
    {
        string Id { get; }
    }
    public interface IEventSourceIdProviderFactory
    {
        IEventSourceIdProvider Create(IList<KeyValuePair<string, object>> args);
    }
}
