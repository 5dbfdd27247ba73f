/*
 * Exposes job, task, report, history and event-queue operations under /db/jobs as HTTP endpoints,
 * with nearly every action a pass-through to LegacyService. Route, query and body values are bound
 * by ASP.NET Core and handed on, often in a different order: the body argument usually comes first
 * in the LegacyService call. A handful of actions read the query string themselves through
 * HttpContext and parse numbers, booleans and TaskStatus or ReportType values by hand. Those
 * actions follow stricter rules than bound parameters: a bad number or boolean throws instead of
 * falling back to a default.
 */
using System;
using Deadline.Events;
using Deadline.Jobs;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.JobModels;
using Deadline.ProxyServer.API.ServiceModels.TaskModel;
using Deadline.Reports;
using Deadline.StorageDB.InternalClasses;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Task = Deadline.Jobs.Task;
using TaskStatus = Deadline.Jobs.TaskStatus;

namespace DeadlineRCS.LegacyControllers.DataBase;

[ApiController]
[Route("/db/jobs")]
public class JobsController:BaseLegacyController
{
    /// <summary>
    /// Route values {jobID} and {taskID} bind to jobId and taskId because route binding ignores
    /// case; invalidateCache comes from the query and is false when absent.
    /// </summary>
    [Route("{jobID}/task/{taskID}")]
    [HttpGet()]
    public Task GetTask(string jobId, string taskId, bool invalidateCache)
    {
        return LegacyService.GetTask(jobId, taskId, invalidateCache);
    }
    
    /// <summary>
    /// A missing maximum binds as 0 and is passed on as is; transactionID is forwarded untouched
    /// here and in every other batch query.
    /// </summary>
    [Route("events/queueentries")]
    [HttpGet()]
    public DataBatch<JobEventQueueEntry> GetNextJobEventQueueEntries(int maximum, string transactionID)
    {
        return LegacyService.GetNextJobEventQueueEntries(maximum, transactionID);
    }

    [Route("ids")]
    [HttpGet()]
    public DataBatch<string> GetJobIds(bool invalidateCache, string transactionID)
    {
        return LegacyService.GetJobIds(invalidateCache, transactionID);
    }

    /// <summary>
    /// A null result is written by ASP.NET Core's default formatters as 204 No Content rather than
    /// a JSON null; the same applies to GetJob and SaveJobs.
    /// </summary>
    [Route("chooser/stub/{jobID}")]
    [HttpGet()]
    public Internal_JobChooserStub? GetJobChooserStub(string jobID)
    {
        return LegacyService.GetJobChooserStub(jobID);
    }

    [Route("{jobID}")]
    [HttpGet()]
    public Job? GetJob(string jobID, string fields, bool invalidateCache)
    {
        return LegacyService.GetJob(jobID, fields, invalidateCache);
    }
    
    [Route("{jobID}/tasks")]
    [HttpGet()]
    public DataBatch<Task> GetTasks(string jobID, string fields, bool invalidateCache, string transactionID)
    {
        return LegacyService.GetTasks(jobID, fields, invalidateCache, transactionID);
    }

    /// <summary>
    /// With no Route of its own, this action answers POST /db/jobs; the job ids come from the JSON
    /// body and fields, invalidateCache and transactionID from the query.
    /// </summary>
    [HttpPost()]
    public DataBatch<Job> GetJobs(string fields, bool invalidateCache, string transactionID, [FromBody]string[] jobIds)
    {
        return LegacyService.GetJobs(jobIds, fields, invalidateCache, transactionID);
    }

    /// <summary>
    /// currentDateTime stays a raw query string here; no date parsing happens in this controller.
    /// </summary>
    [Route("tasks/update")]
    [HttpPost()]
    public JobStatus UpdateTasks(string jobID, bool autoUpdate, string currentDateTime, [FromBody]Task[] tasks)
    {
        return LegacyService.UpdateTasks(tasks, jobID, autoUpdate, currentDateTime);
    }
    
