// The maker's small shared types that src/ uses, written from their callers: only the members
// TraceLogger, LanteRelStepsView and LanteRelLogView call.

namespace LANNEZO3
{
	using System;

	/// <summary>
	/// Fixed Guids that stand for icons, element kinds and module types in the trace tables.
	/// </summary>
	public static class LannezoGuids
	{
		public static readonly Guid GuidScope = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0001");
		public static readonly Guid GuidShedulerTasks = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0002");
		public static readonly Guid GuidLogEntryOnIcon = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0003");
		public static readonly Guid GuidTrainingEvent = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0004");
		public static readonly Guid GuidModulTypeSmartLock = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0011");
		public static readonly Guid GuidModulTypeSmartLockV2 = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0012");
		public static readonly Guid GuidModulTypeSmartLockV3 = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0013");
		public static readonly Guid GuidModulTypeBasicSmart2 = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0014");
		public static readonly Guid GuidModulTypeBasicSmart3 = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0015");
		public static readonly Guid GuidModulTypeBasic = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0016");
		public static readonly Guid GuidModulTypeCrash = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0017");
		public static readonly Guid GuidModulTypeCrash2R = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0018");
		public static readonly Guid GuidModulTypeCrash2RC3 = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0019");
		public static readonly Guid GuidModulTypeModularPlusBasic = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001a");
		public static readonly Guid GuidModulTypeModularPlusCrash = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001b");
		public static readonly Guid GuidModulTypeModularX = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001c");
		public static readonly Guid GuidModulTypeFleetCrash = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001d");
		public static readonly Guid GuidModulTypeFleet = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001e");
		public static readonly Guid GuidModulTypeEasyKeyOffline = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a001f");
		public static readonly Guid GuidModulTypeNoEasyKey = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0020");
		public static readonly Guid GuidOptionalConnectorNone = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0031");
		public static readonly Guid GuidOptionalConnectorBluetooth = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0032");
		public static readonly Guid GuidOptionalConnectorWLAN = new Guid("5c0a1e01-7d3b-4a52-9e61-0c2f4b8a0033");
	}

	public static class Globals
	{
		/// <summary>
		/// The date that stands for "no date" in date columns.
		/// </summary>
		public static readonly DateTime NullDate = new DateTime(1900, 1, 1);
	}

	/// <summary>
	/// No member has the value 1 or 3: TraceLogger.GetModulTypeGuid maps those two numbers itself.
	/// </summary>
	public enum ModulTypes : int
	{
		None = 0,
		Basic = 2,
		Crash = 4,
		SMARTLOCK_V1 = 5,
		SMARTLOCK_V2 = 6,
		SMARTLOCK_V3 = 7,
		BasicSmart3 = 8,
		Crash3 = 9,
		ModularPlusBasic = 10,
		ModularPlusCrash = 11,
		ModularX = 12,
		CrashFleet = 13,
		Fleet = 14,
		FleetCompatibility = 15,
		EasyKeyOffline = 16,
		NoEasyKey = 17,
	}

	public enum OptionalConnectorTypes : int
	{
		None = 0,
		Bluetooth = 1,
		WLAN = 2,
	}
}

namespace LannezoTypes
{
	/// <summary>
	/// The table numbers the views look for in DtTraceSteps.TableNr. Where a member names the same
	/// table as TraceLogger.Tables it has the same number, so the views find what TraceLogger writes.
	/// </summary>
	public enum DtLogTable : byte
	{
		Profile = 4,
		User2Group = 5,
		User = 6,
		UserLink = 9,
		AlarmProfile = 10,
		Battery = 11,
		Battery2Group = 12,
		BatteryLink = 13,
		FiProfile = 21,
		SwUser = 23,
		SwUser2Group = 24,
		TrainingEventPdfForms = 53,
		SwRightGlobal = 81,
		SwRightScope = 82,
		SwAdmin = 84,
		AlarmSchedule = 113,
		Company,
		CopySwUserToDeleted,
		CopyUserToDeleted,
		DbAuthInfo,
		DbBackup,
		DbSettings,
		DbShedulerSettings,
		DbShedulerTask,
		Export,
		FiAccount,
		FiPayPeriod,
		GrpAuthInfo,
		Holiday,
		Info,
		LangLocale,
		Localization,
		Login,
		Org,
		Position,
		ProfilePlanForm,
		Redundancy,
		RoleRight,
		Schedule,
		Settings,
		SpecialDay,
		Status,
		StatusObject,
		SwApplication,
		SwAuthInfo,
		SwRight,
		SwUserMemo,
		UniqueCfg,
		UserCard,
		WorkTime,
	}

	/// <summary>
	/// The actions the views look for in DtTraceSteps.Action; the first three share their numbers
	/// with TraceLogger.TraceActions (AddRow, DelRow, ChangeData).
	/// </summary>
	public enum SqlAction : byte
	{
		RowInsert = 1,
		RowDelete = 2,
		RowUpdate = 3,
		BackupComplete = 15,
		Blob,
		CheckVersions,
		ClientActualDatabaseInfoReceived,
		ClientAuthenticateAccount,
		ClientAuthenticatePerson,
		ClientAuthenticateShedulerTask,
		ExportStarted,
		Init,
		Label,
		RowUpdateOverload,
	}
}

namespace LannezoSession
{
	using System;

	/// <summary>
	/// The viewer's session. Its elements are the DxNmSession rows (SessionID, ModulID) that the
	/// caller writes.
	/// </summary>
	public class Session
	{
		public Guid SessionID { get; set; }
		public bool RootSelected { get; set; }
	}
}

namespace LannezoAes
{
	using System;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>
	/// AES under the static key K. The cipher text is the random IV followed by the encrypted
	/// UTF-8 text, in Base64.
	/// </summary>
	public class LannezoCrypt : IDisposable
	{
		/// <summary>
		/// The key; null until the program sets it.
		/// </summary>
		public static byte[] K = null;

		private readonly Aes aes;

		/// <summary>
		/// Every caller passes false; the flag selects nothing else here.
		/// </summary>
		public LannezoCrypt(bool Flag)
		{
			this.aes = Aes.Create();
			this.aes.Key = K;
		}

		/// <summary>
		/// Every caller passes false; the flag selects nothing else here.
		/// </summary>
		public string Encrypt(string Text, bool Flag)
		{
			this.aes.GenerateIV();
			using (ICryptoTransform encryptor = this.aes.CreateEncryptor())
			{
				byte[] plain = Encoding.UTF8.GetBytes(Text);
				byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
				byte[] result = new byte[this.aes.IV.Length + cipher.Length];
				this.aes.IV.CopyTo(result, 0);
				cipher.CopyTo(result, this.aes.IV.Length);
				return Convert.ToBase64String(result);
			}
		}

		public void Dispose()
		{
			this.aes.Dispose();
		}
	}
}
