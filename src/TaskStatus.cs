/*
 * Lists task states; the Description attributes hold display text, so Scanning shows as Running
 * and Completed as Successful.
 */
using System.ComponentModel;

namespace TaldaLio.NDiagnostics
{
    public enum TaskStatus
    {
        [Description("Not Run")]
        NotRun = 0,
        [Description("Running")]
        Scanning = 1,
        [Description("Successful")]
        Completed = 2,
        [Description("Error")]
        Error = 3,
        [Description("Warning")]
        Warning = 4,
    }
}