    [Route("tasks/save")]
    [HttpPost()]
    public JobStatus SaveJobTasks([FromBody]JobTaskModel data)
    {
        return LegacyService.SaveJobTasks(data);
    }

    [Route("tasks/renderinfo")]
    [HttpPost()]
    public bool AppendTaskRenderInfo([FromBody]TaskProgressModel data)
    {
        return LegacyService.AppendTaskRenderInfo(data);
    }

    [Route("state")]
    [HttpPost()]
    public DataBatch<Job> GetJobsInState(string fields, string transactionID, [FromBody]JobStatus[] statuses)
    {
        return LegacyService.GetJobsInState(statuses, fields, transactionID);
    }

    [Route("reports/collections/delete")]
    [HttpPost()]
    public bool DeleteJobReportCollections([FromBody]string[] jobIds)
    {
        return LegacyService.DeleteJobReportCollections(jobIds);
    }

    [Route("modified")]
    [HttpPost()]
    public ModifiedJobsModel GetModifiedJobs(bool invalidateCache, string transactionID, [FromBody]ModifiedJobsModel data)
    {
        return LegacyService.GetModifiedJobs(data, invalidateCache, transactionID);
    }

    [Route("tasks/progress/update")]
    [HttpPost()]
    public bool UpdateTaskProgress([FromBody]TaskProgressModel data)
    {
        return LegacyService.UpdateTaskProgress(data);
    }
    
    [Route("reports/add")]
    [HttpPost()]
    public bool AddJobReport([FromBody]JobReportModel data)
    {
        return LegacyService.AddJobReport(data);
    }
    
    [Route("report/collections")]
    [HttpPost()]
    public DataBatch<JobReportCollection> GetJobReportsList(string transactionID, [FromBody]string[] jobIds)
    {
        return LegacyService.GetJobReportsList(jobIds, transactionID);
    }
    
    [Route("{jobID}/tasks/status/change")]
    [HttpPost()]
    public JobStatus ChangeTaskStatus(string jobID, [FromBody]Task task)
    {
        // A status that is present but not numeric makes int.Parse throw, so status=abc fails the
        // request instead of becoming Queued.
        int status = HttpContext.Request.Query.ContainsKey("status") ? int.Parse(HttpContext.Request.Query["status"]!) : -1;
        
        // Any number that is not a defined TaskStatus, including the -1 default, is sent on as
        // Queued. A missing slaveName passes a null despite the null-forgiving operator.
        return LegacyService.ChangeTaskStatus(task, jobID, Enum.IsDefined(typeof(TaskStatus), status) ? (TaskStatus)status : TaskStatus.Queued, HttpContext.Request.Query["slaveName"]!);
    }

    [Route("queue/entries")]
    [HttpPost()]
    public DataBatch<Internal_JobQueueEntry> GetJobQueueEntries(string transactionID, [FromBody]JobQueueEntryModel data)
    {
        return LegacyService.GetJobQueueEntries(data, transactionID);
    }
    
    [Route("tasks/dequeue/next")]
    [HttpPost()]
    public TaskDequeueModel DequeueNextTask([FromBody]TaskDequeueModel data)
    {
        return LegacyService.DequeueNextTask(data);
    }

    [Route("deleted")]
    [HttpPost()]
    public DataBatch<Job> PostDeletedJobs(string fields, string transactionID, [FromBody]string[] jobIds)
    {
        return LegacyService.PostDeletedJobs(jobIds, fields, transactionID);
    }

    /// <summary>
    /// With no maxEntries in the query, -1 is passed on; entries may be null when the body is
    /// empty, and that null is forwarded unchanged, as in AddJobHistoryEntries.
    /// </summary>
    [Route("history/set")]
    [HttpPost()]
    public bool SetJobHistoryEntries(string jobId, int maxEntries = -1, [FromBody] HistoryEntry[]? entries = null)
    {
        return LegacyService.SetJobHistoryEntries(entries, jobId, maxEntries);
    }

