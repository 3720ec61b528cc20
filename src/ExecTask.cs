/*
 * Runs an external program hidden and with no window, waits up to a minute, and passes only when
 * it exits with the configured code. A timeout, a different exit code or a start exception is
 * recorded in Status and Message, and Execute returns true only when Message stays empty.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
namespace TaldaLio.NDiagnostics
{
    public class ExecTask : DiagnosticTask
    {
        public string Path
        {
            get;
            set;
        }
        public string Arguments
        {
            get;
            set;
        }
        public int ExitCode
        {
            get;
            set;
        }
        public ExecTask(TaskGroup group, string name, string path, string arguments, int exitCode)
        {
            this.taskGroup = group;
            Name = name;
            Path = path;
            Arguments = arguments;
            ExitCode = exitCode;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            Process process = null;
            Status = TaskStatus.Completed;
            Message = string.Empty;
            try
            {
                ProcessStartInfo processStartInfo;
                // Null or empty arguments start the program with no argument string.
                if (string.IsNullOrEmpty(Arguments))
                {
                    processStartInfo = new ProcessStartInfo(Path);
                }
                else
                {
                    processStartInfo = new ProcessStartInfo(Path, Arguments);
                }
                processStartInfo.CreateNoWindow = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process = Process.Start(processStartInfo);
                // After 60000 ms (one minute) the wait gives up, and HasExited then tells a
                // timeout apart from a finished process.
                process.WaitForExit(60000);
                if (!process.HasExited)
                {
                    Status = TaskStatus.Error;
                    Message = Message + (Message.Length > 0 ? "\n" : "") + "This task has timed out waiting for the process to complete.";
                }
                else if (process.ExitCode != ExitCode)
                {
                    // An exact match is required: ExitCode 0 with an actual exit code of 1 fails.
                    Status = TaskStatus.Error;
                    Message = Message + (Message.Length > 0 ? "\n" : "") + string.Format("The process did not complete successfully.  The expected exit code is {0}; The actual exit code is {1}.", ExitCode, process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // Covers a missing or unstartable program by reporting the exception text.
                Status = TaskStatus.Error;
                Message = Message + (Message.Length > 0 ? "\n" : "") + string.Format("The process could not be started: {0}.", ex.Message);
            }
            finally
            {
                if (process != null)
                {
                    // Runs in every outcome, including after a timeout or an exit-code mismatch.
                    process.Dispose();
                }
            }
            // With FailAsWarning set, Status may read Warning while this still returns false,
            // because the result follows Message.
            return Message.Length == 0;
        }
    }
}
