/*
 * Holds one deferred action for the toolkit's event queue: the handler to run, the earliest time
 * it may run, and a type the queue uses when merging redraws. The setters are protected, so an
 * event's fields are fixed once constructed except by subclasses.
 */
using System;

namespace DeadlineMonitor.ConsoleUI.Core
{
    public class Event
    {
        private Action m_handler;
        private DateTimeOffset m_triggerTime;
        private EventType m_type;

        public Event(Action handler, DateTimeOffset triggerTime, EventType type = EventType.Other)
        {
            // The minimum time is rejected outright, so the earliest trigger time an event can
            // have is just after it.
            if(triggerTime == DateTimeOffset.MinValue) { throw new ArgumentOutOfRangeException("triggerTime", "triggerTime cannot be DateTimeOffset.MinValue"); }
            if (handler == null) { throw new ArgumentNullException("handler", "handler must not be null"); }
            Handler = handler;
            TriggerTime = triggerTime;
            Type = type;
        }

        /// <summary>
        /// Without an explicit time the event is due at once and is typed Other.
        /// </summary>
        public Event(Action handler) : this(handler, DateTimeOffset.Now, EventType.Other) { }

        public Action Handler
        {
            get { return m_handler; }
            protected set { m_handler = value; }
        }

        public DateTimeOffset TriggerTime
        {
            get { return m_triggerTime; }
            protected set { m_triggerTime = value; }
        }

        public EventType Type
        {
            get { return m_type; }
            protected set { m_type = value; }
        }

        public bool IsReady(DateTimeOffset now)
        {
            // The check is inclusive: an event due exactly at now is ready.
            return TriggerTime <= now;
        }

    }
}
