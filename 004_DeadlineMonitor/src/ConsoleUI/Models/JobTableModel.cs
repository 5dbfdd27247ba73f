/*
 * Keeps a table of Job objects, keyed by ID, that follows the job queue controller. When the
 * controller raises its auto-update event, the handler does not change the table itself. It queues
 * an Event on the context's EQueue, and that Event later calls UpdateJobs, which applies the
 * changes, refilters, resorts and notifies observers. The column list decides what each cell shows
 * and which columns get a filter type. Dispose unsubscribes from the controller.
 */
using Deadline.Controllers.Interfaces;
using Deadline.Jobs;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;
using System;
using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.Models
{
    public class JobTableModel : DeadlineTableModel
    {
        #region Public Properties

        public IJobQueueController Storage => m_jobStorage;
        #endregion

        #region Constructors
        public JobTableModel(ToolkitContext ctx, IJobQueueController jobStorage)
        {
            m_context = ctx;
            m_jobStorage = jobStorage;
            // Dispose undoes this subscription; until then the controller holds a reference to
            // this model and keeps queueing updates for it.
            m_jobStorage.AutoUpdateEvent += UpdateJobsEvent;

            // Every accessor casts the row object to Job, so m_tableData must hold only Job
            // instances. An entry's position here is the column number that SortColumn and GetData
            // use, and the default sort column 0 is Name.
            Columns = new ColumnInfo[]
            {
                new ColumnInfo("Name", (v) => ((Job)v).Name, new StringFilterType(), false),
                new ColumnInfo("User", (v) => ((Job)v).UserName, new StringFilterType(), true),
                new ColumnInfo("Errors", (v) => ((Job)v).ErrorReports.ToString(), false),
                new ColumnInfo("Comment", (v) => ((Job)v).JobComment, false),
                new ColumnInfo("Department", (v) => ((Job)v).JobDepartment, false),
                new ColumnInfo("Status", (v) => ((Job)v).Status.ToString(), new StringFilterType(), true),
                new ColumnInfo("Submit Date/Time", (v) => ((Job)v).SubmitDateTimeString, false),
                new ColumnInfo("Start Date/Time", (v) => ((Job)v).StartedDateTimeString, false),
                new ColumnInfo("Finished Date/Time", (v) => ((Job)v).CompletedDateTimeString, false),
                new ColumnInfo("Estimated Remaining Render Time", (v) => ((Job)v).GetEstimatedRemainingTime().ToString(), false),
                new ColumnInfo("Pool", (v) => ((Job)v).JobPool, false),
                new ColumnInfo("Secondary Pool", (v) => ((Job)v).JobSecondaryPool, false),
                new ColumnInfo("Group", (v) => ((Job)v).JobGroup, false),
                new ColumnInfo("Priority", (v) => ((Job)v).Priority.ToString(), new IntFilterType(), false),
                new ColumnInfo("Frames", (v) => ((Job)v).JobFrames, false),
                new ColumnInfo("Concurrent Tasks", (v) => ((Job)v).JobConcurrentTasks.ToString(), new IntFilterType(), false),
                new ColumnInfo("Machine Limit", (v) => ((Job)v).MachineLimit.ToString(), new IntFilterType(), false),
                new ColumnInfo("Task Timeout", (v) => TimeSpanToString(((Job)v).TaskTimeout), false),
                new ColumnInfo("Plugin", (v) => ((Job)v).PluginName, false),
                new ColumnInfo("Submit Machine", (v) => ((Job)v).JobSubmitMachine, false),
                new ColumnInfo("Auxiliary Files", (v) => ((Job)v).AuxiliarySubmissionFileNames.Length.ToString(), new IntFilterType(), false),
                new ColumnInfo("Job ID", (v) => ((Job)v).ID.ToString(), false),
                new ColumnInfo("Batch Name", (v) => ((Job)v).JobBatchName, new StringFilterType(), false),
                new ColumnInfo("Submission Region", (v) => ((Job)v).RegionName, false),
            };
        }
        #endregion

        #region Protected Methods
        protected override void Dispose(bool disposing)
		{
            // The m_disposed guard makes a second Dispose call do nothing.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // The handler is removed only when disposing is true.
                    m_jobStorage.AutoUpdateEvent -= UpdateJobsEvent;
                }
                m_disposed = true;
            }
		}

        #endregion

        #region Private Methods

        /// <summary>
        /// Indexing by job.ID inserts new jobs and replaces modified ones in place. Removing an ID
        /// that isn't present does nothing.
        /// </summary>
        private void UpdateJobs(Job[] newOrModified, string[] deleted)
        {
            foreach (Job job in newOrModified)
            {
                // If an ID is in both arrays, the removal runs after the insert and the job is
                // dropped.
                m_tableData[job.ID] = job;
            }
            foreach (string id in deleted)
            {
                m_tableData.Remove(id);
            }

            // We have updated the data - we need to refilter to see if any of the changes modify the visibility of the rows
            FilterDisplayedRows();
            // Our internal state has changed so we need to redo the sorting too
            SortDisplayedRows();
            // The data in the table has changed - send off the event
            BroadcastChange();
        }

        /// <summary>
        /// The lambda captures both arrays, and UpdateJobs runs only when the queue processes the
        /// Event, not inside the controller's callback.
        /// </summary>
        private void UpdateJobsEvent(Job[] newOrModified, string[] deleted)
        {
            m_context.EQueue.EnqueueEvent(new Event(() => UpdateJobs(newOrModified, deleted)));
        }

        private static string TimeSpanToString(TimeSpan ts)
        {
            // These two extremes are shown as an empty cell instead of their very long text form.
            if (ts == TimeSpan.MinValue || ts == TimeSpan.MaxValue)
                return "";
            return ts.ToString();
        }

        #endregion

        #region Private Variables
        private IJobQueueController m_jobStorage;
        #endregion
    }
}
