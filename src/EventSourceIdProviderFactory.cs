/*
 * Creates an EventSourceIdProvider from named arguments, taking the text of the value of an "id"
 * entry.
 */
using System.Collections.Generic;

namespace Cyravo.CymeVo
{
	public class EventSourceIdProviderFactory : IEventSourceIdProviderFactory
	{
		#region IEventSourceIdProvider Membres
		public IEventSourceIdProvider Create(IList<KeyValuePair<string, object>> args)
		{
			EventSourceIdProvider eventSourceIdProvider = null;
			foreach (KeyValuePair<string, object> argument in args)
			{
				switch (argument.Key)
				{
					case "id":
						// If several "id" entries occur, the last one wins; with none, Create
						// returns null.
						eventSourceIdProvider = new EventSourceIdProvider() { Id = argument.Value.ToString() };
						break;
				}
			}

			return eventSourceIdProvider;
		}
		#endregion
	}
}
