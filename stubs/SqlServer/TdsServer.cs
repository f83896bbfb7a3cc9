// Stand-in for SQL Server (not the real product): a small server that speaks the part of TDS 7.4
// that System.Data.SqlClient uses (pre-login without TLS, login, SQL batches, sp_executesql RPCs,
// transaction begin/commit/rollback, connection reset, attention) on 127.0.0.1 and runs every
// statement on one shared in-memory SQLite database (see SqliteEngine).
namespace SqlServerStandIn
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	public sealed class TdsServer : IDisposable
	{
		private readonly TcpListener listener;
		private readonly SqliteEngine engine;

		public int Port { get; }

		/// <summary>
		/// Loads the schema script and listens on 127.0.0.1 at Port (0 takes a free port).
		/// </summary>
		public TdsServer(int Port, string SchemaScript)
		{
			this.engine = new SqliteEngine(SchemaScript);
			this.listener = new TcpListener(IPAddress.Loopback, Port);
			this.listener.Start();
			this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
			new Thread(this.AcceptLoop) { IsBackground = true }.Start();
		}

		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = this.listener.AcceptTcpClient(); }
				catch (SocketException) { return; }
				catch (ObjectDisposedException) { return; }
				new Thread(() => new TdsSession(client, this.engine).Run()) { IsBackground = true }.Start();
			}
		}

		public void Dispose()
		{
			this.listener.Stop();
			this.engine.Dispose();
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages and answers them.
	/// </summary>
	internal sealed class TdsSession
	{
		private const int PacketSize = 4096;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly TcpClient client;
		private readonly NetworkStream stream;
		private readonly SqliteEngine engine;
		private SqliteEngine.Session sql;
		private long transactionId;

		public TdsSession(TcpClient Client, SqliteEngine Engine)
		{
			this.client = Client;
			this.stream = Client.GetStream();
			this.engine = Engine;
		}

		public void Run()
		{
			using (this.client)
			using (this.sql = this.engine.OpenSession())
			{
				try
				{
					while (true)
					{
						byte[] message = this.ReadMessage(out byte type, out byte status);
						if (message == null)
						{ return; }
						if ((status & 0x08) != 0 && this.sql.InTransaction)
						{ this.sql.Rollback(); }
						switch (type)
						{
							case 0x12: this.Send(PreLoginReply()); break;
							// LoginReply reads nothing from the login message, so any user name
							// and password are accepted. SQL Server checks them and answers a
							// failed login with an error.
							case 0x10: this.Send(LoginReply()); break;
							case 0x01: this.Send(this.BatchReply(message)); break;
							case 0x03: this.Send(this.RpcReply(message)); break;
							case 0x0E: this.Send(this.TransactionReply(message)); break;
							case 0x06: this.Send(Done(0xFD, 0x20, 0)); break;
							default: return;
						}
					}
				}
				catch (IOException) { }
				catch (SocketException) { }
			}
		}

		/// <summary>
		/// Reads packets until the one with the end-of-message bit; null when the client is gone.
		/// </summary>
		private byte[] ReadMessage(out byte Type, out byte Status)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			Type = 0;
			Status = 0;
			byte first = 0;
			while (true)
			{
				if (!this.ReadExactly(header))
				{ return null; }
				Type = header[0];
				Status = header[1];
				first |= (byte)(Status & 0x08);
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!this.ReadExactly(body))
				{ return null; }
				message.Write(body, 0, body.Length);
				if ((Status & 0x01) != 0)
				{
					Status |= first;
					return message.ToArray();
				}
			}
		}

		private bool ReadExactly(byte[] Buffer)
		{
			int read = 0;
			while (read < Buffer.Length)
			{
				int n = this.stream.Read(Buffer, read, Buffer.Length - read);
				if (n == 0)
				{ return false; }
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply message, cut into packets of PacketSize.
		/// </summary>
		private void Send(byte[] Payload)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(PacketSize - 8, Payload.Length - offset);
				bool last = offset + length == Payload.Length;
				byte[] packet = new byte[length + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((length + 8) >> 8);
				packet[3] = (byte)(length + 8);
				packet[6] = packetId++;
				Array.Copy(Payload, offset, packet, 8, length);
				this.stream.Write(packet, 0, packet.Length);
				offset += length;
			}
			while (offset < Payload.Length);
		}

		private static byte[] PreLoginReply()
		{
			// Options VERSION, ENCRYPTION (2: not supported, so no TLS), INSTOPT and MARS, then their data.
			return new byte[]
			{
				0x00, 0x00, 21, 0x00, 6,
				0x01, 0x00, 27, 0x00, 1,
				0x02, 0x00, 28, 0x00, 1,
				0x04, 0x00, 29, 0x00, 1,
				0xFF,
				0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
				0x02,
				0x00,
				0x00,
			};
		}

		private static byte[] LoginReply()
		{
			BinaryWriter w = NewWriter();
			// ENVCHANGE 7: the SQL collation, which the client needs for string parameters.
			w.Write((byte)0xE3);
			w.Write((ushort)8);
			w.Write((byte)7);
			w.Write((byte)5);
			w.Write(Collation);
			w.Write((byte)0);
			// LOGINACK: interface 1, TDS 7.4, server name and version.
			string name = "SqlServerStandIn";
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			WriteBVarChar(w, name);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			WriteDone(w, 0xFD, 0x00, 0);
			return ToArray(w);
		}

		private byte[] BatchReply(byte[] Message)
		{
			int start = BitConverter.ToInt32(Message, 0);
			string text = Encoding.Unicode.GetString(Message, start, Message.Length - start);
			return this.Execute(text, new List<SqliteEngine.Parameter>(), false);
		}

		private byte[] RpcReply(byte[] Message)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(Message), Encoding.Unicode);
			r.BaseStream.Position = r.ReadInt32();
			// The procedure name or ID is read past and never checked, so every RPC is handled as
			// sp_executesql. SQL Server runs the procedure that the request names.
			ushort nameLength = r.ReadUInt16();
			if (nameLength == 0xFFFF)
			{ r.ReadUInt16(); }
			else
			{ r.ReadBytes(nameLength * 2); }
			r.ReadUInt16();
			// sp_executesql: the statement, the declarations (not needed), then the named parameters.
			string text = null;
			int position = 0;
			List<SqliteEngine.Parameter> parameters = new List<SqliteEngine.Parameter>();
			try
			{
				while (r.BaseStream.Position < r.BaseStream.Length)
				{
					string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
					r.ReadByte();
					object value = ReadValue(r, out bool isVariant);
					if (position == 0)
					{ text = (string)value; }
					else if (position > 1)
					{ parameters.Add(new SqliteEngine.Parameter(name, value, isVariant)); }
					position++;
				}
			}
			catch (NotSupportedException ex)
			{ return ErrorReply(ex.Message); }
			return this.Execute(text, parameters, true);
		}

		private byte[] TransactionReply(byte[] Message)
		{
			int start = BitConverter.ToInt32(Message, 0);
			ushort request = BitConverter.ToUInt16(Message, start);
			BinaryWriter w = NewWriter();
			try
			{
				// Only begin, commit and rollback are handled, and the isolation level and
				// transaction name in a begin request are not read. Other requests, such as a save
				// point, get an error, whereas SQL Server carries them out.
				switch (request)
				{
					case 5:
						this.sql.Begin();
						this.transactionId++;
						w.Write((byte)0xE3);
						w.Write((ushort)11);
						w.Write((byte)8);
						w.Write((byte)8);
						w.Write(this.transactionId);
						w.Write((byte)0);
						break;
					case 7:
					case 8:
						if (request == 7)
						{ this.sql.Commit(); }
						else
						{ this.sql.Rollback(); }
						w.Write((byte)0xE3);
						w.Write((ushort)11);
						w.Write((byte)(request == 7 ? 9 : 10));
						w.Write((byte)0);
						w.Write((byte)8);
						w.Write(this.transactionId);
						break;
					default:
						return ErrorReply("transaction request " + request + " is not supported");
				}
			}
			catch (Exception ex)
			{ return ErrorReply(ex.Message); }
			WriteDone(w, 0xFD, 0x00, 0);
			return ToArray(w);
		}

		/// <summary>
		/// Runs the statement and writes its result sets and counts; an RPC ends with RETURNSTATUS
		/// and DONEPROC.
		/// </summary>
		private byte[] Execute(string Text, List<SqliteEngine.Parameter> Parameters, bool IsRpc)
		{
			List<SqliteEngine.Result> results;
			try
			{ results = this.sql.Execute(Text, Parameters); }
			catch (Exception ex)
			{ return ErrorReply(ex.Message); }
			BinaryWriter w = NewWriter();
			for (int i = 0; i < results.Count; i++)
			{
				SqliteEngine.Result result = results[i];
				if (result.Columns != null)
				{ WriteResultSet(w, result); }
				bool more = IsRpc || i < results.Count - 1;
				WriteDone(w, (byte)(IsRpc ? 0xFF : 0xFD), (ushort)(0x10 | (more ? 0x01 : 0x00)), result.Count);
			}
			if (IsRpc)
			{
				w.Write((byte)0x79);
				w.Write(0);
				WriteDone(w, 0xFE, 0x00, 0);
			}
			return ToArray(w);
		}

		private static byte[] ErrorReply(string Text)
		{
			BinaryWriter w = NewWriter();
			string server = "SqlServerStandIn";
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + Text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			w.Write(50000);
			w.Write((byte)1);
			w.Write((byte)16);
			w.Write((ushort)Text.Length);
			w.Write(Encoding.Unicode.GetBytes(Text));
			WriteBVarChar(w, server);
			w.Write((byte)0);
			w.Write(1);
			WriteDone(w, 0xFD, 0x02, 0);
			return ToArray(w);
		}

		private static void WriteResultSet(BinaryWriter w, SqliteEngine.Result Result)
		{
			int count = Result.Columns.Count;
			w.Write((byte)0x81);
			w.Write((ushort)count);
			for (int c = 0; c < count; c++)
			{
				SqliteEngine.Column column = Result.Columns[c];
				w.Write(0);
				w.Write((ushort)0x0001);
				switch (column.Kind)
				{
					case SqliteEngine.Kind.Guid: w.Write(new byte[] { 0x24, 0x10 }); break;
					case SqliteEngine.Kind.DateTime: w.Write(new byte[] { 0x6F, 0x08 }); break;
					case SqliteEngine.Kind.Bit: w.Write(new byte[] { 0x68, 0x01 }); break;
					case SqliteEngine.Kind.Float: w.Write(new byte[] { 0x6D, 0x08 }); break;
					case SqliteEngine.Kind.Variant: w.Write((byte)0x62); w.Write(8009); break;
					case SqliteEngine.Kind.String:
						w.Write((byte)0xE7);
						w.Write((ushort)8000);
						w.Write(Collation);
						break;
					default: w.Write((byte)0x26); w.Write((byte)column.Size); break;
				}
				// A name is at most 128 characters, as in SQL Server (SQLite names an expression by its text).
				WriteBVarChar(w, column.Name.Length > 128 ? column.Name.Substring(0, 128) : column.Name);
			}
			foreach (object[] row in Result.Rows)
			{
				w.Write((byte)0xD1);
				for (int c = 0; c < count; c++)
				{
					SqliteEngine.Kind kind = Result.Columns[c].Kind;
					if (kind == SqliteEngine.Kind.Variant)
					{ WriteVariant(w, row[c]); }
					else if (kind == SqliteEngine.Kind.String)
					{
						byte[] text = row[c] == null ? null : Encoding.Unicode.GetBytes((string)row[c]);
						w.Write((ushort)(text == null ? 0xFFFF : text.Length));
						if (text != null)
						{ w.Write(text); }
					}
					else if (row[c] == null)
					{ w.Write((byte)0); }
					else
					{
						byte[] data = FixedBytes(row[c]);
						w.Write((byte)data.Length);
						w.Write(data);
					}
				}
			}
		}

		private static void WriteVariant(BinaryWriter w, object Value)
		{
			if (Value == null)
			{
				w.Write(0);
				return;
			}
			if (Value is string s)
			{
				byte[] text = Encoding.Unicode.GetBytes(s);
				w.Write(2 + 7 + text.Length);
				w.Write((byte)0xE7);
				w.Write((byte)7);
				w.Write(Collation);
				w.Write((ushort)8000);
				w.Write(text);
				return;
			}
			byte[] data = FixedBytes(Value);
			w.Write(2 + data.Length);
			w.Write(VariantType(Value));
			w.Write((byte)0);
			w.Write(data);
		}

		private static byte VariantType(object Value)
		{
			switch (Value)
			{
				case Guid _: return 0x24;
				case int _: return 0x38;
				case short _: return 0x34;
				case byte _: return 0x30;
				case long _: return 0x7F;
				case bool _: return 0x32;
				case DateTime _: return 0x3D;
				case double _: return 0x3E;
				default: throw new NotSupportedException("variant of " + Value.GetType().Name);
			}
		}

		/// <summary>
		/// The data bytes of a fixed-length value as TDS writes them.
		/// </summary>
		private static byte[] FixedBytes(object Value)
		{
			switch (Value)
			{
				case Guid g: return g.ToByteArray();
				case int i: return BitConverter.GetBytes(i);
				case short sh: return BitConverter.GetBytes(sh);
				case byte b: return new byte[] { b };
				case long l: return BitConverter.GetBytes(l);
				case bool bit: return new byte[] { (byte)(bit ? 1 : 0) };
				case double d: return BitConverter.GetBytes(d);
				case DateTime dt:
					int days = (int)Math.Floor((dt - new DateTime(1900, 1, 1)).TotalDays);
					uint ticks = (uint)Math.Round((dt - new DateTime(1900, 1, 1).AddDays(days)).TotalMilliseconds * 0.3);
					byte[] data = new byte[8];
					BitConverter.GetBytes(days).CopyTo(data, 0);
					BitConverter.GetBytes(ticks).CopyTo(data, 4);
					return data;
				default: throw new NotSupportedException("value of " + Value.GetType().Name);
			}
		}

		/// <summary>
		/// Reads one RPC parameter: its TYPE_INFO, then its value (null for a null value).
		/// </summary>
		private static object ReadValue(BinaryReader r, out bool IsVariant)
		{
			byte type = r.ReadByte();
			IsVariant = type == 0x62;
			switch (type)
			{
				case 0x24:
				case 0x26:
				case 0x68:
				case 0x6F:
					r.ReadByte();
					int length = r.ReadByte();
					return length == 0 ? null : FixedValue(type, r.ReadBytes(length));
				case 0xE7:
					ushort max = r.ReadUInt16();
					r.ReadBytes(5);
					if (max != 0xFFFF)
					{
						ushort size = r.ReadUInt16();
						return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
					}
					ulong total = r.ReadUInt64();
					if (total == ulong.MaxValue)
					{ return null; }
					MemoryStream plp = new MemoryStream();
					for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
					{ plp.Write(r.ReadBytes(chunk), 0, chunk); }
					return Encoding.Unicode.GetString(plp.ToArray());
				case 0x63:
					r.ReadInt32();
					r.ReadBytes(5);
					int textLength = r.ReadInt32();
					return textLength == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(textLength));
				case 0x62:
					r.ReadInt32();
					int variantLength = r.ReadInt32();
					if (variantLength == 0)
					{ return null; }
					byte baseType = r.ReadByte();
					byte properties = r.ReadByte();
					byte[] props = r.ReadBytes(properties);
					byte[] data = r.ReadBytes(variantLength - 2 - properties);
					switch (baseType)
					{
						case 0xE7: return Encoding.Unicode.GetString(data);
						case 0xA7: return Encoding.Latin1.GetString(data);
						case 0x24: return new Guid(data);
						case 0x38: return BitConverter.ToInt32(data, 0);
						case 0x34: return BitConverter.ToInt16(data, 0);
						case 0x30: return data[0];
						case 0x7F: return BitConverter.ToInt64(data, 0);
						case 0x32: return data[0] != 0;
						case 0x3D: return FixedValue(0x6F, data);
						case 0x3E: return BitConverter.ToDouble(data, 0);
						default: throw new NotSupportedException("variant base type " + baseType.ToString("X2") + " is not supported");
					}
				default:
					throw new NotSupportedException("parameter type " + type.ToString("X2") + " is not supported");
			}
		}

		private static object FixedValue(byte Type, byte[] Data)
		{
			switch (Type)
			{
				case 0x24: return new Guid(Data);
				case 0x68: return Data[0] != 0;
				case 0x6F:
					return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(Data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(Data, 4) / 0.3));
				default:
					switch (Data.Length)
					{
						case 1: return Data[0];
						case 2: return BitConverter.ToInt16(Data, 0);
						case 4: return BitConverter.ToInt32(Data, 0);
						default: return BitConverter.ToInt64(Data, 0);
					}
			}
		}

		private static void WriteDone(BinaryWriter w, byte Token, ushort Status, long Count)
		{
			w.Write(Token);
			w.Write(Status);
			w.Write((ushort)0);
			w.Write(Count);
		}

		private static byte[] Done(byte Token, ushort Status, long Count)
		{
			BinaryWriter w = NewWriter();
			WriteDone(w, Token, Status, Count);
			return ToArray(w);
		}

		private static void WriteBVarChar(BinaryWriter w, string Text)
		{
			w.Write((byte)Text.Length);
			w.Write(Encoding.Unicode.GetBytes(Text));
		}

		private static BinaryWriter NewWriter()
		{
			return new BinaryWriter(new MemoryStream());
		}

		private static byte[] ToArray(BinaryWriter w)
		{
			return ((MemoryStream)w.BaseStream).ToArray();
		}
	}
}
