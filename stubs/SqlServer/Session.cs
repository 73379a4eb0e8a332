// Part of the SQL Server stand-in: one client connection speaking TDS 7.4 (no TLS): PRELOGIN, LOGIN7,
// SQL batches, RPC (sp_executesql and stored procedures by name) and begin/commit/rollback.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    public class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static long transactionCounter;
        private const int PacketSize = 4096;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Engine engine;
        private byte[] transaction;

        public Session(TcpClient client, Engine engine)
        {
            this.client = client;
            this.engine = engine;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    byte type = 0, status;
                    bool first = true;
                    do
                    {
                        byte[] header = ReadExactly(8);
                        if (header == null) return;
                        status = header[1];
                        if (first)
                        {
                            type = header[0];
                            if ((status & 0x08) != 0) EndTransaction("ROLLBACK");
                            first = false;
                        }
                        byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                        if (body == null) return;
                        message.Write(body);
                    }
                    while ((status & 0x01) == 0);
                    Handle(type, message.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                EndTransaction("ROLLBACK");
                client.Close();
            }
        }

        private void Handle(byte type, byte[] data)
        {
            Tokens reply = new Tokens();
            switch (type)
            {
                case 0x12:
                    reply.Bytes(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                        0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 });
                    break;
                case 0x10:
                    // Any login is accepted without checking the user or password, and the
                    // database is always reported as EINVOICE whatever the login asks for. SQL
                    // Server authenticates the login and uses the requested database.
                    reply.EnvChange(1, "EINVOICE", "master");
                    reply.Byte(0xE3).U16(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
                    reply.EnvChange(2, "us_english", "");
                    reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
                    string program = "Microsoft SQL Server";
                    reply.Byte(0xAD).U16(1 + 4 + 1 + program.Length * 2 + 4).Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVarChar(program).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
                    reply.Done(0xFD, 0, 0, 0);
                    break;
                case 0x01:
                    Guarded(reply, false, () => engine.Execute(Encoding.Unicode.GetString(data, Skip(data), data.Length - Skip(data)), new Dictionary<string, object>()));
                    break;
                case 0x03:
                    Rpc(data, reply);
                    break;
                case 0x0E:
                    Transaction(data, reply);
                    break;
                case 0x06:
                    // An attention is acknowledged at once with nothing cancelled, because each
                    // request has already been answered; SQL Server would stop the running
                    // request.
                    reply.Done(0xFD, 0x20, 0, 0);
                    break;
            }
            Send(reply.ToArray());
        }

        private void Rpc(byte[] data, Tokens reply)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            r.ReadBytes(Skip(data));
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            if (nameLength == 0xFFFF) r.ReadUInt16();
            r.ReadUInt16();
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            Dictionary<string, object> parameters = values.Where(v => v.Key.Length > 0).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
            Guarded(reply, true, () => procedure == null ? engine.Execute((string)values[0].Value, parameters) : engine.RunProcedure(procedure, parameters));
        }

        private void Guarded(Tokens reply, bool rpc, Func<List<Result>> work)
        {
            bool held = transaction != null;
            if (!held) engine.Gate.Wait();
            try
            {
                foreach (Result result in work())
                {
                    reply.Result(result, rpc ? (byte)0xFF : (byte)0xFD);
                }
                if (rpc)
                {
                    // The return status is always 0 and output parameters are never sent back. SQL
                    // Server returns the procedure's RETURN value and its output values.
                    reply.Byte(0x79).I32(0);
                    reply.Done(0xFE, 0, 0, 0);
                }
                else
                {
                    reply.Done(0xFD, 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // Every failure is reported as error 50000, class 16, with the exception's
                // message, where SQL Server sends the error's own number and severity.
                reply.Error(50000, ex.Message);
                reply.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
            finally
            {
                if (!held) engine.Gate.Release();
            }
        }

        private void Transaction(byte[] data, Tokens reply)
        {
            int request = data[Skip(data)] | (data[Skip(data) + 1] << 8);
            if (request == 5)
            {
                if (transaction == null)
                {
                    engine.Gate.Wait();
                    engine.Exec("BEGIN");
                    transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactionCounter));
                }
                reply.Byte(0xE3).U16(11).Byte(8).Byte(8).Bytes(transaction).Byte(0);
            }
            else
            {
                byte[] old = transaction ?? new byte[8];
                // Any request other than begin and commit rolls back, including a save-point
                // request, which SQL Server would not treat as a rollback.
                EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK");
                reply.Byte(0xE3).U16(11).Byte(request == 7 ? (byte)9 : (byte)10).Byte(0).Byte(8).Bytes(old);
            }
            reply.Done(0xFD, 0, 0, 0);
        }

        private void EndTransaction(string command)
        {
            if (transaction == null) return;
            try
            {
                engine.Exec(command);
            }
            catch (Exception)
            {
            }
            transaction = null;
            engine.Gate.Release();
        }

        private static int Skip(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                case 0xA5:
                case 0xAD:
                    int max = r.ReadUInt16();
                    if (type != 0xA5 && type != 0xAD) r.ReadBytes(5);
                    byte[] bytes = max == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                    if (bytes == null) return null;
                    if (type == 0xA5 || type == 0xAD) return bytes;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                case 0x6A:
                case 0x6C:
                    r.ReadByte();
                    r.ReadByte();
                    byte scale = r.ReadByte();
                    int length = r.ReadByte();
                    if (length == 0) return null;
                    bool positive = r.ReadByte() == 1;
                    decimal magnitude = (decimal)new BigInteger(r.ReadBytes(length - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return positive ? magnitude : -magnitude;
                default:
                    r.ReadByte();
                    byte[] value = r.ReadBytes(r.ReadByte());
                    if (value.Length == 0) return null;
                    switch (type)
                    {
                        case 0x26: return value.Length == 8 ? BitConverter.ToInt64(value) : value.Length == 4 ? BitConverter.ToInt32(value) : value.Length == 2 ? BitConverter.ToInt16(value) : value[0];
                        case 0x68: return value[0] != 0;
                        case 0x6D: return value.Length == 8 ? BitConverter.ToDouble(value) : BitConverter.ToSingle(value);
                        case 0x24: return new Guid(value).ToString();
                        case 0x6F:
                            DateTime date = value.Length == 8
                                ? Epoch.AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0))
                                : Epoch.AddDays(BitConverter.ToUInt16(value, 0)).AddMinutes(BitConverter.ToUInt16(value, 2));
                            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
                    }
            }
        }

        private static byte[] ReadShortBytes(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream all = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
            {
                all.Write(r.ReadBytes((int)chunk));
            }
            return all.ToArray();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] payload)
        {
            byte packet = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        /// <summary>The token stream of one reply.</summary>
        private class Tokens
        {
            private readonly MemoryStream ms = new MemoryStream();

            public byte[] ToArray() => ms.ToArray();
            public Tokens Byte(byte b) { ms.WriteByte(b); return this; }
            public Tokens Bytes(byte[] b) { ms.Write(b); return this; }
            public Tokens U16(int v) => Bytes(BitConverter.GetBytes((ushort)v));
            public Tokens I32(int v) => Bytes(BitConverter.GetBytes(v));
            public Tokens U64(ulong v) => Bytes(BitConverter.GetBytes(v));
            public Tokens BVarChar(string s) => Byte((byte)s.Length).Bytes(Encoding.Unicode.GetBytes(s));
            public Tokens UsVarChar(string s) => U16(s.Length).Bytes(Encoding.Unicode.GetBytes(s));

            public void EnvChange(byte type, string value, string old)
            {
                Byte(0xE3).U16(3 + 2 * (value.Length + old.Length)).Byte(type).BVarChar(value).BVarChar(old);
            }

            public void Done(byte token, int status, int command, long count)
            {
                Byte(token).U16(status).U16(command).U64((ulong)count);
            }

            public void Error(int number, string message)
            {
                string server = "STANDIN";
                Byte(0xAA).U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
                I32(number).Byte(1).Byte(16).UsVarChar(message).BVarChar(server).BVarChar("").I32(1);
            }

            public void Result(Result result, byte doneToken)
            {
                if (result.Columns == null)
                {
                    Done(doneToken, result.Affected >= 0 ? 0x11 : 0x01, 0xC5, Math.Max(result.Affected, 0));
                    return;
                }
                Byte(0x81).U16(result.Columns.Count);
                foreach (Column col in result.Columns)
                {
                    bool fixedInt = col.Key && (col.Kind == Kind.Int32 || col.Kind == Kind.Int64);
                    Bytes(new byte[4]).U16(fixedInt ? 0x0008 : 0x0009);
                    switch (col.Kind)
                    {
                        case Kind.Int32: if (fixedInt) Byte(0x38); else Byte(0x26).Byte(4); break;
                        case Kind.Int64: if (fixedInt) Byte(0x7F); else Byte(0x26).Byte(8); break;
                        case Kind.DateTime: Byte(0x6F).Byte(8); break;
                        case Kind.Decimal: Byte(0x6A).Byte(17).Byte(col.Precision).Byte(col.Scale); break;
                        case Kind.Double: Byte(0x6D).Byte(8); break;
                        case Kind.Binary: Byte(0xA5).U16(0xFFFF); break;
                        default: Byte(0xE7).U16(0xFFFF).Bytes(Collation); break;
                    }
                    BVarChar(col.Name);
                }
                if (result.BrowseInfo)
                {
                    BrowseInfo(result.Columns);
                }
                foreach (object[] row in result.Rows)
                {
                    Byte(0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        Value(result.Columns[i], Engine.Convert(result.Columns[i], row[i]));
                    }
                }
                Done(doneToken, 0x11, 0xC1, result.Rows.Count);
            }

            private void BrowseInfo(List<Column> columns)
            {
                List<string> tables = columns.Where(c => c.BaseTable != null).Select(c => c.BaseTable).Distinct().ToList();
                Byte(0xA4).U16(tables.Sum(t => 3 + t.Length * 2));
                tables.ForEach(t => Byte(1).UsVarChar(t));
                Tokens info = new Tokens();
                for (int i = 0; i < columns.Count; i++)
                {
                    Column col = columns[i];
                    bool renamed = col.BaseTable != null && col.BaseColumn != col.Name;
                    info.Byte((byte)(i + 1)).Byte((byte)(tables.IndexOf(col.BaseTable) + 1));
                    info.Byte((byte)((col.Key ? 0x08 : 0) | (col.BaseTable == null ? 0x04 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed) info.BVarChar(col.BaseColumn);
                }
                byte[] bytes = info.ToArray();
                Byte(0xA5).U16(bytes.Length).Bytes(bytes);
            }

            private void Value(Column col, object value)
            {
                bool isNull = value == DBNull.Value;
                bool fixedInt = col.Key && (col.Kind == Kind.Int32 || col.Kind == Kind.Int64);
                switch (col.Kind)
                {
                    case Kind.Int32:
                        if (!fixedInt) Byte((byte)(isNull ? 0 : 4));
                        if (!isNull) I32((int)value);
                        break;
                    case Kind.Int64:
                        if (!fixedInt) Byte((byte)(isNull ? 0 : 8));
                        if (!isNull) Bytes(BitConverter.GetBytes((long)value));
                        break;
                    case Kind.DateTime:
                        if (isNull) { Byte(0); break; }
                        DateTime d = (DateTime)value;
                        Byte(8).I32((d.Date - Epoch).Days).Bytes(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                        break;
                    case Kind.Decimal:
                        if (isNull) { Byte(0); break; }
                        decimal m = (decimal)value;
                        byte[] magnitude = new BigInteger(Math.Round(Math.Abs(m) * (decimal)Math.Pow(10, col.Scale))).ToByteArray();
                        Byte(17).Byte((byte)(m < 0 ? 0 : 1)).Bytes(magnitude).Bytes(new byte[16 - magnitude.Length]);
                        break;
                    case Kind.Double:
                        if (isNull) { Byte(0); break; }
                        Byte(8).Bytes(BitConverter.GetBytes((double)value));
                        break;
                    default:
                        if (isNull) { U64(ulong.MaxValue); break; }
                        byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                        U64((ulong)data.Length);
                        if (data.Length > 0) I32(data.Length).Bytes(data);
                        I32(0);
                        break;
                }
            }
        }
    }
}
