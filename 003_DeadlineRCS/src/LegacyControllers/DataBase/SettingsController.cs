/*
 * Maps repository settings and maintenance bookkeeping onto HTTP routes under /db/settings. Every
 * action is a one-line call to the inherited LegacyService whose result is returned as the
 * response. Reads such as pools, groups, network settings, power management and monitor layouts
 * pass an invalidateCache query flag through, and saves arrive as JSON bodies on POST routes.
 * Pending job scan, repository repair, house cleaning and thermal shutdown each get start, finish
 * and heartbeat routes keyed by a machine name in the path. The class declares no fields, so any
 * state linking those calls lives behind the service.
 */
using System;
using Deadline.Configuration;
using Deadline.Monitor;
using Deadline.Pools;
using Deadline.PowerMgmt;
using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.ProxyServer.API.ServiceModels.SettingModels;
using Deadline.Reports;
using Deadline.Scheduling;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/settings")]
    public class SettingsController : BaseLegacyController
    {
        /// <summary>
        /// This updates the primary balancer from "old" to "new" through a GET, so the request
        /// carries a side effect.
        /// </summary>
        [Route("balancer/primary")]
        [HttpGet]
        public bool UpdatePrimaryBalancer()
        {
            // Query values are read by hand instead of through bound parameters. A missing key
            // yields null and a repeated key yields its values joined with commas, and both
            // strings go to the service unchecked.
            string @old = Request.Query["old"];
            string @new = Request.Query["new"];

            return LegacyService.UpdatePrimaryBalancer(@old, @new);
        }

        /// <summary>
        /// invalidateCache is a query flag passed straight to the service, as in
        /// powermanagement?invalidateCache=true.
        /// </summary>
        [Route("powermanagement")]
        [HttpGet]
        public PowerManagementOptions GetPowerManagementOptions(bool invalidateCache)
        {
            return LegacyService.GetPowerManagementOptions(invalidateCache);
        }

        /// <summary>
        /// machineName binds from the path segment and lastCheck from the query string, as in
        /// /db/settings/pending/job/finish/node1?lastCheck=true.
        /// </summary>
        [Route("pending/job/finish/{machineName}")]
        [HttpGet]
        public bool FinishPendingJobScan(string machineName, bool lastCheck)
        {
            return LegacyService.FinishPendingJobScan(machineName, lastCheck);
        }

        [Route("pending/job/start/{machineName}")]
        [HttpGet]
        public bool StartPendingJobScan(string machineName)
        {
            return LegacyService.StartPendingJobScan(machineName);
        }

        /// <summary>
        /// Forwards the machine name from the path to the service's repository-repair heartbeat
        /// setter.
        /// </summary>
        [Route("repository/repair/set/{machineName}")]
        [HttpGet]
        public bool SetLastRepositoryRepairHeartbeat(string machineName)
        {
            return LegacyService.SetLastRepositoryRepairHeartBeat(machineName);
        }

        [Route("collections/pools")]
        [HttpGet]
        public PoolCollections GetPoolCollections(bool invalidateCache)
        {
            return LegacyService.GetPoolCollections(invalidateCache);
        }

        /// <summary>
        /// Groups come back as the same PoolCollections type used for pools, but through a separate
        /// service call.
        /// </summary>
        [Route("collections/groups")]
        [HttpGet]
        public PoolCollections GetGroupCollections(bool invalidateCache)
        {
            return LegacyService.GetGroupCollections(invalidateCache);
        }

        [Route("lockentries")]
        [HttpGet]
        public LockEntries GetLockEntries()
        {
            return LegacyService.GetLockEntries();
        }

        /// <summary>
        /// eventorderset below takes the same string array shape, sent in a POST body.
        /// </summary>
        [Route("eventorderget")]
        [HttpGet]
        public string[] GetEventOrder()
        {
            return LegacyService.GetEventOrder();
        }

        [Route("connected")]
        [HttpGet]
        public bool IsConnectedToDatabase()
        {
            return LegacyService.IsConnectedToDatabase();
        }

        /// <summary>
        /// fields is a raw query string passed through unparsed; this layer does not interpret it.
        /// </summary>
        [Route("network")]
        [HttpGet]
        public DeadlineNetworkSettings GetNetworkSettings(string fields, bool invalidateCache)
        {
            return LegacyService.GetNetworkSettings(fields, invalidateCache);
        }

        [Route("version")]
        [HttpGet]
        public RepositoryVersionModel GetVersions()
        {
            return LegacyService.GetVersions();
        }

        /// <summary>
        /// These UBL routes run their words together (ubllimitget, ubllimitset, checkoutubllimit,
        /// returnubllimit), unlike the slash-separated routes elsewhere, so clients must use the
        /// names exactly.
        /// </summary>
        [Route("ubllimitget")]
        [HttpGet]
        public int GetUBLLimit()
        {
            return LegacyService.GetUBLLimit();
        }

        /// <summary>
        /// The route placeholder is named slaveName here, and it must match the method parameter
        /// name for the path value to bind.
        /// </summary>
        [Route("house/cleaning/set/{slaveName}")]
        [HttpGet]
        public bool SetLastHouseCleaningHeartBeat(string slaveName)
        {
            return LegacyService.SetLastHouseCleaningHeartBeat(slaveName);
        }

        [Route("pending/job/set/{slaveName}")]
        [HttpGet]
        public bool SetLastPendingJobHeartBeat(string slaveName)
        {
            return LegacyService.SetLastPendingJobHeartBeat(slaveName);
        }

        /// <summary>
        /// The time comes from the service, not from this server's own clock.
        /// </summary>
        [Route("serverdatetime")]
        [HttpGet]
        public DateTime GetRepositoryDateTime()
        {
            return LegacyService.GetRepositoryDateTime();
        }

        /// <summary>
        /// Start takes only the machine name, while the matching finish route also takes a
        /// lastCheck query flag.
        /// </summary>
        [Route("thermalshutdown/start/{machineName}")]
        [HttpGet]
        public bool StartThermalShutdown(string machineName)
        {
            return LegacyService.StartThermalShutdown(machineName);
        }

        [Route("thermalshutdown/finish/{machineName}")]
        [HttpGet]
        public bool FinishThermalShutdown(string machineName, bool lastCheck)
        {
            return LegacyService.FinishThermalShutdown(machineName, lastCheck);
        }

        [Route("repository/repair/start/{machineName}")]
        [HttpGet]
        public bool StartRepositoryRepair(string machineName)
        {
            return LegacyService.StartRepositoryRepair(machineName);
        }

        [Route("repository/repair/finish/{machineName}")]
        [HttpGet]
        public bool FinishRepositoryRepair(string machineName, bool lastCheck)
        {
            return LegacyService.FinishRepositoryRepair(machineName, lastCheck);
        }

        /// <summary>
        /// slaveName has no route placeholder, so it comes from the query string, as in
        /// checkoutubllimit?slaveName=node1.
        /// </summary>
        [Route("checkoutubllimit")]
        [HttpGet]
        public bool CheckoutUBLLimit(string slaveName)
        {
            return LegacyService.CheckoutUBLLimit(slaveName);
        }

        /// <summary>
        /// Uses the same service call as the connected route, so both routes report the same value.
        /// </summary>
        [Route("db/available/connections")]
        [HttpGet]
        public bool IsDBConnectionAvailable()
        {
            return LegacyService.IsConnectedToDatabase();
        }

        [Route("db/connection")]
        [HttpGet]
        public string GetDatabaseConnectionString()
        {
            return LegacyService.GetDatabaseConnectionString();
        }

        [Route("db/connections")]
        [HttpGet]
        public int GetAvailableDatabaseConnections()
        {
            return LegacyService.GetAvailableDatabaseConnections();
        }

        [Route("db/statistics")]
        [HttpGet]
        public string GetDatabaseStatisticsString()
        {
            return LegacyService.GetDatabaseStatisticsString();
        }

        /// <summary>
        /// House cleaning follows the same start, finish and heartbeat route pattern as pending job
        /// scans, but its heartbeat route uses slaveName instead of machineName.
        /// </summary>
        [Route("house/cleaning/start/{machineName}")]
        [HttpGet]
        public bool StartHouseCleaning(string machineName)
        {
            return LegacyService.StartHouseCleaning(machineName);
        }

        [Route("house/cleaning/finish/{machineName}")]
        [HttpGet]
        public bool FinishHouseCleaning(string machineName, bool lastCheck)
        {
            return LegacyService.FinishHouseCleaning(machineName, lastCheck);
        }

        /// <summary>
        /// The cutoff arrives as a DateTimeModel in the body, and the service's long result is
        /// returned as the response.
        /// </summary>
        [Route("reports/purge")]
        [HttpPost]
        public long PurgeDatabase([FromBody] DateTimeModel dateTimeModel)
        {
            return LegacyService.PurgeDatabase(dateTimeModel);
        }

        [Route("eventorderset")]
        [HttpPost]
        public bool SetEventOrder([FromBody] string[] eventNameOrder)
        {
            return LegacyService.SetEventOrder(eventNameOrder);
        }

        /// <summary>
        /// Groups and pools are saved through separate service calls, even though both take
        /// PoolCollections.
        /// </summary>
        [Route("collections/groups/save")]
        [HttpPost]
        public bool SaveGroupCollections([FromBody] PoolCollections groups)
        {
            return LegacyService.SaveGroupCollections(groups);
        }

        [Route("collections/pools/save")]
        [HttpPost]
        public bool SavePoolCollections([FromBody] PoolCollections pools)
        {
            return LegacyService.SavePoolCollections(pools);
        }

        [Route("monitor/layouts")]
        [HttpGet]
        public MonitorLayoutCollection GetMonitorLayouts(bool invalidateCache)
        {
            return LegacyService.GetMonitorLayouts(invalidateCache);
        }

        /// <summary>
        /// maxEntries comes from the query string and entries from the body, and the service call
        /// takes them in reverse order, entries first.
        /// </summary>
        [Route("repository/history/save")]
        [HttpPost]
        public bool AddRepositoryHistoryEntries(int maxEntries, [FromBody] HistoryEntry[] entries)
        {
            return LegacyService.AddRepositoryHistoryEntries(entries, maxEntries);
        }

        [Route("thermalshutdown/set/{machineName}")]
        [HttpGet]
        public bool SetLastThermalShutdownHeartBeat(string machineName)
        {
            return LegacyService.SetLastThermalShutdownHeartBeat(machineName);
        }

        [Route("repository/history")]
        [HttpGet]
        public HistoryCollection GetRepositoryHistory()
        {
            return LegacyService.GetRepositoryHistory();
        }

        [Route("monitor/layouts/save")]
        [HttpPost]
        public bool SaveMonitorLayouts([FromBody] MonitorLayoutCollection layouts)
        {
            return LegacyService.SaveMonitorLayouts(layouts);
        }

        /// <summary>
        /// As with checkoutubllimit, slaveName is read from the query string.
        /// </summary>
        [Route("returnubllimit")]
        [HttpGet]
        public bool ReturnUBLLimit(string slaveName)
        {
            return LegacyService.ReturnUBLLimit(slaveName);
        }

        /// <summary>
        /// The body must be a bare JSON number such as 25, since the whole body binds to the int.
        /// </summary>
        [Route("ubllimitset")]
        [HttpPost]
        public bool SetUBLLimit([FromBody] int limit)
        {
            return LegacyService.SetUBLLimit(limit);
        }

        /// <summary>
        /// GET and POST share the netfilters route, and the HTTP method alone chooses between
        /// reading and saving.
        /// </summary>
        [Route("netfilters")]
        [HttpGet]
        public DeadlineNetworkFilters GetNetworkFilters()
        {
            return LegacyService.GetNetworkFilters();
        }

        [Route("netfilters")]
        [HttpPost]
        public bool SaveNetworkFilters([FromBody] DeadlineNetworkFilters filters)
        {
            return LegacyService.SaveNetworkFilters(filters);
        }

        [Route("network/save")]
        [HttpPost]
        public bool SaveNetworkSettings([FromBody] DeadlineNetworkSettings networkSettings)
        {
            return LegacyService.SaveNetworkSettings(networkSettings);
        }

        /// <summary>
        /// Power management history uses the same HistoryCollection type as repository history, but
        /// through a separate service call.
        /// </summary>
        [Route("powermanagement/history")]
        [HttpGet]
        public HistoryCollection GetPowerManagementHistory()
        {
            return LegacyService.GetPowerManagementHistory();
        }

        [Route("powermanagement/options/save")]
        [HttpPost]
        public bool SavePowerManagementOptions([FromBody] PowerManagementOptions powerManagementOptions)
        {
            return LegacyService.SavePowerManagementOptions(powerManagementOptions);
        }

        /// <summary>
        /// As in repository/history/save, maxEntries is a query value and the entries come from the
        /// body, and the two are passed to the service in reverse order.
        /// </summary>
        [Route("powermanagement/save")]
        [HttpPost]
        public bool AddPowerManagementHistoryEntries(int maxEntries, [FromBody] HistoryEntry[] entries)
        {
            return LegacyService.AddPowerManagementHistoryEntries(entries, maxEntries);
        }
    }
}
