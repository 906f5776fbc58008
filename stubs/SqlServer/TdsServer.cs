// Stand-in for SQL Server: a TDS server on 127.0.0.1:1433 that takes the site's logins and stored procedure calls
// (System.Data.SqlClient) and runs each call as a CALL of the procedure of that name on MariaDB at 127.0.0.1,
// logged in with the same user, password and database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySqlConnector;

public static class TdsServer
{
    private const int PacketSize = 4096;

    // SQL_Latin1_General_CP1_CI_AS: the client writes VarChar parameters in its code page, 1252
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static Encoding VarChar;

    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        VarChar = Encoding.GetEncoding(1252);
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("TDS stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    private static void Serve(TcpClient client)
    {
        MySqlConnection mariaDb = null;
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12:
                            Send(stream, PreLogin());
                            break;
                        case 0x10:
                            mariaDb = Login(stream, message);
                            break;
                        case 0x03:
                            Send(stream, Rpc(mariaDb, message));
                            break;
                        case 0x06:
                            Send(stream, Done(0xFD, 0x20, 0));
                            break;
                        default:
                            // SQL batches (0x01) and other message types get an error here, where
                            // SQL Server would run them.
                            Send(stream, Error("Only procedure calls are served", "", 0xFD));
                            break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
        finally
        {
            mariaDb?.Dispose();
        }
    }

    private static byte[] ReadMessage(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
            {
                type = 0;
                return null;
            }
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            message.Write(payload);
        }
        while ((header[1] & 0x01) == 0);
        type = header[0];
        return message.ToArray();
    }

