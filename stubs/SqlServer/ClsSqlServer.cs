// Stand-in for SQL Server, which no registry serves: a small TDS listener on 127.0.0.1 that signs
// any user in and runs the one procedure LOGS calls, PROC_INSERT_TXN_API_ETMS_LOG, keeping its rows
// in memory (see db/PROC_INSERT_TXN_API_ETMS_LOG.sql for the real table and procedure).
// Start: mono SqlServer.exe <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class ClsSqlServer
    {
        const string ProcName = "PROC_INSERT_TXN_API_ETMS_LOG";
        static readonly Encoding Code1252 = Encoding.GetEncoding(1252);

        /// <summary>Rows of the log table: APP_ID, ERROR_MESSAGE, ERROR_DESC.</summary>
        public readonly List<string[]> Rows = new List<string[]>();
        readonly TcpListener Listener;

        public ClsSqlServer(int Port)
        {
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new ClsSqlServer(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                new Thread(() => Serve(Client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Answers one connection's messages until the client closes it.</summary>
        void Serve(TcpClient Client)
        {
            try
            {
                using (Client)
                {
                    Stream Net = Client.GetStream();
                    BinaryReader Reader = new BinaryReader(Net);
                    while (true)
                    {
                        // A message is packets up to the one with the last-packet bit.
                        MemoryStream Message = new MemoryStream();
                        byte[] Header;
                        do
                        {
                            Header = Reader.ReadBytes(8);
                            if (Header.Length < 8)
                                return;
                            byte[] Body = Reader.ReadBytes((Header[2] << 8 | Header[3]) - 8);
                            Message.Write(Body, 0, Body.Length);
                        } while ((Header[1] & 1) == 0);
                        byte[] Reply = Header[0] == 0x12 ? PreLogin() : Header[0] == 0x10 ? Login(Message.ToArray()) : Rpc(Message.ToArray());
                        byte[] Packet = new byte[] { 4, 1, (byte)((Reply.Length + 8) >> 8), (byte)(Reply.Length + 8), 0, 0, 1, 0 };
                        Net.Write(Packet.Concat(Reply).ToArray(), 0, Reply.Length + 8);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection closed: " + ex.Message);
            }
        }

        /// <summary>
        /// The reply always says encryption is not supported, whatever the client asked for, where
        /// SQL Server can agree to encrypt the session.
        /// </summary>
        static byte[] PreLogin()
        {
            // Option rows (option, offset, length), FF, then VERSION, ENCRYPTION 02 = not supported,
            // INSTOPT, THREADID (empty) and MARS off.
            return new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 2, 0, 0 };
        }

        /// <summary>
        /// Any user name and password are signed in without being checked, unlike SQL Server, which
        /// refuses a wrong login with an error instead of this success reply.
        /// </summary>
        static byte[] Login(byte[] Login7)
        {
            // The database asked for: offset and length in characters at 68 of LOGIN7.
            string Database = Encoding.Unicode.GetString(Login7, BitConverter.ToUInt16(Login7, 68), 2 * BitConverter.ToUInt16(Login7, 70));
            return Token(0xE3, new byte[] { 1 }, BVarChar(Database), BVarChar(Database))
                .Concat(Token(0xE3, new byte[] { 4 }, BVarChar("8000"), BVarChar("8000")))
                .Concat(Token(0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }))
                .Concat(Token(0xAD, new byte[] { 1, 0x74, 0, 0, 4 }, BVarChar("SqlServer stand-in"), new byte[4]))
                .Concat(Done(0xFD, 0, 0)).ToArray();
        }

        byte[] Rpc(byte[] Payload)
        {
            // Skip ALL_HEADERS; then the procedure name, or FFFF and a numeric id.
            int P = BitConverter.ToInt32(Payload, 0);
            int NameLength = BitConverter.ToUInt16(Payload, P);
            string Name = NameLength == 0xFFFF ? BitConverter.ToUInt16(Payload, P + 2).ToString() : Encoding.Unicode.GetString(Payload, P + 2, 2 * NameLength);
            P += 2 + (NameLength == 0xFFFF ? 2 : 2 * NameLength) + 2;
            if (!Name.Equals(ProcName, StringComparison.OrdinalIgnoreCase))
            {
                string Message = "Could not find stored procedure '" + Name + "'.";
                byte[] Text = BitConverter.GetBytes((ushort)Message.Length).Concat(Encoding.Unicode.GetBytes(Message)).ToArray();
                return Token(0xAA, BitConverter.GetBytes(2812), new byte[] { 1, 16 }, Text, BVarChar("SqlServer"), BVarChar(Name), BitConverter.GetBytes(1))
                    .Concat(Done(0xFE, 2, 0)).ToArray();
            }
            Dictionary<string, string> Values = new Dictionary<string, string>();
            // Every parameter is read as varchar, and its bytes are decoded as code page 1252: the
            // type byte is skipped, and the collation bytes are passed over by P += 7. SQL Server
            // reads each parameter by the type and collation the client sends.
            while (P < Payload.Length)
            {
                // Name, status byte, type A7 (varchar): max length, 5 collation bytes, then the value.
                string ParamName = Encoding.Unicode.GetString(Payload, P + 1, 2 * Payload[P]);
                P += 1 + 2 * Payload[P] + 2;
                int MaxLength = BitConverter.ToUInt16(Payload, P);
                P += 7;
                MemoryStream Value = null;
                if (MaxLength < 0xFFFF)
                {
                    int Length = BitConverter.ToUInt16(Payload, P);
                    P += 2;
                    if (Length != 0xFFFF)
                    {
                        Value = new MemoryStream(Payload, P, Length);
                        P += Length;
                    }
                }
                else if (BitConverter.ToInt64(Payload, (P += 8) - 8) != -1)
                {
                    // varchar(max): chunks of a 4-byte length and bytes, ended by a length of 0.
                    Value = new MemoryStream();
                    for (int Length; (Length = BitConverter.ToInt32(Payload, P)) > 0; P += 4 + Length)
                        Value.Write(Payload, P + 4, Length);
                    P += 4;
                }
                Values[ParamName] = Value == null ? null : Code1252.GetString(Value.ToArray());
            }
            string[] Row = { Values["@P_APP_ID"], Values["@P_ERROR_MESSAGE"], Values["@P_ERROR_DESC"] };
            lock (Rows)
                Rows.Add(Row);
            Console.WriteLine(ProcName + ": " + string.Join(" | ", Row).Replace("\r", "").Replace("\n", " "));
            return new byte[] { 0x79, 0, 0, 0, 0 }.Concat(Done(0xFE, 0x10, 1)).ToArray();
        }

        static byte[] BVarChar(string Text)
        {
            return new[] { (byte)Text.Length }.Concat(Encoding.Unicode.GetBytes(Text)).ToArray();
        }

        static IEnumerable<byte> Token(byte Type, params byte[][] Parts)
        {
            byte[] Body = Parts.SelectMany(Part => Part).ToArray();
            return new[] { Type }.Concat(BitConverter.GetBytes((ushort)Body.Length)).Concat(Body);
        }

        static IEnumerable<byte> Done(byte Type, ushort Status, long RowCount)
        {
            return new[] { Type }.Concat(BitConverter.GetBytes(Status)).Concat(BitConverter.GetBytes((ushort)0xE0)).Concat(BitConverter.GetBytes(RowCount));
        }
    }
}
