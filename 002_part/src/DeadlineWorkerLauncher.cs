/*
 * Starts the worker executable from the client bin directory with the caller's arguments, blocks
 * until it exits and returns its exit code. Any exception, such as the executable failing to
 * start, is printed and reported as -1.
 */
using System;
using Deadline.IO;

class DeadlineWorkerLauncher
{
    /// <summary>
    /// Only Windows needs the .exe suffix to find the executable.
    /// </summary>
    public static readonly string WorkerFileName = OperatingSystem.IsWindows() ? "deadlineworker.exe" : "deadlineworker";
    public static readonly int FailureExitCode = -1;

    public int RunWorker(string[] args)
    {
        System.Diagnostics.Process worker_process = new System.Diagnostics.Process()
        {
            StartInfo = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = WorkerFileName,
                UseShellExecute = false,
                WorkingDirectory = DeadlineClientPath.DeadlineClientBin,
            }
        };
        // Each argument is handed on as it is, spaces and all.
        foreach (string arg in args)
        {
            worker_process.StartInfo.ArgumentList.Add(arg);
        }

        worker_process.Start();
        // ExitCode throws if read before the process has exited, so this wait must come first.
        worker_process.WaitForExit();
        return worker_process.ExitCode;
    }

    public static int Main(string[] args)
    {
        try
        {
            return new DeadlineWorkerLauncher().RunWorker(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return FailureExitCode;
        }
    }
}
