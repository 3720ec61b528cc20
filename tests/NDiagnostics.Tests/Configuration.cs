using System;
using System.IO;
using Xunit;

namespace TaldaLio.NDiagnostics.Tests
{
	internal static class Configuration
	{
		/// <summary>
		/// A path that does not exist.
		/// </summary>
		public static readonly string Missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Writes a configuration file and returns its path.
		/// </summary>
		public static string Write(string xml)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, xml);
			return file;
		}

		/// <summary>
		/// Writes a configuration file titled "Window" that holds the tasks in one group.
		/// </summary>
		public static string WriteTasks(string tasks)
		{
			return Write("<NDiagnostics title=\"Window\"><Group name=\"G\">" + tasks + "</Group></NDiagnostics>");
		}

		/// <summary>
		/// Loads a configuration of one task from a file, as the program does, and executes it.
		/// </summary>
		public static DiagnosticTask Run(string task)
		{
			TaskHandler handler = new TaskHandler();
			handler.Load(WriteTasks(task));
			DiagnosticTask loaded = handler.TaskGroups[0].Tasks[0];
			bool passed = loaded.Execute();
			Assert.Equal(loaded.Message.Length == 0, passed);
			return loaded;
		}
	}
}
