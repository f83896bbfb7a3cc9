/*
 * Loads trace steps from DtTraceSteps, joined to their DtTraceLog rows, into a caller's
 * DtTraceStepsDataTable. Each public FillBy method supplies a WHERE fragment for one set of table
 * numbers, actions or row IDs, sometimes tied to a session through three joins on DxNmSession. The
 * private FillBy adds the column Filter, the Search text and the ViewDeletedOnly restriction, then
 * runs the query through the steps table adapter. Each fill also stores a second command that
 * lists the ColumnName values of the same log rows, and GetColumnNames and GetBatteryColumnNames
 * run that stored command, so their results follow the most recent fill. The SqlConnection comes
 * from the caller, and Dispose releases only the adapters and the stored command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using ValsaRa.DataSetDtTableAdapters;
using LannezoTypes;
using LANNEZO3;
using LannezoSession;

namespace ValsaRa
{
    /// <summary>
    /// The next fill reads the public fields Filter, Search, SearchIsGuid and ViewDeletedOnly, so
    /// set them before calling a FillBy method; changing them afterwards has no effect on data
    /// already loaded.
    /// </summary>
    public class LanteRelStepsView : IDisposable
    {
        /// <summary>
        /// The caller supplies this connection, and both adapters and every command built here
        /// share it. Dispose does not touch it, so the caller keeps ownership and must close it.
        /// </summary>
        private SqlConnection Connection;
        /// <summary>
        /// One adapter serves every steps fill; it receives a freshly built SelectCommand text each
        /// time through FillByCommand.
        /// </summary>
        private DtTraceStepsTableAdapter taTraceSteps;
        /// <summary>
        /// Runs only the stored column-name command, for GetColumnNames and GetBatteryColumnNames.
        /// </summary>
        private DtTraceColumnNamesTableAdapter taTraceColumnNames;
        /// <summary>
        /// FillBy rebuilds this command on every call and keeps it after returning, unlike the
        /// steps command, because the column-name methods run it later. It is null until the first
        /// fill.
        /// </summary>
        private SqlCommand columnNamesActualCommand = null;

        /// <summary>
        /// Null or an empty list means no column filter; a list limits steps to log rows whose
        /// ColumnName is one of its entries.
        /// </summary>
        public List<String> Filter = null;
        /// <summary>
        /// Only used when Search is non-empty and contains no '%'. When true, the search also
        /// compares the three row ID columns for equality and matches ActualUser, besides the old
        /// and new values.
        /// </summary>
        public bool SearchIsGuid = false;
        public string Search = "";
        /// <summary>
        /// When true, FillBy keeps only steps that have a log row whose RowID, RowID2 or RowID3
        /// appears in AllDeletedView.
        /// </summary>
        public bool ViewDeletedOnly = false;

        /// <summary>
        /// FillBy uses this when no session ID is given. It selects only step columns, so the many
        /// log rows of one step can be grouped back into a single row.
        /// </summary>
        const string selectStepsWithoutSession = @"SELECT DtTraceSteps.Action, DtTraceSteps.ActualPC, DtTraceSteps.ActualUser, DtTraceSteps.ID, DtTraceSteps.IsBattery, DtTraceSteps.IsModul, DtTraceSteps.IsLocation, DtTraceSteps.IsUser, 
         DtTraceSteps.SubTime, DtTraceSteps.TableNr, DtTraceSteps.TimeStamp, DtTraceSteps.Timest
FROM     DtTraceSteps INNER JOIN DtTraceLog ON DtTraceSteps.ID = DtTraceLog.ID ";
        /// <summary>
        /// Same column list, plus three left joins to DxNmSession, one each for RowID3, RowID and
        /// RowID2 matched against ModulID. The session WHERE fragments name these aliases, so a
        /// fragment that uses them needs a non-null session ID to get this text.
        /// </summary>
        const string selectStepsWithSession = @"SELECT DtTraceSteps.Action, DtTraceSteps.ActualPC, DtTraceSteps.ActualUser, DtTraceSteps.ID, DtTraceSteps.IsBattery, DtTraceSteps.IsModul, DtTraceSteps.IsLocation, DtTraceSteps.IsUser, 
         DtTraceSteps.SubTime, DtTraceSteps.TableNr, DtTraceSteps.TimeStamp, DtTraceSteps.Timest
FROM     DtTraceSteps INNER JOIN
         DtTraceLog ON DtTraceSteps.ID = DtTraceLog.ID LEFT OUTER JOIN
         DxNmSession ON DtTraceLog.RowID3 = DxNmSession.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_1 ON DtTraceLog.RowID = DxNmSession_1.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_2 ON DtTraceLog.RowID2 = DxNmSession_2.ModulID ";

        /// <summary>
        /// These are left joins, so a log row whose IDs are not deleted still appears, with null
        /// Del columns; FillBy then requires at least one of Del1, Del2 and Del3 to be non-null.
        /// </summary>
        const string joinDeletedOnly = @" LEFT OUTER JOIN
   AllDeletedView AS Del3 ON DtTraceLog.RowID3 = Del3.ID LEFT OUTER JOIN
   AllDeletedView AS Del2 ON DtTraceLog.RowID2 = Del2.ID LEFT OUTER JOIN
   AllDeletedView AS Del1 ON DtTraceLog.RowID = Del1.ID ";

        /// <summary>
        /// The inner join yields one row per log entry of a step, so grouping on every selected
        /// column returns each step once. Results are newest first by TimeStamp, with SubTime
        /// breaking ties.
        /// </summary>
        const string stepsGroupOrder = @"GROUP BY DtTraceSteps.ID, DtTraceSteps.Timest, DtTraceSteps.TimeStamp, DtTraceSteps.SubTime, DtTraceSteps.ActualUser, DtTraceSteps.Action, DtTraceSteps.TableNr, 
           DtTraceSteps.IsModul, DtTraceSteps.IsUser, DtTraceSteps.IsBattery, DtTraceSteps.ActualPC, DtTraceSteps.IsLocation
ORDER BY DtTraceSteps.TimeStamp DESC, DtTraceSteps.SubTime DESC
";

        /// <summary>
        /// This is the column-name counterpart of selectStepsWithoutSession, with the same join, so
        /// one WHERE fragment fits both queries.
        /// </summary>
        const string selectColumnNamesWithoutSession =
  @"SELECT ColumnName
FROM DtTraceSteps INNER JOIN DtTraceLog ON DtTraceSteps.ID = DtTraceLog.ID
";

        /// <summary>
        /// This is the column-name counterpart of selectStepsWithSession, with the same three
        /// session aliases, so session fragments also work here.
        /// </summary>
        const string selectColumnNamesWithSession =
  @"SELECT DtTraceLog.ColumnName
FROM     DtTraceSteps INNER JOIN
         DtTraceLog ON DtTraceSteps.ID = DtTraceLog.ID LEFT OUTER JOIN
         DxNmSession ON DtTraceLog.RowID3 = DxNmSession.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_1 ON DtTraceLog.RowID = DxNmSession_1.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_2 ON DtTraceLog.RowID2 = DxNmSession_2.ModulID
";

        /// <summary>
        /// Grouping on ColumnName returns each name once per query.
        /// </summary>
        const string columnNamesGroupOrder = @"
GROUP BY DtTraceLog.ColumnName
";

        /// <summary>
        /// One column-name entry. Key holds the name as read from the log or as rewritten by
        /// GetBatteryColumnNames. Name is display text that starts empty, and both sorting and
        /// ToString use Name.
        /// </summary>
        public class DtColumnName : IComparable
        {
            public readonly string Key;
            public string Name = "";
            public DtColumnName(string Key)
            {
                this.Key = Key;
            }

            /// <summary>
            /// obj must be a DtColumnName, or the cast throws. String.Compare is culture-sensitive
            /// and orders a null Name before any string.
            /// </summary>
            int IComparable.CompareTo(object obj)
            {
                DtColumnName other = (DtColumnName)obj;
                return String.Compare(this.Name, other.Name);
            }

            public override string ToString()
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Binds both adapters to the caller's connection; no query runs here.
        /// </summary>
        public LanteRelStepsView(SqlConnection Connection)
        {
            this.Connection = Connection;
            taTraceSteps = new DtTraceStepsTableAdapter();
            // Only the steps adapter has ClearBeforeFill turned off, so a fill does not ask it to
            // empty dt first.
            taTraceSteps.ClearBeforeFill = false;
            taTraceSteps.Connection = Connection;
            taTraceColumnNames = new DtTraceColumnNamesTableAdapter();
            taTraceColumnNames.Connection = Connection;
        }

        /// <summary>
        /// The null checks and resets make a second call harmless. Any later fill or column-name
        /// call would find the adapters null.
        /// </summary>
        public void Dispose()
        {
            if (taTraceSteps != null) taTraceSteps.Dispose();
            taTraceSteps = null;
            if (taTraceColumnNames != null) taTraceColumnNames.Dispose();
            taTraceColumnNames = null;
            if (columnNamesActualCommand != null) columnNamesActualCommand.Dispose();
            columnNamesActualCommand = null;
        }

        /// <summary>
        /// Runs the command stored by the latest fill, so the names follow that fill's WHERE
        /// fragment but ignore Filter, Search and ViewDeletedOnly; a fill must come first. It
        /// returns one entry per distinct ColumnName, each with Key set and Name still empty.
        /// </summary>
        public List<DtColumnName> GetColumnNames()
        {
            List<DtColumnName> result = new List<DtColumnName>();

            DataSetDt.DtTraceColumnNamesDataTable dt = new DataSetDt.DtTraceColumnNamesDataTable();

            taTraceColumnNames.FillByCommand(dt, columnNamesActualCommand);
            foreach (DataSetDt.DtTraceColumnNamesRow r in dt.Rows)
            {
                result.Add(new DtColumnName(r.ColumnName));
            }
            // The sort goes through DtColumnName's IComparable, so it orders by Name, not Key.
            result.Sort();
            return result;
        }

        /// <summary>
        /// Runs the same stored command as GetColumnNames but renames user-table prefixes to
        /// battery-table prefixes. For example, "Users.Name" becomes "Batteries.Name" and
        /// "UserLinks.Id" becomes "BatteryLinks.Id", while names without these prefixes pass
        /// unchanged.
        /// </summary>
        public List<DtColumnName> GetBatteryColumnNames()
        {
            List<DtColumnName> result = new List<DtColumnName>();

            DataSetDt.DtTraceColumnNamesDataTable dt = new DataSetDt.DtTraceColumnNamesDataTable();

            taTraceColumnNames.FillByCommand(dt, columnNamesActualCommand);
            foreach (DataSetDt.DtTraceColumnNamesRow r in dt.Rows)
            {
                // The prefixes are tested in order with culture-sensitive StartsWith.
                // "UserGroups." and "UserLinks." do not begin with "Users.", so each name takes at
                // most one rewrite.
                if (r.ColumnName.StartsWith("Users."))
                {
                    // Substring removes exactly the prefix length: "Users.Age" loses its
                    // 6-character prefix and keeps "Age".
                    result.Add(new DtColumnName("Batteries." + r.ColumnName.Substring("Users.".Length)));
                }
                else if (r.ColumnName.StartsWith("UserGroups."))
                {
                    result.Add(new DtColumnName("BatteryGroups." + r.ColumnName.Substring("UserGroups.".Length)));
                }
                else if (r.ColumnName.StartsWith("UserLinks."))
                {
                    result.Add(new DtColumnName("BatteryLinks." + r.ColumnName.Substring("UserLinks.".Length)));
                }
                else
                {
                    result.Add(new DtColumnName(r.ColumnName));
                }
            }
            result.Sort();
            return result;
        }

        private int FillBy(DataSetDt.DtTraceStepsDataTable dt, string where, Guid? sessionID)
        {
            // Parentheses around where keep a fragment's OR chain from binding to the AND that
            // follows. Only log rows with a non-empty OldValue or NewValue contribute column
            // names.
            string columnNamesWhere = string.Format(" ({0}) AND ((ISNULL(OldValue,'') <> '') OR (ISNULL(NewValue,'') <> '')) ", where);

            // The previous fill's stored command is disposed before its replacement is built.
            if (columnNamesActualCommand != null) columnNamesActualCommand.Dispose();
            columnNamesActualCommand = new SqlCommand();
            columnNamesActualCommand.Connection = Connection;
            // With a session ID the session joins are required, because the fragments then name
            // DxNmSession, DxNmSession_1 and DxNmSession_2.
            if (sessionID != null)
            {
                columnNamesActualCommand.CommandText = selectColumnNamesWithSession + "\n" + "WHERE " + columnNamesWhere + columnNamesGroupOrder;
            }
            else
            {
                columnNamesActualCommand.CommandText = selectColumnNamesWithoutSession + "\n" + "WHERE " + columnNamesWhere + columnNamesGroupOrder;
            }
            columnNamesActualCommand.CommandType = CommandType.Text;
            // 120 seconds, the same timeout as the steps query.
            columnNamesActualCommand.CommandTimeout = 120;

            // Each command gets its own @SessionID object, because one SqlParameter cannot belong
            // to two commands' parameter collections.
            if (sessionID != null)
            {
                columnNamesActualCommand.Parameters.Add(new SqlParameter("@SessionID", SqlDbType.UniqueIdentifier, 16, ParameterDirection.Input, 0, 0, "SessionID", DataRowVersion.Current, false, sessionID.Value, "", "", ""));
            }

            // Filter and Search values are sent as parameters and go only to the steps command,
            // since only its text refers to them.
            List<SqlParameter> searchParameters = new List<SqlParameter>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Both branches begin with the parenthesised where fragment; the second then appends
            // AND terms for the column filter and the search.
            if ((this.Filter == null) && (this.Search == ""))
            {
                sb.Append(string.Format(" ({0}) ", where));
            }
            else
            {
                sb.Append(string.Format(" ({0}) ", where));
                // An empty Filter list, like null, filters no column.
                if ((this.Filter != null) && (this.Filter.Count > 0))
                {
                    // Example: Filter ["A", "B"] yields AND ((DtTraceLog.ColumnName = @Filter0) OR
                    // (DtTraceLog.ColumnName = @Filter1)), with @Filter0 bound to "A" and @Filter1
                    // to "B".
                    sb.Append(" AND \n(");
                    bool afterFirst = false;
                    int filterIndex = 0;
                    foreach (String name in this.Filter)
                    {
                        if (afterFirst) sb.Append(" OR \n"); else afterFirst = true;
                        // Numbering by position keeps parameter names unique even when the list
                        // repeats a name.
                        string parameterName = "@Filter" + filterIndex++;
                        sb.Append(string.Format("(DtTraceLog.ColumnName = {0})", parameterName));
                        // A null entry is sent as an empty string.
                        searchParameters.Add(new SqlParameter(parameterName, name ?? ""));
                    }
                    // Once a column filter is active, the matching log rows must also carry an old
                    // or new value, as in the column-name query.
                    sb.Append(") AND \n((ISNULL(OldValue,'') <> '') OR (ISNULL(NewValue,'') <> ''))");
                }
                if (this.Search != "")
                {
                    // A '%' in Search selects this value-only branch even when SearchIsGuid is
                    // true.
                    if (this.Search.Contains("%") || (!this.SearchIsGuid))
                    {
                        sb.Append(string.Format(" AND \n((CONVERT(NVARCHAR(100), OldValue)  LIKE {0}) OR (CONVERT(NVARCHAR(100), NewValue)  LIKE {0}))", "@Search"));
                    }
                    else
                    {
                        // In the Guid branch, the one @Search value must equal RowID, RowID2 or
                        // RowID3, or match OldValue, NewValue or ActualUser by LIKE. This finds
                        // both the rows the value identifies and entries that mention it.
                        sb.Append(string.Format(" AND \n((DtTraceLog.RowID = {0}) OR (DtTraceLog.RowID2 = {0}) OR (DtTraceLog.RowID3 = {0}) OR (CONVERT(NVARCHAR(100), OldValue) LIKE {0}) OR (CONVERT(NVARCHAR(100), NewValue)  LIKE {0}) OR (CONVERT(NVARCHAR(100), DtTraceSteps.ActualUser)  LIKE {0}))", "@Search"));

                    }
                    // Bound once, although the text may refer to @Search up to six times.
                    searchParameters.Add(new SqlParameter("@Search", this.Search));
                }
            }
            // A line break closes the WHERE text so the GROUP BY clause appended later starts on
            // its own line.
            sb.AppendLine();

            // This command is disposed when the fill returns; only the column-name command
            // outlives the call.
            using (SqlCommand selectCommand = new SqlCommand())
            {
                selectCommand.Connection = Connection;
                // Deleted-only mode adds the AllDeletedView joins and puts the test "at least one
                // deleted row ID" before the filter text, joined by AND.
                if (this.ViewDeletedOnly)
                {
                    if (sessionID != null)
                    {
                        selectCommand.CommandText = selectStepsWithSession + joinDeletedOnly + "\n" + "WHERE ((Del1.ID IS NOT NULL) OR (Del2.ID IS NOT NULL) OR (Del3.ID IS NOT NULL)) AND " + sb.ToString() + stepsGroupOrder;
                    }
                    else
                    {
                        selectCommand.CommandText = selectStepsWithoutSession + joinDeletedOnly + "\n" + "WHERE ((Del1.ID IS NOT NULL) OR (Del2.ID IS NOT NULL) OR (Del3.ID IS NOT NULL)) AND " + sb.ToString() + stepsGroupOrder;
                    }
                }
                else
                {
                    if (sessionID != null)
                    {
                        selectCommand.CommandText = selectStepsWithSession + "\n" + "WHERE " + sb.ToString() + stepsGroupOrder;
                    }
                    else
                    {
                        selectCommand.CommandText = selectStepsWithoutSession + "\n" + "WHERE " + sb.ToString() + stepsGroupOrder;
                    }
                }
                selectCommand.CommandType = CommandType.Text;
                selectCommand.CommandTimeout = 120;
                // A second @SessionID instance is created for this command, matching the one on
                // the column-name command.
                if (sessionID != null)
                {
                    selectCommand.Parameters.Add(new SqlParameter("@SessionID", SqlDbType.UniqueIdentifier, 16, ParameterDirection.Input, 0, 0, "SessionID", DataRowVersion.Current, false, sessionID.Value, "", "", ""));
                }
                // Filter and search parameters are added after @SessionID; the stored column-name
                // command receives none of them.
                selectCommand.Parameters.AddRange(searchParameters.ToArray());
                return taTraceSteps.FillByCommand(dt, selectCommand);
            }
        }

        /// <summary>
        /// Selects steps with a log row whose RowID, RowID2 or RowID3 equals a ModulID that
        /// DxNmSession lists for sessionID.
        /// </summary>
        public int FillBySessionID(DataSetDt.DtTraceStepsDataTable dt, Guid sessionID)
        {
            return this.FillBy(dt,
              @"(DxNmSession.SessionID = @SessionID) OR
  (DxNmSession_1.SessionID = @SessionID) OR
  (DxNmSession_2.SessionID = @SessionID)",
   sessionID);
        }

        /// <summary>
        /// SQL gives AND precedence over OR, so each line is one complete alternative. A step needs
        /// IsModul 'true', a session match through one alias, and an Action other than RowDelete,
        /// RowInsert and Blob.
        /// </summary>
        public int FillByModulSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
            string.Format(@"(DtTraceSteps.IsModul = 'true') AND (DxNmSession.SessionID = @SessionID) AND (DtTraceSteps.Action <> {0}) AND (DtTraceSteps.Action <> {1}) AND (DtTraceSteps.Action <> {2}) OR
  (DtTraceSteps.IsModul = 'true') AND (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.Action <> {0}) AND (DtTraceSteps.Action <> {1}) AND (DtTraceSteps.Action <> {2}) OR
  (DtTraceSteps.IsModul = 'true') AND (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.Action <> {0}) AND (DtTraceSteps.Action <> {1}) AND (DtTraceSteps.Action <> {2})",
           (byte)SqlAction.RowDelete,
           (byte)SqlAction.RowInsert,
           (byte)SqlAction.Blob
         ),
       session.SessionID);
        }

        /// <summary>
        /// Twenty-one OR'd lines, one per alias and table: a step qualifies when its TableNr is one
        /// of the seven listed DtLogTable values and any alias matches the session. Adding a table
        /// needs three lines with a new placeholder and a matching argument.
        /// </summary>
        public int FillByUserSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
            string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {6}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {6}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {6})",
        (byte)DtLogTable.User,
        (byte)DtLogTable.User2Group,
        (byte)DtLogTable.UserLink,
        (byte)DtLogTable.Org,
        (byte)DtLogTable.UniqueCfg,
        (byte)DtLogTable.UserCard,
        (byte)DtLogTable.CopyUserToDeleted
         ),
       session.SessionID);
        }

        /// <summary>
        /// Same pattern as the user fill, for the three battery table numbers.
        /// </summary>
        public int FillByBatterySession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2})",
              (byte)DtLogTable.Battery,
              (byte)DtLogTable.Battery2Group,
              (byte)DtLogTable.BatteryLink
            ),
            session.SessionID);
        }

        /// <summary>
        /// Same alias-by-table pattern for five table numbers, CopySwUserToDeleted among them.
        /// </summary>
        public int FillBySwUserSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
          string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4})",
              (byte)DtLogTable.SwUser,
              (byte)DtLogTable.SwUser2Group,
              (byte)DtLogTable.SwUserMemo,
              (byte)DtLogTable.Redundancy,
              (byte)DtLogTable.CopySwUserToDeleted
            ),
           session.SessionID);
        }

        /// <summary>
        /// Profile is always included. Each disabled category passes 0 in place of its table
        /// numbers, so those lines test TableNr = 0 instead. Example: AllowShifts false sends 0 for
        /// placeholders 4 to 7, leaving Profile plus whatever AllowProfiles and AllowFiProfiles
        /// add.
        /// </summary>
        public int FillByProfileSession(DataSetDt.DtTraceStepsDataTable dt, Session session, bool AllowProfiles, bool AllowFiProfiles, bool AllowShifts)
        {
            return this.FillBy(dt,
          string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {4}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {5}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {6}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {6}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {6}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {7}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {7}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {7})",
              (byte)DtLogTable.Profile,
              AllowProfiles ? (byte)DtLogTable.ProfilePlanForm : (byte)0,
              AllowProfiles ? (byte)DtLogTable.Info : (byte)0,
              AllowFiProfiles ? (byte)DtLogTable.FiProfile : (byte)0,
              AllowShifts ? (byte)DtLogTable.WorkTime : (byte)0,
              AllowShifts ? (byte)DtLogTable.SpecialDay : (byte)0,
              AllowShifts ? (byte)DtLogTable.Holiday : (byte)0,
              AllowShifts ? (byte)DtLogTable.Schedule : (byte)0
           ),
        session.SessionID);
        }

        /// <summary>
        /// Session-linked steps of AlarmProfile or AlarmSchedule.
        /// </summary>
        public int FillByAlarmProfileSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1})",
            (byte)DtLogTable.AlarmProfile,
            (byte)DtLogTable.AlarmSchedule
          ),
         session.SessionID);
        }
        /// <summary>
        /// Session-linked steps of Position, RoleRight or Company.
        /// </summary>
        public int FillByLocationSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2})",
            (byte)DtLogTable.Position,
            (byte)DtLogTable.RoleRight,
            (byte)DtLogTable.Company
          ),
         session.SessionID);
        }

        /// <summary>
        /// Session-linked steps of FiAccount or FiPayPeriod.
        /// </summary>
        public int FillByFinanceSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1})",
            (byte)DtLogTable.FiAccount,
            (byte)DtLogTable.FiPayPeriod
          ),
         session.SessionID);
        }

        /// <summary>
        /// Session-linked steps of the same four tables that AllowShifts adds in
        /// FillByProfileSession.
        /// </summary>
        public int FillByShiftSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"(DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {0}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {1}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {2}) OR
  (DxNmSession.SessionID = @SessionID)   AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_1.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3}) OR
  (DxNmSession_2.SessionID = @SessionID) AND (DtTraceSteps.TableNr = {3})",
            (byte)DtLogTable.WorkTime,
            (byte)DtLogTable.SpecialDay,
            (byte)DtLogTable.Holiday,
            (byte)DtLogTable.Schedule
          ),
         session.SessionID);
        }

        /// <summary>
        /// Settings-table steps whose Action is RowUpdateOverload, RowUpdate or Label. Passing null
        /// selects the query without session joins.
        /// </summary>
        public int FillBySwSettings(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {1}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {2}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {3})",
            (byte)DtLogTable.Settings,
            (byte)SqlAction.RowUpdateOverload,
            (byte)SqlAction.RowUpdate,
            (byte)SqlAction.Label
          ),
          null);
        }

        /// <summary>
        /// With the root selected, every SwAdmin step is shown and no session join is used.
        /// Otherwise only SwAdmin steps linked to the session through one of the three aliases
        /// qualify.
        /// </summary>
        public int FillBySwAdminSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            if (session.RootSelected)
            {
                return this.FillBy(dt,
               string.Format(@"(DtTraceSteps.TableNr = {0})",
                (byte)DtLogTable.SwAdmin),
              null);
            }
            else
            {
                return this.FillBy(dt,
                string.Format(@"(DtTraceSteps.TableNr = {0}) AND (DxNmSession.SessionID = @SessionID) OR
  (DtTraceSteps.TableNr = {0}) AND (DxNmSession_1.SessionID = @SessionID) OR
  (DtTraceSteps.TableNr = {0}) AND (DxNmSession_2.SessionID = @SessionID)",
                (byte)DtLogTable.SwAdmin),
              session.SessionID);
            }
        }

        /// <summary>
        /// SwRight fills both placeholder 0 and placeholder 1.
        /// </summary>
        public int FillByScopeSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            // With the root selected, SwRight steps pass the first group without a session match,
            // while SwRightGlobal, SwRightScope and CopySwUserToDeleted steps still need one.
            // Without the root, all four tables need the session match.
            if (session.RootSelected)
            {
                return this.FillBy(dt,
                string.Format(@"((DxNmSession.SessionID = @SessionID) OR (DxNmSession_1.SessionID = @SessionID) OR (DxNmSession_2.SessionID = @SessionID) OR (DtTraceSteps.TableNr = {0})) AND
  ((DtTraceSteps.TableNr = {1}) OR (DtTraceSteps.TableNr = {2}) OR (DtTraceSteps.TableNr = {3}) OR (DtTraceSteps.TableNr = {4})) ",
                 (byte)DtLogTable.SwRight,
                 (byte)DtLogTable.SwRight,
                 (byte)DtLogTable.SwRightGlobal,
                 (byte)DtLogTable.SwRightScope,
                 (byte)DtLogTable.CopySwUserToDeleted
               ),
             session.SessionID);
            }
            else
            {
                return this.FillBy(dt,
                string.Format(@"((DxNmSession.SessionID = @SessionID) OR (DxNmSession_1.SessionID = @SessionID) OR (DxNmSession_2.SessionID = @SessionID)) AND
  ((DtTraceSteps.TableNr = {0}) OR (DtTraceSteps.TableNr = {1}) OR (DtTraceSteps.TableNr = {2}) OR (DtTraceSteps.TableNr = {3})) ",
                 (byte)DtLogTable.SwRight,
                 (byte)DtLogTable.SwRightGlobal,
                 (byte)DtLogTable.SwRightScope,
                 (byte)DtLogTable.CopySwUserToDeleted
               ),
             session.SessionID);
            }
        }

        /// <summary>
        /// Session-linked steps of SwRightGlobal, plus session-linked CopySwUserToDeleted steps.
        /// </summary>
        public int FillBySwRightGlobalSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"((DxNmSession.SessionID = @SessionID) OR (DxNmSession_1.SessionID = @SessionID) OR (DxNmSession_2.SessionID = @SessionID)) AND
  ((DtTraceSteps.TableNr = {0}) OR (DtTraceSteps.TableNr = {1})) ",
            (byte)DtLogTable.SwRightGlobal,
            (byte)DtLogTable.CopySwUserToDeleted
          ),
        session.SessionID);
        }

        /// <summary>
        /// Session-linked steps of SwRightScope, plus session-linked CopySwUserToDeleted steps.
        /// </summary>
        public int FillBySwRightScopeSession(DataSetDt.DtTraceStepsDataTable dt, Session session)
        {
            return this.FillBy(dt,
           string.Format(@"((DxNmSession.SessionID = @SessionID) OR (DxNmSession_1.SessionID = @SessionID) OR (DxNmSession_2.SessionID = @SessionID)) AND
  ((DtTraceSteps.TableNr = {0}) OR (DtTraceSteps.TableNr = {1})) ",
            (byte)DtLogTable.SwRightScope,
            (byte)DtLogTable.CopySwUserToDeleted
          ),
        session.SessionID);
        }

        /// <summary>
        /// Steps of six configuration tables, with no session condition.
        /// </summary>
        public int FillByDbSettings(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) OR
  (DtTraceSteps.TableNr = {1}) OR
  (DtTraceSteps.TableNr = {2}) OR
  (DtTraceSteps.TableNr = {3}) OR
  (DtTraceSteps.TableNr = {4}) OR
  (DtTraceSteps.TableNr = {5}) ",
            (byte)DtLogTable.DbSettings,
            (byte)DtLogTable.DbShedulerSettings,
            (byte)DtLogTable.LangLocale,
            (byte)DtLogTable.Localization,
            (byte)DtLogTable.Status,
            (byte)DtLogTable.StatusObject
          ),
          null);
        }
        /// <summary>
        /// Steps of the DbShedulerTask table, plus any step whose ActualUser equals
        /// LannezoGuids.GuidShedulerTasks, written into the text as a quoted literal rather than a
        /// parameter.
        /// </summary>
        public int FillBySheduler(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) OR
   (DtTraceSteps.ActualUser = '{1}')",
            (byte)DtLogTable.DbShedulerTask,
            LannezoGuids.GuidShedulerTasks.ToString()
          ),
          null);
        }

        /// <summary>
        /// Settings-table steps with one of five client actions, with no session condition.
        /// </summary>
        public int FillByLogin(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {1}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {2}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {3}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {4}) OR
  (DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {5})",
            (byte)DtLogTable.Settings,
            (byte)SqlAction.ClientAuthenticateAccount,
            (byte)SqlAction.ClientAuthenticatePerson,
            (byte)SqlAction.ClientAuthenticateShedulerTask,
            (byte)SqlAction.ClientActualDatabaseInfoReceived,
            (byte)SqlAction.CheckVersions
          ),
          null);
        }


        /// <summary>
        /// Each line pairs one table with one action, so placeholders go in table/action pairs: {0}
        /// with {1}, {2} with {3}, and so on. Reordering the arguments would break those pairs.
        /// </summary>
        public int FillByBackupExport(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) AND (DtTraceSteps.Action = {1}) OR
  (DtTraceSteps.TableNr = {2}) AND (DtTraceSteps.Action = {3}) OR
  (DtTraceSteps.TableNr = {4}) AND (DtTraceSteps.Action = {5}) OR
  (DtTraceSteps.TableNr = {6}) AND (DtTraceSteps.Action = {7})",
            (byte)DtLogTable.Settings,
            (byte)SqlAction.BackupComplete,
            (byte)DtLogTable.DbBackup,
            (byte)SqlAction.RowInsert,
            (byte)DtLogTable.Export,
            (byte)SqlAction.ExportStarted,
            (byte)DtLogTable.SwApplication,
            (byte)SqlAction.Init
          ),
          null);
        }

        /// <summary>
        /// Steps of four table numbers, with no session condition.
        /// </summary>
        public int FillByConfidentialData(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceSteps.TableNr = {0}) OR
  (DtTraceSteps.TableNr = {1}) OR
  (DtTraceSteps.TableNr = {2}) OR
  (DtTraceSteps.TableNr = {3}) ",
            (byte)DtLogTable.DbAuthInfo,
            (byte)DtLogTable.SwAuthInfo,
            (byte)DtLogTable.Login,
            (byte)DtLogTable.GrpAuthInfo
          ),
          null);
        }

        /// <summary>
        /// ID goes into the text in quotes as its ToString form, which for a Guid holds only hex
        /// digits and dashes. A match on any of the three row ID columns selects the step.
        /// </summary>
        public int FillBySingleElement(DataSetDt.DtTraceStepsDataTable dt, Guid ID)
        {
            return this.FillBy(dt,
           string.Format(@"(DtTraceLog.RowID = '{0}') OR
  (DtTraceLog.RowID2 = '{0}') OR
  (DtTraceLog.RowID3 = '{0}')",
            ID.ToString()
          ),
          null);
        }

        /// <summary>
        /// Every step of the TrainingEventPdfForms table, with no session condition.
        /// </summary>
        public int FillByTrainingEventPdfForms(DataSetDt.DtTraceStepsDataTable dt)
        {
            return this.FillBy(dt,
            string.Format(@"(DtTraceSteps.TableNr = {0})",
            (byte)DtLogTable.TrainingEventPdfForms
          ),
          null);
        }
    }
}