    // Sends a reply as tabular result packets
    private static void Send(Stream stream, byte[] reply)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, reply.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == reply.Length ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Array.Copy(reply, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        }
        while (offset < reply.Length);
    }

    private static byte[] Bytes(Action<BinaryWriter> write)
    {
        var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer))
        {
            write(writer);
        }
        return buffer.ToArray();
    }

    private static void WriteToken(BinaryWriter writer, byte token, byte[] body)
    {
        writer.Write(token);
        writer.Write((ushort)body.Length);
        writer.Write(body);
    }

    private static void WriteBVarChar(BinaryWriter writer, string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    private static byte[] Done(byte token, ushort status, long rows)
    {
        return Bytes(w =>
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        });
    }

    private static byte[] Error(string text, string procedure, byte doneToken, int number = 50000, byte severity = 16)
    {
        return Bytes(w =>
        {
            WriteToken(w, 0xAA, Bytes(e =>
            {
                e.Write(number);
                e.Write((byte)1);
                e.Write(severity);
                e.Write((ushort)text.Length);
                e.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(e, "");
                WriteBVarChar(e, procedure);
                e.Write(1);
            }));
            w.Write(Done(doneToken, 0x02, 0));
        });
    }

    // Version, no encryption, the default instance, no MARS
    private static byte[] PreLogin()
    {
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
        return Bytes(w =>
        {
            int offset = options.Length * 5 + 1;
            for (int option = 0; option < options.Length; option++)
            {
                w.Write((byte)option);
                w.Write((byte)(offset >> 8));
                w.Write((byte)offset);
                w.Write((byte)0);
                w.Write((byte)options[option].Length);
                offset += options[option].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] data in options)
            {
                w.Write(data);
            }
        });
    }

    private static MySqlConnection Login(Stream stream, byte[] login)
    {
        Func<int, byte[]> field = at => login.Skip(BitConverter.ToUInt16(login, at)).Take(BitConverter.ToUInt16(login, at + 2) * 2).ToArray();
        // The password's bytes have their nibbles swapped and are XORed with 0xA5
        byte[] password = field(44).Select(b => (byte)((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 0x0F) << 4)).ToArray();
        string user = Encoding.Unicode.GetString(field(40));
        string database = Encoding.Unicode.GetString(field(68));
        var mariaDb = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1",
            UserID = user,
            Password = Encoding.Unicode.GetString(password),
            Database = database
        }.ConnectionString);
        try
        {
            mariaDb.Open();
        }
        catch (MySqlException e)
        {
            mariaDb.Dispose();
            Send(stream, Error("Login failed for user '" + user + "'. " + e.Message, "", 0xFD, 18456, 14));
            return null;
        }
        Send(stream, Bytes(w =>
        {
            WriteToken(w, 0xAD, Bytes(a =>
            {
                a.Write((byte)1);
                a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(a, "TdsServer");
                a.Write(new byte[] { 16, 0, 0, 0 });
            }));
            WriteToken(w, 0xE3, Bytes(e =>
            {
                e.Write((byte)1);
                WriteBVarChar(e, database);
                WriteBVarChar(e, "");
            }));
            WriteToken(w, 0xE3, Bytes(e =>
            {
                e.Write((byte)7);
                e.Write((byte)Collation.Length);
                e.Write(Collation);
                e.Write((byte)0);
            }));
            w.Write(Done(0xFD, 0, 0));
        }));
        return mariaDb;
    }

    private static byte[] Rpc(MySqlConnection mariaDb, byte[] request)
    {
        int at = BitConverter.ToInt32(request, 0);
        int nameLength = BitConverter.ToUInt16(request, at);
        string procedure = Encoding.Unicode.GetString(request, at + 2, nameLength * 2);
        at += 2 + nameLength * 2 + 2;
        var values = new List<object>();
        while (at < request.Length)
        {
            // The parameter's name and status byte are skipped, so an output parameter is passed
            // in like an input and no value comes back for it, unlike SQL Server.
            at += 1 + request[at] * 2 + 1;
            byte type = request[at++];
            // Only int (0x26), VarChar (0xA7) and NVarChar (0xE7) parameters are read, while SQL
            // Server takes its other types too.
            if (type == 0x26)
            {
                int length = request[at + 1];
                values.Add(length == 0 ? null : length == 8 ? BitConverter.ToInt64(request, at + 2) : (object)BitConverter.ToInt32(request, at + 2));
                at += 2 + length;
            }
            else if (type == 0xA7 || type == 0xE7)
            {
                int length = BitConverter.ToUInt16(request, at + 7);
                values.Add(length == 0xFFFF ? null : (type == 0xA7 ? VarChar : Encoding.Unicode).GetString(request, at + 9, length));
                at += 9 + (length == 0xFFFF ? 0 : length);
            }
            else
            {
                return Error("Parameters of type 0x" + type.ToString("X2") + " are not served", procedure, 0xFE);
            }
        }
        // Schema-qualified names such as dbo.Name fail this pattern and get the not-found error,
        // though SQL Server would call them.
        if (mariaDb == null || !Regex.IsMatch(procedure, @"^\w+$"))
        {
            return Error("Could not find stored procedure '" + procedure + "'.", procedure, 0xFE);
        }
        try
        {
            using (var command = new MySqlCommand("CALL " + procedure + "(" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", mariaDb))
            {
                for (int i = 0; i < values.Count; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    return Bytes(w => WriteResult(w, reader));
                }
            }
        }
        catch (MySqlException e)
        {
            return Error(e.Message, procedure, 0xFE);
        }
    }

    // The first result set, every column as NVarChar
    private static void WriteResult(BinaryWriter w, MySqlDataReader reader)
    {
        long rows = 0;
        if (reader.FieldCount > 0)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
                string name = reader.GetName(i);
                WriteBVarChar(w, name.Substring(0, Math.Min(name.Length, 128)));
            }
            while (reader.Read())
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)value.Length);
                        w.Write(value);
                    }
                }
                rows++;
            }
            w.Write(Done(0xFF, 0x10, rows));
        }
        // The return status is always 0 here, while SQL Server sends the value the procedure
        // returned.
        w.Write((byte)0x79);
        w.Write(0);
        w.Write(Done(0xFE, 0, 0));
    }
}
