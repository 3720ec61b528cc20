using System.Collections.Generic;

namespace TaldaLio.NDiagnostics
{
	/// <summary>
	/// Defines a group of diagnostic tasks for the NDiagnostics application.
	/// </summary>
	public class TaskGroup
	{
		/// <summary>
		/// The list is created once and exposed without a setter, so callers add tasks to it
		/// directly instead of replacing it.
		/// </summary>
		private List<DiagnosticTask> _tasks = new List<DiagnosticTask>();

		/// <summary>
		/// Gets or sets the name of this task group.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Gets the array of diagnostic tasks that this group contains.
		/// </summary>
		public List<DiagnosticTask> Tasks { get { return _tasks; } }

		/// <summary>
		/// Tasks start empty; they are added through Tasks after construction.
		/// </summary>
		public TaskGroup(string name)
		{
			this.Name = name;
		}
	}
}
