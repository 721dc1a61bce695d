using System.Collections.Generic;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Comparer de NgcEvent basé sur les dates de reception des NgcEvents
	/// </summary>
	public class ByReceivedStampComparer
		: IComparer<INgcEvent>
	{
		#region interface IComparer<INgcEvent>
		/// <summary>
		/// Orders oldest first. Events received at the same instant compare equal, so their
		/// relative order after sorting is not fixed.
		/// </summary>
		public int Compare(INgcEvent x, INgcEvent y)
		{
			return x.ReceivedAt > y.ReceivedAt ? 1 : x.ReceivedAt < y.ReceivedAt ? -1 : 0;
		}
		#endregion
	}
}
