/*
 * Runs the deadlinelauncher program as a Windows service, starting it on a background thread with
 * the service's start arguments. OnStart creates that thread and a cancellation source under a
 * lock. OnStop, which also runs on system shutdown, cancels and clears both fields under the same
 * lock. It then runs deadlinelauncher -shutdownall, kills it and the launcher if it runs past 60
 * seconds, and joins the thread. After cancellation, the thread polls the launcher once a second
 * and kills its process tree after 60 more polls.
 */
namespace DeadlineLauncherService
{
  public class DeadlineLauncherService : System.ServiceProcess.ServiceBase
  {
    /// <summary>
    /// Written by the launcher thread and read by OnStop. When OnStop reads it, it may already be
    /// disposed or not yet started.
    /// </summary>
    private System.Diagnostics.Process m_launcherProcess = null;
    /// <summary>
    /// Used as the wait for the shutdown command, as 60 one-second polls before the hard kill, and
    /// doubled to 120 s for the thread join.
    /// </summary>
    private const int LAUNCHER_SHUTDOWN_TIMEOUT_MS = 60000;
    static void Main()
    {
      System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
      System.ServiceProcess.ServiceBase.Run(new DeadlineLauncherService());
    }

    private System.Threading.Thread m_startLauncherThread = null;
    private System.Threading.CancellationTokenSource m_cancelSource = null;
    private System.ComponentModel.Container m_components = null;
    private object m_lock = new object();

    public DeadlineLauncherService()
    {
      InitializeComponent();
      CanStop = true;
      CanShutdown = true;
      AutoLog = true;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && m_components != null)
      {
        m_components.Dispose();
      }
      base.Dispose(disposing);
    }

    protected override void OnStart(string[] args)
    {
      lock (m_lock)
      {
        // A second start while the thread exists is ignored.
        if (m_startLauncherThread != null)
        {
          return;
        }

        m_cancelSource = new System.Threading.CancellationTokenSource();
        // The token is taken here, before the thread runs: OnStop sets the field to null under the
        // lock.
        var cancelToken = m_cancelSource.Token;
        m_startLauncherThread = new System.Threading.Thread(() => { StartLauncher(args, cancelToken); });
        m_startLauncherThread.Start();
      }
    }

    private void StartLauncher(string[] args, System.Threading.CancellationToken cancelToken)
    {
      // The using assigns the field, so after this block it refers to a disposed object rather
      // than null.
      using (m_launcherProcess = new System.Diagnostics.Process())
      {
        var startInfo = new System.Diagnostics.ProcessStartInfo("deadlinelauncher");
        foreach (string arg in args)
        {
          startInfo.ArgumentList.Add(arg);
        }
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = false;
        startInfo.RedirectStandardOutput = false;
        m_launcherProcess.StartInfo = startInfo;
        m_launcherProcess.Start();

        // -1 means no kill is scheduled. A positive value counts the remaining one-second waits,
        // and 0 means the kill was issued.
        int killWaitSec = -1;
        // Each pass waits up to one second, and the loop ends only when the launcher exits.
        while (!m_launcherProcess.WaitForExit(1000))
        {
          // Example: cancellation seen on a pass sets 60, and the next 60 passes count it down. At
          // 0, Kill(true) ends the whole process tree and the loop waits for the exit.
          if (killWaitSec > 0)
          {
            --killWaitSec;
            if (killWaitSec == 0)
            {
              m_launcherProcess.Kill(true);
            }
          }

          // The -1 check arms the countdown only once.
          if (cancelToken.IsCancellationRequested && killWaitSec == -1)
          {
            // hard shutdown after LAUNCHER_SHUTDOWN_TIMEOUT_MS milliseconds
            // to give the launcher a chance to clean things up.
            killWaitSec = LAUNCHER_SHUTDOWN_TIMEOUT_MS / 1000;
          }
        }
      }
    }

    protected override void OnShutdown()
    {
      OnStop();
    }

    protected override void OnStop()
    {
      // Copied under the lock so the join still works after the field is cleared.
      System.Threading.Thread startThread = null;
      lock (m_lock)
      {
        if (m_startLauncherThread == null)
        {
          return;
        }

        startThread = m_startLauncherThread;
        // The thread holds its own copy of the token, so clearing the source afterwards does not
        // affect it.
        m_cancelSource.Cancel();
        m_startLauncherThread = null;
        m_cancelSource = null;
      }

      using (var proc = new System.Diagnostics.Process())
      {
        var startInfo = new System.Diagnostics.ProcessStartInfo("deadlinelauncher");
        // Asks the launcher to shut down by itself while the thread's own countdown runs in
        // parallel.
        startInfo.Arguments = "-shutdownall";
        startInfo.RedirectStandardInput = false;
        startInfo.RedirectStandardOutput = false;
        startInfo.UseShellExecute = false;
        proc.StartInfo = startInfo;

        proc.Start();
        if (!proc.WaitForExit(LAUNCHER_SHUTDOWN_TIMEOUT_MS))
        {
          proc.Kill();
          try
          {
            m_launcherProcess?.Kill();
          }
          catch (System.InvalidOperationException)
          {
            // The launcher has exited and its process object is disposed, or it has not started.
          }
          proc.WaitForExit(LAUNCHER_SHUTDOWN_TIMEOUT_MS);
        }
      }

      // Bounded join, so OnStop returns even if the thread has not finished.
      startThread.Join(2 * LAUNCHER_SHUTDOWN_TIMEOUT_MS);
    }

    private void InitializeComponent()
    {
      m_components = new System.ComponentModel.Container();
      ServiceName = DeadlineServiceName;
    }

    public static string DeadlineServiceName
    {
      get
      {
        var thisVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // For example, an assembly major version of 10 gives "deadline10launcherservice".
        return "deadline" + thisVersion.Major.ToString() + "launcherservice";
      }
    }
  }

}
