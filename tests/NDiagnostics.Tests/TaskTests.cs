/*
 * Runs each kind of diagnostic task from a one-element configuration and checks its Status and
 * Message for both passing and failing cases. A pass means Completed with an empty message, and a
 * failure means Error with an exact message text. Helpers set up what each task probes: a
 * temporary environment variable, a free loopback port, a registry key under HKEY_CURRENT_USER, an
 * HTTP listener, and a separately built SQL server process. Registry keys, child processes and
 * environment variables are deleted, killed or restored in finally blocks.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace TaldaLio.NDiagnostics.Tests
{
	/// <summary>
	/// Each task loaded from a configuration file and executed: its pass and its failures.
	/// </summary>
	public class TaskTests
	{
		/// <summary>
		/// Message is checked before Status, so a failing task shows its own error text in the
		/// assertion output.
		/// </summary>
		private static void AssertPasses(DiagnosticTask task)
		{
			Assert.Equal("", task.Message);
			Assert.Equal(TaskStatus.Completed, task.Status);
		}

		private static void AssertFails(string message, DiagnosticTask task)
		{
			Assert.Equal(message, task.Message);
			Assert.Equal(TaskStatus.Error, task.Status);
		}

		/// <summary>
		/// The earlier value is restored even when run throws; if the variable was unset, saved is
		/// null and setting null removes it again.
		/// </summary>
		private static void WithEnvironment(string name, string value, Action run)
		{
			string saved = Environment.GetEnvironmentVariable(name);
			Environment.SetEnvironmentVariable(name, value);
			try
			{
				run();
			}
			finally
			{
				Environment.SetEnvironmentVariable(name, saved);
			}
		}

		/// <summary>
		/// Binding to port 0 makes the system choose an unused port; the listener is stopped at
		/// once so the caller can bind that port itself.
		/// </summary>
		private static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		/// <summary>
		/// Builds the SQL Server stand-in (stubs/SqlServer) and starts it on the port with a new database file in
		/// the temporary folder; returns once it listens.
		/// </summary>
		private static Process StartSqlServer(int port)
		{
			// The test assembly's own location: xunit runs a shadow copy of it.
			string folder = Path.GetDirectoryName(new Uri(typeof(TaskTests).Assembly.CodeBase).LocalPath);
			// Walks up from the assembly folder, one parent at a time, until a folder containing
			// stubs/SqlServer is found.
			while (!Directory.Exists(Path.Combine(folder, "stubs", "SqlServer")))
				folder = Path.GetDirectoryName(folder);
			// -getProperty:TargetPath makes the build print the path of the built assembly on
			// standard output, which is read into standIn.
			ProcessStartInfo build = new ProcessStartInfo("dotnet", "build \"" + Path.Combine(folder, "stubs", "SqlServer") + "\" -t:Build -getProperty:TargetPath");
			build.UseShellExecute = false;
			build.RedirectStandardOutput = true;
			string standIn;
			using (Process building = Process.Start(build))
			{
				// All output is read before WaitForExit so a full pipe cannot stall the child; on
				// a failed build that output becomes the assertion message.
				standIn = building.StandardOutput.ReadToEnd().Trim();
				building.WaitForExit();
				Assert.True(building.ExitCode == 0, standIn);
			}

			string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
			Process server = Process.Start(new ProcessStartInfo("dotnet", "\"" + standIn + "\" " + port + " \"" + database + "\"") { UseShellExecute = false });
			Stopwatch watch = Stopwatch.StartNew();
			// Polls with a TCP connect every 100 ms and returns as soon as one succeeds; the when
			// filter lets the SocketException escape once the server has exited or 60 seconds have
			// passed.
			while (true)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
						return server;
				}
				catch (SocketException) when (!server.HasExited && watch.Elapsed < TimeSpan.FromSeconds(60))
				{
					Thread.Sleep(100);
				}
			}
		}

		[Fact]
		public void ExecTaskComparesTheExitCode()
		{
			// The &quot; entities pass the shell -c "exit 3"; exitCode="3" expects that code, and
			// without it the expected code is 0, as the next message shows.
			AssertPasses(Configuration.Run("<Task name=\"ExecTask\" path=\"/bin/sh\" arguments=\"-c &quot;exit 3&quot;\" exitCode=\"3\"/>"));
			AssertFails("The process did not complete successfully.  The expected exit code is 0; The actual exit code is 3.",
				Configuration.Run("<Task name=\"ExecTask\" path=\"/bin/sh\" arguments=\"-c &quot;exit 3&quot;\"/>"));

			// A path that cannot be started gives Error, with a fixed prefix followed by the start
			// exception's text.
			DiagnosticTask missing = Configuration.Run("<Task name=\"ExecTask\" path=\"" + Configuration.Missing + "\"/>");
			Assert.Equal(TaskStatus.Error, missing.Status);
			Assert.StartsWith("The process could not be started: ", missing.Message);
		}

		[Fact]
		public void NETFXTaskLooksForTheFrameworkFolder()
		{
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			// Pointing SystemRoot at a temp folder that holds only
			// Microsoft.NET/Framework/v4.0.30319 makes version 4.0.30319 present and 2.0.50727
			// absent.
			Directory.CreateDirectory(Path.Combine(root, "Microsoft.NET", "Framework", "v4.0.30319"));
			WithEnvironment("SystemRoot", root, () =>
			{
				AssertPasses(Configuration.Run("<Task name=\"NETFXTask\" version=\"4.0.30319\"/>"));
				AssertFails("The .NET Framework verion '2.0.50727' was not found.",
					Configuration.Run("<Task name=\"NETFXTask\" version=\"2.0.50727\"/>"));
			});
		}

		[Fact]
		public void FileTaskChecksExistenceAndVersion()
		{
			string exe = typeof(Main).Assembly.Location;
			AssertPasses(Configuration.Run("<Task name=\"FileTask\" path=\"" + exe + "\" version=\"1.0\"/>"));
			AssertPasses(Configuration.Run("<Task name=\"FileTask\" path=\"" + exe + "\" minVersion=\"0.9.5\"/>"));

			AssertFails("The file version does not match. The actual version is '1.0.0.0' but should be '1.0.0.1'.",
				Configuration.Run("<Task name=\"FileTask\" path=\"" + exe + "\" version=\"1.0.0.1\"/>"));
			AssertFails("The file version does not match. The actual version is '1.0.0.0' but should be at least '1.0.1'.",
				Configuration.Run("<Task name=\"FileTask\" path=\"" + exe + "\" minVersion=\"1.0.1\"/>"));
			AssertFails("The file '" + Configuration.Missing + "' could not be found.",
				Configuration.Run("<Task name=\"FileTask\" path=\"" + Configuration.Missing + "\"/>"));
		}

		[Fact]
		public void ProcessRunningTaskFindsTheProcessByName()
		{
			// A real 30-second sleep process gives the task a process named sleep to find; it is
			// killed in finally even if the assertion fails.
			using (Process sleep = Process.Start("/bin/sleep", "30"))
			{
				try
				{
					AssertPasses(Configuration.Run("<Task name=\"ProcessRunningTask\" processName=\"sleep\"/>"));
				}
				finally
				{
					sleep.Kill();
				}
			}
			// The failure message puts processDescription first and processName in parentheses.
			AssertFails("The process 'Nothing' (ndiagnostics-none) is not running.",
				Configuration.Run("<Task name=\"ProcessRunningTask\" processName=\"ndiagnostics-none\" processDescription=\"Nothing\"/>"));
		}

		[Fact]
		public void RegistryTaskReadsKeyAndValue()
		{
			// A unique subkey under Software keeps runs apart; it is written with a plain string
			// value and an ExpandString value, then deleted in finally.
			string key = @"Software\NDiagnostics.Tests\" + Guid.NewGuid().ToString("N");
			using (RegistryKey written = Registry.CurrentUser.CreateSubKey(key))
			{
				written.SetValue("Plain", "Value");
				written.SetValue("Path", "%HOME%/x", RegistryValueKind.ExpandString);
			}
			try
			{
				// The key attribute here starts with a backslash; the failing case further down
				// passes it without one, and its message joins base key and key with a single
				// backslash.
				string task = "<Task name=\"RegistryTask\" baseKey=\"HKEY_CURRENT_USER\" key=\"\\" + key + "\" ";
				AssertPasses(Configuration.Run(task + "/>"));
				// "VALUE" matches the stored "Value", so values compare case-insensitively.
				AssertPasses(Configuration.Run(task + "valueName=\"Plain\" value=\"VALUE\"/>"));
				// Without expandVariables, the ExpandString is compared unexpanded; with it,
				// %HOME% is replaced by the HOME variable before comparing.
				AssertPasses(Configuration.Run(task + "valueName=\"Path\" value=\"%HOME%/x\"/>"));
				AssertPasses(Configuration.Run(task + "valueName=\"Path\" value=\"" + Environment.GetEnvironmentVariable("HOME") + "/x\" expandVariables=\"true\"/>"));

				AssertFails("The registry value should be set to 'Other but is set to Value.",
					Configuration.Run(task + "valueName=\"Plain\" value=\"Other\"/>"));
				AssertFails("The registry value 'None does not exist.", Configuration.Run(task + "valueName=\"None\" value=\"x\"/>"));
				AssertFails(@"The registry key 'HKEY_CURRENT_USER\" + key + @"\none could not be opened.",
					Configuration.Run("<Task name=\"RegistryTask\" baseKey=\"HKEY_CURRENT_USER\" key=\"" + key + "\\none\"/>"));
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(key);
			}
		}

		[Fact]
		public void UrlTaskGetsTheUrl()
		{
			string prefix = "http://127.0.0.1:" + FreePort() + "/";
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add(prefix);
				listener.Start();
				// The thread answers exactly two requests, 200 for /ok and 404 otherwise, matching
				// the two UrlTask runs; Join waits for it before the listener is disposed.
				Thread server = new Thread(() =>
				{
					for (int n = 0; n < 2; n++)
					{
						HttpListenerContext context = listener.GetContext();
						context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 404;
						context.Response.Close();
					}
				});
				server.Start();

				AssertPasses(Configuration.Run("<Task name=\"UrlTask\" url=\"" + prefix + "ok\"/>"));
				// A 404 response gives Error, with the exception's text as the message.
				AssertFails("The remote server returned an error: (404) Not Found.",
					Configuration.Run("<Task name=\"UrlTask\" url=\"" + prefix + "gone\"/>"));
				server.Join();
			}
		}

		[Fact]
		public void RoleTaskChecksThisMachinesGroups()
		{
			// Depends on this machine's groups: root is expected to belong to group root and
			// nobody is not.
			AssertPasses(Configuration.Run("<Task name=\"RoleTask\" userName=\"root\" role=\"root\"/>"));
			AssertFails("The user 'nobody' is not a member of group 'root'.",
				Configuration.Run("<Task name=\"RoleTask\" userName=\"nobody\" role=\"root\"/>"));
		}

		[Fact]
		public void WindowsServiceTaskChecksTheService()
		{
			// The variable names a file with one comma-separated line for Spooler: name, status,
			// startup type and startup account.
			WithEnvironment("NDIAGNOSTICS_SERVICES", Configuration.Write("Spooler,Running,Auto,LocalSystem\n"), () =>
			{
				// Service name, status and account are given in different case from the file and
				// still pass.
				AssertPasses(Configuration.Run("<Task name=\"WindowsServiceTask\" serviceName=\"spooler\" serviceStatus=\"running\" startupType=\"Auto\" startupAccount=\"localsystem\"/>"));
				// All three mismatches are reported together, one line each, joined by \n.
				AssertFails("The Windows Server status should be 'Stopped' but is currently 'Running'.\n" +
					"The Windows Service Startup Type should be 'Manual' but is currently 'Auto'.\n" +
					"The Windows Service Startup Account should be 'NT AUTHORITY\\LocalService' but is currently 'LocalSystem'.",
					Configuration.Run("<Task name=\"WindowsServiceTask\" serviceName=\"Spooler\" serviceStatus=\"Stopped\" startupType=\"Manual\" startupAccount=\"NT AUTHORITY\\LocalService\"/>"));
				AssertFails("The Windows Service 'Fax' could not be found.",
					Configuration.Run("<Task name=\"WindowsServiceTask\" serviceName=\"Fax\"/>"));
			});
		}

		[Fact]
		public void SqlServerTaskChecksTableAndQuery()
		{
			int port = FreePort();
			Process server = StartSqlServer(port);
			try
			{
				string sqlServer = "Server=127.0.0.1," + port + ";User ID=sa;Password=stand-in;Connect Timeout=5";
				// A unique table name per run; the table and its single row "Ann" are created on a
				// separate connection before any task runs.
				string table = "Customers" + Guid.NewGuid().ToString("N");
				using (SqlConnection connection = new SqlConnection(sqlServer))
				{
					connection.Open();
					new SqlCommand("CREATE TABLE " + table + " (Name TEXT)", connection).ExecuteNonQuery();
					SqlCommand insert = new SqlCommand("INSERT INTO " + table + " VALUES (@name)", connection);
					insert.Parameters.AddWithValue("@name", "Ann");
					insert.ExecuteNonQuery();
				}
				string task = "<Task name=\"SqlServerTask\" connectionString=\"" + sqlServer + "\" ";

				// tableName with the dbo prefix checks that the table exists, and scalarValue
				// "ann" matches the returned "Ann" regardless of case.
				AssertPasses(Configuration.Run(task + "tableName=\"dbo." + table + "\" scalarQuery=\"SELECT Name FROM " + table + "\" scalarValue=\"ann\"/>"));
				AssertFails("A query result of 'Bob' was expected; 'Ann' was returned.",
					Configuration.Run(task + "scalarQuery=\"SELECT Name FROM " + table + "\" scalarValue=\"Bob\"/>"));
				// Mono's SqlException.Message repeats the server's message on a second line.
				DiagnosticTask missing = Configuration.Run(task + "tableName=\"dbo.Missing\"/>");
				Assert.Equal(TaskStatus.Error, missing.Status);
				Assert.Equal("Invalid object name 'dbo.Missing'.", missing.Message.Split('\n')[0]);

				// Nothing listens on loopback port 1, so the connection fails within the 2-second
				// timeout; only a non-empty message is required, not its exact text.
				DiagnosticTask down = Configuration.Run("<Task name=\"SqlServerTask\" connectionString=\"Server=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2\"/>");
				Assert.Equal(TaskStatus.Error, down.Status);
				Assert.NotEqual("", down.Message);
			}
			finally
			{
				server.Kill();
			}
		}
	}
}
