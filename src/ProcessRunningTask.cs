/*
 * Passes when at least one process with the configured name is running, and otherwise records an
 * Error naming it.
 */
namespace TaldaLio.NDiagnostics
{
    public class ProcessRunningTask : DiagnosticTask
    {
        public string ProcessName
        {
            get;
            set;
        }
        public string ProcessDescription
        {
            get;
            set;
        }
        public ProcessRunningTask(TaskGroup group, string name, string processName, string processDescription)
        {
            this.taskGroup = group;
            Name = name;
            ProcessName = processName;
            ProcessDescription = processDescription;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            Status = TaskStatus.Completed;
            Message = string.Empty;
            // GetProcessesByName matches the process name without its ".exe" extension, and any
            // count above zero passes.
            if (System.Diagnostics.Process.GetProcessesByName(ProcessName).Length == 0)
            {
                Status = TaskStatus.Error;
                // ProcessDescription is used only in this message.
                Message = Message + (Message.Length > 0 ? "\n" : "") + string.Format("The process '{0}' ({1}) is not running.", ProcessDescription, ProcessName);
            }
            return Message.Length == 0;
        }
    }
}
