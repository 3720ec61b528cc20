/*
 * Builds the list of diagnostic task groups from an XML configuration. The XML comes from an
 * embedded resource, a file on disk or an already loaded XmlDocument; the first two parse it and
 * pass it to Load(XmlDocument). That overload reads the title, empties the previous groups and
 * creates a TaskGroup for each Group element. For each Task element it calls GetDiagnosticTask,
 * which builds a concrete task chosen by the element's name attribute. Small helpers treat missing
 * or empty attributes as absent, and TaskCount and GetStatusCount total tasks across all groups.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using TaldaLio.NDiagnostics.Properties;

namespace TaldaLio.NDiagnostics
{
    /// <summary>
    /// The TaskHandler houses all TaskGroups.
    /// </summary>
    public class TaskHandler
    {
        /// <summary>
        /// The one list instance is returned by Load and by TaskGroups, and it is cleared and
        /// refilled on each Load, so references held by callers see the new contents.
        /// </summary>
        private List<TaskGroup> _groups = new List<TaskGroup>();
        /// <summary>
        /// Stays null until a Load finds an NDiagnostics element.
        /// </summary>
        private string _title;

        /// <summary>
        /// The title of the diagnositics.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
        }

        /// <summary>
        /// A list of all task groups.
        /// </summary>
        public List<TaskGroup> TaskGroups
        {
            get
            {
                return _groups;
            }
        }

        /// <summary>
        /// The total number of tasks.
        /// </summary>
        public int TaskCount
        {
            // Counts only tasks that were added, so disabled tasks are not included.
            get
            {
                int tasks = 0;
                foreach (TaskGroup group in TaskGroups)
                {
                    foreach (DiagnosticTask task in group.Tasks)
                        ++tasks;
                }
                return tasks;
            }
        }

        /// <summary>
        /// Parses NDiagnostics.xml.
        /// </summary>
        public List<TaskGroup> Load()
        {
            // A null or empty resource throws here; malformed XML throws from LoadXml.
            string xml = Resources.NDiagnostics_xml;
            if (string.IsNullOrEmpty(xml))
            {
                throw new InvalidOperationException("The diagnostics configuration resource file could not be loaded.");
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);

            return Load(xmlDoc);
        }

        /// <summary>
        /// Parses an XML file.
        /// </summary>
        public List<TaskGroup> Load(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("The diagnostics configuration file could not be found.", filename);
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(filename);

            return Load(xmlDoc);
        }

        /// <summary>
        /// Parses an XmlDocument.
        /// </summary>
        public List<TaskGroup> Load(System.Xml.XmlDocument xmlDoc)
        {
            // GetElementsByTagName searches the whole document at any depth, so Group elements are
            // found wherever they sit. Only the first NDiagnostics element supplies the title.
            XmlNodeList groupRootNodes = xmlDoc.GetElementsByTagName("NDiagnostics");
            XmlNodeList groupNodes = xmlDoc.GetElementsByTagName("Group");
            if (groupRootNodes.Count > 0)
            {
                // A missing or empty title attribute yields null, which is replaced by the
                // default.
                _title = GetSafeAttribute(groupRootNodes[0].Attributes, "title");
                if (string.IsNullOrEmpty(Title))
                {
                    _title = "NDiagnostics";
                }
            }
            XmlNodeList taskNodes;
            TaskGroup taskGroup;
            DiagnosticTask task;

            // The old groups' tasks are cleared along with the list, so TaskGroup objects a caller
            // still holds from an earlier Load become empty.
            foreach (TaskGroup group in _groups)
            {
                group.Tasks.Clear();
            }
            _groups.Clear();

            // Validate configuration
            if (groupNodes == null || (groupNodes.Count == 0))
            {
                // The reset happens before this check, so a configuration without Group elements
                // leaves the handler with no groups.
                throw new InvalidOperationException("The diagnostics configuration file must contain at least one <Group> element.");
            }

            foreach (XmlNode groupNode in groupNodes)
            {
                // The name attribute is required: the attribute indexer returns null when it is
                // absent, and reading Value then throws. Each group is added before its tasks are
                // checked, so an exception later leaves the groups built so far in the list.
                taskGroup = new TaskGroup(groupNode.Attributes["name"].Value);
                _groups.Add(taskGroup);

                // Validate configuration
                taskNodes = groupNode.SelectNodes("Task");
                // SelectNodes takes only direct Task children. Disabled tasks count toward this
                // check, so a group whose tasks are all disabled passes and ends up empty.
                if (taskNodes == null || (taskNodes.Count == 0))
                {
                    throw new InvalidOperationException("Each <Group> element within the diagnostics configuration file must contain at least one <Task> element.");
                }

                foreach (XmlNode taskNode in taskNodes)
                {
                    // The name attribute both selects the task type and becomes the task's Name.
                    task = GetDiagnosticTask(taskNode.Attributes["name"].Value, taskNode, taskGroup);
                    if (task != null)
                    {
                        taskGroup.Tasks.Add(task);
                    }
                }
            }
            return _groups;
        }

        private DiagnosticTask GetDiagnosticTask(string taskName, XmlNode taskNode, TaskGroup taskGroup)
        {
            // Stays null for a disabled task, which the caller then skips.
            DiagnosticTask task = null;

            // Should this task be omitted?
            if (!GetBoolean(GetSafeAttribute(taskNode.Attributes, "disabled")))
            {
                // The name is lowercased before matching, so "FileTask" and "filetask" select the
                // same type. Attributes read through the indexer are required and throw when
                // absent; those read with GetSafeAttribute are optional and arrive as null.
                switch (taskName.ToLower())
                {
                    case "exectask":
                        // A missing or non-numeric exitCode is passed as 0.
                        task = new NDiagnostics.ExecTask(taskGroup, taskName,
                            taskNode.Attributes["path"].Value,
                            GetSafeAttribute(taskNode.Attributes, "arguments"),
                            GetSafeIntAttribute(taskNode.Attributes, "exitCode"));
                        break;

                    case "netfxtask":
                        task = new NDiagnostics.NETFXTask(taskGroup, taskName,
                            taskNode.Attributes["version"].Value);
                        break;

                    case "filetask":
                        task = new NDiagnostics.FileTask(taskGroup, taskName,
                            taskNode.Attributes["path"].Value,
                            GetSafeAttribute(taskNode.Attributes, "version"),
                            GetSafeAttribute(taskNode.Attributes, "minVersion"));
                        break;

                    case "foldertask":
                        task = new NDiagnostics.FolderTask(taskGroup, taskName,
                            taskNode.Attributes["path"].Value);
                        break;

                    case "processrunningtask":
                        task = new NDiagnostics.ProcessRunningTask(taskGroup, taskName,
                            taskNode.Attributes["processName"].Value,
                            GetSafeAttribute(taskNode.Attributes, "processDescription"));
                        break;

                    case "registrytask":
                        task = new NDiagnostics.RegistryTask(taskGroup, taskName,
                            taskNode.Attributes["baseKey"].Value,
                            GetSafeAttribute(taskNode.Attributes, "key"),
                            GetSafeAttribute(taskNode.Attributes, "valueName"),
                            GetSafeAttribute(taskNode.Attributes, "value"),
                            GetBoolean(GetSafeAttribute(taskNode.Attributes, "expandVariables")));
                        break;

                    case "roletask":
                        task = new NDiagnostics.RoleTask(taskGroup, taskName,
                            GetSafeAttribute(taskNode.Attributes, "domain"),
                            GetSafeAttribute(taskNode.Attributes, "userName"),
                            taskNode.Attributes["role"].Value);
                        break;

                    case "sqlservertask":
                        task = new NDiagnostics.SqlServerTask(taskGroup, taskName,
                            taskNode.Attributes["connectionString"].Value,
                            GetSafeAttribute(taskNode.Attributes, "tableName"),
                            GetSafeAttribute(taskNode.Attributes, "scalarQuery"),
                            GetSafeAttribute(taskNode.Attributes, "scalarValue"));
                        break;

                    case "urltask":
                        task = new NDiagnostics.UrlTask(taskGroup, taskName,
                            taskNode.Attributes["url"].Value);
                        break;

                    case "windowsservicetask":
                        task = new NDiagnostics.WindowsServiceTask(taskGroup, taskName,
                            taskNode.Attributes["serviceName"].Value,
                            GetSafeAttribute(taskNode.Attributes, "serviceStatus"),
                            GetSafeAttribute(taskNode.Attributes, "startupType"),
                            GetSafeAttribute(taskNode.Attributes, "startupAccount"));
                        break;

                    default:
                        // An unknown task name aborts the whole Load rather than skipping the
                        // element.
                        throw new InvalidOperationException("An invalid diagnostics <Task> element was found in the configuration file: '" + taskName + "'.");
                }

                if (task != null)
                {
                    // Description and FailAsWarning apply to every task type, so they are set once
                    // here after construction.
                    task.Description = GetSafeAttribute(taskNode.Attributes, "description");
                    task.FailAsWarning = GetBoolean(GetSafeAttribute(taskNode.Attributes, "failAsWarning"));
                }
            }

            return task;
        }

        /// <summary>
        /// Attribute names match case-sensitively, and an attribute that is absent or has an empty
        /// value gives null.
        /// </summary>
        private string GetSafeAttribute(XmlAttributeCollection attributes, string name)
        {
            string value = null;
            foreach (XmlAttribute attribute in attributes)
            {
                if (attribute.Name.Equals(name))
                {
                    value = (attribute.Value.Length == 0) ? null : attribute.Value;
                    break;
                }
            }
            return value;
        }

        private int GetSafeIntAttribute(XmlAttributeCollection attributes, string name)
        {
            int value = 0;
            string valueString = GetSafeAttribute(attributes, name);
            // TryParse sets value to 0 when parsing fails, including on null, so "abc" or a
            // missing attribute gives 0 and "3" gives 3.
            Int32.TryParse(valueString, out value);
            return value;
        }

        /// <summary>
        /// Retrieves the number of tasks that have the specified status type.
        /// </summary>
        public int GetStatusCount(TaskStatus status)
        {
            // Compares each task's current Status, so the totals change as tasks run.
            int tasks = 0;
            foreach (TaskGroup group in TaskGroups)
            {
                foreach (DiagnosticTask task in group.Tasks)
                    if (task.Status == status)
                        ++tasks;
            }
            return tasks;
        }

        /// <summary>
        /// Only the first character after trimming and lowercasing decides. " True " becomes "true"
        /// and gives true, as do "yes", "1" and also "10"; null, empty, "no" and "false" give
        /// false.
        /// </summary>
        private bool GetBoolean(string value)
        {
            bool v = false;
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Trim().ToLower();
                v = (value[0] == 'y' || value[0] == 't' || value[0] == '1');
            }
            return v;
        }
    }
}
