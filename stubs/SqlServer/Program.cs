// Stand-in for SQL Server, which can't be had here: a small server that speaks just enough TDS
// (7.4) for SqlClient and hands the SQL to SQLite over the database file named on its command line.
// It answers pre-login (encryption not supported), login (any login accepted), SQL batches and
// sp_executesql RPC calls, with column metadata, row, done and error tokens. Of T-SQL it adds only
// OBJECT_ID(name), which looks the table up in the database (a schema prefix such as dbo. is
// ignored), and RAISERROR(format, severity, state, args), which sends an error with %s filled in;
// any other batch runs on SQLite as it is, and SQLite's own errors come back as errors.
//
// Usage: dotnet SqlServerStandIn.dll <port> <database file>   (listens on 127.0.0.1:<port>)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace TaldaLio.NDiagnostics.SqlServerStandIn
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:{0}, database {1}", args[0], args[1]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread session = new Thread(() => new Session(client, args[1]).Run());
				session.IsBackground = true;
				session.Start();
			}
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages and answers each.
	/// </summary>
	internal class Session
	{
		private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
		private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		private const int PacketSize = 4096;
		// SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its comparison flags, then the sort id.
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private readonly TcpClient _client;
		private readonly NetworkStream _stream;
		private readonly SqliteConnection _database;
		private readonly List<SqlError> _errors = new List<SqlError>();

		public Session(TcpClient client, string database)
		{
			_client = client;
			_stream = client.GetStream();
			_database = new SqliteConnection("Data Source=" + database);
		}

		public void Run()
		{
			using (_client)
			using (_database)
			{
				_database.Open();
				_database.CreateFunction("unqualified_name", (string name) => name == null ? null : name.Split('.').Last().Trim('[', ']'));
				_database.CreateFunction("raiserror", (object[] args) => RaiseError(args));
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(out type)) != null)
					{
						if (type == PreLogin)
							Send(PreLoginResponse());
						else if (type == Login7)
							Send(LoginResponse());
						else if (type == SqlBatch)
							Send(Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), new List<SqliteParameter>(), false));
						else if (type == Rpc)
							Send(Call(message));
						else if (type == Attention)
							Send(Tokens(writer => WriteDone(writer, 0xFD, DoneAttention, 0)));
						else
							return;
					}
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		/// <summary>
		/// Reads the packets of one message; null when the client has closed the connection.
		/// </summary>
		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(header))
					return null;
				type = header[0];
				byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(payload))
					return null;
				message.Write(payload, 0, payload.Length);
			}
			while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private bool ReadFully(byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int n = _stream.Read(buffer, read, buffer.Length - read);
				if (n == 0)
					return false;
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply in packets of at most PacketSize bytes.
		/// </summary>
		private void Send(byte[] payload)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(PacketSize - 8, payload.Length - offset);
				bool last = offset + length == payload.Length;
				byte[] header = { Reply, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
				_stream.Write(header, 0, header.Length);
				_stream.Write(payload, offset, length);
				offset += length;
			}
			while (offset < payload.Length);
		}

		private static byte[] Tokens(Action<BinaryWriter> write)
		{
			MemoryStream tokens = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(tokens, Encoding.Unicode))
				write(writer);
			return tokens.ToArray();
		}

		/// <summary>
		/// Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each as token, offset and
		/// length, then their data.
		/// </summary>
		private static byte[] PreLoginResponse()
		{
			byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
			byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
			return Tokens(writer =>
			{
				int offset = options.Length * 5 + 1;
				for (int n = 0; n < options.Length; n++)
				{
					writer.Write(tokens[n]);
					writer.Write(BigEndian((ushort)offset));
					writer.Write(BigEndian((ushort)options[n].Length));
					offset += options[n].Length;
				}
				writer.Write((byte)0xFF);
				foreach (byte[] option in options)
					writer.Write(option);
			});
		}

		private static byte[] BigEndian(ushort value)
		{
			return new byte[] { (byte)(value >> 8), (byte)value };
		}

		/// <summary>
		/// Accepts any login: the database and collation, LOGINACK for TDS 7.4, and DONE.
		/// </summary>
		private static byte[] LoginResponse()
		{
			return Tokens(writer =>
			{
				WriteToken(writer, 0xE3, body =>
				{
					body.Write((byte)1);
					WriteBVarChar(body, "master");
					WriteBVarChar(body, "master");
				});
				WriteToken(writer, 0xE3, body =>
				{
					body.Write((byte)7);
					body.Write((byte)Collation.Length);
					body.Write(Collation);
					body.Write((byte)0);
				});
				WriteToken(writer, 0xAD, body =>
				{
					body.Write((byte)1);
					body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
					WriteBVarChar(body, "SQL Server stand-in");
					body.Write(new byte[] { 16, 0, 0, 0 });
				});
				WriteDone(writer, 0xFD, 0, 0);
			});
		}

		/// <summary>
		/// Writes a token whose body is preceded by its length.
		/// </summary>
		private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> write)
		{
			byte[] body = Tokens(write);
			writer.Write(token);
			writer.Write((ushort)body.Length);
			writer.Write(body);
		}

		private static void WriteBVarChar(BinaryWriter writer, string value)
		{
			writer.Write((byte)value.Length);
			writer.Write(Encoding.Unicode.GetBytes(value));
		}

		private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rowCount)
		{
			writer.Write(token);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(rowCount);
		}

		/// <summary>
		/// The offset past ALL_HEADERS, whose first four bytes give their total length.
		/// </summary>
		private static int SkipHeaders(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		/// <summary>
		/// Runs an RPC call of sp_executesql: @stmt, @params (the declarations, not needed here),
		/// then the statement's parameters.
		/// </summary>
		private byte[] Call(byte[] message)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			reader.BaseStream.Position = SkipHeaders(message);
			ushort nameLength = reader.ReadUInt16();
			string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : null) : new string(reader.ReadChars(nameLength));
			reader.ReadUInt16();
			if (procedure == null || !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				_errors.Add(new SqlError(2812, 16, 62, string.Format("Could not find stored procedure '{0}'.", procedure)));
				return Tokens(writer => WriteCallEnd(writer, WriteErrors(writer)));
			}

			string statement = null;
			List<SqliteParameter> parameters = new List<SqliteParameter>();
			try
			{
				for (int n = 0; reader.BaseStream.Position < message.Length; n++)
				{
					string name = new string(reader.ReadChars(reader.ReadByte()));
					reader.ReadByte();
					object value = ReadValue(reader);
					if (n == 0)
						statement = (string)value;
					else if (n > 1)
						parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
				}
			}
			catch (NotSupportedException ex)
			{
				_errors.Add(new SqlError(50000, 16, 1, ex.Message));
				return Tokens(writer => WriteCallEnd(writer, WriteErrors(writer)));
			}
			return Execute(statement, parameters, true);
		}

		/// <summary>
		/// Reads a parameter's TYPE_INFO and value: the Unicode strings that SqlClient sends for
		/// sp_executesql and for string parameters.
		/// </summary>
		private static object ReadValue(BinaryReader reader)
		{
			byte type = reader.ReadByte();
			if (type != 0xE7 && type != 0xEF)
				throw new NotSupportedException(string.Format("Parameters of type 0x{0:X2} are not supported.", type));

			ushort maxLength = reader.ReadUInt16();
			reader.ReadBytes(Collation.Length);
			if (maxLength != 0xFFFF)
			{
				ushort length = reader.ReadUInt16();
				return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
			}
			// nvarchar(max): a total length, then chunks up to a zero-length one.
			if (reader.ReadUInt64() == ulong.MaxValue)
				return null;
			MemoryStream value = new MemoryStream();
			for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
				value.Write(reader.ReadBytes(chunk), 0, chunk);
			return Encoding.Unicode.GetString(value.ToArray());
		}

		/// <summary>
		/// Runs SQL on SQLite and answers with its result sets, then its errors and DONE; an RPC
		/// call's result sets end in DONEINPROC and the call in RETURNSTATUS and DONEPROC.
		/// </summary>
		private byte[] Execute(string sql, List<SqliteParameter> parameters, bool call)
		{
			// IF <condition> RAISERROR(...) becomes a SELECT of raiserror() that sends no rows.
			Match raise = Regex.Match(sql, @"^\s*(?:IF\s+(?<condition>.+?)\s+)?(?<raise>RAISERROR\s*\(.*\))\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (raise.Success)
				sql = "SELECT " + raise.Groups["raise"].Value + (raise.Groups["condition"].Success ? " WHERE " + raise.Groups["condition"].Value : "");
			sql = Regex.Replace(sql, @"OBJECT_ID\s*\(\s*(@\w+|'(?:[^']|'')*')\s*\)",
				"(SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = unqualified_name($1) COLLATE NOCASE)", RegexOptions.IgnoreCase);

			return Tokens(writer =>
			{
				long rowCount = -1;
				try
				{
					using (SqliteCommand command = _database.CreateCommand())
					{
						command.CommandText = sql;
						command.Parameters.AddRange(parameters);
						using (SqliteDataReader reader = command.ExecuteReader())
						{
							do
							{
								if (reader.FieldCount > 0 && !raise.Success)
									WriteResult(writer, reader, call ? (byte)0xFF : (byte)0xFD);
								else
									while (reader.Read()) { }
							}
							while (reader.NextResult());
							rowCount = reader.RecordsAffected;
						}
					}
				}
				catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
				{
					_errors.Add(new SqlError(ex is SqliteException ? ((SqliteException)ex).SqliteErrorCode : 50000, 16, 1, ex.Message));
				}
				bool failed = WriteErrors(writer);
				ushort status = (ushort)((rowCount >= 0 ? DoneCount : 0) | (failed ? DoneError : 0));
				if (call)
				{
					WriteDone(writer, 0xFF, (ushort)(status | DoneMore), Math.Max(rowCount, 0));
					WriteCallEnd(writer, failed);
				}
				else
					WriteDone(writer, 0xFD, status, Math.Max(rowCount, 0));
			});
		}

		/// <summary>
		/// Ends an RPC call with RETURNSTATUS and DONEPROC.
		/// </summary>
		private static void WriteCallEnd(BinaryWriter writer, bool failed)
		{
			writer.Write((byte)0x79);
			writer.Write(failed ? 1 : 0);
			WriteDone(writer, 0xFE, failed ? DoneError : (ushort)0, 0);
		}

		/// <summary>
		/// raiserror(format, severity, state, args...): records the error with each %s, %d or %i
		/// of the format filled in by the next argument.
		/// </summary>
		private object RaiseError(object[] args)
		{
			int next = 3;
			string message = Regex.Replace(Convert.ToString(args[0], CultureInfo.InvariantCulture), "%[sdi]",
				match => next < args.Length ? Convert.ToString(args[next++], CultureInfo.InvariantCulture) : "(null)");
			_errors.Add(new SqlError(50000, Convert.ToByte(args[1]), Convert.ToByte(args[2]), message));
			return null;
		}

		/// <summary>
		/// Sends the recorded errors; true when there were any.
		/// </summary>
		private bool WriteErrors(BinaryWriter writer)
		{
			bool any = _errors.Count > 0;
			foreach (SqlError error in _errors)
			{
				WriteToken(writer, 0xAA, body =>
				{
					body.Write(error.Number);
					body.Write(error.State);
					body.Write(error.Class);
					body.Write((ushort)error.Message.Length);
					body.Write(Encoding.Unicode.GetBytes(error.Message));
					WriteBVarChar(body, "localhost");
					WriteBVarChar(body, "");
					body.Write(1);
				});
			}
			_errors.Clear();
			return any;
		}

		/// <summary>
		/// Sends one result set: each column is bigint when all its values are integers, float when
		/// all are numbers, varbinary(max) when all are blobs, and nvarchar(max) otherwise.
		/// </summary>
		private static void WriteResult(BinaryWriter writer, SqliteDataReader reader, byte done)
		{
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				object[] row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row);
			}

			byte[] types = new byte[reader.FieldCount];
			writer.Write((byte)0x81);
			writer.Write((ushort)reader.FieldCount);
			for (int column = 0; column < reader.FieldCount; column++)
			{
				IEnumerable<object> values = rows.Select(row => row[column]).Where(value => !(value is DBNull));
				types[column] = !values.Any() ? (byte)0xE7 : values.All(value => value is long) ? (byte)0x26
					: values.All(value => value is long || value is double) ? (byte)0x6D : values.All(value => value is byte[]) ? (byte)0xA5 : (byte)0xE7;
				writer.Write(0);
				writer.Write((ushort)0x0001);
				writer.Write(types[column]);
				if (types[column] == 0x26 || types[column] == 0x6D)
					writer.Write((byte)8);
				else
					writer.Write((ushort)0xFFFF);
				if (types[column] == 0xE7)
					writer.Write(Collation);
				WriteBVarChar(writer, reader.GetName(column));
			}

			foreach (object[] row in rows)
			{
				writer.Write((byte)0xD1);
				for (int column = 0; column < row.Length; column++)
				{
					object value = row[column];
					if (types[column] == 0x26 || types[column] == 0x6D)
					{
						writer.Write((byte)(value is DBNull ? 0 : 8));
						if (types[column] == 0x26 && !(value is DBNull))
							writer.Write((long)value);
						else if (!(value is DBNull))
							writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
					}
					else if (value is DBNull)
						writer.Write(ulong.MaxValue);
					else
					{
						byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
						writer.Write((ulong)bytes.Length);
						if (bytes.Length > 0)
						{
							writer.Write(bytes.Length);
							writer.Write(bytes);
						}
						writer.Write(0);
					}
				}
			}
			WriteDone(writer, done, DoneMore | DoneCount, rows.Count);
		}
	}

	internal class SqlError
	{
		public SqlError(int number, byte errorClass, byte state, string message)
		{
			Number = number;
			Class = errorClass;
			State = state;
			Message = message;
		}

		public int Number { get; private set; }
		public byte Class { get; private set; }
		public byte State { get; private set; }
		public string Message { get; private set; }
	}
}
