using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Deadline.Configuration;
using Deadline.Models;
using Deadline.RepositorySettingsExporters;
using Deadline.Slaves;
using Deadline.StorageDB.MongoDB;
using Newtonsoft.Json.Linq;

using Xunit;

namespace Program.Tests
{
    public partial class RcsTests
    {
        /// <summary>
        /// Header that carries the admin credentials as "name:password" on the admin-only routes
        /// below.
        /// </summary>
        private const string Admin = "X-Deadline-Authorization";

        /// <summary>
        /// Writes a self-signed certificate for the RCS to load. Its validity starts a day back, so
        /// it is already valid when the RCS loads it. m_client accepts any server certificate, so
        /// no trust chain is needed.
        /// </summary>
        private void StartTlsRcs()
        {
            using RSA rsa = RSA.Create( 2048 );
            using X509Certificate2 certificate = new CertificateRequest( "CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ).CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddDays( 1 ) );
            System.IO.File.WriteAllBytes( WorkPath( "rcs.pfx" ), certificate.Export( X509ContentType.Pfx ) );
            // Must be set before StartRcs, which picks -tlsport from it; Send also builds its URLs
            // from it.
            m_scheme = "https";
            StartRcs( "-tlscert", WorkPath( "rcs.pfx" ) );
        }

        [Fact]
        public void SecretsManagementRegistersIdentitiesAndKeepsSecretsThroughKeyRotation()
        {
            UseRepository();
            StartTlsRcs();
            // While secrets management is off, the registration route answers 404.
            Assert.Equal( HttpStatusCode.NotFound, Send( HttpMethod.Post, "/rcs/v1/registerIdentity", "{\"Id\":\"c1\",\"Secret\":\"x\"}" ).Status );

            var settings = new Dictionary<string, JToken> { ["SecretsManagement"] = JObject.Parse( "{\"Enabled\":true,\"AdminName\":\"admin\",\"AdminPassword\":\"pw\"}" ) };
            // The settings are imported while the RCS keeps running; the next request already sees
            // secrets management enabled.
            OpenRepository().RepositorySettingsExporter.Import( settings, new ImportPolicy(), out _, out _ );
            // A new identity starts Pending and cannot read any secret until an admin registers
            // it.
            Assert.Equal( "Pending", (string)Post( "/rcs/v1/registerIdentity", "{\"Id\":\"c1\",\"Secret\":\"x\"}" )["Status"] );
            Assert.Equal( HttpStatusCode.Forbidden, Send( HttpMethod.Post, "/rcs/v1/getSecret", "{\"SecretId\":\"/plugins/x\"}", "Authorization", "c1:x" ).Status );
            Assert.Equal( HttpStatusCode.Forbidden, Send( HttpMethod.Post, "/rcs/v1/describeIdentity", "{}", Admin, "admin:wrong" ).Status );
            // Pages of one result: following the first page's NextToken leads to a page holding
            // c1.
            var page = JObject.Parse( Send( HttpMethod.Post, "/rcs/v1/describeIdentity", "{\"MaxResults\":1}", Admin, "admin:pw" ).Body );
            string next = (string)page["NextToken"];
            Assert.Equal( "c1", (string)JObject.Parse( Send( HttpMethod.Post, "/rcs/v1/describeIdentity", "{\"MaxResults\":1,\"NextToken\":\"" + next + "\"}", Admin, "admin:pw" ).Body )["Results"].Single()["Id"] );
            // A token with its first character replaced is refused with 400.
            Assert.Equal( HttpStatusCode.BadRequest, Send( HttpMethod.Post, "/rcs/v1/describeIdentity", "{\"MaxResults\":1,\"NextToken\":\"A" + next.Substring( 1 ) + "\"}", Admin, "admin:pw" ).Status );

            // Registering c1 with the Client role lets it read under /plugins but not under
            // /admin.
            Send( HttpMethod.Post, "/rcs/v1/updateIdentity", "{\"Identities\":[{\"Id\":\"c1\",\"Roles\":[\"Client\"],\"Status\":\"Registered\"}]}", Admin, "admin:pw" );
            Send( HttpMethod.Post, "/rcs/v1/putSecret", "{\"SecretId\":\"/plugins/x\",\"SecretString\":\"value\"}", Admin, "admin:pw" );
            Func<string, (HttpStatusCode Status, string Body)> get = id => Send( HttpMethod.Post, "/rcs/v1/getSecret", "{\"SecretId\":\"" + id + "\"}", "Authorization", "c1:x" );
            Assert.Equal( "value", (string)JObject.Parse( get( "/plugins/x" ).Body )["SecretString"] );
            Assert.Equal( HttpStatusCode.Forbidden, get( "/admin/y" ).Status );
            // There is exactly one master key. Rotating it must change its id and keep earlier
            // secrets readable.
            string key = (string)JObject.Parse( Send( HttpMethod.Get, "/rcs/v1/describeMasterKeys", null, Admin, "admin:pw" ).Body )["Results"].Single()["Id"];
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Post, "/rcs/v1/rotateMasterKeys", "{\"MasterKeys\":[\"" + key + "\"]}", Admin, "admin:pw" ).Status );
            Assert.NotEqual( key, (string)JObject.Parse( Send( HttpMethod.Get, "/rcs/v1/describeMasterKeys", null, Admin, "admin:pw" ).Body )["Results"].Single()["Id"] );
            Assert.Equal( "value", (string)JObject.Parse( get( "/plugins/x" ).Body )["SecretString"] );

