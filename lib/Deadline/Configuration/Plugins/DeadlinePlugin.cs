using System.Collections.Generic;

using Deadline.Jobs;
using Deadline.Scripting;

namespace Deadline.Configuration.Plugins
{
    /// <summary>
    /// A render plugin: a Python module whose RenderTask(pluginInfo, startFrame, endFrame) renders a task's frames
    /// and returns its exit code and output.
    /// </summary>
    public class DeadlinePlugin
    {
        public DeadlinePlugin( string pluginName )
        {
            PluginName = pluginName;
        }

        public string PluginName { get; }

        /// <summary>
        /// Renders the task with the job's plugin info; returns the exit code (0 for success) and the output.
        /// </summary>
        public int RenderTask( Job job, Task task, out string output )
        {
            object[] result = (object[])DeadlineScriptManager.GetInstance().CallFunction( PluginName, "RenderTask",
                new Dictionary<string, string>( job.PluginInfo ), task.FrameList[0], task.FrameList[task.FrameList.Length - 1] );
            output = (string)result[1] ?? "";
            return System.Convert.ToInt32( result[0] );
        }
    }
}
