/*
 * Checks how TaskHandler loads a diagnostics configuration. With no argument it falls back to a
 * built-in default. With a file it builds groups and tasks from Group and Task elements. A missing
 * or malformed file makes Load throw an exception with a fixed message. Each test makes a fresh
 * handler, calls Load, and then reads Title, TaskGroups and TaskCount.
 */
using System;
using System.IO;
using Xunit;

namespace TaldaLio.NDiagnostics.Tests
{
	public class TaskHandlerTests
	{
		[Fact]
		public void LoadsTheBuiltInDefaultConfiguration()
		{
			TaskHandler handler = new TaskHandler();
			handler.Load();

			Assert.Equal(".NET Diagnostics Report", handler.Title);
			TaskGroup group = Assert.Single(handler.TaskGroups);
			Assert.Equal("Computer Settings", group.Name);
			Assert.IsType<NETFXTask>(Assert.Single(group.Tasks));
		}

		[Fact]
		public void AppliesTheConfigurationRules()
		{
			TaskHandler handler = new TaskHandler();
			// The three tasks in group A differ only in name case, so names match
			// case-insensitively and duplicates are kept. disabled="yes" drops a task and
			// disabled="0" keeps one, giving TaskCount 3: two in A plus one in B.
			handler.Load(Configuration.Write("<NDiagnostics><Group name=\"A\">" +
				"<Task name=\"foldertask\" path=\"/\"/>" +
				"<Task name=\"FOLDERTASK\" path=\"/\" description=\"Root\"/>" +
				"<Task name=\"FolderTask\" path=\"/\" disabled=\"yes\"/>" +
				"</Group><Group name=\"B\"><Task name=\"FileTask\" path=\"/\" disabled=\"0\"/></Group></NDiagnostics>"));

			Assert.Equal("NDiagnostics", handler.Title);
			Assert.Equal(3, handler.TaskCount);
			// The first task has no description attribute and reports its name instead, while the
			// second reports "Root".
			Assert.Equal(new[] { "foldertask", "Root" }, handler.TaskGroups[0].Tasks.ConvertAll(task => task.Description));
			Assert.IsType<FolderTask>(handler.TaskGroups[0].Tasks[1]);
			Assert.IsType<FileTask>(Assert.Single(handler.TaskGroups[1].Tasks));
		}

		[Fact]
		public void RejectsConfigurationErrors()
		{
			TaskHandler handler = new TaskHandler();
			// A random name in the temp folder gives a path that does not exist, so Load throws
			// FileNotFoundException rather than falling back to the default.
			Assert.Throws<FileNotFoundException>(() => handler.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));

			Assert.Equal("The diagnostics configuration file must contain at least one <Group> element.",
				Assert.Throws<InvalidOperationException>(() => handler.Load(Configuration.Write("<NDiagnostics/>"))).Message);
			Assert.Equal("Each <Group> element within the diagnostics configuration file must contain at least one <Task> element.",
				Assert.Throws<InvalidOperationException>(() => handler.Load(Configuration.Write("<NDiagnostics><Group name=\"A\"/></NDiagnostics>"))).Message);
			// A Task name that matches no task type is rejected at load time, with the name quoted
			// in the message.
			Assert.Equal("An invalid diagnostics <Task> element was found in the configuration file: 'DiskTask'.",
				Assert.Throws<InvalidOperationException>(() => handler.Load(Configuration.WriteTasks("<Task name=\"DiskTask\"/>"))).Message);
		}
	}
}
