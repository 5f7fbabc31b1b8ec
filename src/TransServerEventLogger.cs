/*
 * Writes messages to the Windows event log under the source name from Version.serviceName, with
 * one public method for each of the three severities. Each severity is paired with its own fixed
 * event id taken from the dictionary.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Elysium.TransServer.Service
{
    public static class TransServerEventLogger
    {
        static Dictionary<EventLogEntryType, int> eventIdDictionary = new Dictionary<EventLogEntryType, int>
        {
            { EventLogEntryType.Information, 810 },
            { EventLogEntryType.Warning,     818 },
            { EventLogEntryType.Error,       819 },
        };

        public static void Info( string eventData )
        {
            Write( eventData, EventLogEntryType.Information );
        }

        public static void Warn( string eventData )
        {
            Write( eventData, EventLogEntryType.Warning );
        }

        public static void Error( string eventData )
        {
            Write( eventData, EventLogEntryType.Error );
        }

        private static void Write( string eventData, EventLogEntryType eventLevel )
        {
            // The id comes from a dictionary lookup keyed by the entry type; Information, Warning
            // and Error are the only keys, and they are the only levels the public methods pass
            // in.
            EventLog.WriteEntry( Version.serviceName, eventData, eventLevel, eventIdDictionary[ eventLevel ] );
        }
    }
}
