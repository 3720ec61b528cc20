/*
 * Shows the diagnostic tasks that TaskHandler loads from a configuration file, grouped in a
 * details list, and runs them on a BackgroundWorker so the form stays responsive. DoWork runs
 * every task in order and reports progress twice per task, once before Execute and once after,
 * passing the task itself as the user state. ProgressChanged then finds the matching row by task
 * Id and updates its text and icon, and RunWorkerCompleted restores the buttons and shows the
 * summary counts. InitializeDisplay has to build the rows before a scan starts, because the
 * progress handler looks rows up by the Id it stored in each row's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Management;

namespace TaldaLio.NDiagnostics
{
	public class Main : Form
	{
		/// <summary>
		/// These are indexes into imgIcons and must follow the SetKeyName order in
		/// InitializeComponent, where index 0 is the app icon; reordering the image list would show
		/// the wrong icons.
		/// </summary>
		private const int IMG_CHECKING = 1;
		private const int IMG_COMPLETE = 2;
		private const int IMG_ERROR = 3;
		private const int IMG_START = 4;
		private const int IMG_STOP = 5;
		private const int IMG_WARNING = 6;

		/// <summary>
		/// Path given on the command line; it may be empty, in which case Main_Load falls back to a
		/// file in the working directory or to the handler's default Load.
		/// </summary>
		private string _configurationFile;
		private TaskHandler _taskHandler;

        #region Windows Generated...
        private System.Windows.Forms.ListView lvGroups;
		private System.Windows.Forms.Button btnStartScan;
		private System.Windows.Forms.Button btnExit;
		private System.ComponentModel.BackgroundWorker bgWorker;
		private System.Windows.Forms.ProgressBar pbProgress;
		private System.Windows.Forms.ImageList imgIcons;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem menuStartScan;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem menuViewTaskMessage;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem menuShowAboutDialog;
		private System.Windows.Forms.Panel pnlStatus;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.Label lblPassed;
		private System.Windows.Forms.Label lblFailed;
		private System.Windows.Forms.Label lblWarning;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.Label lblSkipped;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.lvGroups = new System.Windows.Forms.ListView();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.menuStartScan = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.menuViewTaskMessage = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.menuShowAboutDialog = new System.Windows.Forms.ToolStripMenuItem();
			this.imgIcons = new System.Windows.Forms.ImageList(this.components);
			this.btnExit = new System.Windows.Forms.Button();
			this.bgWorker = new System.ComponentModel.BackgroundWorker();
			this.pbProgress = new System.Windows.Forms.ProgressBar();
			this.btnStartScan = new System.Windows.Forms.Button();
			this.pnlStatus = new System.Windows.Forms.Panel();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.lblSkipped = new System.Windows.Forms.Label();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.lblPassed = new System.Windows.Forms.Label();
			this.lblFailed = new System.Windows.Forms.Label();
			this.lblWarning = new System.Windows.Forms.Label();
			this.contextMenuStrip1.SuspendLayout();
			this.pnlStatus.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// lvGroups
			// 
			this.lvGroups.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.lvGroups.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lvGroups.ContextMenuStrip = this.contextMenuStrip1;
			this.lvGroups.FullRowSelect = true;
			this.lvGroups.Location = new System.Drawing.Point(12, 12);
			this.lvGroups.MultiSelect = false;
			this.lvGroups.Name = "lvGroups";
			this.lvGroups.Size = new System.Drawing.Size(600, 352);
			this.lvGroups.SmallImageList = this.imgIcons;
			this.lvGroups.StateImageList = this.imgIcons;
			this.lvGroups.TabIndex = 0;
			this.lvGroups.UseCompatibleStateImageBehavior = false;
			this.lvGroups.View = System.Windows.Forms.View.Details;
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuStartScan,
            this.toolStripSeparator1,
            this.menuViewTaskMessage,
            this.toolStripSeparator2,
            this.menuShowAboutDialog});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(179, 82);
			// 
			// menuStartScan
			// 
			this.menuStartScan.Image = global::TaldaLio.NDiagnostics.Properties.Resources.start;
			this.menuStartScan.Name = "menuStartScan";
			this.menuStartScan.ShortcutKeys = System.Windows.Forms.Keys.F5;
			this.menuStartScan.Size = new System.Drawing.Size(178, 22);
			this.menuStartScan.Text = "Start Scan";
			this.menuStartScan.Click += new System.EventHandler(this.btnStartScan_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(175, 6);
			// 
			// menuViewTaskMessage
			// 
			this.menuViewTaskMessage.Name = "menuViewTaskMessage";
			this.menuViewTaskMessage.Size = new System.Drawing.Size(178, 22);
			this.menuViewTaskMessage.Text = "View Task Message";
			this.menuViewTaskMessage.Click += new System.EventHandler(this.menuViewTaskMessage_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(175, 6);
			// 
			// menuShowAboutDialog
			// 
			this.menuShowAboutDialog.Name = "menuShowAboutDialog";
			this.menuShowAboutDialog.Size = new System.Drawing.Size(178, 22);
			this.menuShowAboutDialog.Text = "About NDiagnostics";
			this.menuShowAboutDialog.Click += new System.EventHandler(this.menuShowAboutDialog_Click);
			// 
			// imgIcons
			// 
			this.imgIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgIcons.ImageStream")));
			this.imgIcons.TransparentColor = System.Drawing.Color.Transparent;
			this.imgIcons.Images.SetKeyName(0, "app.ico");
			this.imgIcons.Images.SetKeyName(1, "checking.ico");
			this.imgIcons.Images.SetKeyName(2, "complete.ico");
			this.imgIcons.Images.SetKeyName(3, "error.ico");
			this.imgIcons.Images.SetKeyName(4, "start.ico");
			this.imgIcons.Images.SetKeyName(5, "stop.ico");
			this.imgIcons.Images.SetKeyName(6, "warning.ico");
			// 
			// btnExit
			// 
			this.btnExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnExit.Location = new System.Drawing.Point(520, 377);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(93, 24);
			this.btnExit.TabIndex = 2;
			this.btnExit.Text = "Exit";
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// bgWorker
			// 
			this.bgWorker.WorkerReportsProgress = true;
			this.bgWorker.WorkerSupportsCancellation = true;
			this.bgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorker_DoWork);
			this.bgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorker_RunWorkerCompleted);
			this.bgWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgWorker_ProgressChanged);
			// 
			// pbProgress
			// 
			this.pbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pbProgress.Location = new System.Drawing.Point(12, 378);
			this.pbProgress.Name = "pbProgress";
			this.pbProgress.Size = new System.Drawing.Size(403, 23);
			this.pbProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbProgress.TabIndex = 3;
			this.pbProgress.Visible = false;
			// 
			// btnStartScan
			// 
			this.btnStartScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnStartScan.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnStartScan.ImageIndex = 4;
			this.btnStartScan.ImageList = this.imgIcons;
			this.btnStartScan.Location = new System.Drawing.Point(421, 377);
			this.btnStartScan.Name = "btnStartScan";
			this.btnStartScan.Size = new System.Drawing.Size(93, 24);
			this.btnStartScan.TabIndex = 1;
			this.btnStartScan.Text = "Start Scan";
			this.btnStartScan.UseVisualStyleBackColor = true;
			this.btnStartScan.Click += new System.EventHandler(this.btnStartScan_Click);
			// 
			// pnlStatus
			// 
			this.pnlStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlStatus.Controls.Add(this.pictureBox4);
			this.pnlStatus.Controls.Add(this.lblSkipped);
			this.pnlStatus.Controls.Add(this.pictureBox3);
			this.pnlStatus.Controls.Add(this.pictureBox2);
			this.pnlStatus.Controls.Add(this.pictureBox1);
			this.pnlStatus.Controls.Add(this.lblPassed);
			this.pnlStatus.Controls.Add(this.lblFailed);
			this.pnlStatus.Controls.Add(this.lblWarning);
			this.pnlStatus.Location = new System.Drawing.Point(9, 378);
			this.pnlStatus.Name = "pnlStatus";
			this.pnlStatus.Size = new System.Drawing.Size(406, 23);
			this.pnlStatus.TabIndex = 4;
			this.pnlStatus.Visible = false;
			// 
			// pictureBox4
			// 
			this.pictureBox4.Image = global::TaldaLio.NDiagnostics.Properties.Resources.forbidden;
			this.pictureBox4.Location = new System.Drawing.Point(264, 3);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(16, 16);
			this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox4.TabIndex = 6;
			this.pictureBox4.TabStop = false;
			// 
			// lblSkipped
			// 
			this.lblSkipped.AutoSize = true;
			this.lblSkipped.Location = new System.Drawing.Point(278, 5);
			this.lblSkipped.Name = "lblSkipped";
			this.lblSkipped.Size = new System.Drawing.Size(58, 13);
			this.lblSkipped.TabIndex = 7;
			this.lblSkipped.Text = "Skipped: 0";
			// 
			// pictureBox3
			// 
			this.pictureBox3.Image = global::TaldaLio.NDiagnostics.Properties.Resources.warning;
			this.pictureBox3.Location = new System.Drawing.Point(177, 3);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(16, 16);
			this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox3.TabIndex = 2;
			this.pictureBox3.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = global::TaldaLio.NDiagnostics.Properties.Resources.error;
			this.pictureBox2.Location = new System.Drawing.Point(90, 3);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(16, 16);
			this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox2.TabIndex = 1;
			this.pictureBox2.TabStop = false;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = global::TaldaLio.NDiagnostics.Properties.Resources.complete;
			this.pictureBox1.Location = new System.Drawing.Point(3, 3);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(16, 16);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// lblPassed
			// 
			this.lblPassed.AutoSize = true;
			this.lblPassed.Location = new System.Drawing.Point(17, 5);
			this.lblPassed.Name = "lblPassed";
			this.lblPassed.Size = new System.Drawing.Size(54, 13);
			this.lblPassed.TabIndex = 3;
			this.lblPassed.Text = "Passed: 0";
			// 
			// lblFailed
			// 
			this.lblFailed.AutoSize = true;
			this.lblFailed.Location = new System.Drawing.Point(104, 5);
			this.lblFailed.Name = "lblFailed";
			this.lblFailed.Size = new System.Drawing.Size(47, 13);
			this.lblFailed.TabIndex = 4;
			this.lblFailed.Text = "Failed: 0";
			// 
			// lblWarning
			// 
			this.lblWarning.AutoSize = true;
			this.lblWarning.Location = new System.Drawing.Point(191, 5);
			this.lblWarning.Name = "lblWarning";
			this.lblWarning.Size = new System.Drawing.Size(59, 13);
			this.lblWarning.TabIndex = 5;
			this.lblWarning.Text = "Warning: 0";
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(624, 413);
			this.ContextMenuStrip = this.contextMenuStrip1;
			this.Controls.Add(this.pnlStatus);
			this.Controls.Add(this.pbProgress);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.btnStartScan);
			this.Controls.Add(this.lvGroups);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Main";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "NDiagnostics";
			this.Load += new System.EventHandler(this.Main_Load);
			this.contextMenuStrip1.ResumeLayout(false);
			this.pnlStatus.ResumeLayout(false);
			this.pnlStatus.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion
		#endregion

		/// <summary>
		/// Creates a new Main instance.
		/// </summary>
		/// <param name="configurationFile">The configuration file to use for tasks.</param>
        public Main(string configurationFile)
        {
            InitializeComponent();
            Application.EnableVisualStyles();

            _configurationFile = configurationFile;
			_taskHandler = new TaskHandler();

			// The column order fixes the sub-item indexes used elsewhere: index 1 is the status
			// and index 2 is the message.
			lvGroups.Columns.Add("Task", 200, HorizontalAlignment.Left);
			lvGroups.Columns.Add("Status", 75, HorizontalAlignment.Left);
			lvGroups.Columns.Add("Message", 300, HorizontalAlignment.Left);
		}

		// Form events...
		private void Main_Load(object sender, EventArgs e)
		{
			// Look for a default diagnostic task file...
			if (string.IsNullOrEmpty(this._configurationFile))
			{
				// This relative path is resolved against the process's current working directory,
				// not the executable's folder.
				if (File.Exists("NDiagnostics.xml"))
					this._configurationFile = "NDiagnostics.xml";
			}

			// Load the diagnostics...
			if (string.IsNullOrEmpty(this._configurationFile))
			{
				// Load the default configuration file...
				this._taskHandler.Load();
			}
			else
			{
				// Load the specified diagnostic configuration file...
				this._taskHandler.Load(this._configurationFile);
			}

			// The title is read only after one of the Load calls has filled it in.
			this.Text = string.Format("{0} - NDiagnostics", _taskHandler.Title);

            // Setup the display...
            InitializeDisplay();
        }

		/// <summary>
		/// Handles the Start Scan shortcut (F5) on the form: Mono registers a context menu item's
		/// shortcut only when it is set before the item is added to its menu.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Returning true marks the key as handled, so the shortcut does not also reach other
			// handlers.
			if (keyData == menuStartScan.ShortcutKeys)
			{
				menuStartScan.PerformClick();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

        #region Button Clicks...
        private void btnStartScan_Click(object sender, EventArgs e)
        {
			// The button and the menu item share this handler and toggle between start and cancel
			// based on whether the worker is running.
			if (!bgWorker.IsBusy)
				StartScan();
			else
				StopScan();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
			// CancelAsync only requests a stop, so the form closes without waiting for the current
			// task to finish.
			if (bgWorker.IsBusy)
				StopScan();
            this.Close();
		}
		#endregion

		/// <summary>
		/// Occurs when the processing thread is started.
		/// </summary>
		/// <remarks>This method performs the scanning and reporting of the tasks to the
		/// display via the ReportProgress method.</remarks>
		private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// The counter is the 1-based position across all groups. For example, with 8 tasks the
			// third gives (decimal)3/8*100 = 37.5, which is truncated to 37; the decimal cast
			// keeps integer division from producing 0.
			int count = 0;

			//Enumerate the task groups...
			foreach (TaskGroup group in this._taskHandler.TaskGroups)
			{
				foreach (DiagnosticTask task in group.Tasks)
				{
					// If the user cancelled the task, exit...
					if (bgWorker.CancellationPending)
					{
						e.Cancel = true;
						return;
					}

					count++;

					task.Status = TaskStatus.Scanning;
					bgWorker.ReportProgress((int)((decimal)count / this._taskHandler.TaskCount * 100), task);
					// Sleep(0) gives up the rest of the time slice, letting other threads run
					// between reports.
					System.Threading.Thread.Sleep(0);

					task.Execute();
					bgWorker.ReportProgress((int)((decimal)count / this._taskHandler.TaskCount * 100), task);
					System.Threading.Thread.Sleep(0);
				}
			}
		}

		/// <summary>
		/// Occurs when the thread processing and reporting a task progress changes.
		/// </summary>
		private void bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.SuspendLayout();

			// Relies on InitializeDisplay having created a row whose Tag equals this task's Id.
			DiagnosticTask task = (DiagnosticTask)e.UserState;
			ListViewItem item = GetListViewItem(task);
			item.SubItems[1].Text = task.StatusText;
			item.SubItems[2].Text = task.Message;
			item.EnsureVisible();
			// The background is reset on every report so that a coral colour from an earlier error
			// does not carry over when the row's status changes.
			item.BackColor = SystemColors.Window;

			switch (task.Status)
			{
				case TaskStatus.Scanning:
					item.ImageIndex = IMG_CHECKING;
					break;
				case TaskStatus.Completed:
					item.ImageIndex = IMG_COMPLETE;
					break;
				case TaskStatus.Error:
					item.ImageIndex = IMG_ERROR;
					item.BackColor = Color.LightCoral;
					break;
				case TaskStatus.Warning:
					item.ImageIndex = IMG_WARNING;
					break;
				case TaskStatus.NotRun:
					// Removing the icon lets RunWorkerCompleted recognise the row as not run
					// through its negative ImageIndex.
					item.ImageIndex = -1;
					break;
				default:
					break;
			}

			// The percentage stays between 0 and 100, which fits the progress bar's default range.
			this.pbProgress.Value = e.ProgressPercentage;

			this.ResumeLayout();
		}

		/// <summary>
		/// Occurs when the worker processing the diagnostic tasks completes.
		/// </summary>
		private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Reset the button images and text...
			btnStartScan.Text = "Start Scan";
			// This repeats the reset StopScan already did after a cancel, so a scan that ends
			// normally also restores the Start state.
			btnStartScan.ImageIndex = IMG_START;
			menuStartScan.Image = imgIcons.Images[IMG_START];
			menuStartScan.Text = btnStartScan.Text;

			// Create Summary Status...
			lblPassed.Text = string.Format("{0} Passed",this._taskHandler.GetStatusCount(TaskStatus.Completed));
			lblFailed.Text = string.Format("{0} Failed", this._taskHandler.GetStatusCount(TaskStatus.Error));
			lblWarning.Text = string.Format("{0} Warnings", this._taskHandler.GetStatusCount(TaskStatus.Warning));
			lblSkipped.Text = string.Format("{0} Skipped", this._taskHandler.GetStatusCount(TaskStatus.NotRun));

			pbProgress.Visible = false;
			pnlStatus.Visible = true;

			// If the task was cancelled, indicate that to the user...
			lvGroups.BeginUpdate();
			foreach(ListViewItem item in lvGroups.Items)
			{
				// Rows still showing the checking icon or no icon are labelled Cancelled. This
				// also happens after a normal run to any task that still has the NotRun status.
				if (item.ImageIndex == IMG_CHECKING || item.ImageIndex < 0)
				{
					item.SubItems[1].Text = "Cancelled";
				}
			}
			lvGroups.EndUpdate();
		}

		/// <summary>
		/// Starts the scanning process.
		/// </summary>
		private void StartScan()
		{
			// The display is rebuilt before the worker starts so every task is back to NotRun and
			// each one has a row.
			btnStartScan.Text = "Cancel";
			btnStartScan.ImageIndex = IMG_STOP;
			menuStartScan.Image = imgIcons.Images[IMG_STOP];
			menuStartScan.Text = btnStartScan.Text;
			this.InitializeDisplay();
			pbProgress.Visible = true;
			bgWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Stops the scanning process.
		/// </summary>
		private void StopScan()
		{
			// The controls switch back right away, even though the worker keeps going until it
			// next checks CancellationPending.
			btnStartScan.Text = "Start Scan";
			btnStartScan.ImageIndex = IMG_START;
			menuStartScan.Image = imgIcons.Images[IMG_START];
			menuStartScan.Text = btnStartScan.Text;
			pbProgress.Visible = false;
			bgWorker.CancelAsync();
		}

		/// <summary>
		/// Initializes the ListViewItems (displayed tasks) by resetting the status to
		/// ready (NotRun).
		/// </summary>
		private void InitializeDisplay()
		{
			try
			{
				// The finally block makes sure EndUpdate is paired with this BeginUpdate even if
				// building the rows throws.
				this.lvGroups.BeginUpdate();
				this.lvGroups.Items.Clear();
				this.lvGroups.Groups.Clear();
				foreach (TaskGroup group in this._taskHandler.TaskGroups)
				{
					// The group name serves as both the key and the header text of the list group.
					ListViewGroup lvGroup = this.lvGroups.Groups.Add(group.Name, group.Name);
					foreach (DiagnosticTask task in group.Tasks)
					{
						// Resetting every task to NotRun keeps statuses from an earlier scan out
						// of the new summary counts.
						task.Status = TaskStatus.NotRun;
						string[] values = new string[3] { task.Description, task.StatusText, string.Empty };
						ListViewItem item = new ListViewItem(values, lvGroup);
						// The Tag holds the task Id; lookups compare Tag.ToString() with the Id.
						item.Tag = task.Id;
						this.lvGroups.Items.Add(item);
					}
				}
				this.pbProgress.Value = 0;
				pbProgress.Visible = false;
				pnlStatus.Visible = false;
			}
			catch
			{
			}
			finally
            {
                this.lvGroups.EndUpdate();
            }
		}


		/// <summary>
		/// Locates the ListViewItem that represents a given DiagnosticTask.
		/// </summary>
		/// <param name="task">The task to locate the ListViewItem for.</param>
		/// <returns>A ListViewItem</returns>
		private ListViewItem GetListViewItem(DiagnosticTask task)
		{
			// This is a linear search that returns the first match, so duplicate Ids always
			// resolve to the first row.
			foreach (ListViewItem item in this.lvGroups.Items)
				if (item.Tag.ToString().Equals(task.Id))
					return item;

			return null;
		}

		// ContextMenu Item Clicks...
		private void menuViewTaskMessage_Click(object sender, EventArgs e)
		{
			// Show the selected task's whole message...
			if (lvGroups.SelectedItems.Count == 0)
				return;

			// A message box opens for every task whose Id matches the selected row, so duplicate
			// Ids produce several dialogs.
			foreach (TaskGroup group in this._taskHandler.TaskGroups)
				foreach (DiagnosticTask task in group.Tasks)
					if (lvGroups.SelectedItems[0].Tag.ToString().Equals(task.Id))
						MessageBox.Show(this, task.Message, task.Description);
		}

		private void menuShowAboutDialog_Click(object sender, EventArgs e)
		{
			// Show the About dialog...
			using (About dialog = new About())
			{
				// The using block disposes the dialog once its modal session ends.
				dialog.ShowDialog();
			}
		}
	}
}