    [Route("history/add")]
    [HttpPost()]
    public bool AddJobHistoryEntries(string jobId, int maxEntries = -1, [FromBody] HistoryEntry[]? entries = null)
    {
        return LegacyService.AddJobHistoryEntries(entries, jobId, maxEntries);
    }

    /// <summary>
    /// The body is bound as a single JSON string, so the client sends a quoted value such as
    /// "job1", not bare text.
    /// </summary>
    [Route("markpurge")]
    [HttpPost()]
    public bool MarkDeletedJobForPurge([FromBody]string jobID)
    {
        return LegacyService.MarkDeletedJobForPurge(jobID);
    }

    /// <summary>
    /// reports may be null and is passed on as null.
    /// </summary>
    [Route("reports/delete")]
    [HttpPost()]
    public bool DeleteJobReports(string jobId, [FromBody] Report[]? reports)
    {
        return LegacyService.DeleteJobReports(reports, jobId);
    }

    [Route("deleted/purge")]
    [HttpPost()]
    public bool PurgeDeletedJobs([FromBody]string[] jobIds)
    {
        return LegacyService.PurgeDeletedJobs(jobIds);
    }

    [Route("delete")]
    [HttpPost()]
    public bool DeleteJobs([FromBody]string[] jobIds)
    {
        return LegacyService.DeleteJobs(jobIds);
    }

    [Route("properties/update")]
    [HttpPost()]
    public bool UpdateJobProperties([FromBody]Job job)
    {
        return LegacyService.UpdateJobProperties(job);
    }

    [Route("reports/update")]
    [HttpPost()]
    public bool AddExistingJobReport([FromBody]JobReportModel data)
    {
        return LegacyService.AddExistingJobReport(data);
    }

    [Route("unsubmitted/ids")]
    [HttpGet]
    public DataBatch<string> GetUnsubmittedJobIds(string transactionID)
    {
        return LegacyService.GetUnsubmittedJobIds(transactionID);
    }

    [Route("unsubmitted/list")]
    [HttpGet()]
    public DataBatch<Job> GetUnsubmittedJobs(string transactionID)
    {
        return LegacyService.GetUnsubmittedJobs(transactionID);
    }
    
    /// <summary>
    /// This resolves to /db/jobs/save, distinct from /db/environment/save.
    /// </summary>
    [Route("save")]
    [HttpPost]
    public Job[]? SaveJobs([FromBody]Job[] jobs)
    {
        return LegacyService.SaveJobs(jobs);
    }
    
    [Route("mark/submitted")]
    [HttpPost]
    public bool MarkJobAsSubmitted([FromBody]Job job)
    {
        return LegacyService.MarkJobAsSubmitted(job);
    }

    [Route("events/queueentries/delete")]
    [HttpPost()]
    public bool DeleteJobEventQueueEntries([FromBody]JobEventQueueEntry[] entries)
    {
        return LegacyService.DeleteJobEventQueueEntries(entries);
    }
    
    [Route("events/queueentries/save")]
    [HttpPost()]
    public bool AddJobEventQueueEntries([FromBody]JobEventQueueEntry[] entries)
    {
        return LegacyService.AddJobEventQueueEntries(entries);
    }

    /// <summary>
    /// The class prefix is added to this route, giving the full path /db/jobs/jobs/deletedBatch.
    /// </summary>
    [Route("jobs/deletedBatch")]
    [HttpGet()]
    public DeletedJobsBatchModel GetDeletedJobsBatch()
    {
        return LegacyService.GetDeletedJobsBatch();
    }
    
    [Route("maintenanceframe/update")]
    [HttpPost()]
    public bool UpdateMaintenanceJobFrames([FromBody]JobUpdateModel data)
    {
        return LegacyService.UpdateMaintenanceJobFrames(data);
    }

