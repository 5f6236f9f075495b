// Stand-in for SQL Server: speaks enough of its protocol (TDS) for System.Data.SqlClient, on the
// loopback address. Usage: PORT [Database=user1,user2 ...]. It answers sp_databases, a batch that
// reads sysusers, and usp_MSLA_Ins_<X>, which adds a row to its in-memory table MSLA_<X>.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class Server
    {
        private static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };
        private readonly Dictionary<string, string[]> databases = new Dictionary<string, string[]>();
        public readonly Dictionary<string, List<Dictionary<string, string>>> Tables = new Dictionary<string, List<Dictionary<string, string>>>();
        private readonly TcpListener listener;

        public Server(string[] args)
        {
            foreach (string arg in args.Skip(1))
            {
                string[] parts = arg.Split('=');
                this.databases[parts[0]] = parts.Length > 1 ? parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            }
            this.listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new Server(args);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = this.listener.AcceptTcpClient();
                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string database = "";
                    int type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            writer.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted, because only the database name is read from
                            // the login message and the user name and password never are; SQL
                            // Server refuses a login it cannot authenticate, and it refuses a
                            // database that does not exist, whereas this accepts any name.
                            database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            byte[] name = Encoding.Unicode.GetBytes(database);
                            writer.Write((byte)0xE3);
                            writer.Write((ushort)(name.Length + 3));
                            writer.Write((byte)1);
                            writer.Write((byte)database.Length);
                            writer.Write(name);
                            writer.Write((byte)0);
                            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                            writer.Write(Collation);
                            writer.Write(new byte[] { 0, 0xAD, 18, 0, 1, 0x74, 0, 0, 4, 4 });
                            writer.Write(Encoding.Unicode.GetBytes("Stub"));
                            writer.Write(new byte[] { 14, 0, 0, 0 });
                            Done(writer, 0, 0);
                        }
                        else
                        {
                            this.Execute(type, new BinaryReader(new MemoryStream(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), Encoding.Unicode), database, writer);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
        }

        private void Execute(int type, BinaryReader reader, string database, BinaryWriter writer)
        {
            string[] users;
            if (type == 1)
            {
                string batch = new string(reader.ReadChars((int)(reader.BaseStream.Length - reader.BaseStream.Position) / 2));
                // Any batch that mentions sysusers gets back, as one name column, the users
                // configured for the connection's database, whatever else the batch asks for, and
                // every other batch fails; SQL Server runs the batch as written.
                if (batch.Contains("sysusers") && this.databases.TryGetValue(database, out users))
                {
                    Result(writer, "name", users);
                }
                else
                {
                    Error(writer, 102, "The stand-in runs no such batch.");
                }
                return;
            }
            string procedure = new string(reader.ReadChars(reader.ReadUInt16()));
            reader.ReadUInt16();
            Dictionary<string, string> row = new Dictionary<string, string>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte())).TrimStart('@');
                reader.ReadBytes(9);
                int length = reader.ReadUInt16();
                row[name] = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (procedure == "sp_databases")
            {
                // Only a DATABASE_NAME column comes back, while SQL Server's sp_databases also
                // returns DATABASE_SIZE and REMARKS.
                Result(writer, "DATABASE_NAME", new[] { "master", "model", "msdb", "tempdb" }.Concat(this.databases.Keys));
            }
            else if (procedure.StartsWith("usp_MSLA_Ins_"))
            {
                string table = "MSLA_" + procedure.Substring(13);
                string idColumn = table + "_Id";
                lock (this.Tables)
                {
                    if (!this.Tables.ContainsKey(table))
                    {
                        this.Tables[table] = new List<Dictionary<string, string>>();
                    }
                    this.Tables[table].Add(row);
                    row[idColumn] = this.Tables[table].Count.ToString();
                    Console.WriteLine(table + ": " + string.Join("; ", row.Select(pair => pair.Key + "=" + pair.Value)));
                }
                Result(writer, idColumn, new[] { row[idColumn] });
            }
            else
            {
                Error(writer, 2812, "Could not find stored procedure '" + procedure + "'.");
            }
        }

        private static void Result(BinaryWriter writer, string column, IEnumerable<string> values)
        {
            writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
            writer.Write(Collation);
            writer.Write((byte)column.Length);
            writer.Write(Encoding.Unicode.GetBytes(column));
            int count = 0;
            foreach (string value in values)
            {
                byte[] bytes = Encoding.Unicode.GetBytes(value);
                writer.Write((byte)0xD1);
                writer.Write((ushort)bytes.Length);
                writer.Write(bytes);
                count++;
            }
            Done(writer, 0x10, count);
        }

        private static void Error(BinaryWriter writer, int number, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(message.Length * 2 + 14));
            writer.Write(number);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(new byte[6]);
            Done(writer, 2, 0);
        }

        private static void Done(BinaryWriter writer, int status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        /// <summary>
        /// Reads one message, which may span packets; null when the client has closed.
        /// </summary>
        private static byte[] Receive(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!Fill(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                Fill(stream, body);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            int read = 0;
            for (int n = 1; read < buffer.Length && n > 0; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
            }
            return read == buffer.Length;
        }

        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(4000, reply.Length - offset);
                stream.Write(new byte[] { 4, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }
    }
}
