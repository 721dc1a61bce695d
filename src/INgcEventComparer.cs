/*
 * Sorts events by the instant in their Date attribute, parsed with the invariant culture, and
 * breaks ties with the integer ExtKey attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Cyravo.CymeVo
{
	public class INgcEventComparer : IComparer<INgcEvent>
	{
		public int Compare(INgcEvent x, INgcEvent y) 
		{
			DateTimeOffset dtox = DateTimeOffset.Parse(x.GetValue("Date"), CultureInfo.InvariantCulture);
			DateTimeOffset dtoy = DateTimeOffset.Parse(y.GetValue("Date"), CultureInfo.InvariantCulture);

			if(dtox > dtoy)
			{
				return 1;					
			}
			if(dtox < dtoy)
			{
				return -1;					
			}

            // Reached only for equal instants, such as 10:00+02:00 and 08:00Z; int.Parse throws if
            // ExtKey is absent or not an integer.
            int extkeyx = int.Parse(x.GetValue("ExtKey"));
            int extkeyy = int.Parse(y.GetValue("ExtKey"));
			if( extkeyx > extkeyy)
			{
				return 1;			
			}		
			if(extkeyx < extkeyy)
			{
				return -1;					
			}
			return 0;
		}
	}
}