    [Route("output/update")]
    [HttpPost()]
    public bool UpdateJobOutput([FromBody]JobUpdateModel data)
    {
        return LegacyService.UpdateJobOutput(data);
    }

    [Route("submissiondate/update")]
    [HttpPost()]
    public bool UpdateJobSubmissionDate([FromBody]Job job)
    {
        return LegacyService.UpdateJobSubmissionDate(job);
    }
    
    [Route("tasks/delete")]
    [HttpPost()]
    public bool DeleteTasks([FromBody]string[] jobIds)
    {
        return LegacyService.DeleteTasks(jobIds);
    }

    [Route("tasks/modifyjobscript")]
    [HttpPost()]
    public bool ModifyJobScriptTasks([FromBody]JobTaskModel data)
    {
        return LegacyService.ModifyJobScriptTasks(data);
    }
    
    [Route("tasks/updateprops")]
    [HttpPost]
    public bool UpdateTaskProperties(string jobID, [FromBody]Task[] tasks)
    {
        return LegacyService.UpdateTaskProperties(tasks, jobID);
    }

    /// <summary>
    /// frame comes from the query and is 0 when absent.
    /// </summary>
    [Route("tileframe/update")]
    [HttpPost]
    public bool UpdateTileJobFrame(int frame, [FromBody]Job job)
    {
        return LegacyService.UpdateTileJobFrame(job, frame);
    }
    
    [Route("tileoutput/update")]
    [HttpPost()]
    public bool UpdateJobTileOutput([FromBody]JobUpdateModel data)
    {
        return LegacyService.UpdateJobTileOutput(data);
    }

    [Route("undelete")]
    [HttpPost()]
    public bool UndeleteJobs([FromBody]Job[] jobs)
    {
        return LegacyService.UndeleteJobs(jobs);
    }
    
    /// <summary>
    /// jobID comes from the route and the string array from the body; LegacyService receives the
    /// array first.
    /// </summary>
    [Route("addaux/{jobID}")]
    [HttpPost()]
    public bool AddAuxiliaryFile(string jobID, [FromBody]string[] data)
    {
        return LegacyService.AddAuxiliaryFile(data, jobID);
    }

    [Route("badslaves/set")]
    [HttpPost()]
    public bool AddBadSlavesForJob(string jobID, [FromBody]string[] slaveNames)
    {
        return LegacyService.AddBadSlavesForJob(slaveNames, jobID);
    }
    
    /// <summary>
    /// This action forwards to LegacyService.DeleteBadSlaveForJob, and the whole list of names goes
    /// in one call.
    /// </summary>
    [Route("badslaves/delete")]
    [HttpPost()]
    public bool DeleteBadSlavesForJob(string jobID, [FromBody]string[] slaveNames)
    {
        return LegacyService.DeleteBadSlaveForJob(slaveNames, jobID);
    }

    [Route("deleted/ids")]
    [HttpGet()]
    public DataBatch<string> GetDeletedJobIDs(string transactionID)
    {
        return LegacyService.GetDeletedJobIDs(transactionID);
    }

    [Route("exist/{jobID}")]
    [HttpGet]
    public bool JobExists(string jobID)
    {
        return LegacyService.JobExists(jobID);
    }
    
    [Route("groups/purge")]
    [HttpPost()]
    public bool PurgeGroupsFromJobs([FromBody]string[] groups)
    {
        // If replacement is missing, the conversion from StringValues yields null despite the
        // null-forgiving operator; if the key is repeated, the values are joined with commas, so
        // replacement=a&replacement=b gives "a,b".
        string replacementGroup = HttpContext.Request.Query["replacement"]!;
        return LegacyService.PurgeGroupsFromJobs(groups, replacementGroup);
    }

    [Route("pools/purge")]
    [HttpPost()]
    public bool PurgePoolsFromJobs([FromBody]string[] pools)
    {
        // The replacement value follows the same rules as in PurgeGroupsFromJobs: null when
        // absent, comma-joined when repeated.
        string replacementPool = HttpContext.Request.Query["replacement"]!;
        return LegacyService.PurgePoolsFromJobs(pools, replacementPool);
    }
    
