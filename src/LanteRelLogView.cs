/*
 * Loads change-trace rows for one step into a typed DtTraceLog table by building the SQL query at
 * run time. Each public Fill method passes a base condition on @StepID, sometimes with session
 * matches, to FillBy. FillBy wraps that condition and adds the column filter and search clauses
 * set through the public fields. It then picks the select with or without the DxNmSession joins,
 * can add the deleted-row joins, and runs the command through the table adapter on the shared
 * connection. Set the public fields before calling a Fill method, because each call reads them.
 */
using ValsaRa.DataSetDtTableAdapters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using LANNEZO3;

namespace ValsaRa
{
  public class LanteRelLogView : IDisposable
  {
    SqlConnection Connection;

    DtTraceLogTableAdapter taTraceLog;

    string selectWithoutSession = "SELECT DtTraceLog.ID, Step, ColumnName, ColumnNr, NewValue, OldValue, Row1IsLink, Row2IsLink, RowID, RowID2, RowID3, Timestamp FROM DtTraceLog ";
    /// <summary>
    /// Joins DxNmSession once for each row-ID column, under the aliases that the session conditions
    /// refer to; because these are left joins, a trace row with no session match still reaches the
    /// WHERE clause.
    /// </summary>
    string selectWithSession = @"SELECT DtTraceLog.ID, DtTraceLog.Step, DtTraceLog.ColumnName, DtTraceLog.ColumnNr, DtTraceLog.NewValue, DtTraceLog.OldValue, 
         DtTraceLog.Row1IsLink, DtTraceLog.Row2IsLink, DtTraceLog.RowID, DtTraceLog.RowID2, DtTraceLog.RowID3, DtTraceLog.Timestamp
FROM     DtTraceLog LEFT OUTER JOIN
         DxNmSession ON DtTraceLog.RowID3 = DxNmSession.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_1 ON DtTraceLog.RowID = DxNmSession_1.ModulID LEFT OUTER JOIN
         DxNmSession AS DxNmSession_2 ON DtTraceLog.RowID2 = DxNmSession_2.ModulID ";

    /// <summary>
    /// Used together with the deleted-only WHERE in FillBy, which keeps a row when any of its three
    /// row IDs is found in AllDeletedView.
    /// </summary>
    string joinDeletedOnly = @" LEFT OUTER JOIN
   AllDeletedView AS Del3 ON DtTraceLog.RowID3 = Del3.ID LEFT OUTER JOIN
   AllDeletedView AS Del2 ON DtTraceLog.RowID2 = Del2.ID LEFT OUTER JOIN
   AllDeletedView AS Del1 ON DtTraceLog.RowID = Del1.ID ";

    /// <summary>
    /// Grouping by every selected column returns a trace row only once, even when the left joins
    /// repeat it, for example through two session rows with the same ModulID.
    /// </summary>
    string groupOrder = @"GROUP BY DtTraceLog.ID, DtTraceLog.Step, DtTraceLog.ColumnName, DtTraceLog.ColumnNr, DtTraceLog.NewValue, DtTraceLog.OldValue, 
           DtTraceLog.Row1IsLink, DtTraceLog.Row2IsLink, DtTraceLog.RowID, DtTraceLog.RowID2, DtTraceLog.RowID3, DtTraceLog.Timestamp";

    /// <summary>
    /// A null or empty list turns the column filter off.
    /// </summary>
    public List<string> Filter;
    public bool UseFilter = true;
    public string Search = "";
    public bool SearchIsGuid = false;
    public bool UseSearch = true;
    public bool ViewDeletedOnly = false;

    public LanteRelLogView(SqlConnection Connection)
    {
      this.Connection = Connection;
      taTraceLog = new DtTraceLogTableAdapter();
      taTraceLog.Connection = Connection;
    }

    /// <summary>
    /// Only the table adapter is disposed here; the connection given to the constructor is not.
    /// </summary>
    public void Dispose()
    {
      taTraceLog.Dispose();
    }

