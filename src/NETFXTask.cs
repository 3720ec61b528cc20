/*
 * Checks that a given .NET Framework version is installed by looking for its folder under the
 * Windows system root.
 */
using System;
using System.IO;
namespace TaldaLio.NDiagnostics
{
    public class NETFXTask : DiagnosticTask
    {
        public string Version
        {
            get;
            set;
        }
        public NETFXTask(TaskGroup group, string name, string version)
        {
            this.taskGroup = group;
            Name = name;
            Version = version;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            // Builds SystemRoot\Microsoft.NET\Framework\v{Version}, so Version must match the
            // folder name exactly: "4.0.30319" looks for v4.0.30319, while "4.0" looks for a v4.0
            // folder.
            string path = Path.Combine(Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "Microsoft.NET"), "Framework"), "v" + Version);
            if (System.IO.Directory.Exists(path))
            {
                Status = TaskStatus.Completed;
                Message = string.Empty;
            }
            else
            {
                Status = TaskStatus.Error;
                Message = "The .NET Framework verion '" + Version + "' was not found.";
            }
            return Message.Length == 0;
        }
    }
}