    [Route("reports/collections/ids")]
    [HttpGet()]
    public DataBatch<string> GetJobReportsIds(string transactionID)
    {
        return LegacyService.GetJobReportsIds(transactionID);
    }
    
    /// <summary>
    /// A GET request triggers the purge; maximum is 0 when it is absent from the query, and the
    /// count comes back as the response.
    /// </summary>
    [Route("reports/purge")]
    [HttpGet()]
    public int PurgeDeletedJobReports(int maximum)
    {
        return LegacyService.PurgeDeletedJobReports(maximum);
    }
    
    [Route("reports/type/{jobID}")]
    [HttpGet()]
    public bool DeleteJobReportsByType(string jobId)
    {
        // A non-numeric reportType throws; a missing one becomes -1.
        int reportType = HttpContext.Request.Query.ContainsKey("reportType") ? int.Parse(HttpContext.Request.Query["reportType"]!) : -1;
        // Any number that ReportType does not define returns false without calling LegacyService.
        return Enum.IsDefined(typeof(ReportType), reportType)
            ? LegacyService.DeleteJobReportsByType(jobId, (ReportType)reportType)
            : false;
    }

    [Route("{jobID}/tasks/status")]
    [HttpGet()]
    public DataBatch<Task> GetTasksByStatus(string jobID)
    {
        int status = HttpContext.Request.Query.ContainsKey("status") ? int.Parse(HttpContext.Request.Query["status"]!) : -1;

        // An unknown or missing status falls back to Queued, the same as in ChangeTaskStatus.
        TaskStatus taskStatus = Enum.IsDefined(typeof(TaskStatus), status) ? (TaskStatus)status : TaskStatus.Queued;
        
        // bool.Parse makes invalidateCache required here: a missing value throws
        // ArgumentNullException, while "yes" throws FormatException. Only "true" or "false" in any
        // letter case, with surrounding spaces allowed, are accepted.
        bool invalidateCache = bool.Parse(HttpContext.Request.Query["invalidateCache"]!);
        // A missing transactionID passes on as null.
        string transactionID = HttpContext.Request.Query["transactionID"]!;
        
        return LegacyService.GetTasksByStatus(jobID, taskStatus, invalidateCache, transactionID);
    }

    [Route("{jobID}/tasks/status/count")]
    [HttpGet()]
    public int GetTaskStatusCount(string jobID)
    {
        // Parsing matches GetTasksByStatus: a missing status becomes -1 and then Queued, and a
        // value that is not a number throws.
        int status = HttpContext.Request.Query.ContainsKey("status") ? int.Parse(HttpContext.Request.Query["status"]!) : -1;
        
        TaskStatus taskStatus = Enum.IsDefined(typeof(TaskStatus), status) ? (TaskStatus)status : TaskStatus.Queued;

        // invalidateCache must be present and read as true or false, as in GetTasksByStatus, or
        // the request throws.
        bool invalidateCache = bool.Parse(HttpContext.Request.Query["invalidateCache"]!);
        
        return LegacyService.GetTaskStatusCount(jobID, taskStatus, invalidateCache);
    }

    [Route("{jobID}/tasks/status/counts")]
    [HttpPost()]
    public TaskStatusCountModel GetTaskStatusCounts(string jobID, [FromBody]TaskStatusCountModel data)
    {
        // This action never reads a status from the query; the body model carries what is counted,
        // and invalidateCache is required and parsed strictly as above.
        bool invalidateCache = bool.Parse(HttpContext.Request.Query["invalidateCache"]!);
        
        // The model from the body goes to LegacyService first, and the model it returns becomes
        // the response.
        return LegacyService.GetTaskStatusCounts(data, jobID, invalidateCache);
    }
}
