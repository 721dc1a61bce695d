/*
 * Maps an event type string to its ListeBoitePostale. The first lookup creates and stores an empty
 * list under the lock, so callers asking at the same time get the same instance.
 */
using System.Collections;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Description résumée de PagesJaunes.
	/// </summary>
	internal class PagesJaunes
	{

		internal PagesJaunes()
		{
		}

		internal ListeBoitePostale this[string evType]
		{
			get
			{
        ListeBoitePostale list = null;
				lock( m_Locker )
				{
					list = m_table[evType] as ListeBoitePostale;
					if( list == null )
					{
						list = new ListeBoitePostale();
						m_table.Add(evType, list);
					}
				}
				return list;
			}
		}

		Hashtable m_table = new Hashtable();
		object m_Locker = new object();
	}
}
