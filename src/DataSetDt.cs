// The typed DataSet of the trace tables and its table adapters, written by hand in the plain form
// the designer gives them. The adapters run their SQL against src/DataSetDt.sql's schema.

namespace ValsaRa
{
	using System;
	using System.Data;

	/// <summary>
	/// Holds one instance of each of the five trace tables; the adapters below fill tables that the
	/// caller passes or that they create themselves.
	/// </summary>
	public class DataSetDt : DataSet
	{
		public DataSetDt()
		{
			this.DataSetName = "DataSetDt";
			this.Tables.Add(new DtTraceStepsDataTable());
			this.Tables.Add(new DtTraceLogDataTable());
			this.Tables.Add(new DtDeletedElementsDataTable());
			this.Tables.Add(new DtTraceColumnNamesDataTable());
			this.Tables.Add(new DtSwModulesLogDataTable());
		}

		/// <summary>
		/// A table of TRow rows, named as its database table, with its columns and key.
		/// </summary>
		public abstract class DtTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
		{
			/// <summary>
			/// NamesAndTypes alternates a column name and its Type, so its length must be even,
			/// since an odd length makes NamesAndTypes[i + 1] throw. The first KeyColumns columns
			/// become the primary key: DtTraceLog passes 2, giving (ID, Step), while 0 gives an
			/// empty key, so duplicate rows are allowed.
			/// </summary>
			protected DtTable(string TableName, int KeyColumns, params object[] NamesAndTypes)
			{
				this.TableName = TableName;
				for (int i = 0; i < NamesAndTypes.Length; i += 2)
				{ this.Columns.Add((string)NamesAndTypes[i], (Type)NamesAndTypes[i + 1]); }
				DataColumn[] key = new DataColumn[KeyColumns];
				for (int i = 0; i < KeyColumns; i++)
				{ key[i] = this.Columns[i]; }
				this.PrimaryKey = key;
			}

			public int Count
			{
				get { return this.Rows.Count; }
			}

			/// <summary>
			/// The cast holds because each subclass's NewRowFromBuilder creates TRow rows; an index
			/// outside 0..Count-1 throws from Rows.
			/// </summary>
			public TRow this[int index]
			{
				get { return (TRow)this.Rows[index]; }
			}

			/// <summary>
			/// Together with each subclass's NewRowFromBuilder, this makes NewRow and
			/// DataAdapter.Fill produce TRow instances instead of plain DataRow.
			/// </summary>
			protected override Type GetRowType()
			{
				return typeof(TRow);
			}
		}

		/// <summary>
		/// The table is keyed on ID alone. The steps adapter orders by TimeStamp and then SubTime,
		/// and its Insert never writes Timest, which is only filled by reads.
		/// </summary>
		public class DtTraceStepsDataTable : DtTable<DtTraceStepsRow>
		{
			public DtTraceStepsDataTable()
				: base("DtTraceSteps", 1, "ID", typeof(Guid), "TimeStamp", typeof(DateTime), "SubTime", typeof(short), "ActualUser", typeof(Guid), "Action", typeof(byte), "TableNr", typeof(short),
					  "IsModul", typeof(bool), "IsUser", typeof(bool), "IsBattery", typeof(bool), "ActualPC", typeof(string), "IsLocation", typeof(bool), "Timest", typeof(DateTime))
			{ }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DtTraceStepsRow(builder);
			}
		}

		public class DtTraceStepsRow : DataRow
		{
			internal DtTraceStepsRow(DataRowBuilder builder) : base(builder) { }
		}

