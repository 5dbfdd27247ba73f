using System;

namespace Deadline.RCS
{
    /// <summary>
    /// Rotates secrets management's master keys. The program creates it only when secrets management is on,
    /// which nothing here sets up yet (see DataController.SecretsManagementEnabled).
    /// </summary>
    public class SecretsManagementKeyRotationService
    {
        public SecretsManagementKeyRotationService( TimeSpan interval, object secretsManagementServerController )
        {
        }
    }
}
