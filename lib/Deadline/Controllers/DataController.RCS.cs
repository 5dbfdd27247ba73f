using Deadline.Controllers.Interfaces;

namespace Deadline.Controllers
{
    public partial class DataController
    {
        public ProxyServerStorage ProxyServerStorage { get; }

        /// <summary>
        /// Secrets management (identities, secrets and their keys) is off unless it is set up; nothing here
        /// sets it up yet, so the identity controllers stay null.
        /// </summary>
        public bool SecretsManagementEnabled { get; set; }

        public object SecretsManagementServerController { get; set; }

        public IIdentityController IdentityController { get; set; }
    }
}
