// Stand-in for the Windows service manager (System.ServiceProcess) where Windows is not the host:
// only the members that WindowsServiceTask calls, answered from the service table (ServiceTable).
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7,
	}

	public class ServiceController : Component
	{
		public string ServiceName { get; private set; }
		public ServiceControllerStatus Status { get; private set; }

		public static ServiceController[] GetServices()
		{
			List<ServiceController> services = new List<ServiceController>();
			foreach (string[] service in ServiceTable.Read())
			{
				ServiceController controller = new ServiceController();
				controller.ServiceName = service[0];
				controller.Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), service[1], true);
				services.Add(controller);
			}
			return services.ToArray();
		}
	}

	/// <summary>
	/// The services of this stand-in: a plain text file named by the environment variable
	/// NDIAGNOSTICS_SERVICES, one service a line as "name,status,start mode,start account"
	/// (for example "Spooler,Running,Auto,LocalSystem"). Without the file there are no services.
	/// </summary>
	internal static class ServiceTable
	{
		public static List<string[]> Read()
		{
			List<string[]> services = new List<string[]>();
			string file = Environment.GetEnvironmentVariable("NDIAGNOSTICS_SERVICES");
			if (string.IsNullOrEmpty(file) || !File.Exists(file))
				return services;

			foreach (string line in File.ReadAllLines(file))
			{
				if (line.Trim().Length > 0)
					services.Add(Array.ConvertAll((line + ",,,").Split(','), field => field.Trim()));
			}
			return services;
		}
	}
}
