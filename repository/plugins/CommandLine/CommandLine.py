"""The plainest render plugin: runs the executable that the job's plugin info names, with its arguments, once
per task. In the arguments, <STARTFRAME> and <ENDFRAME> stand for the task's first and last frame. The exit
code decides the task's result; what the executable prints becomes the task's report."""
import shlex
import subprocess


def RenderTask(plugin_info, start_frame, end_frame):
    arguments = plugin_info.get("Arguments", "")
    arguments = arguments.replace("<STARTFRAME>", str(start_frame)).replace("<ENDFRAME>", str(end_frame))
    process = subprocess.run(
        [plugin_info["Executable"]] + shlex.split(arguments),
        stdout=subprocess.PIPE,
        stderr=subprocess.STDOUT,
        text=True,
        cwd=plugin_info.get("StartupDirectory") or None,
    )
    return process.returncode, process.stdout
