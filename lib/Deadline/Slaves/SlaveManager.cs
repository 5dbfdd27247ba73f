using Deadline.Applications;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;

namespace Deadline.Slaves
{
    /// <summary>
    /// The worker program's base instance: it owns the Worker and carries out its shutdown.
    /// </summary>
    public class SlaveManager : DeadlineApplicationManager
    {
        private static SlaveManager m_instance;

        private SlaveManager() : base( Worker )
        {
        }

        public static SlaveManager GetInstance()
        {
            return m_instance ??= new SlaveManager();
        }

        /// <summary>
        /// The Worker; null until Initialize.
        /// </summary>
        public Slave Slave { get; private set; }

        public bool ShutdownRequested { get; private set; }

        public bool ShutdownComplete { get; private set; }

        public void Initialize( CommandLineParser parser, string slaveName, string configName, bool showGui )
        {
            Slave = new Slave( this, slaveName, configName );
        }

        /// <summary>
        /// Stops the Worker: no new task is taken, and the current one is finished first. Then the Worker's last task
        /// action is carried out.
        /// </summary>
        public void ShutdownSlave()
        {
            ShutdownRequested = true;
            Slave?.Shutdown();
            Slave?.CarryOutLastTaskAction();
            ShutdownComplete = true;
        }

        /// <summary>
        /// Workers here take part in no autoscaling fleet (FeatureFlags.AutoscalingWorkerFleet), so none scales in.
        /// </summary>
        public void AutoscalingWorkerScalingIn()
        {
        }

        /// <summary>
        /// Keeps the Worker's recent trace lines in the log.
        /// </summary>
        public void RegisterSlaveLog( DeadlineLog log )
        {
            Trace2.LineWritten += log.Add;
        }
    }
}
