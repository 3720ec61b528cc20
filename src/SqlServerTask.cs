using System;
using System.Data.SqlClient;

// Defines the TaldaLio.NDiagnostics.SqlServerTask, a class for testing SQL Server
// databases...
namespace TaldaLio.NDiagnostics
{
	/// <summary>
	/// Defines a <see cref="DiagnosticTask"/> for testing a connection to a SQL Server database.
	/// </summary>
	public class SqlServerTask : DiagnosticTask
	{
		/// <summary>
		/// Gets or sets the connection string for the SQL instance to test.
		/// </summary>
		public string ConnectionString { get; set; }
		/// <summary>
		/// Gets or sets an optional table name to test.
		/// </summary>
		public string TableName { get; set; }
		/// <summary>
		/// Gets or sets an optional scalar value to test.
		/// </summary>
		public string ScalarQuery { get; set; }
		/// <summary>
		/// Gets or sets an optional scalar value to compare the result to.
		/// </summary>
		public string ScalarValue { get; set; }

		/// <summary>
		/// Creates a new SqlServerTask.
		/// </summary>
		/// <param name="group">The task group to include the task in.</param>
		/// <param name="name">A description for this task.</param>
		/// <param name="connectionString">The connection string for the SQL Server instance
		/// to test.</param>
		/// <param name="tableName">An optional name of a table to test for existance.</param>
		/// <param name="scalarQuery">An optional query to run against the database.</param>
		/// <param name="scalarValue">An optional value to compare the results of the query
		/// to.</param>
		public SqlServerTask(TaskGroup group, string name, string connectionString,
			string tableName, string scalarQuery, string scalarValue)
		{
			this.taskGroup = group;
			this.Name = name;
			this.ConnectionString = connectionString;
			this.TableName = tableName;
			this.ScalarQuery = scalarQuery;
			this.ScalarValue = scalarValue;
			Status = TaskStatus.NotRun;
		}
	
		/// <summary>
		/// Executes the SqlServerTask diagnostic task.
		/// </summary>
		/// <returns>True if the task succeeded; false if the task failed.</returns>
		public override bool Execute()
		{
			// Initialize results...
			Status = TaskStatus.Completed;
			Message = string.Empty;

			try
			{
				using (SqlConnection conn = new SqlConnection(this.ConnectionString))
				{
					conn.Open();

					if (!string.IsNullOrEmpty(this.TableName))
					{
						// Test for existance of a table...
						string testSql = "IF OBJECT_ID(@tableName) IS NULL RAISERROR('Invalid object name ''%s''.', 16, 1, @tableName)";
						using (SqlCommand command = new SqlCommand(testSql, conn))
						{
							command.Parameters.AddWithValue("@tableName", this.TableName);
							// Each check catches its own SqlException so a failed table test still
							// lets the scalar query run and both messages be gathered.
							try
							{
								command.ExecuteNonQuery();
							}
							catch (SqlException ex)
							{
								Status = TaskStatus.Error;
								Message += (Message.Length > 0 ? "\n" : "") + ex.Message;
							}
						}
					}

					if (!string.IsNullOrEmpty(this.ScalarQuery))
					{
						// Test for a scalar value...
						using (SqlCommand command = new SqlCommand(this.ScalarQuery, conn))
						{
							try
							{
								object value = command.ExecuteScalar();
								// A query that returns no rows gives null, which is compared as
								// the empty string, so an empty or missing ScalarValue passes in that case.
								if (value == null)
									value = string.Empty;
								// Comparison is on ToString() text, ignoring case in the current
								// culture, so numbers and dates must be written as this culture
								// formats them.
								if (!string.Equals(this.ScalarValue ?? string.Empty, value.ToString(), StringComparison.CurrentCultureIgnoreCase))
								{
									Status = TaskStatus.Error;
									Message += (Message.Length > 0 ? "\n" : "") + string.Format("A query result of '{0}' was expected; '{1}' was returned.", this.ScalarValue, value);
								}
							}
							catch (SqlException ex)
							{
								Status = TaskStatus.Error;
								Message += (Message.Length > 0 ? "\n" : "") + ex.Message;
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				Status = TaskStatus.Error;
				Message += (Message.Length > 0 ? "\n" : "") + ex.Message;
			}

			
			return (this.Message.Length == 0);
		}
	}
}