		/// <summary>
		/// OldValue and NewValue are typed object, so each entry keeps whatever value type it was
		/// given; the two-column key lets one step ID hold many entries numbered by Step.
		/// </summary>
		public class DtTraceLogDataTable : DtTable<DtTraceLogRow>
		{
			public DtTraceLogDataTable()
				: base("DtTraceLog", 2, "ID", typeof(Guid), "Step", typeof(int), "RowID", typeof(Guid), "RowID2", typeof(Guid), "RowID3", typeof(Guid), "ColumnNr", typeof(int), "ColumnName", typeof(string),
					  "OldValue", typeof(object), "NewValue", typeof(object), "Row1IsLink", typeof(bool), "Row2IsLink", typeof(bool), "Timestamp", typeof(DateTime))
			{ }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DtTraceLogRow(builder);
			}
		}

		public class DtTraceLogRow : DataRow
		{
			internal DtTraceLogRow(DataRowBuilder builder) : base(builder) { }
		}

		public class DtDeletedElementsDataTable : DtTable<DtDeletedElementsRow>
		{
			public DtDeletedElementsDataTable()
				: base("DtDeletedElements", 1, "ID", typeof(Guid), "Name", typeof(string), "Icon", typeof(Guid), "TableNr", typeof(short), "ParentScope", typeof(Guid))
			{ }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DtDeletedElementsRow(builder);
			}
		}

		public class DtDeletedElementsRow : DataRow
		{
			internal DtDeletedElementsRow(DataRowBuilder builder) : base(builder) { }
		}

		/// <summary>
		/// With a key count of 0, the same column name may appear more than once.
		/// </summary>
		public class DtTraceColumnNamesDataTable : DtTable<DtTraceColumnNamesRow>
		{
			public DtTraceColumnNamesDataTable()
				: base("DtTraceColumnNames", 0, "ColumnName", typeof(string))
			{ }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DtTraceColumnNamesRow(builder);
			}
		}

		public class DtTraceColumnNamesRow : DataRow
		{
			internal DtTraceColumnNamesRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// A DBNull value makes this cast throw InvalidCastException.
			/// </summary>
			public string ColumnName
			{
				get { return (string)this["ColumnName"]; }
			}
		}

		/// <summary>
		/// The table is unkeyed because GetDataByTableNr joins steps to log entries and repeats a
		/// step's ID on each of its entries; its columns follow that query's select list.
		/// </summary>
		public class DtSwModulesLogDataTable : DtTable<DtSwModulesLogRow>
		{
			public DtSwModulesLogDataTable()
				: base("DtSwModulesLog", 0, "ID", typeof(Guid), "TimeStamp", typeof(DateTime), "ActualUser", typeof(Guid), "Action", typeof(byte), "ActualPC", typeof(string), "Step", typeof(int),
					  "RowID", typeof(Guid), "RowID2", typeof(Guid), "ColumnName", typeof(string), "OldValue", typeof(object), "NewValue", typeof(object))
			{ }

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new DtSwModulesLogRow(builder);
			}
		}

		public class DtSwModulesLogRow : DataRow
		{
			internal DtSwModulesLogRow(DataRowBuilder builder) : base(builder) { }
		}
	}
}

