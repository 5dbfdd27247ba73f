using System.Linq;

using Deadline.Controllers;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.Statistics;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/statistics: the statistics samples in the StatisticsStorage, read and deleted by time range (see
    /// DateTimeModel), and the custom statistics reports.
    /// </summary>
    public partial class ProxyWebService
    {
        private static StatisticsStorage StatisticsStorage => DataController.StatisticsStorage;

        public bool DeleteOldRepositoryStats( DateTimeModel dateTimeModel )
        {
            // Only the repository samples in the posted range are removed. The other statistics
            // kinds have their own Delete calls.
            StatisticsStorage.RepositoryEntries.Delete( dateTimeModel );
            return true;
        }

        public bool SaveActiveSlaveStatistics( ActiveSlaveStatistics stats )
        {
            StatisticsStorage.ActiveSlaveStatistics.Save( stats );
            return true;
        }

        public bool DeleteOldSlaveStats( DateTimeModel dateTimeModel )
        {
            StatisticsStorage.SlaveEntries.Delete( dateTimeModel );
            return true;
        }

        public bool SaveJobEntry( JobEntry jobEntry )
        {
            StatisticsStorage.JobEntries.Save( jobEntry );
            return true;
        }

        public bool DeleteOldActiveSlaveStatistics( DateTimeModel dateTimeModel )
        {
            StatisticsStorage.ActiveSlaveStatistics.Delete( dateTimeModel );
            return true;
        }

        public DataBatch<ActiveSlaveStatistics> PostGetActiveSlaveStatistics( string[] slaveNames, string transactionID )
        {
            // A new, default DateTimeModel is the range here. Null names keep every worker, and an
            // empty array keeps none.
            return Batch( StatisticsStorage.ActiveSlaveStatistics.Get( new DateTimeModel() ).Where( s => slaveNames == null || slaveNames.Contains( s.SlaveName ) ), transactionID );
        }

        public DataBatch<ActiveSlaveStatistics> GetActiveSlaveStatistics( DateTimeModel dateTimeModel, string transactionID )
        {
            return Batch( StatisticsStorage.ActiveSlaveStatistics.Get( dateTimeModel ), transactionID );
        }

        public DataBatch<JobEntry> GetJobStats( DateTimeModel dateTimeModel, string transactionID )
        {
            return Batch( StatisticsStorage.JobEntries.Get( dateTimeModel ), transactionID );
        }

        public bool DeleteOldJobStats( DateTimeModel dateTimeModel )
        {
            StatisticsStorage.JobEntries.Delete( dateTimeModel );
            return true;
        }

        public bool SaveRepositoryEntry( RepositoryEntry repoEntry )
        {
            StatisticsStorage.RepositoryEntries.Save( repoEntry );
            return true;
        }

        /// <summary>
        /// The samples in the range, one collection per worker.
        /// </summary>
        public DataBatch<SlaveEntryCollection> GetSlaveStats( DateTimeModel dateTimeModel, string transactionID )
        {
            // GroupBy keeps workers in order of their first entry and keeps entries in storage
            // order within each worker. For example, entries A1, B1, A2 give A:[A1, A2] and then
            // B:[B1].
            return Batch( StatisticsStorage.SlaveEntries.Get( dateTimeModel ).GroupBy( e => e.SlaveName )
                .Select( g => new SlaveEntryCollection { SlaveName = g.Key, Entries = g.ToList() } ), transactionID );
        }

        public bool SaveSlaveEntries( SlaveEntry[] slaveEntries )
        {
            return ForEach( slaveEntries, StatisticsStorage.SlaveEntries.Save );
        }

        public DataBatch<CustomStatsReportInfo> GetStatsReports( string[] reportNames, string transactionID )
        {
            // Null names keep every report, and posted names that match no report are ignored.
            // Matching is exact and case-sensitive.
            return Batch( StatisticsStorage.GetStatsReports().Where( r => reportNames == null || reportNames.Contains( r.Name ) ), transactionID );
        }

        public DataBatch<CustomStatsReportInfo> GetStatsReportsWithEmptyParams( string transactionID )
        {
            // Passes null, so every report is returned.
            return GetStatsReports( null, transactionID );
        }

        public bool DeleteStatsReports( string[] reportNames )
        {
            return ForEach( reportNames, StatisticsStorage.DeleteStatsReport );
        }

        public DataBatch<string> GetStatsReportNames( string transactionID )
        {
            // Names come in storage order, and duplicates are not removed.
            return Batch( StatisticsStorage.GetStatsReports().Select( r => r.Name ), transactionID );
        }

        public bool SaveStatsReports( CustomStatsReportInfo[] csrInfos )
        {
            return ForEach( csrInfos, StatisticsStorage.SaveStatsReport );
        }

        public DataBatch<RepositoryEntry> GetRepositoryStats( DateTimeModel dateTimeModel, string transactionID )
        {
            return Batch( StatisticsStorage.RepositoryEntries.Get( dateTimeModel ), transactionID );
        }
    }
}
