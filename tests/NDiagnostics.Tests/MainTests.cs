/*
 * Integration tests that load a task configuration into a shown Main window and drive it as a user
 * would. They read and click its private controls through reflection, by field name. A scan is
 * started by a click and awaited by pumping the message loop until the background worker is idle
 * and the summary panel shows. Results are then read from the list's columns and the four summary
 * labels, and modal dialogs are caught and closed by a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TaldaLio.NDiagnostics.Tests
{
	/// <summary>
	/// Drives the main window as a user does; needs a display (xvfb-run).
	/// </summary>
	public class MainTests
	{
		private static T Get<T>(Main main, string field)
		{
			// If a field name no longer exists in Main, GetField returns null and this call
			// throws.
			return (T)typeof(Main).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
		}

		private static Main Open(string tasks)
		{
			Main main = new Main(Configuration.WriteTasks(tasks));
			main.Show();
			return main;
		}

		private static void Scan(Main main)
		{
			Get<Button>(main, "btnStartScan").PerformClick();
			WaitForSummary(main);
		}

		private static void WaitForSummary(Main main)
		{
			// A scan counts as finished only when the worker is idle and the summary is visible.
			WaitUntil(() => !Get<BackgroundWorker>(main, "bgWorker").IsBusy && Get<Panel>(main, "pnlStatus").Visible);
		}

		private static void WaitUntil(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// DoEvents runs the events queued to this thread, such as clicks, timer ticks and the
			// worker's progress and completion reports. The wait fails after thirty seconds.
			while (!done())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		private static string[] Column(Main main, int column)
		{
			List<string> texts = new List<string>();
			// Column 0 holds the task's description, 1 its status and 2 its failure message.
			foreach (ListViewItem item in Get<ListView>(main, "lvGroups").Items)
				texts.Add(item.SubItems[column].Text);
			return texts.ToArray();
		}

		private static string Summary(Main main)
		{
			return string.Join(", ", new string[] { Get<Label>(main, "lblPassed").Text, Get<Label>(main, "lblFailed").Text,
				Get<Label>(main, "lblWarning").Text, Get<Label>(main, "lblSkipped").Text });
		}

		/// <summary>
		/// Runs open and closes the first modal dialog that it shows; null when it shows none.
		/// </summary>
		private static Form CloseNextDialog(Main main, Action open)
		{
			Form dialog = null;
			// The timer starts before open because open blocks in the dialog's modal loop, which
			// still dispatches ticks. The tick closes the dialog and so lets open return. When no
			// dialog appears, open returns at once, the timer is disposed without a tick, and the
			// result stays null.
			using (Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate
				{
					foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
					{
						if (form != main)
						{
							timer.Stop();
							dialog = form;
							form.Close();
							break;
						}
					}
				};
				timer.Start();
				open();
			}
			return dialog;
		}

		[Fact]
		public void ScanShowsEachResultAndTheSummary()
		{
			// The tasks are an existing folder, a missing folder, and the same missing folder with
			// failAsWarning, which gives a Warning row carrying the same message.
			using (Main main = Open("<Task name=\"FolderTask\" description=\"Here\" path=\"" + Path.GetTempPath() + "\"/>" +
				"<Task name=\"FolderTask\" description=\"Gone\" path=\"" + Configuration.Missing + "\"/>" +
				"<Task name=\"FolderTask\" description=\"Soft\" path=\"" + Configuration.Missing + "\" failAsWarning=\"true\"/>"))
			{
				Assert.Equal("Window - NDiagnostics", main.Text);
				Assert.Equal(new[] { "Not Run", "Not Run", "Not Run" }, Column(main, 1));

				Scan(main);

				Assert.Equal(new[] { "Here", "Gone", "Soft" }, Column(main, 0));
				Assert.Equal(new[] { "Successful", "Error", "Warning" }, Column(main, 1));
				string failure = "Folder '" + Configuration.Missing + "' could not be found.";
				Assert.Equal(new[] { "", failure, failure }, Column(main, 2));
				Assert.Equal("1 Passed, 1 Failed, 1 Warnings, 0 Skipped", Summary(main));
			}
		}

		[Fact]
		public void CancelMarksRowsNotReachedAndCountsOnlyThatScan()
		{
			// Running sleep with an argument of one keeps the first task busy for about a second,
			// so the cancel lands before the folder tasks run.
			string tasks = "<Task name=\"ExecTask\" path=\"/bin/sleep\" arguments=\"1\"/>" +
				"<Task name=\"FolderTask\" path=\"/\"/><Task name=\"FolderTask\" path=\"/\"/>";
			using (Main main = Open(tasks))
			{
				Scan(main);
				Assert.Equal("3 Passed, 0 Failed, 0 Warnings, 0 Skipped", Summary(main));

				bool cancelled = false;
				// Clicking the start button during a scan cancels it. The flag limits this to the
				// first progress report of the second scan.
				Get<BackgroundWorker>(main, "bgWorker").ProgressChanged += delegate
				{
					if (!cancelled)
					{
						cancelled = true;
						Get<Button>(main, "btnStartScan").PerformClick();
					}
				};
				Scan(main);
				Assert.Equal(new[] { "Successful", "Cancelled", "Cancelled" }, Column(main, 1));
				Assert.Equal("1 Passed, 0 Failed, 0 Warnings, 2 Skipped", Summary(main));
				Assert.Equal("Start Scan", Get<Button>(main, "btnStartScan").Text);

				// F5 pressed in the list, as the message loop hands a key down to the control.
				ListView list = Get<ListView>(main, "lvGroups");
				// 0x100 is the key-down message. PreProcessMessage returning true shows that the
				// list handled F5, which runs a full scan again.
				Message f5 = Message.Create(list.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);
				Assert.True(list.PreProcessMessage(ref f5));
				WaitForSummary(main);
				Assert.Equal(new[] { "Successful", "Successful", "Successful" }, Column(main, 1));
				Assert.Equal("3 Passed, 0 Failed, 0 Warnings, 0 Skipped", Summary(main));
			}
		}

		[Fact]
		public void ViewTaskMessageShowsTheSelectedTasksMessage()
		{
			using (Main main = Open("<Task name=\"FolderTask\" description=\"Gone\" path=\"" + Configuration.Missing + "\"/>"))
			{
				ToolStripMenuItem menu = Get<ToolStripMenuItem>(main, "menuViewTaskMessage");
				// Before any scan, with no row selected, the menu item opens no dialog.
				Assert.Null(CloseNextDialog(main, menu.PerformClick));

				Scan(main);
				Get<ListView>(main, "lvGroups").Items[0].Selected = true;
				Form box = CloseNextDialog(main, menu.PerformClick);

				// The message box takes the task's description as its title.
				Assert.Equal("Gone", box.Text);
				// Mono's message box keeps its text in this field.
				Assert.Equal("Folder '" + Configuration.Missing + "' could not be found.",
					box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
			}
		}

		[Fact]
		public void AboutOpensAndCloses()
		{
			using (Main main = Open("<Task name=\"FolderTask\" path=\"/\"/>"))
			{
				Form dialog = CloseNextDialog(main, Get<ToolStripMenuItem>(main, "menuShowAboutDialog").PerformClick);

				Assert.IsType<About>(dialog);
				Assert.Equal("About NDiagnostics", dialog.Text);
			}
		}

		[Fact]
		public void ExitCancelsARunningScanAndCloses()
		{
			using (Main main = Open("<Task name=\"ExecTask\" path=\"/bin/sleep\" arguments=\"1\"/><Task name=\"FolderTask\" path=\"/\"/>"))
			{
				BackgroundWorker worker = Get<BackgroundWorker>(main, "bgWorker");
				Get<Button>(main, "btnStartScan").PerformClick();
				// Exit during the sleep task leaves a cancel request on the worker and disposes
				// the window at once. The wait then lets the worker finish before the test ends.
				Get<Button>(main, "btnExit").PerformClick();

				Assert.True(worker.CancellationPending);
				Assert.True(main.IsDisposed);
				WaitUntil(() => !worker.IsBusy);
			}
		}
	}
}
