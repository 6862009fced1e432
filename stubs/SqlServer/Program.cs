// A stand-in for SQL Server, which cannot be had here. It speaks the part of the TDS protocol that
// Mono's SqlClient uses for Recipient1099Populator's run (prelogin, login, SQL batches that return
// no rows) on 127.0.0.1, and runs each batch in SQLite: one file <data folder>/<database>.db each.
// Usage: mono SqlServer.exe <data folder> <login> <password> [port, default 1433]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        // The server name that LOGINACK and ERROR tokens carry.
        const string ServerName = "SqlServer";

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 3 ? int.Parse(args[3]) : 1433);
            listener.Start();
            while(true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[0], args[1], args[2])) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, string dataFolder, string login, string password)
        {
            using(client)
            using(var stream = client.GetStream())
            {
                SqliteConnection db = null;
                int type;
                byte[] message;
                while((message = ReadMessage(stream, out type)) != null)
                {
                    var answer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    if(type == 0x12)
                    {
                        // PRELOGIN: VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte) = not supported.
                        answer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if(type == 0x10)
                    {
                        var user = LoginField(message, 40);
                        var database = LoginField(message, 68);
                        var file = Path.Combine(dataFolder, database + ".db");
                        if(user != login || LoginField(message, 44) != password)
                            WriteError(answer, 18456, 14, $"Login failed for user '{user}'.");
                        else if(!File.Exists(file))
                            WriteError(answer, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                        else
                        {
                            db = new SqliteConnection($"Data Source={file}");
                            db.Open();
                            // LOGINACK: interface, TDS 7.4, program name, program version.
                            answer.Write((byte)0xAD);
                            answer.Write((ushort)(1 + 4 + 1 + 2 * ServerName.Length + 4));
                            answer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteText(answer, ServerName, 1);
                            answer.Write(new byte[] { 15, 0, 0, 0 });
                            WriteDone(answer, 0, 0);
                        }
                    }
                    else if(type == 0x01 && db != null)
                    {
                        // SQL batch: ALL_HEADERS (its first 4 bytes are its length), then the text.
                        int headers = BitConverter.ToInt32(message, 0);
                        var sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                        try
                        {
                            using(var command = new SqliteCommand(sql, db))
                                WriteDone(answer, 0x10, command.ExecuteNonQuery());
                        }
                        catch(SqliteException ex)
                        {
                            WriteError(answer, 50000, 16, ex.Message);
                        }
                    }
                    else
                        continue;

                    var body = ((MemoryStream)answer.BaseStream).ToArray();
                    int length = body.Length + 8;
                    stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                    stream.Write(body, 0, body.Length);
                }
                db?.Dispose();
            }
        }

        // Reads one message, which may span several packets; null when the client has gone.
        static byte[] ReadMessage(Stream stream, out int type)
        {
            var message = new MemoryStream();
            type = 0;
            while(true)
            {
                var header = ReadExactly(stream, 8);
                if(header == null)
                    return null;
                type = header[0];
                var body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if(body == null)
                    return null;
                message.Write(body, 0, body.Length);
                if((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for(int read = 0, n; read < count; read += n)
                if((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            return buffer;
        }

        // A LOGIN7 field: UTF-16LE at the offset and character count stored at position. The
        // password's bytes are XORed with 0xA5 and have their nibbles swapped.
        static string LoginField(byte[] login, int position)
        {
            int offset = BitConverter.ToUInt16(login, position);
            var bytes = new byte[2 * BitConverter.ToUInt16(login, position + 2)];
            Array.Copy(login, offset, bytes, 0, bytes.Length);
            if(position == 44)
                for(int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)((bytes[i] ^ 0xA5) << 4 | (bytes[i] ^ 0xA5) >> 4);
            return Encoding.Unicode.GetString(bytes);
        }

        static void WriteText(BinaryWriter answer, string text, int lengthBytes)
        {
            if(lengthBytes == 1)
                answer.Write((byte)text.Length);
            else
                answer.Write((ushort)text.Length);
            answer.Write(Encoding.Unicode.GetBytes(text));
        }

        // ERROR token, then DONE with its error bit.
        static void WriteError(BinaryWriter answer, int number, byte severity, string text)
        {
            answer.Write((byte)0xAA);
            answer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * ServerName.Length + 1 + 4));
            answer.Write(number);
            answer.Write((byte)1);
            answer.Write(severity);
            WriteText(answer, text, 2);
            WriteText(answer, ServerName, 1);
            answer.Write((byte)0);
            answer.Write(1);
            WriteDone(answer, 0x02, 0);
        }

        static void WriteDone(BinaryWriter answer, ushort status, long rows)
        {
            answer.Write((byte)0xFD);
            answer.Write(status);
            answer.Write((ushort)0);
            answer.Write(rows);
        }
    }
}