            Send( HttpMethod.Post, "/rcs/v1/setIdentityRegistrationSettings", "{\"Settings\":[{\"RequestType\":\"Create\",\"ClientIpAddress\":\"127.0.0.0/8\",\"Roles\":[\"Client\"]}]}", Admin, "admin:pw" );
            Assert.Equal( "Registered", (string)Post( "/rcs/v1/registerIdentity", "{\"Id\":\"c2\",\"Secret\":\"y\"}" )["Status"] );
            // A client that connects directly names no address of its own in a forwarded header.
            Assert.Equal( "Registered", (string)JObject.Parse( Send( HttpMethod.Post, "/rcs/v1/registerIdentity", "{\"Id\":\"c3\",\"Secret\":\"z\"}", "X-Forwarded-For", "192.0.2.7" ).Body )["Status"] );
            // The RCS is stopped before the audit log is read.
            StopRcs();
            var audit = new MongoGenericStorage<AuditInfo>( OpenRepository().DeadlineMongoDB, "SecretsAuditLog" ).GetAll();
            // Two SecretRetrieved entries for c1 match its two successful reads. Neither refused
            // read adds to this count.
            Assert.Equal( 2, audit.Count( a => a.Action == SecretsAuditAction.SecretRetrieved && a.IdentityId == "c1" ) );
        }

        [Fact]
        public void AutoscalingFleetTakesAWorkerWithItsSettings()
        {
            UseRepository();
            OpenRepository().SlaveStorage.SaveSlaveInfo( new SlaveInfo { Name = "w1" } );
            StartRcs();
            // Fleet routes answer 403 until AutoscalingWorkerFleet is set; the running RCS picks
            // up the value without a restart.
            Assert.Equal( HttpStatusCode.Forbidden, Send( HttpMethod.Put, "/rcs/v1/workers/w1/register", "{\"WorkerFleetId\":\"f1\"}" ).Status );

            DeadlineConfig.SetConfigValue( "AutoscalingWorkerFleet", "true" );
            string fleet = "{\"ClientToken\":\"t\",\"FleetName\":\"gpu\",\"FleetId\":\"f1\",\"CommonWorkerSettings\":{\"Pools\":[\"gpu\"]},\"ScaleSettings\":{\"MaxWorkers\":2}}";
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Put, "/rcs/v1/fleets", fleet ).Status );
            // The same body and ClientToken sent again conflict with the fleet already made.
            Assert.Equal( HttpStatusCode.Conflict, Send( HttpMethod.Put, "/rcs/v1/fleets", fleet ).Status );
            Assert.Equal( HttpStatusCode.NotFound, Send( HttpMethod.Put, "/rcs/v1/workers/w1/register", "{\"WorkerFleetId\":\"f2\"}" ).Status );
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Put, "/rcs/v1/workers/w1/register", "{\"WorkerFleetId\":\"f1\"}" ).Status );
            // Registering into the fleet copies its CommonWorkerSettings onto the worker's own
            // settings.
            Assert.Equal( new[] { "gpu" }, OpenRepository().SlaveStorage.GetSlaveSettings( "w1" ).Pools );
            Assert.Equal( "w1", (string)Post( "/rcs/v1/fleets/f1/workers", "{}" )["Results"].Single()["Name"] );
            Assert.Equal( "f1", (string)Post( "/rcs/v1/fleets", "{}" )["Results"].Single()["FleetId"] );
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Post, "/rcs/v1/workers/w1/deregister", "{}" ).Status );
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Delete, "/rcs/v1/fleets/f1" ).Status );
            // After deregistering w1, deleting f1 leaves no fleet at all.
            Assert.Empty( Post( "/rcs/v1/fleets", "{}" )["Results"] );
            StopRcs();
        }
    }
}
