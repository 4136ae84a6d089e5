/*
 * Unlike SQL Server, a session accepts any login without checking its user name or password, and
 * serves every statement from the one shared database, whatever database the client names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Ixdalin.Ace.Stubs.SqlServer
{
    /// <summary>
    /// One client connection: reads TDS messages (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql,
    /// attention) and answers each with a tabular result. Every column goes back as NVARCHAR.
    /// </summary>
    public class TdsSession
    {
        private const int PacketSize = 8000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly Database _database;
        private NetworkStream _stream;
        private byte _packetId;

        public TdsSession(TcpClient client, Database database)
        {
            _client = client;
            _database = database;
        }

        public void Run()
        {
            try
            {
                using (_client)
                {
                    _stream = _client.GetStream();
                    while (true)
                    {
                        var message = ReadMessage(out var type);
                        switch (type)
                        {
                            case 0x12:
                                // PRELOGIN: VERSION, ENCRYPTION = not supported, INSTOPT, THREADID (empty), MARS off.
                                Send(new byte[]
                                {
                                    0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                                    16, 0, 0x10, 0x00, 0, 0, 0x02, 0x00, 0x00,
                                });
                                break;
                            case 0x10:
                                Send(Login(message));
                                break;
                            case 0x01:
                                Send(Execute(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new Dictionary<string, object>()));
                                break;
                            case 0x03:
                                Send(ExecuteRpc(message));
                                break;
                            case 0x0E:
                                Send(Done(0x20, 0, 0));
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client has gone, or sent something the stand-in does not read: drop this connection only.
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                _stream.ReadExactly(header, 0, 8);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                _stream.ReadExactly(body, 0, body.Length);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private void Send(byte[] payload)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                var total = length + 8;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, _packetId++, 0 }, 0, 8);
                _stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static byte[] Login(byte[] login7)
        {
            var databaseName = Encoding.Unicode.GetString(login7, BitConverter.ToUInt16(login7, 68), BitConverter.ToUInt16(login7, 70) * 2);
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            EnvChange(writer, 1, BVarChar(databaseName.Length > 0 ? databaseName : "master"), BVarChar("master"));
            EnvChange(writer, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            // The packet size requested in LOGIN7 is ignored and 8000 is always announced, whereas
            // SQL Server normally agrees to the size the client asks for. Send splits replies by
            // the same PacketSize.
            EnvChange(writer, 4, BVarChar(PacketSize.ToString()), BVarChar("4096"));
            var programName = BVarChar("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + programName.Length + 4));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            writer.Write(programName);
            writer.Write(new byte[] { 16, 0, 0x10, 0x00 });
            writer.Write(Done(0, 0, 0));
            return output.ToArray();
        }

        private byte[] ExecuteRpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32();
            var nameLength = reader.ReadUInt16();
            // The procedure name or ID is skipped, so every RPC is run as sp_executesql; SQL
            // Server would run the procedure it names.
            reader.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
            reader.ReadUInt16();

            // sp_executesql: the statement, the declarations, then the named parameters.
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            var parameters = new Dictionary<string, object>();
            for (var i = 2; i < values.Count; i++)
            {
                parameters[values[i].Key] = values[i].Value;
            }
            return Execute((string)values[0].Value, parameters);
        }

        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 1: return reader.ReadByte();
                        case 2: return reader.ReadInt16();
                        case 4: return reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                case 0xE7: // NVARCHAR
                case 0xA7: // BIGVARCHR
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(reader) : ReadBytes(reader, reader.ReadUInt16(), 0xFFFF);
                    return bytes == null ? null : (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                case 0x63: // NTEXT
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    var text = ReadBytes(reader, reader.ReadInt32(), -1);
                    return text == null ? null : Encoding.Unicode.GetString(text);
                // Only integer, bit and character parameters are read. Any other type, such as a
                // date or a GUID, throws before Execute's try and so closes the connection through
                // Run's catch, whereas SQL Server accepts such types.
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
            }
        }

        private static byte[] ReadBytes(BinaryReader reader, int length, int nullLength)
        {
            return length == nullLength ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (var chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
            {
                data.Write(reader.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        private byte[] Execute(string sql, Dictionary<string, object> parameters)
        {
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            try
            {
                var results = _database.Execute(sql, parameters);
                for (var r = 0; r < results.Count; r++)
                {
                    var result = results[r];
                    var status = (ushort)(r < results.Count - 1 ? 0x11 : 0x10);
                    if (result.Columns == null)
                    {
                        writer.Write(Done(status, 0, result.Count));
                        continue;
                    }

                    writer.Write((byte)0x81);
                    writer.Write((ushort)result.Columns.Count);
                    foreach (var column in result.Columns)
                    {
                        writer.Write(0u);
                        writer.Write((ushort)0x0001);
                        writer.Write((byte)0xE7);
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                        writer.Write(BVarChar(column));
                    }
                    foreach (var row in result.Rows)
                    {
                        writer.Write((byte)0xD1);
                        foreach (var value in row)
                        {
                            var bytes = value == null ? null : Encoding.Unicode.GetBytes(value);
                            writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                            writer.Write(bytes ?? Array.Empty<byte>());
                        }
                    }
                    writer.Write(Done(status, 0xC1, result.Rows.Count));
                }
            }
            catch (Exception exception)
            {
                // An ERROR token (class 16) and a DONE with the error bit: SqlException, connection kept.
                output.SetLength(0);
                var text = Encoding.Unicode.GetBytes(exception.Message);
                var server = BVarChar("stand-in");
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)(text.Length / 2));
                writer.Write(text);
                writer.Write(server);
                writer.Write((byte)0);
                writer.Write(1);
                writer.Write(Done(0x02, 0, 0));
            }
            writer.Flush();
            return output.ToArray();
        }

        private static byte[] Done(ushort status, ushort command, long count)
        {
            var done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(command).CopyTo(done, 3);
            BitConverter.GetBytes(count).CopyTo(done, 5);
            return done;
        }

        private static void EnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        private static byte[] BVarChar(string value)
        {
            var bytes = new byte[1 + value.Length * 2];
            bytes[0] = (byte)value.Length;
            Encoding.Unicode.GetBytes(value, 0, value.Length, bytes, 1);
            return bytes;
        }
    }
}
