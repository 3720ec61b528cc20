/*
 * Checks that a file exists and, optionally, that its file version equals Version or, when Version
 * is null, is at least MinVersion. Version strings are split on dots into four numeric parts, with
 * missing parts padded as 0 and unparsable parts read as 0, so "1.2" compares as 1.2.0.0. Only one
 * version rule runs per call: a non-null Version takes precedence and MinVersion is then ignored.
 */
using System;
using System.IO;
namespace TaldaLio.NDiagnostics
{
    public class FileTask : DiagnosticTask
    {
        public string Path
        {
            get;
            set;
        }
        public string Version
        {
            get;
            set;
        }
        public string MinVersion
        {
            get;
            set;
        }
        public FileTask(TaskGroup group, string name, string path, string version, string minVersion)
        {
            this.taskGroup = group;
            Name = name;
            Path = path;
            Version = version;
            MinVersion = minVersion;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            Status = TaskStatus.Completed;
            Message = string.Empty;
            // A missing file skips both version checks.
            if (!File.Exists(Path))
            {
                Status = TaskStatus.Error;
                Message = Message + (Message.Length > 0 ? "\n" : "") + "The file '" + Path + "' could not be found.";
            }
            else if (Version != null)
            {
                // FileVersion can be null for a file without version information; the comparers
                // treat null the same as an empty string.
                string actualVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path).FileVersion;
                if (!IsVersionSame(Version, actualVersion))
                {
                    Status = TaskStatus.Error;
                    Message = Message + (Message.Length > 0 ? "\n" : "") + "The file version does not match. The actual version is '" + actualVersion + "' but should be '" + Version + "'.";
                }
            }
            else if (MinVersion != null)
            {
                string actualVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path).FileVersion;
                if (!IsVersionGreater(MinVersion, actualVersion))
                {
                    Status = TaskStatus.Error;
                    Message = Message + (Message.Length > 0 ? "\n" : "") + "The file version does not match. The actual version is '" + actualVersion + "' but should be at least '" + MinVersion + "'.";
                }
            }
            return Message.Length == 0;
        }
        private bool IsVersionSame(string expectedVersion, string actualVersion)
        {
            bool isValid = true;
            if (string.IsNullOrEmpty(expectedVersion) && !string.IsNullOrEmpty(actualVersion))
            {
                isValid = false;
            }
            else if (string.IsNullOrEmpty(actualVersion) && !string.IsNullOrEmpty(expectedVersion))
            {
                isValid = false;
            }
            else
            {
                // Appending ".0.0.0.0" guarantees at least four parts: "1.2" becomes 1,2,0,0,0,0
                // and only the first four are compared.
                string[] versionExpected = (expectedVersion + ".0.0.0.0").Split('.');
                string[] versionActual = (actualVersion + ".0.0.0.0").Split('.');
                for (int n = 0; n < 4; n++)
                {
                    int intPartExpected = 0;
                    int intPartActual = 0;
                    // TryParse leaves 0 on failure, so a part such as "4 (build)" counts as 0.
                    int.TryParse(versionExpected[n], out intPartExpected);
                    int.TryParse(versionActual[n], out intPartActual);
                    if (intPartActual != intPartExpected)
                    {
                        isValid = false;
                        break;
                    }
                }
            }
            return isValid;
        }
        /// <summary>
        /// Returns true when the actual version is equal to or above the expected one, comparing
        /// parts from most to least significant; an equal version passes because no branch fires.
        /// </summary>
        private bool IsVersionGreater(string expectedVersion, string actualVersion)
        {
            bool isValid = true;
            if (string.IsNullOrEmpty(expectedVersion) && !string.IsNullOrEmpty(actualVersion))
            {
                isValid = false;
            }
            else if (string.IsNullOrEmpty(actualVersion) && !string.IsNullOrEmpty(expectedVersion))
            {
                isValid = false;
            }
            else
            {
                string[] versionExpected = (expectedVersion + ".0.0.0.0").Split('.');
                string[] versionActual = (actualVersion + ".0.0.0.0").Split('.');
                for (int n = 0; n < 4; n++)
                {
                    int intPartExpected = 0;
                    int intPartActual = 0;
                    int.TryParse(versionExpected[n], out intPartExpected);
                    int.TryParse(versionActual[n], out intPartActual);
                    // Writing each part back as its integer text lets the int.Parse calls below
                    // succeed on every part.
                    versionExpected[n] = intPartExpected.ToString();
                    versionActual[n] = intPartActual.ToString();
                }
                if (int.Parse(versionActual[0]) < int.Parse(versionExpected[0]))
                {
                    isValid = false;
                }
                else if (int.Parse(versionActual[1]) < int.Parse(versionExpected[1]) && int.Parse(versionActual[0]) <= int.Parse(versionExpected[0]))
                {
                    isValid = false;
                }
                else if (int.Parse(versionActual[2]) < int.Parse(versionExpected[2]) && int.Parse(versionActual[1]) <= int.Parse(versionExpected[1]) && int.Parse(versionActual[0]) <= int.Parse(versionExpected[0]))
                {
                    isValid = false;
                }
                else if (int.Parse(versionActual[3]) < int.Parse(versionExpected[3]) && int.Parse(versionActual[2]) <= int.Parse(versionExpected[2]) && int.Parse(versionActual[1]) <= int.Parse(versionExpected[1]) && int.Parse(versionActual[0]) <= int.Parse(versionExpected[0]))
                {
                    isValid = false;
                }
            }
            return isValid;
        }               
    }
}
