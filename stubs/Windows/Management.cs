// Stand-in for WMI (System.Management) where Windows is not the host: only the types and members
// that RoleTask and WindowsServiceTask call. Win32_GroupUser answers for this machine's own groups
// from /etc/group and /etc/passwd; Win32_Service answers from the service table (ServiceTable).
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class SelectQuery
	{
		public SelectQuery(string className, string condition)
		{
			ClassName = className;
			Condition = condition;
		}

		public string ClassName { get; private set; }
		public string Condition { get; private set; }
	}

	public class ManagementObjectSearcher : Component
	{
		private readonly SelectQuery _query;

		public ManagementObjectSearcher(SelectQuery query)
		{
			_query = query;
		}

		/// <summary>
		/// Answers Win32_GroupUser for GroupComponent="Win32_Group.Domain='HOST',Name='group'": the
		/// group's members and the users whose primary group it is, when HOST is this machine.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match group = Regex.Match(_query.Condition, "^GroupComponent=\"Win32_Group.Domain='([^']*)',Name='([^']*)'\"$");
			if (!_query.ClassName.Equals("Win32_GroupUser", StringComparison.OrdinalIgnoreCase) || !group.Success)
				throw new NotSupportedException("Invalid query");

			ManagementObjectCollection members = new ManagementObjectCollection();
			string host = Environment.MachineName;
			if (!group.Groups[1].Value.Equals(host, StringComparison.OrdinalIgnoreCase))
				return members;

			string gid = null;
			List<string> users = new List<string>();
			foreach (string[] fields in Read("/etc/group"))
			{
				if (fields[0].Equals(group.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
				{
					gid = fields[2];
					users.AddRange(fields[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
				}
			}
			foreach (string[] fields in Read("/etc/passwd"))
			{
				if (fields[3] == gid && !users.Contains(fields[0]))
					users.Add(fields[0]);
			}
			foreach (string user in users)
			{
				members.Add(new ManagementObject("PartComponent",
					string.Format("\\\\{0}\\root\\cimv2:Win32_UserAccount.Domain=\"{0}\",Name=\"{1}\"", host, user)));
			}
			return members;
		}

		/// <summary>
		/// The colon-separated lines of a file such as /etc/group, with at least four fields each.
		/// </summary>
		private static IEnumerable<string[]> Read(string file)
		{
			foreach (string line in File.ReadAllLines(file))
				yield return (line + ":::").Split(':');
		}
	}

	public class ManagementClass : Component
	{
		private readonly string _path;

		public ManagementClass(string path)
		{
			_path = path;
		}

		/// <summary>
		/// Answers Win32_Service with the Name, StartMode and StartName of each service in the table.
		/// </summary>
		public ManagementObjectCollection GetInstances()
		{
			if (!_path.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("Invalid class");

			ManagementObjectCollection instances = new ManagementObjectCollection();
			foreach (string[] service in ServiceTable.Read())
				instances.Add(new ManagementObject("Name", service[0], "StartMode", service[2], "StartName", service[3]));
			return instances;
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> _objects = new List<ManagementObject>();

		internal void Add(ManagementObject managementObject)
		{
			_objects.Add(managementObject);
		}

		public IEnumerator GetEnumerator()
		{
			return _objects.GetEnumerator();
		}

		/// <summary>
		/// Nothing to release: the objects are plain values in memory.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class ManagementObject : Component
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ManagementObject(params string[] namesAndValues)
		{
			for (int n = 0; n < namesAndValues.Length; n += 2)
				_properties[namesAndValues[n]] = namesAndValues[n + 1];
		}

		public object this[string propertyName]
		{
			get { return GetPropertyValue(propertyName); }
		}

		public object GetPropertyValue(string propertyName)
		{
			return _properties[propertyName];
		}
	}

	/// <summary>
	/// A WMI object path such as \\HOST\root\cimv2:Win32_UserAccount.Domain="HOST",Name="bob".
	/// </summary>
	public class ManagementPath
	{
		private readonly string _path;

		public ManagementPath(string path)
		{
			_path = path;
		}

		/// <summary>
		/// The path after the namespace: Win32_UserAccount.Domain="HOST",Name="bob".
		/// </summary>
		public string RelativePath
		{
			get { return _path.Substring(_path.IndexOf(':') + 1); }
		}

		/// <summary>
		/// The class of the relative path: Win32_UserAccount.
		/// </summary>
		public string ClassName
		{
			get { return RelativePath.Split('.')[0]; }
		}
	}
}
