// Stand-in for SQL Server: a TDS 7.4 listener that answers PRELOGIN (encryption not supported),
// LOGIN7 and the sp_executesql RPC. It runs the received statement with its int, nvarchar and
// datetime parameters on the program's SQLite file and answers the row count, or an ERROR token
// when SQLite refuses. Each request is printed with its answer.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    /// <summary>
    /// Each connection runs on its own task, reading one message at a time, answering it by its
    /// type and looping until the client closes; every RPC opens the SQLite file anew.
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener _listener;
        private readonly string _database;

        public TdsServer(int port, string database)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _database = database;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync();
                    }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Stop() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (type, data) = ReadMessage(stream);
                        var reply = type switch
                        {
                            0x12 => PreLogin(),
                            0x10 => Login(data),
                            0x03 => Rpc(data),
                            _ => Error($"不支持的请求类型 0x{type:X2}")
                        };
                        // Each reply goes out as a single end-of-message packet whatever its size,
                        // whereas SQL Server splits a reply into packets of the negotiated size.
                        var header = new byte[] { 0x04, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0x33, 1, 0 };
                        stream.Write(header.Concat(reply).ToArray());
                    }
                }
                catch (Exception ex) when (ex is EndOfStreamException or IOException)
                {
                }
            }
        }

        /// <summary>
        /// The type and the data of a message, read packet by packet up to the end of message.
        /// </summary>
        private static (byte Type, byte[] Data) ReadMessage(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                data.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], data.ToArray());
        }

        private static byte[] PreLogin()
        {
            Console.WriteLine("SQL  PRELOGIN -> encryption not supported");
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS
            var options = new (byte Token, byte[] Value)[] { (0, new byte[] { 16, 0, 7, 208, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
            var reply = new List<byte>();
            var offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                reply.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(value.Length >> 8), (byte)value.Length });
                offset += value.Length;
            }
            reply.Add(0xFF);
            reply.AddRange(options.SelectMany(x => x.Value));
            return reply.ToArray();
        }

        private static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

        private static byte[] Login(byte[] data)
        {
            // Only the database name is read; user and password are not checked, whereas SQL
            // Server refuses a failed login.
            var database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            Console.WriteLine($"SQL  LOGIN7 {database} -> LOGINACK");
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                w.Write((byte)0xE3);
                w.Write((ushort)(1 + newValue.Length + oldValue.Length));
                w.Write(type);
                w.Write(newValue);
                w.Write(oldValue);
            }
            EnvChange(1, BVarChar(database), BVarChar("master"));
            EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            EnvChange(4, BVarChar("4096"), BVarChar("4096"));
            var name = BVarChar("WCS SQL stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 7, 208 });
            Done(w, 0xFD, 0, 0);
            return reply.ToArray();
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private byte[] Rpc(byte[] data)
        {
            string sql = null;
            try
            {
                var r = new BinaryReader(new MemoryStream(data));
                r.BaseStream.Position = r.ReadUInt32();
                // The procedure name or ID is skipped, so any RPC runs like sp_executesql with its
                // first parameter as the statement, whereas SQL Server runs the procedure named.
                var nameLength = r.ReadUInt16();
                r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
                r.ReadUInt16();
                var values = new List<(string Name, object Value)>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    values.Add((name, ReadValue(r)));
                }
                sql = (string)values[0].Value;
                using var connection = new SqliteConnection($"Data Source={_database}");
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                // The parameter declaration, the second value, is skipped, so the parameter types
                // come from the values alone.
                foreach (var (name, value) in values.Skip(2))
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                var rows = command.ExecuteNonQuery();
                Console.WriteLine($"SQL  {sql} [{string.Join(", ", values.Skip(2).Select(x => $"{x.Name}={x.Value}"))}] -> {rows} rows");
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply);
                Done(w, 0xFF, 0x10, rows);
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
                return reply.ToArray();
            }
            catch (Exception ex) when (ex is SqliteException or NotSupportedException or EndOfStreamException)
            {
                Console.WriteLine($"SQL  {sql} -> {ex.Message}");
                return Error(ex.Message);
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    return r.ReadByte() switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
                case 0xE7: // NVARCHAR
                    r.ReadUInt16();
                    r.ReadBytes(5);
                    var length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                case 0x6F: // DATETIMN: days since 1900-01-01 and 1/300 seconds
                    r.ReadByte();
                    if (r.ReadByte() == 0) return null;
                    var days = r.ReadInt32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
                default:
                    throw new NotSupportedException($"不支持的参数类型 0x{type:X2}");
            }
        }

        private static byte[] Error(string message)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            var server = BVarChar("WCS");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            // Every error carries the fixed number 50000 and a fixed state and class, where SQL
            // Server reports each error's own.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, 0xFE, 0x02, 0);
            return reply.ToArray();
        }
    }
}
