using System;
using Microsoft.Win32;

namespace TaldaLio.NDiagnostics
{
	/// <summary>
	/// Defines a DiagnosticsTask for retrieving registry values.
	/// </summary>
	public class RegistryTask : DiagnosticTask
	{
		/// <summary>
		/// Gets or sets the registry key name for the base key (i.e. Software, System, etc.).
		/// </summary>
		public string BaseKey { get; set; }
		/// <summary>
		/// Gets or sets the registry key where the task will read the specified value.
		/// </summary>
		public string Key { get; set; }
		/// <summary>
		/// Gets or sets the name of the value to check for this registry task.
		/// </summary>
		public string ValueName { get; set; }
		/// <summary>
		/// Gets or sets the expected value of the registry task.  If the registry key exists
		/// but the value returned by the registry is not the expected value defined by this property,
		/// the registry task will fail.
		/// </summary>
		public string Value { get; set; }
		/// <summary>
		/// Gets or set a value indicating whether the registry task should attempt to expand
		/// environment variables in the registry value prior to checking the result.
		/// </summary>
		public bool ExpandVariables { get; set; }

		/// <summary>
		/// Creates a new <see cref="RegistryTask"/>.
		/// </summary>
		/// <param name="group">A <see cref="TaskGroup"/> that this task belongs to.</param>
		/// <param name="name">A friendly name/description for this task.</param>
		/// <param name="baseKey">The registry base key (i.e. Software).</param>
		/// <param name="key">The full registry key (i.e. HKEY_LOCAL_MACHINE\Software\Microsoft).</param>
		/// <param name="valueName">The name of the value in the registry key (i.e. PATH).</param>
		/// <param name="value">The expected value to be stored in the registry value.</param>
		/// <param name="expandVariables">If true, the NDiagnostics application will expand environment
		/// variables in the registry value prior to testing the result.</param>
		public RegistryTask(TaskGroup group, string name, string baseKey, string key, string valueName,
			string value, bool expandVariables)
		{
			taskGroup = group;
			Name = name;
			BaseKey = baseKey;
			Key = key;
			ValueName = valueName;
			Value = value;
			ExpandVariables = expandVariables;
			Status = TaskStatus.NotRun;
		}

		/// <summary>
		/// Executes the task with the previously specified registry parameters.
		/// </summary>
		/// <returns>True if the task completed successfully; false otherwise.</returns>
		public override bool Execute()
		{
			// Initialize results...
			Status = TaskStatus.Completed;
			// Status starts as Completed and only ever moves to Error below, so a task that passes
			// every check keeps Completed.
			Message = string.Empty;

			// Open the registry...
			RegistryKey currentKey;
			// BaseKey is matched case-insensitively against full hive names only; an abbreviation
			// such as HKLM, or a null BaseKey, never reaches a hive and ends in an exception
			// rather than a failed status.
			switch (BaseKey.ToLower())
			{
				case "hkey_classes_root":
					currentKey = Registry.ClassesRoot;
					break;
				case "hkey_current_config":
					currentKey = Registry.CurrentConfig;
					break;
				case "hkey_current_user":
					currentKey = Registry.CurrentUser;
					break;
				case "hkey_dyn_data":
					currentKey = Registry.DynData;
					break;
				case "hkey_local_machine":
					currentKey = Registry.LocalMachine;
					break;
				case "hkey_performance_data":
					currentKey = Registry.PerformanceData;
					break;
				case "hkey_users":
					currentKey = Registry.Users;
					break;
				default:
					throw new InvalidOperationException("You must specify a BaseKey for the RegistryTask.");
			}

			// Does the registry key exist?
			currentKey = currentKey.OpenSubKey(Key.TrimStart(@"\".ToCharArray()), false);
			// OpenSubKey returns null for a missing key, which is reported as an Error instead of
			// thrown.
			if (currentKey == null)
			{
				// The Key doesn't exist!
				Status = TaskStatus.Error;
				Message += (Message.Length > 0 ? "\n" : "") + string.Format("The registry key '{0} could not be opened.", this.BaseKey + @"\" + this.Key);
			}
			else
			{
				// The subKey exists; check the value...
				if (!string.IsNullOrEmpty(ValueName))
				{
					// With ExpandVariables false, a REG_EXPAND_SZ value is compared in its raw
					// form, so an expected value must keep its %NAME% tokens to match.
					object value;
					if (ExpandVariables)
						value = currentKey.GetValue(ValueName, null);
					else
						value = currentKey.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

					// Check the value for NULL value...
					if (value == null)
					{
						Status = TaskStatus.Error;
						Message += (Message.Length > 0 ? "\n" : "") + string.Format("The registry value '{0} does not exist.", this.ValueName);
					}
					else
					{
						// Does the value match the expected value?
						if (!value.ToString().Equals(Value, StringComparison.CurrentCultureIgnoreCase))
						{
							Status = TaskStatus.Error;
							Message += (Message.Length > 0 ? "\n" : "") + string.Format("The registry value should be set to '{0} but is set to {1}.", Value, value.ToString());
						}
					}
				}
				currentKey.Close();
			}

			// Success is read from Message rather than Status, so every failure path must append a
			// message or it would be reported as passing.
			return (Message.Length == 0);
		}

		// Local helper methods...
		private RegistryKey GetSubKey(RegistryKey baseKey, string subKeyName)
		{
			RegistryKey retVal = null;

			// The loop runs over every name without stopping, so when several names match, the
			// last one opened wins.
			foreach(string subKey in baseKey.GetSubKeyNames())
				if (subKey.Equals(subKeyName, StringComparison.CurrentCultureIgnoreCase))
					retVal = baseKey.OpenSubKey(subKey, false);

			return retVal;
		}
	}
}
