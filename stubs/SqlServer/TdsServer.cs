// Stand-in for the jewellers' association's SQL Server, which cannot be had here.
// It listens on 127.0.0.1 and speaks enough TDS for Microsoft.Data.SqlClient with Encrypt=False:
// pre-login (encryption not supported), login, SQL batches and the sp_executesql RPC. Each statement
// goes on to a SQLite file through Microsoft.Data.Sqlite, once the T-SQL the app sends is turned into
// SQLite's; the rows come back as TDS rows, and a failing statement as a TDS error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace FiyatPano.SqlServer
{
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        readonly TcpListener listener;
        readonly string connectionString;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TdsServer(int port, string databaseFile)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                var create = db.CreateCommand();
                create.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                create.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, message) = Receive(stream);
                        var reply = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case 0x12: // pre-login: version 16.0, encryption not supported
                                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                                break;
                            case 0x10: // login: LOGINACK for TDS 7.4, the collation, DONE
                                // Any login name and password is accepted and none is checked,
                                // whereas SQL Server rejects a login whose credentials are wrong.
                                var program = Encoding.Unicode.GetBytes("FiyatPano SqlServer");
                                reply.Write((byte)0xAD);
                                reply.Write((ushort)(10 + program.Length));
                                reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
                                reply.Write(program);
                                reply.Write(new byte[] { 16, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                                reply.Write(Collation);
                                reply.Write((byte)0);
                                Done(reply, 0xFD, 0, 0);
                                break;
                            case 0x01: // SQL batch
                                var start = BitConverter.ToInt32(message);
                                Execute(db, reply, Encoding.Unicode.GetString(message, start, message.Length - start), new List<(string, object)>(), 0xFD);
                                break;
                            case 0x03:
                                Rpc(db, reply, message);
                                break;
                            case 0x06: // attention
                                Done(reply, 0xFD, 0x20, 0);
                                break;
                        }
                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        static (byte, byte[]) Receive(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0, packet = 1; ; packet++)
            {
                var length = Math.Min(4088, data.Length - offset);
                var last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 });
                stream.Write(data, offset, length);
                offset += length;
                if (last) return;
            }
        }

        // An RPC: only sp_executesql, with its statement, its parameter list and the parameters' values.
        static void Rpc(SqliteConnection db, BinaryWriter reply, byte[] message)
        {
            var values = new List<(string, object)>();
            try
            {
                var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                reader.BaseStream.Position = BitConverter.ToInt32(message);
                var nameLength = reader.ReadUInt16();
                var procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(reader.ReadChars(nameLength));
                // Every procedure but sp_executesql fails here with a not-found error, including
                // system procedures that SQL Server provides.
                if (procedure != "sp_executesql")
                    throw new NotSupportedException($"Could not find stored procedure '{procedure}'.");
                reader.ReadUInt16();
                while (reader.BaseStream.Position < message.Length)
                {
                    var name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte();
                    values.Add((name, ReadValue(reader)));
                }
            }
            catch (NotSupportedException e)
            {
                Error(reply, e.Message, 0xFE);
                return;
            }
            // The declared parameter list (the second value) is skipped and each value is bound by
            // name as read, so declared types and sizes have no effect and no output parameter
            // values are sent back, unlike SQL Server.
            Execute(db, reply, (string)values[0].Item2, values.Skip(2), 0xFE);
        }

        static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0xE7: // NVARCHAR
                    reader.ReadBytes(7);
                    var length = reader.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                case 0x6F: // DATETIMN: days since 1900 and 1/300 seconds
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? DBNull.Value : BaseDate.AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadUInt32() * 10 / 3.0);
                default:
                    // Only nvarchar and nullable datetime parameters can be read; any other type
                    // fails the whole call with an error, where SQL Server accepts all of its
                    // types.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
            }
        }

        static void Execute(SqliteConnection db, BinaryWriter reply, string sql, IEnumerable<(string, object)> parameters, byte doneToken)
        {
            var rows = new List<object[]>();
            string[] names;
            char[] types;
            int recordsAffected;
            try
            {
                var command = db.CreateCommand();
                command.CommandText = ToSqlite(sql);
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                using var reader = command.ExecuteReader();
                var columns = Enumerable.Range(0, reader.FieldCount).ToArray();
                names = columns.Select(reader.GetName).ToArray();
                types = columns.Select(i => TypeOf(reader.GetDataTypeName(i))).ToArray();
                while (reader.Read())
                    rows.Add(columns.Select(i => reader.IsDBNull(i) ? null : types[i] switch
                    {
                        'd' => reader.GetDateTime(i),
                        'i' => reader.GetInt64(i),
                        'f' => reader.GetDouble(i),
                        _ => (object)reader.GetString(i)
                    }).ToArray());
                recordsAffected = reader.RecordsAffected;
            }
            catch (Exception e)
            {
                Error(reply, e.Message, doneToken);
                return;
            }

            if (names.Length > 0)
            {
                reply.Write((byte)0x81);
                reply.Write((ushort)names.Length);
                for (var i = 0; i < names.Length; i++)
                {
                    reply.Write(0);
                    reply.Write((ushort)1);
                    // Every integer column goes out as bigint, every numeric one as float and
                    // every other non-date one as nvarchar, so a DECIMAL column arrives as float
                    // rather than SQL Server's exact decimal.
                    reply.Write(types[i] switch { 'd' => (byte)0x6F, 'i' => (byte)0x26, 'f' => (byte)0x6D, _ => (byte)0xE7 });
                    if (types[i] == 's')
                    {
                        reply.Write((ushort)8000);
                        reply.Write(Collation);
                    }
                    else
                        reply.Write((byte)8);
                    reply.Write((byte)names[i].Length);
                    reply.Write(Encoding.Unicode.GetBytes(names[i]));
                }
                foreach (var row in rows)
                {
                    reply.Write((byte)0xD1);
                    for (var i = 0; i < row.Length; i++)
                        Value(reply, row[i], types[i]);
                }
            }
            Done(reply, doneToken, 0x10, names.Length > 0 ? rows.Count : recordsAffected);
        }

        static void Value(BinaryWriter reply, object value, char type)
        {
            switch (value)
            {
                case null when type == 's':
                    reply.Write((ushort)0xFFFF);
                    break;
                case null:
                    reply.Write((byte)0);
                    break;
                case string text:
                    reply.Write((ushort)(text.Length * 2));
                    reply.Write(Encoding.Unicode.GetBytes(text));
                    break;
                case DateTime date:
                    reply.Write((byte)8);
                    reply.Write((date - BaseDate).Days);
                    reply.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case long number:
                    reply.Write((byte)8);
                    reply.Write(number);
                    break;
                case double number:
                    reply.Write((byte)8);
                    reply.Write(number);
                    break;
            }
        }

        // The SQL Server type a column is sent as: d datetime, i bigint, f float, s nvarchar.
        static char TypeOf(string declared)
        {
            declared = declared.ToUpperInvariant();
            if (declared.Contains("DATE") || declared.Contains("TIME")) return 'd';
            if (declared.Contains("INT")) return 'i';
            return Regex.IsMatch(declared, "REAL|FLOA|DOUB|NUM|DEC|MONEY") ? 'f' : 's';
        }

        // T-SQL to SQLite: TOP n becomes LIMIT n; CAST(x AS DATE) compared with a parameter compares date(x) with date(@p).
        static string ToSqlite(string sql)
        {
            // Only these two forms are rewritten; any other T-SQL reaches SQLite unchanged and may
            // fail there or mean something else.
            sql = Regex.Replace(sql, @"CAST\((\w+) AS DATE\)\s*(=|<>|<=|>=|<|>)\s*(@\w+)", "date($1) $2 date($3)", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)", RegexOptions.IgnoreCase);
            return top.Success ? "SELECT" + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value : sql;
        }

        static void Error(BinaryWriter reply, string message, byte doneToken)
        {
            reply.Write((byte)0xAA);
            reply.Write((ushort)(14 + message.Length * 2));
            // Every failure carries this same fixed error number with SQLite's or this server's
            // message, so the client never sees the number SQL Server would give.
            reply.Write(50000);
            reply.Write(new byte[] { 1, 16 });
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(reply, doneToken, 0x02, 0);
        }

        static void Done(BinaryWriter reply, byte token, ushort status, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }
    }
}
