/*
 * Holds one event source identifier, settable only inside this assembly.
 */
namespace Cyravo.CymeVo
{
	public class EventSourceIdProvider : IEventSourceIdProvider
	{
		#region IEventSourceIdProvider Membres
		public string Id { get; internal set; }
		#endregion
	}
}
