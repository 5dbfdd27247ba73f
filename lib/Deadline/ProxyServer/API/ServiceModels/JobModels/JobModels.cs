using System;

using Deadline.Jobs;
using Deadline.Reports;

namespace Deadline.ProxyServer.API.ServiceModels.JobModels
{
    public class JobTaskModel
    {
        public Job Job { get; set; }
        public Task[] Tasks { get; set; } = new Task[0];
    }

    public class JobReportModel
    {
        public Report Report { get; set; }
    }

    /// <summary>
    /// A requeue report written through the file routes.
    /// </summary>
    public class JobReportModelFs : JobReportModel
    {
    }

    /// <summary>
    /// Asks for the queue of the worker named.
    /// </summary>
    public class JobQueueEntryModel
    {
        public string SlaveName { get; set; } = "";
    }

    /// <summary>
    /// New frames or output of a job.
    /// </summary>
    public class JobUpdateModel
    {
        public string JobID { get; set; } = "";
        public string Frames { get; set; } = "";
        public string[] OutputDirectories { get; set; } = new string[0];
        public string[] OutputFileNames { get; set; } = new string[0];
    }

    /// <summary>
    /// In: the time of the caller's last look (Since). Out: the jobs saved and the ids of the jobs deleted since
    /// then, and the time to give next (Since).
    /// </summary>
    public class ModifiedJobsModel
    {
        public DateTime Since { get; set; }
        public Job[] Jobs { get; set; } = new Job[0];
        public string[] DeletedJobIDs { get; set; } = new string[0];
    }

    /// <summary>
    /// Deleted jobs that are marked for purge.
    /// </summary>
    public class DeletedJobsBatchModel
    {
        public Job[] Jobs { get; set; } = new Job[0];
    }

    /// <summary>
    /// The archives written, relative to the repository.
    /// </summary>
    public class JobStreamModel
    {
        public string[] Archives { get; set; } = new string[0];
    }

    public class JobAuxiliaryModel
    {
        public string[] PurgedJobIDs { get; set; } = new string[0];
    }
}
