using System;
using System.Threading;

using Deadline.Net.Secret;
using FranticX.Diagnostics;

namespace Deadline.RCS
{
    /// <summary>
    /// Runs while secrets management is on: at each interval it encrypts with the current master key the secrets that
    /// an older key still encrypts (a rotation that did not finish), and deletes the older keys.
    /// </summary>
    public class SecretsManagementKeyRotationService
    {
        private readonly Timer m_timer;

        public SecretsManagementKeyRotationService( TimeSpan interval, SecretsManager secretsManagementServerController )
        {
            m_timer = new Timer( _ =>
            {
                try
                {
                    secretsManagementServerController.ReencryptSecrets();
                }
                catch( Exception e )
                {
                    Trace2.WriteException( e );
                }
            }, null, interval, interval );
        }
    }
}
