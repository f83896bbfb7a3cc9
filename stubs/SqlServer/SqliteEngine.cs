// Stand-in for SQL Server (not the real product): runs the statements that TdsServer receives on
// one shared in-memory SQLite database, turning the T-SQL they use into what SQLite takes.
namespace SqlServerStandIn
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;
	using Microsoft.Data.Sqlite;

	public sealed class SqliteEngine : IDisposable
	{
		private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		private static readonly string[] DateFormats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
		private readonly string connectionString;
		// Keeps the in-memory database alive while the server runs.
		private readonly SqliteConnection keeper;

		public enum Kind { Guid, DateTime, Bit, Int, Float, String, Variant }

		public sealed class Column
		{
			public string Name;
			public Kind Kind;
			public int Size;
		}

		/// <summary>
		/// A result set (Columns and Rows) or, with Columns null, the count of a statement.
		/// </summary>
		public sealed class Result
		{
			public List<Column> Columns;
			public List<object[]> Rows = new List<object[]>();
			public long Count;
		}

		public sealed class Parameter
		{
			public readonly string Name;
			public readonly object Value;
			public readonly bool IsVariant;

			public Parameter(string Name, object Value, bool IsVariant)
			{
				this.Name = Name;
				this.Value = Value;
				this.IsVariant = IsVariant;
			}
		}

		/// <summary>
		/// Creates the database from a T-SQL schema script whose batches are split by lines holding
		/// only GO.
		/// </summary>
		public SqliteEngine(string SchemaScript)
		{
			this.connectionString = "Data Source=standin-" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared";
			this.keeper = new SqliteConnection(this.connectionString);
			this.keeper.Open();
			foreach (string batch in Regex.Split(SchemaScript, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				if (batch.Trim().Length == 0)
				{ continue; }
				// Guids are kept as text compared without case, variants with BLOB affinity so text
				// stays text, and column defaults take the local time as SQL Server does.
				string schema = Regex.Replace(batch, @"\buniqueidentifier\b", "uniqueidentifier COLLATE NOCASE", RegexOptions.IgnoreCase);
				schema = Regex.Replace(schema, @"\bsql_variant\b", "sql_variant_blob", RegexOptions.IgnoreCase);
				schema = Regex.Replace(schema, @"\bCURRENT_TIMESTAMP\b", "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))", RegexOptions.IgnoreCase);
				using (SqliteCommand command = new SqliteCommand(Translate(schema), this.keeper))
				{ command.ExecuteNonQuery(); }
			}
		}

		public Session OpenSession()
		{
			return new Session(this.connectionString);
		}

		public void Dispose()
		{
			this.keeper.Dispose();
		}

		/// <summary>
		/// One client's SQLite connection, so its transaction is its own.
		/// </summary>
		public sealed class Session : IDisposable
		{
			private readonly SqliteConnection connection;

			public bool InTransaction { get; private set; }

			internal Session(string ConnectionString)
			{
				this.connection = new SqliteConnection(ConnectionString);
				this.connection.Open();
				// CONVERT(NVARCHAR(n), x): NVARCHAR(n) gives n, CONVERT gives x as text cut to n.
				this.connection.CreateFunction<long, long>("NVARCHAR", n => n);
				this.connection.CreateFunction<long, object, string>("CONVERT", (n, value) =>
				{
					string text = value == null ? null : Text(Decode(value));
					return text != null && text.Length > n ? text.Substring(0, (int)n) : text;
				});
				this.Run("PRAGMA read_uncommitted = 1");
			}

			public void Begin()
			{
				this.Run("BEGIN");
				this.InTransaction = true;
			}

			public void Commit()
			{
				this.InTransaction = false;
				this.Run("COMMIT");
			}

			public void Rollback()
			{
				if (this.InTransaction)
				{
					this.InTransaction = false;
					this.Run("ROLLBACK");
				}
			}

			private void Run(string Text)
			{
				using (SqliteCommand command = new SqliteCommand(Text, this.connection))
				{ command.ExecuteNonQuery(); }
			}

			public List<Result> Execute(string Text, List<Parameter> Parameters)
			{
				List<Result> results = new List<Result>();
				using (SqliteCommand command = new SqliteCommand(Translate(Text), this.connection))
				{
					foreach (Parameter p in Parameters)
					{ command.Parameters.AddWithValue(p.Name, p.IsVariant ? Encode(p.Value) : Store(p.Value)); }
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						do
						{
							if (reader.FieldCount == 0)
							{ continue; }
							Result result = new Result { Columns = new List<Column>() };
							string[] declared = new string[reader.FieldCount];
							for (int c = 0; c < reader.FieldCount; c++)
							{ declared[c] = reader.GetDataTypeName(c); }
							List<object[]> raw = new List<object[]>();
							while (reader.Read())
							{
								object[] values = new object[reader.FieldCount];
								reader.GetValues(values);
								raw.Add(values);
							}
							for (int c = 0; c < reader.FieldCount; c++)
							{ result.Columns.Add(ColumnOf(reader.GetName(c), declared[c], raw, c)); }
							foreach (object[] values in raw)
							{
								object[] row = new object[values.Length];
								for (int c = 0; c < values.Length; c++)
								{ row[c] = Read(values[c], result.Columns[c]); }
								result.Rows.Add(row);
							}
							result.Count = result.Rows.Count;
							results.Add(result);
						}
						while (reader.NextResult());
						if (results.Count == 0)
						{ results.Add(new Result { Count = Math.Max(reader.RecordsAffected, 0) }); }
					}
				}
				return results;
			}

			public void Dispose()
			{
				this.connection.Dispose();
			}
		}

		/// <summary>
		/// T-SQL to SQLite outside string literals: ISNULL( becomes IFNULL(, and the literals 'true'
		/// and 'false' that are compared with bit columns become 1 and 0.
		/// </summary>
		public static string Translate(string Sql)
		{
			StringBuilder result = new StringBuilder();
			int i = 0;
			while (i < Sql.Length)
			{
				int quote = Sql.IndexOf('\'', i);
				string code = quote < 0 ? Sql.Substring(i) : Sql.Substring(i, quote - i);
				result.Append(Regex.Replace(code, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase));
				if (quote < 0)
				{ break; }
				int end = quote + 1;
				while (end < Sql.Length && (Sql[end] != '\'' || (end + 1 < Sql.Length && Sql[end + 1] == '\'')))
				{ end += Sql[end] == '\'' ? 2 : 1; }
				string literal = Sql.Substring(quote, Math.Min(end + 1, Sql.Length) - quote);
				if (string.Equals(literal, "'true'", StringComparison.OrdinalIgnoreCase))
				{ literal = "1"; }
				else if (string.Equals(literal, "'false'", StringComparison.OrdinalIgnoreCase))
				{ literal = "0"; }
				result.Append(literal);
				i = end + 1;
			}
			return result.ToString();
		}

		/// <summary>
		/// How a value is kept: Guids as lower-case text, bits as 0/1, datetimes as sortable text.
		/// </summary>
		private static object Store(object Value)
		{
			switch (Value)
			{
				case null: return DBNull.Value;
				case Guid g: return g.ToString();
				case bool b: return b ? 1L : 0L;
				case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
				default: return Value;
			}
		}

		/// <summary>
		/// A variant keeps its type: text as text, anything else as a BLOB of a type letter and the
		/// value's invariant text.
		/// </summary>
		private static object Encode(object Value)
		{
			if (Value == null || Value is string)
			{ return Value ?? DBNull.Value; }
			string tag;
			switch (Value)
			{
				case Guid _: tag = "G"; break;
				case int _: tag = "I"; break;
				case short _: tag = "S"; break;
				case byte _: tag = "T"; break;
				case long _: tag = "L"; break;
				case bool _: tag = "B"; break;
				case DateTime _: tag = "D"; break;
				case double _: tag = "F"; break;
				default: throw new NotSupportedException("variant of " + Value.GetType().Name);
			}
			return Encoding.UTF8.GetBytes(tag + Text(Value));
		}

		private static object Decode(object Stored)
		{
			if (!(Stored is byte[] blob) || blob.Length == 0)
			{ return Stored is DBNull ? null : Stored; }
			string text = Encoding.UTF8.GetString(blob, 1, blob.Length - 1);
			switch ((char)blob[0])
			{
				case 'G': return Guid.Parse(text);
				case 'I': return int.Parse(text, CultureInfo.InvariantCulture);
				case 'S': return short.Parse(text, CultureInfo.InvariantCulture);
				case 'T': return byte.Parse(text, CultureInfo.InvariantCulture);
				case 'L': return long.Parse(text, CultureInfo.InvariantCulture);
				case 'B': return text == "1";
				case 'D': return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
				case 'F': return double.Parse(text, CultureInfo.InvariantCulture);
				default: return blob;
			}
		}

		private static string Text(object Value)
		{
			switch (Value)
			{
				case bool b: return b ? "1" : "0";
				case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
				default: return Convert.ToString(Value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// The column's type follows its declared type; an expression without one takes it from its
		/// values.
		/// </summary>
		private static Column ColumnOf(string Name, string Declared, List<object[]> Rows, int Index)
		{
			string d = (Declared ?? "").ToLowerInvariant();
			Column column = new Column { Name = Name, Kind = Kind.String };
			if (d.Contains("uniqueidentifier")) column.Kind = Kind.Guid;
			else if (d.Contains("datetime")) column.Kind = Kind.DateTime;
			else if (d == "bit") column.Kind = Kind.Bit;
			else if (d.Contains("variant")) column.Kind = Kind.Variant;
			else if (d.Contains("tinyint")) { column.Kind = Kind.Int; column.Size = 1; }
			else if (d.Contains("smallint")) { column.Kind = Kind.Int; column.Size = 2; }
			else if (d.Contains("bigint")) { column.Kind = Kind.Int; column.Size = 8; }
			else if (d == "int") { column.Kind = Kind.Int; column.Size = 4; }
			else if (d.Contains("float") || d.Contains("real")) column.Kind = Kind.Float;
			else if (!d.Contains("char") && !d.Contains("text"))
			{
				// No declared type: integers and reals keep their kind, anything else is text.
				bool integers = true, numbers = true;
				foreach (object[] row in Rows)
				{
					object v = row[Index];
					integers &= v is DBNull || v is long;
					numbers &= v is DBNull || v is long || v is double;
				}
				if (integers) { column.Kind = Kind.Int; column.Size = 8; }
				else if (numbers) column.Kind = Kind.Float;
			}
			return column;
		}

		private static object Read(object Stored, Column Column)
		{
			if (Stored == null || Stored is DBNull)
			{ return null; }
			switch (Column.Kind)
			{
				case Kind.Guid: return Guid.Parse(Convert.ToString(Stored, CultureInfo.InvariantCulture));
				case Kind.DateTime: return DateTime.ParseExact(Convert.ToString(Stored, CultureInfo.InvariantCulture), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
				case Kind.Bit: return Convert.ToInt64(Stored, CultureInfo.InvariantCulture) != 0;
				case Kind.Float: return Convert.ToDouble(Stored, CultureInfo.InvariantCulture);
				case Kind.Variant: return Decode(Stored);
				case Kind.String: return Stored is byte[] ? Text(Decode(Stored)) : Text(Stored);
				default:
					long value = Convert.ToInt64(Stored, CultureInfo.InvariantCulture);
					switch (Column.Size)
					{
						case 1: return (byte)value;
						case 2: return (short)value;
						case 4: return (int)value;
						default: return value;
					}
			}
		}
	}
}
