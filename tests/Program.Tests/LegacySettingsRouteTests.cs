using System.Net;
using System.Threading;

using FranticX;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The legacy routes of pulses, balancers, clouds, dash, remote connection servers, licence forwarders and
    /// repository settings, over HTTP.
    /// </summary>
    public class LegacySettingsRouteTests : IClassFixture<RcsProcess>
    {
        private const string True = "true";

        private readonly RcsProcess m_rcs;

        /// <summary>
        /// One process is shared by every test in this class, so state written by one test stays
        /// visible to the others. Each test uses its own names to keep them apart.
        /// </summary>
        public LegacySettingsRouteTests( RcsProcess rcs )
        {
            m_rcs = rcs;
        }

        /// <summary>
        /// Compares status and body together, so a failure shows both.
        /// </summary>
        private void Ok( string expected, (HttpStatusCode Status, string Body) response )
        {
            Assert.Equal( (HttpStatusCode.OK, expected), response );
        }

        [Fact]
        public void PulseSettingsHaveNoPrimaryUntilOneIsMarked()
        {
            Ok( True, m_rcs.Post( "/db/pulse/settings/save", "[{\"Name\":\"p1\"}]" ) );
            // With no Pulse marked primary, the route answers 200 with an empty body, not 404.
            Ok( "", m_rcs.Get( "/db/pulse/primary/settings" ) );
            Ok( True, m_rcs.Post( "/db/pulse/settings/save", "[{\"Name\":\"p1\",\"PrimaryPulse\":true}]" ) );
            Assert.Contains( "\"Name\":\"p1\"", m_rcs.Get( "/db/pulse/primary/settings" ).Body );
            // With maxEntries=1 only the last entry is kept, so the report must hold exactly one
            // entry: "b".
            Ok( True, m_rcs.Post( "/db/pulse/history?pulsName=p1&maxEntries=1", "[{\"Entry\":\"a\"},{\"Entry\":\"b\"}]" ) );
            Assert.Matches( "\"Entries\":\\[\\{[^}]*\"Entry\":\"b\"\\}\\]", m_rcs.Get( "/db/pulse/report/p1" ).Body );
            // An unknown Pulse answers "false" rather than an error status.
            Ok( "false", m_rcs.Get( "/db/pulse/exist/p2" ) );
        }

        [Fact]
        public void BalancerInfosAreSavedAndThePrimaryMoves()
        {
            Ok( True, m_rcs.Post( "/db/balancers/infos/save", "[{\"Name\":\"b1\"}]" ) );
            Ok( True, m_rcs.Post( "/db/balancers/settings/save", "[{\"Name\":\"b1\",\"PrimaryBalancer\":true},{\"Name\":\"b2\"}]" ) );
            Assert.Contains( "\"Name\":\"b1\"", m_rcs.Post( "/db/balancers/infos", "[\"b1\"]" ).Body );
            // The move succeeds only when "old" names the current primary. b1 is primary here, so
            // old=b2 is refused.
            Ok( "false", m_rcs.Get( "/db/settings/balancer/primary?old=b2&new=b1" ) );
            Ok( True, m_rcs.Get( "/db/settings/balancer/primary?old=b1&new=b2" ) );
            Assert.Contains( "\"Name\":\"b2\"", m_rcs.Get( "/db/balancers/settings/primary" ).Body );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/balancers/settings/save", "not json" ).Status );
        }

        [Fact]
        public void CloudRegionsAndInstancesAreReadBackByTheirKeys()
        {
            Ok( True, m_rcs.Post( "/db/clouds/region/save", "{\"ID\":\"c1\",\"Name\":\"east\"}" ) );
            Assert.Contains( "\"Name\":\"east\"", m_rcs.Get( "/db/clouds/c1" ).Body );
            Assert.Contains( "\"ID\":\"c1\"", m_rcs.Get( "/db/clouds/region/byname/east" ).Body );
            Assert.Contains( "\"east\"", m_rcs.Get( "/db/clouds/names" ).Body );
            // Regions are deleted by name but checked by ID. Deleting "east" must remove the
            // record keyed "c1".
            Ok( True, m_rcs.Post( "/db/clouds/regions/delete", "[\"east\"]" ) );
            Ok( "false", m_rcs.Get( "/db/clouds/exist/c1" ) );

            Ok( True, m_rcs.Post( "/db/clouds/instance/save", "[{\"ID\":\"i1\",\"Status\":\"Running\"},{\"ID\":\"i2\",\"Status\":\"Stopped\"}]" ) );
            string running = m_rcs.Get( "/db/clouds/instance/bystatus?status=Running" ).Body;
            Assert.Contains( "\"ID\":\"i1\"", running );
            Assert.DoesNotContain( "\"ID\":\"i2\"", running );
            // A status that isn't accepted is refused with 400 instead of matching nothing.
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Get( "/db/clouds/instance/bystatus?status=99" ).Status );
        }

        [Fact]
        public void DashFleetRequestsKeepTheirValuesAndShowAsModified()
        {
            Ok( True, m_rcs.Post( "/db/dash/dashRequest/save", "{\"RequestID\":\"r1\",\"Count\":3}" ) );
            Assert.Contains( "\"Count\":3", m_rcs.Get( "/db/dash/dashRequestr1" ).Body );
            // Empty timestamps report every stored request as modified.
            Assert.Contains( "\"RequestID\":\"r1\"", m_rcs.Get( "/db/dash/dashRequests/modified?lastAutoUpdate=&lastDeletion=" ).Body );
            Ok( True, m_rcs.Post( "/db/dash/dashRequests/delete", "[\"r1\"]" ) );
            // A deleted request reads back as 200 with an empty body.
            Ok( "", m_rcs.Get( "/db/dash/dashRequestr1" ) );
        }

        [Fact]
        public void TheRcsListsItsOwnRecordAndSavesServerSettings()
        {
            // The server's own record may not exist yet. This waits up to 300 x 100 ms = 30 s for
            // it.
            for( int i = 0; i < 300 && !m_rcs.Get( "/db/proxyservers/names" ).Body.Contains( Environment2.CleanMachineName ); i++ )
            {
                Thread.Sleep( 100 );
            }
            Assert.Contains( "\"" + Environment2.CleanMachineName + "\"", m_rcs.Get( "/db/proxyservers/names" ).Body );
            Ok( True, m_rcs.Post( "/db/proxyservers/settings/save", "[{\"ProxyServerName\":\"other\",\"Port\":18601}]" ) );
            Assert.Contains( "\"Port\":18601", m_rcs.Post( "/db/proxyservers/settings", "[\"other\"]" ).Body );
            // Deleting a name that isn't stored answers "false".
            Ok( "false", m_rcs.Post( "/db/proxyservers/settings/delete", "[\"none\"]" ) );
        }

        [Fact]
        public void LicenseForwarderInfosAreSavedAndFoundByRegion()
        {
            Ok( True, m_rcs.Post( "/db/licenseforwarders/info/save", "[{\"Name\":\"lf1\",\"Status\":1,\"Region\":\"r1\"}]" ) );
            Assert.Contains( "\"Name\":\"lf1\"", m_rcs.Get( "/db/licenseforwarders/info/lf1" ).Body );
            Assert.Contains( "\"Name\":\"lf1\"", m_rcs.Post( "/db/licenseforwarders/activeinregion?regionName=r1", "" ).Body );
            // A region with no active forwarder answers an empty list, not an empty body.
            Ok( "{\"Items\":[],\"TransactionID\":null}", m_rcs.Post( "/db/licenseforwarders/activeinregion?regionName=r2", "" ) );
            Ok( "", m_rcs.Get( "/db/licenseforwarders/info/lf2" ) );
        }

        [Fact]
        public void RepositorySettingsPoolsAndHousekeepingLocks()
        {
            Ok( True, m_rcs.Post( "/db/settings/network/save", "{\"SlaveLogHistoryLength\":3}" ) );
            Assert.Contains( "\"SlaveLogHistoryLength\":3", m_rcs.Get( "/db/settings/network" ).Body );
            Ok( True, m_rcs.Post( "/db/settings/collections/pools/save", "{\"Names\":[\"a\"]}" ) );
            // "Renamed" maps old pool names to new ones, so "a" becomes "b".
            Ok( True, m_rcs.Post( "/db/settings/collections/pools/save", "{\"Names\":[\"b\"],\"Renamed\":{\"a\":\"b\"}}" ) );
            Assert.Contains( "\"Names\":[\"b\"]", m_rcs.Get( "/db/settings/collections/pools" ).Body );
            // An empty list is stored as empty rather than ignored.
            Ok( True, m_rcs.Post( "/db/settings/collections/pools/save", "{\"Names\":[]}" ) );
            Assert.Contains( "\"Names\":[]", m_rcs.Get( "/db/settings/collections/pools" ).Body );
            Assert.Matches( "^\"\\d{4}-", m_rcs.Get( "/db/settings/serverdatetime" ).Body );

            // The house cleaning lock: m1 takes it, and m2 is refused until m1 finishes with
            // lastCheck=true.
            Ok( True, m_rcs.Get( "/db/settings/house/cleaning/start/m1" ) );
            Ok( "false", m_rcs.Get( "/db/settings/house/cleaning/start/m2" ) );
            Ok( True, m_rcs.Get( "/db/settings/house/cleaning/finish/m1?lastCheck=true" ) );
            Ok( True, m_rcs.Get( "/db/settings/house/cleaning/start/m2" ) );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/settings/ubllimitset", "{\"limit\":1}" ).Status );
        }
    }
}
