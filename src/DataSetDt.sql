-- The schema of the trace tables that TraceLogger writes and the views read (T-SQL).
CREATE TABLE DtTraceSteps (
	ID uniqueidentifier NOT NULL PRIMARY KEY,
	TimeStamp datetime NOT NULL,
	SubTime smallint NOT NULL,
	ActualUser uniqueidentifier NOT NULL,
	Action tinyint NOT NULL,
	TableNr smallint NOT NULL,
	IsModul bit NOT NULL,
	IsUser bit NOT NULL,
	IsBattery bit NOT NULL,
	ActualPC nvarchar(100) NULL,
	IsLocation bit NOT NULL,
	Timest datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
)
GO
CREATE TABLE DtTraceLog (
	ID uniqueidentifier NOT NULL,
	Step int NOT NULL,
	RowID uniqueidentifier NULL,
	RowID2 uniqueidentifier NULL,
	RowID3 uniqueidentifier NULL,
	ColumnNr int NOT NULL,
	ColumnName nvarchar(100) NOT NULL,
	OldValue sql_variant NULL,
	NewValue sql_variant NULL,
	Row1IsLink bit NOT NULL DEFAULT 0,
	Row2IsLink bit NOT NULL DEFAULT 0,
	Timestamp datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
	CONSTRAINT PK_DtTraceLog PRIMARY KEY (ID, Step)
)
GO
CREATE TABLE DtDeletedElements (
	ID uniqueidentifier NOT NULL PRIMARY KEY,
	Name nvarchar(200) NULL,
	Icon uniqueidentifier NULL,
	TableNr smallint NOT NULL,
	ParentScope uniqueidentifier NULL
)
GO
CREATE TABLE DxNmSession (
	SessionID uniqueidentifier NOT NULL,
	ModulID uniqueidentifier NOT NULL
)
GO
CREATE VIEW AllDeletedView AS
SELECT ID FROM DtDeletedElements
GO
