using System;
using System.Linq;

using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.Statistics;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The statistics that the farm gathers of its jobs, workers and repository, and the custom reports on them.
    /// </summary>
    public class StatisticsStorage
    {
        private readonly MongoGenericStorage<CustomStatsReportInfo> m_reports;

        public StatisticsStorage( MongoDatabase database )
        {
            JobEntries = new StatisticsEntries<JobEntry>( database, "JobStatistics" );
            SlaveEntries = new StatisticsEntries<SlaveEntry>( database, "SlaveStatistics" );
            ActiveSlaveStatistics = new StatisticsEntries<ActiveSlaveStatistics>( database, "ActiveSlaveStatistics" );
            RepositoryEntries = new StatisticsEntries<RepositoryEntry>( database, "RepositoryStatistics" );
            m_reports = new MongoGenericStorage<CustomStatsReportInfo>( database, "StatisticsReports" );
        }

        public StatisticsEntries<JobEntry> JobEntries { get; }

        public StatisticsEntries<SlaveEntry> SlaveEntries { get; }

        public StatisticsEntries<ActiveSlaveStatistics> ActiveSlaveStatistics { get; }

        public StatisticsEntries<RepositoryEntry> RepositoryEntries { get; }

        public CustomStatsReportInfo[] GetStatsReports()
        {
            return m_reports.GetAll().ToArray();
        }

        public void SaveStatsReport( CustomStatsReportInfo report )
        {
            m_reports.Save( report.Name, report );
        }

        public void DeleteStatsReport( string name )
        {
            m_reports.Delete( name );
        }
    }

    /// <summary>
    /// The samples of one kind of statistics.
    /// </summary>
    public class StatisticsEntries<T> where T : StatisticsEntry
    {
        private readonly MongoGenericStorage<T> m_entries;

        public StatisticsEntries( MongoDatabase database, string collectionName )
        {
            m_entries = new MongoGenericStorage<T>( database, collectionName );
        }

        /// <summary>
        /// Stores the sample; one without an ID is given a new one.
        /// </summary>
        public void Save( T entry )
        {
            entry.ID = string.IsNullOrEmpty( entry.ID ) ? Guid.NewGuid().ToString( "N" ) : entry.ID;
            m_entries.Save( entry.ID, entry );
        }

        /// <summary>
        /// The samples taken in the range, oldest first.
        /// </summary>
        public T[] Get( DateTimeModel range )
        {
            return m_entries.GetAll().Where( e => range.Contains( e.EntryTime ) ).OrderBy( e => e.EntryTime ).ToArray();
        }

        /// <summary>
        /// Deletes the samples taken in the range.
        /// </summary>
        public void Delete( DateTimeModel range )
        {
            foreach( T entry in Get( range ) )
            {
                m_entries.Delete( entry.ID );
            }
        }
    }
}