namespace ValsaRa.DataSetDtTableAdapters
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	/// <summary>
	/// What every adapter shares: the connection, the transaction set on each command, and the
	/// fill and execute steps. A command opens a closed connection and closes it again.
	/// </summary>
	public class TableAdapterBase : System.ComponentModel.Component
	{
		public SqlConnection Connection { get; set; }
		/// <summary>
		/// Copied onto each command in NewCommand and again in FillByCommand; a null value runs the
		/// command without a transaction.
		/// </summary>
		public SqlTransaction Transaction { get; set; }
		/// <summary>
		/// Defaults to true, so each fill replaces the table's rows; set it to false to add to them
		/// instead.
		/// </summary>
		public bool ClearBeforeFill { get; set; } = true;
		public bool ContinueUpdateOnError { get; set; }

		protected SqlCommand NewCommand(string CommandText, params SqlParameter[] Parameters)
		{
			SqlCommand command = new SqlCommand(CommandText, this.Connection, this.Transaction);
			command.Parameters.AddRange(Parameters);
			return command;
		}

		/// <summary>
		/// Null becomes DBNull.Value, since a SqlParameter whose Value is null sends no value at
		/// all. Value-type arguments such as Guid are never null, so only strings and variant
		/// objects reach that branch.
		/// </summary>
		protected static SqlParameter Parameter(string Name, SqlDbType Type, object Value)
		{
			return new SqlParameter(Name, Type) { Value = Value ?? DBNull.Value };
		}

		/// <summary>
		/// Opens the connection only when its state lacks the Open flag, and closes it afterwards
		/// only if it was Closed before. A caller that opened the connection, for example to run
		/// several inserts in one transaction, therefore keeps it open. Returns the row count from
		/// ExecuteNonQuery.
		/// </summary>
		protected int Execute(string CommandText, params SqlParameter[] Parameters)
		{
			using (SqlCommand command = this.NewCommand(CommandText, Parameters))
			{
				ConnectionState previous = this.Connection.State;
				if ((previous & ConnectionState.Open) != ConnectionState.Open)
				{ this.Connection.Open(); }
				try
				{ return command.ExecuteNonQuery(); }
				finally
				{
					if (previous == ConnectionState.Closed)
					{ this.Connection.Close(); }
				}
			}
		}

		/// <summary>
		/// Disposes the command after filling; FillByCommand does the work.
		/// </summary>
		protected int Fill(DataTable Table, string CommandText, params SqlParameter[] Parameters)
		{
			using (SqlCommand command = this.NewCommand(CommandText, Parameters))
			{ return this.FillByCommand(Table, command); }
		}

		/// <summary>
		/// Fills the table from the caller's command, within this adapter's transaction.
		/// </summary>
		public int FillByCommand(DataTable Table, SqlCommand Command)
		{
			// Overwrites any transaction the caller's command carried with this adapter's, null
			// included.
			Command.Transaction = this.Transaction;
			using (SqlDataAdapter adapter = new SqlDataAdapter(Command))
			{
				adapter.ContinueUpdateOnError = this.ContinueUpdateOnError;
				// When ClearBeforeFill is false and the table has a primary key, Fill refreshes
				// rows whose key matches instead of adding duplicates; without a key, rows are
				// appended.
				if (this.ClearBeforeFill)
				{ Table.Clear(); }
				// SqlDataAdapter.Fill opens a closed connection and closes it again, like Execute;
				// the result counts the rows added or refreshed.
				return adapter.Fill(Table);
			}
		}
	}

	public class DtTraceStepsTableAdapter : TableAdapterBase
	{
		/// <summary>
		/// Reads every step with no filter, so steps sharing a TimeStamp come out in SubTime order.
		/// </summary>
		public int Fill(DataSetDt.DtTraceStepsDataTable Table)
		{
			return this.Fill(Table, "SELECT ID, TimeStamp, SubTime, ActualUser, Action, TableNr, IsModul, IsUser, IsBattery, ActualPC, IsLocation, Timest FROM DtTraceSteps ORDER BY TimeStamp, SubTime");
		}

		public int Insert(Guid ID, DateTime TimeStamp, short SubTime, Guid ActualUser, byte Action, short TableNr, bool IsModul, bool IsUser, bool IsBattery, string ActualPC, bool IsLocation)
		{
			return this.Execute("INSERT INTO DtTraceSteps (ID, TimeStamp, SubTime, ActualUser, Action, TableNr, IsModul, IsUser, IsBattery, ActualPC, IsLocation) VALUES (@ID, @TimeStamp, @SubTime, @ActualUser, @Action, @TableNr, @IsModul, @IsUser, @IsBattery, @ActualPC, @IsLocation)",
				Parameter("@ID", SqlDbType.UniqueIdentifier, ID), Parameter("@TimeStamp", SqlDbType.DateTime, TimeStamp), Parameter("@SubTime", SqlDbType.SmallInt, SubTime),
				Parameter("@ActualUser", SqlDbType.UniqueIdentifier, ActualUser), Parameter("@Action", SqlDbType.TinyInt, Action), Parameter("@TableNr", SqlDbType.SmallInt, TableNr),
				Parameter("@IsModul", SqlDbType.Bit, IsModul), Parameter("@IsUser", SqlDbType.Bit, IsUser), Parameter("@IsBattery", SqlDbType.Bit, IsBattery),
				Parameter("@ActualPC", SqlDbType.NVarChar, ActualPC), Parameter("@IsLocation", SqlDbType.Bit, IsLocation));
		}

		/// <summary>
		/// The comparison is strict, so a step stamped exactly at Before stays.
		/// DtTraceLogTableAdapter.DeleteByTime finds its rows through DtTraceSteps, so it has to
		/// run first; after this delete its subquery no longer sees those steps.
		/// </summary>
		public int DeleteByTime(DateTime Before)
		{
			return this.Execute("DELETE FROM DtTraceSteps WHERE TimeStamp < @Before", Parameter("@Before", SqlDbType.DateTime, Before));
		}

		/// <summary>
		/// Returns the number of rows updated, which is 0 when no step has this ID.
		/// </summary>
		public int ChangeTable(short TableNr, bool IsModul, bool IsUser, bool IsBattery, bool IsLocation, Guid ID)
		{
			return this.Execute("UPDATE DtTraceSteps SET TableNr = @TableNr, IsModul = @IsModul, IsUser = @IsUser, IsBattery = @IsBattery, IsLocation = @IsLocation WHERE ID = @ID",
				Parameter("@TableNr", SqlDbType.SmallInt, TableNr), Parameter("@IsModul", SqlDbType.Bit, IsModul), Parameter("@IsUser", SqlDbType.Bit, IsUser),
				Parameter("@IsBattery", SqlDbType.Bit, IsBattery), Parameter("@IsLocation", SqlDbType.Bit, IsLocation), Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
		}

		public int SetAction(byte Action, Guid ID)
		{
			return this.Execute("UPDATE DtTraceSteps SET Action = @Action WHERE ID = @ID", Parameter("@Action", SqlDbType.TinyInt, Action), Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
		}

		public int SetTableNr(short TableNr, Guid ID)
		{
			return this.Execute("UPDATE DtTraceSteps SET TableNr = @TableNr WHERE ID = @ID", Parameter("@TableNr", SqlDbType.SmallInt, TableNr), Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
		}

		/// <summary>
		/// Deletes only the step row; this statement leaves its DtTraceLog entries in place.
		/// </summary>
		public int RemoveStep(Guid ID)
		{
			return this.Execute("DELETE FROM DtTraceSteps WHERE ID = @ID", Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
		}
	}

	public class DtTraceLogTableAdapter : TableAdapterBase
	{
		/// <summary>
		/// OldValue and NewValue are sent as SqlDbType.Variant, so each value keeps its own type;
		/// null is sent as DBNull.
		/// </summary>
		public int Insert(Guid ID, int Step, Guid RowID, Guid RowID2, Guid RowID3, int ColumnNr, string ColumnName, object OldValue, object NewValue, bool Row1IsLink, bool Row2IsLink)
		{
			return this.Execute("INSERT INTO DtTraceLog (ID, Step, RowID, RowID2, RowID3, ColumnNr, ColumnName, OldValue, NewValue, Row1IsLink, Row2IsLink) VALUES (@ID, @Step, @RowID, @RowID2, @RowID3, @ColumnNr, @ColumnName, @OldValue, @NewValue, @Row1IsLink, @Row2IsLink)",
				Parameter("@ID", SqlDbType.UniqueIdentifier, ID), Parameter("@Step", SqlDbType.Int, Step), Parameter("@RowID", SqlDbType.UniqueIdentifier, RowID),
				Parameter("@RowID2", SqlDbType.UniqueIdentifier, RowID2), Parameter("@RowID3", SqlDbType.UniqueIdentifier, RowID3), Parameter("@ColumnNr", SqlDbType.Int, ColumnNr),
				Parameter("@ColumnName", SqlDbType.NVarChar, ColumnName), Parameter("@OldValue", SqlDbType.Variant, OldValue), Parameter("@NewValue", SqlDbType.Variant, NewValue),
				Parameter("@Row1IsLink", SqlDbType.Bit, Row1IsLink), Parameter("@Row2IsLink", SqlDbType.Bit, Row2IsLink));
		}

		/// <summary>
		/// ID is the step's ID, not an entry's own, so all of that step's entries come back in Step
		/// order.
		/// </summary>
		public int FillByStepID(DataSetDt.DtTraceLogDataTable Table, Guid ID)
		{
			return this.Fill(Table, "SELECT ID, Step, RowID, RowID2, RowID3, ColumnNr, ColumnName, OldValue, NewValue, Row1IsLink, Row2IsLink, Timestamp FROM DtTraceLog WHERE ID = @ID ORDER BY Step",
				Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
		}

		/// <summary>
		/// Uses the same strict TimeStamp &lt; Before test as the steps' DeleteByTime, so both
		/// remove data of the same steps.
		/// </summary>
		public int DeleteByTime(DateTime Before)
		{
			return this.Execute("DELETE FROM DtTraceLog WHERE ID IN (SELECT ID FROM DtTraceSteps WHERE TimeStamp < @Before)", Parameter("@Before", SqlDbType.DateTime, Before));
		}

		/// <summary>
		/// Matches the (ID, Step) pair that keys DtTraceLogDataTable; only NewValue is written, and
		/// OldValue stays as it was.
		/// </summary>
		public int UpdateNewValue(object NewValue, Guid ID, int Step)
		{
			return this.Execute("UPDATE DtTraceLog SET NewValue = @NewValue WHERE ID = @ID AND Step = @Step",
				Parameter("@NewValue", SqlDbType.Variant, NewValue), Parameter("@ID", SqlDbType.UniqueIdentifier, ID), Parameter("@Step", SqlDbType.Int, Step));
		}
	}

	public class DtDeletedElementsTableAdapter : TableAdapterBase
	{
		public int Insert(Guid ID, string Name, Guid Icon, short TableNr, Guid ParentScope)
		{
			return this.Execute("INSERT INTO DtDeletedElements (ID, Name, Icon, TableNr, ParentScope) VALUES (@ID, @Name, @Icon, @TableNr, @ParentScope)",
				Parameter("@ID", SqlDbType.UniqueIdentifier, ID), Parameter("@Name", SqlDbType.NVarChar, Name), Parameter("@Icon", SqlDbType.UniqueIdentifier, Icon),
				Parameter("@TableNr", SqlDbType.SmallInt, TableNr), Parameter("@ParentScope", SqlDbType.UniqueIdentifier, ParentScope));
		}

		/// <summary>
		/// Always returns a new table, which is empty when no deleted element has this ID.
		/// </summary>
		public DataSetDt.DtDeletedElementsDataTable GetDataByID(Guid ID)
		{
			DataSetDt.DtDeletedElementsDataTable table = new DataSetDt.DtDeletedElementsDataTable();
			this.Fill(table, "SELECT ID, Name, Icon, TableNr, ParentScope FROM DtDeletedElements WHERE ID = @ID", Parameter("@ID", SqlDbType.UniqueIdentifier, ID));
			return table;
		}
	}

	/// <summary>
	/// Carries only the shared members of TableAdapterBase.
	/// </summary>
	public class DtTraceColumnNamesTableAdapter : TableAdapterBase
	{
	}

	public class DtAnyElementTableAdapter : TableAdapterBase
	{
	}

	public class DtSwModulesLogTableAdapter : TableAdapterBase
	{
		/// <summary>
		/// The INNER JOIN leaves out steps with no log entries; each result row repeats its step's
		/// columns beside one entry, ordered by TimeStamp, then SubTime, then entry Step.
		/// </summary>
		public DataSetDt.DtSwModulesLogDataTable GetDataByTableNr(short TableNr)
		{
			DataSetDt.DtSwModulesLogDataTable table = new DataSetDt.DtSwModulesLogDataTable();
			this.Fill(table, @"SELECT DtTraceSteps.ID, DtTraceSteps.TimeStamp, DtTraceSteps.ActualUser, DtTraceSteps.Action, DtTraceSteps.ActualPC, DtTraceLog.Step, DtTraceLog.RowID, DtTraceLog.RowID2, DtTraceLog.ColumnName, DtTraceLog.OldValue, DtTraceLog.NewValue
FROM DtTraceSteps INNER JOIN DtTraceLog ON DtTraceSteps.ID = DtTraceLog.ID
WHERE DtTraceSteps.TableNr = @TableNr
ORDER BY DtTraceSteps.TimeStamp, DtTraceSteps.SubTime, DtTraceLog.Step", Parameter("@TableNr", SqlDbType.SmallInt, TableNr));
			return table;
		}
	}
}
