// Replaces the outside library PLCCommunication: a FINS/TCP client for Omron PLCs that reads DM
// words (addresses D<n>). A broken connection is opened again by the next request.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PLCCommunication.PLCType.Omron
{
    public class OmronFinsNet
    {
        private const int Timeout = 3000;
        private readonly object _lock = new object();
        private TcpClient _client;
        private NetworkStream _stream;
        private byte _clientNode;
        private byte _serverNode;
        private byte _sid;

        public string IpAddress { get; set; }
        public int Port { get; set; } = 9600;

        public JYResult ConnectServer()
        {
            lock (_lock)
            {
                try
                {
                    Close();
                    _client = new TcpClient { ReceiveTimeout = Timeout, SendTimeout = Timeout };
                    _client.Connect(IpAddress, Port);
                    _stream = _client.GetStream();
                    // Node address request: command 0, client node 0 asks the PLC to assign one.
                    byte[] answer = Exchange(0, new byte[4]);
                    _clientNode = answer[3];
                    _serverNode = answer[7];
                    return JYResult.CreateSuccessResult();
                }
                catch (Exception ex)
                {
                    Close();
                    return JYResult.CreateFailedResult(ex.GetBaseException().Message);
                }
            }
        }

        public Task<JYResult<byte[]>> ReadAsync(string address, ushort length)
        {
            return Task.Run(() => Read(address, length));
        }

        /// <summary>
        /// This stub reads only the DM area, written as D followed by a word number. Any other
        /// address fails at once, without a request to the PLC.
        /// </summary>
        private JYResult<byte[]> Read(string address, ushort length)
        {
            if (address == null || !address.StartsWith("D", StringComparison.OrdinalIgnoreCase) ||
                !ushort.TryParse(address.Substring(1), out ushort word))
            {
                return new JYResult<byte[]> { Message = $"不支持的地址: {address}" };
            }

            lock (_lock)
            {
                if (_stream == null)
                {
                    JYResult connect = ConnectServer();
                    if (!connect.IsSuccess) return new JYResult<byte[]> { Message = connect.Message };
                }

                try
                {
                    byte sid = ++_sid;
                    byte[] frame =
                    {
                        0x80, 0x00, 0x02, 0x00, _serverNode, 0x00, 0x00, _clientNode, 0x00, sid,
                        0x01, 0x01, 0x82, (byte)(word >> 8), (byte)word, 0x00, (byte)(length >> 8), (byte)length
                    };
                    byte[] answer = Exchange(2, frame);
                    if (answer.Length < 14 || answer[9] != sid)
                        throw new IOException("FINS 应答格式错误");
                    if (answer[12] != 0 || answer[13] != 0)
                        return new JYResult<byte[]> { Message = $"FINS 结束码 {answer[12]:X2}{answer[13]:X2}" };
                    byte[] content = new byte[answer.Length - 14];
                    Array.Copy(answer, 14, content, 0, content.Length);
                    return new JYResult<byte[]> { IsSuccess = true, Content = content };
                }
                catch (Exception ex)
                {
                    Close();
                    return new JYResult<byte[]> { Message = ex.GetBaseException().Message };
                }
            }
        }

        public void ConnectClose()
        {
            lock (_lock)
            {
                Close();
            }
        }

        private void Close()
        {
            _stream = null;
            _client?.Close();
            _client = null;
        }

        /// <summary>
        /// Sends "FINS", length, command and error code (4 bytes each, big-endian) with the data,
        /// and returns the data of the answer.
        /// </summary>
        private byte[] Exchange(int command, byte[] data)
        {
            var request = new MemoryStream();
            request.Write(Encoding.ASCII.GetBytes("FINS"), 0, 4);
            WriteInt(request, 8 + data.Length);
            WriteInt(request, command);
            WriteInt(request, 0);
            request.Write(data, 0, data.Length);
            _stream.Write(request.ToArray(), 0, (int)request.Length);

            byte[] header = ReadExactly(16);
            if (Encoding.ASCII.GetString(header, 0, 4) != "FINS")
                throw new IOException("FINS 应答头错误");
            int errorCode = ReadInt(header, 12);
            if (errorCode != 0)
                throw new IOException($"FINS/TCP 错误码 {errorCode}");
            return ReadExactly(ReadInt(header, 4) - 8);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("PLC 关闭了连接");
                read += n;
            }
            return buffer;
        }

        private static void WriteInt(Stream stream, int value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        private static int ReadInt(byte[] buffer, int index)
        {
            return buffer[index] << 24 | buffer[index + 1] << 16 | buffer[index + 2] << 8 | buffer[index + 3];
        }
    }
}
