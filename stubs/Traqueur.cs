// Stand-in for the platform's Cyravo.Ngv.Traqueur (trace switches and time-stamped trace lines),
// which can't be had here: only the members that CymeVo calls.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Cyravo.Ngv.Traqueur
{
    public static class TraqueSwitch
    {
        /// <summary>A TraceSwitch of that name, at that level unless the configuration sets it.</summary>
        public static TraceSwitch GetSwitch(string name, TraceLevel level)
        {
            return new TraceSwitch(name, name, level.ToString());
        }
    }

    /// <summary>A trace line stamped with the time it was made.</summary>
    public class Stamp
    {
        private DateTimeOffset m_Time = DateTimeOffset.Now;
        private string m_Message;

        /// <summary>The text is formatted only when arguments are given, so a plain message may hold braces.</summary>
        public Stamp(string format, params object[] args)
        {
            m_Message = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public override string ToString()
        {
            return m_Time.ToString("o", CultureInfo.InvariantCulture) + " " + m_Message;
        }
    }
}
