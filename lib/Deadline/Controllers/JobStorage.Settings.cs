using System;
using System.Collections.Generic;

using Deadline.Jobs;
using Deadline.Reports;

namespace Deadline.Controllers
{
    public partial class JobStorage
    {
        /// <summary>
        /// Moves the jobs in a renamed pool (or secondary pool) or group to its new name (old name to new name).
        /// </summary>
        public void RenamePoolsAndGroups( IReadOnlyDictionary<string, string> pools, IReadOnlyDictionary<string, string> groups )
        {
            foreach( Job job in GetJobs() )
            {
                string pool = pools.GetValueOrDefault( job.JobPool, job.JobPool );
                string secondaryPool = pools.GetValueOrDefault( job.JobSecondaryPool, job.JobSecondaryPool );
                string group = groups.GetValueOrDefault( job.JobGroup, job.JobGroup );
                if( pool != job.JobPool || secondaryPool != job.JobSecondaryPool || group != job.JobGroup )
                {
                    job.JobPool = pool;
                    job.JobSecondaryPool = secondaryPool;
                    job.JobGroup = group;
                    SaveJob( job );
                }
            }
        }

        /// <summary>
        /// Deletes the reports older than the time; returns how many.
        /// </summary>
        public long PurgeReports( DateTime before )
        {
            long purged = 0;
            foreach( Report report in m_reports.GetAll() )
            {
                if( report.DateTime < before && m_reports.Delete( report.ID ) )
                {
                    purged++;
                }
            }
            return purged;
        }
    }
}
