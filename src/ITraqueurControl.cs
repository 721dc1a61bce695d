/*
 * Declares logging calls that write either an event log entry or a trace line, each taking a
 * boolean level flag.
 */
using System.Diagnostics;

namespace Cyravo.CymeVo
{
    public interface ITraqueurControl
    {
        void WriteEventLog(bool level, string message, EventLogEntryType type, int eventID);
        void WriteLineIf(bool level, string message);
    }
}