    private int FillBy(DataSetDt.DtTraceLogDataTable dt, string where, Guid stepID, Guid? sessionID)
    {
      System.Text.StringBuilder myWhere = new System.Text.StringBuilder();
      List<SqlParameter> whereParameters = new List<SqlParameter>();

      // Parentheses around the caller's condition stop its top-level ORs from binding with the
      // ANDs added after it.
      myWhere.Append(String.Format(" ({0}) ", where));
      // Opens the group that the filter loop fills and closes; both checks must stay
      // identical or the parentheses will not balance. An empty Filter list filters nothing.
      if (UseFilter && (Filter != null) && (Filter.Count > 0)) myWhere.Append(" AND \n(");

      if (UseFilter && (Filter!=null) && (Filter.Count > 0))
      {
        // " OR " goes between terms and never before the first one.
        bool afterFirst = false;
        foreach (string f in Filter)
        {
          if (afterFirst)
          {
            myWhere.Append(" OR \n");
          }
          else
            afterFirst = true;
          // Names come from the parameter count, so two filters give ((ColumnName = @Filter0) OR
          // (ColumnName = @Filter1)); a null entry is sent as an empty string.
          string filterParameter = "@Filter" + whereParameters.Count;
          myWhere.Append(String.Format("(DtTraceLog.ColumnName = {0})", filterParameter));
          whereParameters.Add(new SqlParameter(filterParameter, SqlDbType.NVarChar) { Value = f ?? "" });
        }
        // With a filter list present, rows where both values are null or empty are dropped.
        myWhere.Append(") AND \n((ISNULL(OldValue,'') <> '') OR (ISNULL(NewValue,'') <> ''))");
      }
      if (UseSearch && (Search != ""))
      {
        whereParameters.Add(new SqlParameter("@Search", SqlDbType.NVarChar) { Value = (object)Search ?? DBNull.Value });
        // Values are cut to 100 characters before LIKE, and a search without wildcards matches
        // only equal text, so "abc" does not find "abcd" but "abc%" does.
        if (Search.Contains("%") || !SearchIsGuid)
        {
          myWhere.Append(" AND \n((CONVERT(NVARCHAR(100), OldValue)  LIKE @Search) OR (CONVERT(NVARCHAR(100), NewValue)  LIKE @Search))");
        }
        else
        {
          myWhere.Append(" AND \n((DtTraceLog.RowID = @Search) OR (DtTraceLog.RowID2 = @Search) OR (DtTraceLog.RowID3 = @Search) OR (CONVERT(NVARCHAR(100), OldValue)  LIKE @Search) OR (CONVERT(NVARCHAR(100), NewValue)  LIKE @Search))");
        }
      }

      myWhere.AppendLine();

      SqlCommand sqlCommand = new SqlCommand();
      sqlCommand.Connection = Connection;
      // The deleted-only condition comes before the caller's clauses and is joined to them with
      // AND.
      if (ViewDeletedOnly)
      {
        if (sessionID.HasValue)
          sqlCommand.CommandText = this.selectWithSession + joinDeletedOnly +
            "\nWHERE ((Del1.ID IS NOT NULL) OR (Del2.ID IS NOT NULL) OR (Del3.ID IS NOT NULL)) AND " +
              myWhere.ToString() + groupOrder;
        else
          sqlCommand.CommandText = this.selectWithoutSession + joinDeletedOnly +
            "\nWHERE ((Del1.ID IS NOT NULL) OR (Del2.ID IS NOT NULL) OR (Del3.ID IS NOT NULL)) AND " +
              myWhere.ToString() + groupOrder;
      }
      else
      {
        if (sessionID.HasValue)
          sqlCommand.CommandText = this.selectWithSession + "\nWHERE " + myWhere.ToString() + groupOrder;
        else
          sqlCommand.CommandText = this.selectWithoutSession + "\nWHERE " + myWhere.ToString() + groupOrder;
      }                           
      sqlCommand.CommandType = CommandType.Text;
      // Raised from the SqlCommand default of 30 seconds.
      sqlCommand.CommandTimeout = 120;

      // @StepID is needed on every call because all three callers use it, while @SessionID is
      // added only alongside the select that has the session joins.
      sqlCommand.Parameters.Add(new SqlParameter("@StepID", System.Data.SqlDbType.UniqueIdentifier, 16, System.Data.ParameterDirection.Input, 0, 0, "ID", System.Data.DataRowVersion.Current, false, stepID, "", "", ""));

      if (sessionID.HasValue)
        sqlCommand.Parameters.Add(new SqlParameter("@SessionID", System.Data.SqlDbType.UniqueIdentifier, 16, System.Data.ParameterDirection.Input, 0, 0, "SessionID", System.Data.DataRowVersion.Current, false, sessionID, "", "", ""));

      sqlCommand.Parameters.AddRange(whereParameters.ToArray());

      return taTraceLog.FillByCommand(dt, sqlCommand);
    }

    public int Fill(DataSetDt.DtTraceLogDataTable dt, Guid stepID)
    {
      return this.FillBy(dt, "(DtTraceLog.ID = @StepID)", stepID, null);
    }

    public int FillBySessionID(DataSetDt.DtTraceLogDataTable dt, Guid stepID, Guid sessionID)
    {
      // The step check is repeated in each OR branch because AND binds tighter than OR; a row is
      // kept when any of its row IDs belongs to a module of the session.
      return this.FillBy(dt, @"(DtTraceLog.ID = @StepID) AND (DxNmSession.SessionID = @SessionID) OR
  (DtTraceLog.ID = @StepID) AND (DxNmSession_1.SessionID = @SessionID) OR
  (DtTraceLog.ID = @StepID) AND (DxNmSession_2.SessionID = @SessionID)", stepID, sessionID);
    }

    public int FillBySessionIDWithGuidEmpty(DataSetDt.DtTraceLogDataTable dt, Guid stepID, Guid sessionID)
    {
      // Also keeps rows of the step whose row IDs hold the all-zero GUID or
      // LannezoGuids.GuidScope, which is written into the SQL text instead of being passed as a
      // parameter.
      return this.FillBy(dt, String.Format(@"(DtTraceLog.ID = @StepID) AND (DxNmSession.SessionID = @SessionID) OR
  (DtTraceLog.ID = @StepID) AND (DxNmSession_1.SessionID = @SessionID) OR
  (DtTraceLog.ID = @StepID) AND (DxNmSession_2.SessionID = @SessionID) OR 
  (DtTraceLog.ID = @StepID) AND (RowID = '00000000-0000-0000-0000-000000000000') OR
  (DtTraceLog.ID = @StepID) AND (RowID2 = '00000000-0000-0000-0000-000000000000') OR
  (DtTraceLog.ID = @StepID) AND (RowID3 = '00000000-0000-0000-0000-000000000000') OR 
  (DtTraceLog.ID = @StepID) AND (RowID = '{0}') OR
  (DtTraceLog.ID = @StepID) AND (RowID2 = '{0}') OR
  (DtTraceLog.ID = @StepID) AND (RowID3 = '{0}')", LANNEZO3.LannezoGuids.GuidScope.ToString()),
          stepID, sessionID);
    }
  } //class
} // namespace
