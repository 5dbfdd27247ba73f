using System;
using System.Collections.Generic;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.Core
{
    /// <summary>
    /// Keeps events sorted by trigger time, with equal times in insertion order, and drops a redraw
    /// that would sit right after another redraw.
    /// </summary>
    public class EventQueue : IEventQueue
    {
        private object m_lock = new object();
        private List<Event> m_events = new List<Event>();

        public void EnqueueEvent(Event e)
        {
            lock (m_lock)
            {
                // Nothing to compare against, so redraw merging does not apply to the first event.
                if (m_events.Count == 0)
                {
                    m_events.Add(e);
                }
                else if (e.TriggerTime >= m_events.Last().TriggerTime)
                {
                    // Special case: for the most common case where the new event
                    // is same or after... don't do a full binary search (e.g. for
                    // redraws)
                    if (e.Type == EventType.Redraw && m_events.Last().Type == EventType.Redraw)
                    {
                        return;
                    }
                    m_events.Add(e);
                }
                else
                {
                    // We're doing a search for the first position p where
                    // list[p].TriggerTime > e.TriggerTime. We can do a binary
                    // search because the list has an ordering.

                    // Start and end tracking the beginning and end of the range to
                    // binary search
                    int start = 0;
                    // End is exclusive, so the search range is [start, end).
                    int end = m_events.Count;

                    // When end == start, the index is the first position with
                    // m_events[i].TriggerTime > e.TriggerTime.
                    while (start < end)
                    {
                        // middle tracks the middle of [start, end] (inclusive),
                        // truncated so it's [0, m_events.Count).
                        int middle = (start + end) / 2;
                        // Strictly earlier goes before middle; equal times fall to the else branch
                        // so the new event lands after existing ones with the same time.
                        if (e.TriggerTime < m_events[middle].TriggerTime)
                        {
                            end = middle; // range is [start, middle - 1]
                        }
                        else if (e.TriggerTime >= m_events[middle].TriggerTime)
                        {
                            // Safe here because this branch is only reached when e is earlier than
                            // the last event, so some element after middle exists.
                            if (e.TriggerTime < m_events[middle + 1].TriggerTime)
                            {
                                // If the time is equal, insert the event after
                                start = middle + 1;
                                break;
                            }
                            start = middle + 1; // range is [middle + 1, end]
                        }
                    }

                    // When start == 0, we insert into the first position, ignoring
                    // the merge.
                    // The insertion merge: we don't merge redraw events into
                    // each other. However, a keypress event and redraw event
                    // are OK to be in the same spot, since when we process
                    // keypresses we queue a redraw anyway.
                    if (start == 0
                        || e.Type != EventType.Redraw
                        || m_events.ElementAt(start - 1).Type != EventType.Redraw)
                    {
                        // An adjacent earlier redraw already covers this one, so it is skipped;
                        // redraws are idempotent.
                        m_events.Insert(start, e);
                    }
                    // Otherwise, dropping
                }
            }
        }

        /// <summary>
        /// Removes at most one event per call, and only the head; a not-yet-due head blocks
        /// everything behind it.
        /// </summary>
        public Event DequeueReadyEvent(DateTimeOffset now)
        {
            lock(m_lock)
            {
                if (m_events.Count == 0) { return null; }
                Event top = m_events[0];

                if (top.IsReady(now))
                {
                    m_events.RemoveAt(0);
                    return top;
                }
                return null;
            }
           
        }
    }

}
