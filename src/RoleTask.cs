/*
 * Checks whether a user account belongs to a Windows group by querying WMI for the group's
 * members, following nested groups so that indirect membership counts. Execute starts from a
 * failed state and collects member names through GetUserList and GetUsers. It marks the task
 * completed only when a name matches. GetUsers reads each member's WMI object path with GetValue
 * to get an account name, or a nested group's domain and name.
 */
using System;
using System.Management;
using System.Collections.Generic;

namespace TaldaLio.NDiagnostics
{
    /// <summary>
    /// This task will scan the specified group for the specified user.
    /// </summary>
    public class RoleTask : DiagnosticTask
    {
        private string _domain, _userName, _role;

        /// <summary>
        /// The name of the network domain.
        /// </summary>
        public string Domain
        {
            // A null or empty domain falls back to the local machine name, so the query then
            // targets local groups.
            get
            {
                if (string.IsNullOrEmpty(_domain))
                    return Environment.MachineName;
                else
                    return _domain;
            }
            set
            {
                _domain = value;
            }
        }

        /// <summary>
        /// The name of the user account to check.
        /// </summary>
        public string UserName
        {
            // Falls back to the account running the process when no user name was given.
            get
            {
                if (string.IsNullOrEmpty(_userName))
                    return Environment.UserName;
                else
                    return _userName;
            }
            set
            {
                _userName = value;
            }
        }

        /// <summary>
        /// The name of the role group.
        /// </summary>
        public string Role
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
            }
        }
        
        /// <param name="group">The parent group of this task.</param>
        /// <param name="name">The name of this task.</param>
        /// <param name="domain">The network domain to be retrieved.</param>
        /// <param name="userName">The name of the user account to be retrieved.</param>
        /// <param name="role">The name of the role group.</param>
        public RoleTask(TaskGroup group, string name, string domain, string userName, string role)
        {
            taskGroup = group;
            Name = name;
            Domain = domain;
            UserName = userName;
            Role = role;

            Status = TaskStatus.NotRun;
        }

        /// <summary>
        /// Executes all required logic for this task.
        /// </summary>
        public override bool Execute()
        {
            // Status and Message start as failure, so every path that finds no match, including an
            // empty group, leaves the task failed.
            Status = TaskStatus.Error;
            Message = string.Format("The user '{0}' is not a member of group '{1}'.", UserName, Role);

            List<string> users = GetUserList();
            if (users != null && users.Count > 0)
            {
                foreach (string user in users)
                {
                    // The comparison ignores case under the current culture, so "Admin" matches
                    // "admin".
                    if (user.Equals(UserName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Status = TaskStatus.Completed;
                        Message = string.Empty;
                        break;
                    }
                }
            }
            else if (users == null)
            {
                Message = "The group query could not be successfully executed: " + Message;
            }
            // The result follows Message, not Status: it is true only when a match emptied
            // Message.
            return (Message.Length == 0);
        }

        /// <summary>
        /// Returns null instead of a partial list when the query reports failure, which lets
        /// Execute tell a failed query from a group with no matching member.
        /// </summary>
        private List<string> GetUserList()
        {
            List<string> users = new List<string>();
            if (GetUsers(Domain, Role, users))
                return users;
            else
                return null;
        }

        /// <summary>
        /// Appends names to the shared list; a member that is itself a group is queried recursively
        /// into the same list.
        /// </summary>
        private bool GetUsers(string domainName, string roleName, List<string> userList)
        {
            bool success = true;
            try
            {
                // Selects Win32_GroupUser association instances whose GroupComponent is the given
                // group's object path.
                SelectQuery query = new SelectQuery("Win32_GroupUser", string.Format("GroupComponent=\"Win32_Group.Domain='{0}',Name='{1}'\"", domainName, roleName));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection members = searcher.Get())
                {
                    foreach (ManagementObject member in members)
                    {
                        using (member)
                        {
                            ManagementPath path = new ManagementPath(member["PartComponent"].ToString());
                            if (path.ClassName == "Win32_UserAccount")
                            {
                                userList.Add(GetValue(path.RelativePath, "Name"));
                            }
                            else if (path.ClassName == "Win32_Group")
                            {
                                success = GetUsers(GetValue(path.RelativePath, "Win32_Group.Domain"), GetValue(path.RelativePath, "Name"), userList);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                Status = TaskStatus.Error;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Splits a relative path such as Win32_UserAccount.Domain="DOM",Name="svc" on commas, then
        /// each piece on '=', and returns the matching value with its quotes removed; key Name
        /// gives svc. The class prefix stays on the first key, so the domain is looked up as
        /// "Win32_Group.Domain". Returns null when no key matches.
        /// </summary>
        private string GetValue(string keyValueCollection, string key)
        {
            string value = null;
            string[] pairs = keyValueCollection.Split(new char[] { ',' });
            string[] pair;
            foreach (string keyValue in pairs)
            {
                pair = keyValue.Split(new char[] { '=' });
                if (pair[0].Equals(key, StringComparison.CurrentCultureIgnoreCase))
                {
                    value = pair[1].Replace("\"", string.Empty);
                    break;
                }
            }
            return value;
        }
    }
}
