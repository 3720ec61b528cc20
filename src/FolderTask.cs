/*
 * Passes when the configured folder exists, and otherwise records an Error naming the missing
 * path.
 */
using System.IO;
namespace TaldaLio.NDiagnostics
{
    public class FolderTask : DiagnosticTask
    {
        public string Path
        {
            get;
            set;
        }
        public FolderTask(TaskGroup group, string name, string path)
        {
            this.taskGroup = group;
            Name = name;
            Path = path;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            // Directory.Exists also returns false for a null path or for one the process cannot
            // access.
            if(Directory.Exists(Path))
            {
                Status = TaskStatus.Completed;
                Message = string.Empty;
            }
            else
            {
                Status = TaskStatus.Error;
                // This replaces any earlier message rather than appending to it.
                Message = "Folder '" + Path + "' could not be found.";
            }
            return Message.Length == 0;
        }
    }
}
