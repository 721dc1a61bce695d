/*
 * Keeps at most one replay target per machine name. When a subscriber list is requested for a
 * machine that has a target, the list is narrowed to that target. Names are lowercased on set,
 * reset and lookup, so "PC01" and "pc01" share one entry. Every access to the dictionary is
 * serialized by locking the dictionary itself. Null or empty machine names make all three methods
 * do nothing.
 */
using Cyravo.Ngv.Traqueur;
using NgsData.Event;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cyravo.CymeVo
{
    class BoitePostaleFilter
    {
        /// <summary>
        /// Setting and resetting trace at Warning, so they appear by default; per-event filtering
        /// traces only at Verbose.
        /// </summary>
        private TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("ReplayMode", TraceLevel.Warning);
        /// <summary>
        /// Keys are lowercased machine names; each value is a box wrapping that machine's replay
        /// target.
        /// </summary>
        private Dictionary<string, BoitePostale> m_Filter = new Dictionary<string, BoitePostale>();

        internal BoitePostaleFilter()
        {
        }

        internal ListeBoitePostale FilterList(string machine, ListeBoitePostale toFilter)
        {
            ListeBoitePostale listData = toFilter;
            // A null list or empty machine returns the argument unchanged, including a null list.
            if (!string.IsNullOrEmpty(machine) && (toFilter != null))
            {
                lock (m_Filter)
                {
                    BoitePostale postman = null;
                    if (m_Filter.TryGetValue(machine.ToLower(), out postman))
                    {
                        // Alters a copy, so the list passed in keeps its subscribers; without a
                        // filter for the machine the caller gets the same instance back.
                        listData = toFilter.Copie();
                        // The copy is reduced to the entry matching the machine's target box, as
                        // the method name states.
                        listData.RemoveAllBoitePostaleByHomonymExceptThisOne(postman);
                        Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(String.Format("<ReplayMode/>: Filtering for {0}", machine)));
                    }
                }
            }

            return listData;
        }

        internal void ResetFilter(string machine)
        {
            if (!string.IsNullOrEmpty(machine))
            {
                lock (m_Filter)
                {
                    string machineName = machine.ToLower();

                    // Resetting a machine without a filter only traces a warning.
                    if (m_Filter.ContainsKey(machineName))
                    {
                        m_Filter.Remove(machineName);
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<ReplayMode/>: Resetting filter for {0}.", machine)));
                    }
                    else
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<ReplayMode/>: Cannot reset filter for {0}: no such filter.", machine)));
                    }
                }
            }
        }

        internal void SetFilter(string machine, INgcEventsListener target)
        {
            if (!string.IsNullOrEmpty(machine) && (target != null))
            {
                lock (m_Filter)
                {
                    string machineName = machine.ToLower();

                    // An existing filter is never replaced; ResetFilter must be called first to
                    // change a machine's target.
                    if (!m_Filter.ContainsKey(machineName))
                    {
                        // The target's box is built with mustDeliver true and serves as the
                        // reference the filtered list is reduced to.
                        BoitePostale postman = new BoitePostale(target, true);
                        m_Filter.Add(machineName, postman);
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<ReplayMode/>: Setting filter for {0}.", machine)));
                    }
                    else
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<ReplayMode/>: Cannot set filter for {0}: filter already exists.", machine)));
                    }
                }
            }
        }
    }
}
