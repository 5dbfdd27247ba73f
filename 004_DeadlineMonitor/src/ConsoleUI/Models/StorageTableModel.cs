using Deadline.Controllers;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.Models
{
    /// <summary>
    /// A table of the documents that a storage's auto-update event delivers, keyed by document id.
    /// The event may come on any thread, so its changes are applied on the UI event queue.
    /// </summary>
    public abstract class StorageTableModel<T> : DeadlineTableModel
    {
        private readonly Func<T, string> m_id;
        private Action m_unsubscribe;

        protected StorageTableModel(ToolkitContext ctx, Func<T, string> id)
        {
            m_context = ctx;
            m_id = id;
        }

        /// <summary>
        /// Subscribes to the storage's event until the model is disposed. Call it once Columns is set.
        /// </summary>
        protected void Follow(Action<AutoUpdateEventHandler<T>> subscribe, Action<AutoUpdateEventHandler<T>> unsubscribe)
        {
            m_unsubscribe = () => unsubscribe(OnStorageUpdate);
            subscribe(OnStorageUpdate);
        }

        /// <summary>
        /// Whether a delivered document belongs in this table.
        /// </summary>
        protected virtual bool Includes(T document)
        {
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !m_disposed)
            {
                m_unsubscribe?.Invoke();
            }
            m_disposed = true;
        }

        private void OnStorageUpdate(T[] newOrModified, string[] deleted)
        {
            m_context.EQueue.EnqueueEvent(new Event(() =>
            {
                foreach (T document in newOrModified.Where(Includes))
                {
                    m_tableData[m_id(document)] = document;
                }
                foreach (string id in deleted)
                {
                    m_tableData.Remove(id);
                }
                FilterDisplayedRows();
                SortDisplayedRows();
                BroadcastChange();
            }));
        }
    }
}
