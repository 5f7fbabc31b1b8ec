/*
 * Writes messages to the Windows event log under one source, tagging each entry with the event id
 * that its level was given at construction. Info, Warn and Error each pass their own level to
 * Write, which looks up the id and calls EventLog.WriteEntry.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Elysium.EsciRemoteWindowsService
{
    public class EventLogger
    {
        private readonly string source;

        /// <summary>
        /// Each level maps to the event id given for it at construction, so monitoring can filter
        /// on it.
        /// </summary>
        private readonly Dictionary<EventLogEntryType, int> eventIdDictionary;

        public EventLogger( string source, int infoEventId, int warnEventId, int errorEventId )
        {
            this.source = source;
            eventIdDictionary = new Dictionary<EventLogEntryType, int>
            {
                { EventLogEntryType.Information, infoEventId },
                { EventLogEntryType.Warning,     warnEventId },
                { EventLogEntryType.Error,       errorEventId },
            };
        }

        public void Info( string eventData )
        {
            Write( eventData, EventLogEntryType.Information );
        }

        public void Warn( string eventData )
        {
            Write( eventData, EventLogEntryType.Warning );
        }

        public void Error( string eventData )
        {
            Write( eventData, EventLogEntryType.Error );
        }

        private void Write( string eventData, EventLogEntryType eventLevel )
        {
            // The lookup always finds a key because Write is private and is reached only with the
            // three levels that the constructor fills. Two levels may share an id.
            EventLog.WriteEntry( source, eventData, eventLevel, eventIdDictionary[ eventLevel ] );
        }
    }
}
