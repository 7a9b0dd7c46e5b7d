// Stands in for the Omron PLC: a FINS/TCP server on 127.0.0.1 that answers the node address
// request and Memory Area Read of DM words. The words come from a memory file, read again at each
// request: "D100 Float 12.5" takes two words, low word first; "D102 Short 14" one word; "#" starts
// a comment; words not listed read 0.
// Usage: mono PlcStandIn.exe [port] [memory file]   (defaults 9600 and plc-memory.txt)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PlcStandIn
{
    internal static class Program
    {
        private const byte ServerNode = 1;
        private static string _memoryFile;
        private static int _nextNode = 1;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9600;
            _memoryFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plc-memory.txt");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"PLC stand-in listening on 127.0.0.1:{port}, memory file {_memoryFile}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte clientNode = (byte)(Interlocked.Increment(ref _nextNode) % 254 + 1);
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 16);
                        if (Encoding.ASCII.GetString(header, 0, 4) != "FINS") return;
                        int command = ReadInt(header, 8);
                        byte[] data = ReadExactly(stream, ReadInt(header, 4) - 8);
                        if (command == 0)
                        {
                            Send(stream, 1, new byte[] { 0, 0, 0, clientNode, 0, 0, 0, ServerNode });
                        }
                        else if (command == 2)
                        {
                            Send(stream, 2, Answer(data));
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // A dropped connection or an unreadable memory file ends this connection only.
                }
            }
        }

        /// <summary>
        /// Answers a FINS frame: Memory Area Read (01 01) of the DM area (0x82) gives end code 00 00
        /// and the words; anything else gives end code 04 01 (not supported).
        /// </summary>
        private static byte[] Answer(byte[] frame)
        {
            var answer = new List<byte> { 0xC0, 0x00, 0x02, 0x00, frame[7], 0x00, 0x00, frame[4], 0x00, frame[9], frame[10], frame[11] };
            if (frame.Length < 18 || frame[10] != 0x01 || frame[11] != 0x01 || frame[12] != 0x82)
            {
                answer.AddRange(new byte[] { 0x04, 0x01 });
                return answer.ToArray();
            }
            int start = frame[13] << 8 | frame[14];
            int count = frame[16] << 8 | frame[17];
            Dictionary<int, ushort> memory = LoadMemory();
            answer.AddRange(new byte[] { 0x00, 0x00 });
            for (int i = 0; i < count; i++)
            {
                memory.TryGetValue(start + i, out ushort word);
                answer.Add((byte)(word >> 8));
                answer.Add((byte)word);
            }
            return answer.ToArray();
        }

        private static Dictionary<int, ushort> LoadMemory()
        {
            var memory = new Dictionary<int, ushort>();
            foreach (string rawLine in File.ReadAllLines(_memoryFile))
            {
                string[] parts = rawLine.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) continue;
                int address = int.Parse(parts[0].Substring(1));
                if (parts[1].Equals("Float", StringComparison.OrdinalIgnoreCase))
                {
                    uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(parts[2], CultureInfo.InvariantCulture)), 0);
                    memory[address] = (ushort)bits;
                    memory[address + 1] = (ushort)(bits >> 16);
                }
                else
                {
                    memory[address] = (ushort)short.Parse(parts[2], CultureInfo.InvariantCulture);
                }
            }
            return memory;
        }

        private static void Send(Stream stream, int command, byte[] data)
        {
            var packet = new List<byte>(Encoding.ASCII.GetBytes("FINS"));
            foreach (int value in new[] { 8 + data.Length, command, 0 })
                packet.AddRange(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
            packet.AddRange(data);
            stream.Write(packet.ToArray(), 0, packet.Count);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("connection closed");
                read += n;
            }
            return buffer;
        }

        private static int ReadInt(byte[] buffer, int index)
        {
            return buffer[index] << 24 | buffer[index + 1] << 16 | buffer[index + 2] << 8 | buffer[index + 3];
        }
    }
}
