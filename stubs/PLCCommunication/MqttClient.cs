// Replaces the outside library PLCCommunication: an MQTT 3.1.1 client over TCP (QoS 0 publish,
// subscribe and unsubscribe, keep-alive pings). No MQTT package that the registry serves targets
// net48.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PLCCommunication.MQTT
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce
    }

    public class MqttCredential
    {
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public byte[] Payload { get; set; }
        public bool Retain { get; set; }
    }

    public class MqttConnectionOptions
    {
        public string IpAddress { get; set; }
        public int Port { get; set; } = 1883;
        public string ClientId { get; set; }
        public MqttCredential Credentials { get; set; }
        public bool UseRSAProvider { get; set; }
        public bool CleanSession { get; set; }
        public bool UseSSL { get; set; }
        public bool SSLSecure { get; set; }
        public string CertificateFile { get; set; }
        public TimeSpan KeepAlivePeriod { get; set; }
        public TimeSpan KeepAliveSendInterval { get; set; }
        /// <summary>
        /// Seconds.
        /// </summary>
        public int ConnectTimeout { get; set; }
        public MqttApplicationMessage WillMessage { get; set; }
    }

    public class SubscribeTopic
    {
        public event Action<object, MqttApplicationMessage> OnMqttMessageReceived;

        internal void Raise(MqttApplicationMessage message) => OnMqttMessageReceived?.Invoke(this, message);
    }

    public class MqttClient
    {
        private readonly MqttConnectionOptions _options;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<string, SubscribeTopic> _topics = new ConcurrentDictionary<string, SubscribeTopic>();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> _acks = new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
        private TcpClient _client;
        private NetworkStream _stream;
        private Timer _pingTimer;
        private int _packetId;

        public MqttClient(MqttConnectionOptions options)
        {
            _options = options;
        }

        public bool IsConnected { get; private set; }

        public Task<JYResult> ConnectServerAsync()
        {
            return Task.FromResult(Connect());
        }

        /// <summary>
        /// The CONNECT packet carries only the clean-session flag, the keep-alive and the client
        /// id. This stub reads none of Credentials, WillMessage, UseSSL, SSLSecure, CertificateFile
        /// or UseRSAProvider, so it never sends a user name, password or will and always connects
        /// over plain TCP. An MQTT 3.1.1 client would put those in the connect flags or use them
        /// for TLS.
        /// </summary>
        private JYResult Connect()
        {
            try
            {
                Close();
                _client = new TcpClient();
                _client.Connect(_options.IpAddress, _options.Port);
                _stream = _client.GetStream();

                var body = new MemoryStream();
                WriteString(body, "MQTT");
                body.WriteByte(4);
                body.WriteByte((byte)(_options.CleanSession ? 0x02 : 0x00));
                WriteUShort(body, (int)_options.KeepAlivePeriod.TotalSeconds);
                WriteString(body, _options.ClientId);
                Send(0x10, body);

                _stream.ReadTimeout = _options.ConnectTimeout * 1000;
                var (type, connack) = ReadPacket(_stream);
                _stream.ReadTimeout = Timeout.Infinite;
                if (type != 0x20 || connack.Length < 2 || connack[1] != 0)
                {
                    Close();
                    return JYResult.CreateFailedResult($"MQTT 服务器拒绝连接，返回码 {(connack.Length > 1 ? connack[1] : -1)}");
                }

                IsConnected = true;
                NetworkStream stream = _stream;
                new Thread(() => ReceiveLoop(stream)) { IsBackground = true }.Start();
                if (_options.KeepAliveSendInterval > TimeSpan.Zero)
                    _pingTimer = new Timer(_ => Ping(), null, _options.KeepAliveSendInterval, _options.KeepAliveSendInterval);
                return JYResult.CreateSuccessResult();
            }
            catch (Exception ex)
            {
                Close();
                return JYResult.CreateFailedResult(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The message always goes out at QoS 0 with no packet identifier, whatever
        /// QualityOfServiceLevel says. Success here means only that the bytes were written, not
        /// that the broker received them.
        /// </summary>
        public Task<JYResult> PublishMessageAsync(MqttApplicationMessage message)
        {
            try
            {
                var body = new MemoryStream();
                WriteString(body, message.Topic);
                body.Write(message.Payload, 0, message.Payload.Length);
                Send((byte)(0x30 | (message.Retain ? 1 : 0)), body);
                return Task.FromResult(JYResult.CreateSuccessResult());
            }
            catch (Exception ex)
            {
                return Task.FromResult(JYResult.CreateFailedResult(ex.GetBaseException().Message));
            }
        }

        /// <summary>
        /// This stub requests every topic at QoS 0 only.
        /// </summary>
        public JYResult SubscribeMessage(string[] topics)
        {
            var body = new MemoryStream();
            foreach (string topic in topics)
            {
                WriteString(body, topic);
                body.WriteByte(0);
            }
            JYResult result = Request(0x82, 0x90, body, out byte[] ack);
            if (!result.IsSuccess) return result;
            for (int i = 0; i < topics.Length; i++)
            {
                if (ack.Length <= 2 + i || ack[2 + i] == 0x80)
                    return JYResult.CreateFailedResult($"订阅被拒绝: {topics[i]}");
                _topics.GetOrAdd(topics[i], _ => new SubscribeTopic());
            }
            return result;
        }

        public SubscribeTopic GetSubscribeTopic(string topic)
        {
            return _topics.TryGetValue(topic, out SubscribeTopic subscribeTopic) ? subscribeTopic : null;
        }

        public JYResult UnSubscribeMessage(string[] topics)
        {
            var body = new MemoryStream();
            foreach (string topic in topics)
                WriteString(body, topic);
            JYResult result = Request(0xA2, 0xB0, body, out _);
            if (result.IsSuccess)
            {
                foreach (string topic in topics)
                    _topics.TryRemove(topic, out _);
            }
            return result;
        }

        public Task ConnectCloseAsync()
        {
            try
            {
                if (IsConnected) Send(0xE0, new MemoryStream());
            }
            catch (IOException)
            {
            }
            Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a packet that carries a new packet identifier and waits for its acknowledgement.
        /// </summary>
        private JYResult Request(byte header, byte ackType, MemoryStream payload, out byte[] ack)
        {
            ack = null;
            int id = Interlocked.Increment(ref _packetId) % 65535 + 1;
            var tcs = new TaskCompletionSource<byte[]>();
            _acks[id] = tcs;
            try
            {
                var body = new MemoryStream();
                WriteUShort(body, id);
                payload.WriteTo(body);
                Send(header, body);
                if (!tcs.Task.Wait(TimeSpan.FromSeconds(Math.Max(_options.ConnectTimeout, 1))))
                    return JYResult.CreateFailedResult("等待 MQTT 服务器应答超时");
                ack = tcs.Task.Result;
                return ack[0] == ackType ? JYResult.CreateSuccessResult() : JYResult.CreateFailedResult("MQTT 应答类型错误");
            }
            catch (Exception ex)
            {
                return JYResult.CreateFailedResult(ex.GetBaseException().Message);
            }
            finally
            {
                _acks.TryRemove(id, out _);
            }
        }

        private void ReceiveLoop(NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    var (type, body) = ReadPacket(stream);
                    switch (type & 0xF0)
                    {
                        case 0x30:
                            int topicLength = body[0] << 8 | body[1];
                            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                            int start = 2 + topicLength + ((type & 0x06) != 0 ? 2 : 0);
                            byte[] payload = new byte[body.Length - start];
                            Array.Copy(body, start, payload, 0, payload.Length);
                            // Topics are looked up by exact string, so in this stub a message that
                            // matches a subscription only through a + or # wildcard reaches no
                            // handler. The QoS and Retain of incoming messages are not filled in.
                            if (_topics.TryGetValue(topic, out SubscribeTopic subscribeTopic))
                                subscribeTopic.Raise(new MqttApplicationMessage { Topic = topic, Payload = payload });
                            break;
                        case 0x90:
                        case 0xB0:
                            if (_acks.TryGetValue(body[0] << 8 | body[1], out var tcs))
                            {
                                byte[] ack = new byte[body.Length + 1];
                                ack[0] = (byte)type;
                                body.CopyTo(ack, 1);
                                tcs.TrySetResult(ack);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                if (stream == _stream) IsConnected = false;
            }
        }

        private void Ping()
        {
            try
            {
                Send(0xC0, new MemoryStream());
            }
            catch (Exception)
            {
                IsConnected = false;
            }
        }

        private void Send(byte header, MemoryStream body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            long length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            body.WriteTo(packet);
            lock (_writeLock)
            {
                if (_stream == null) throw new IOException("未连接到 MQTT 服务器");
                try
                {
                    _stream.Write(packet.GetBuffer(), 0, (int)packet.Length);
                }
                catch (Exception)
                {
                    IsConnected = false;
                    throw;
                }
            }
        }

        private static (byte type, byte[] body) ReadPacket(Stream stream)
        {
            int type = stream.ReadByte();
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                int digit = stream.ReadByte();
                if (type < 0 || digit < 0) throw new IOException("MQTT 服务器关闭了连接");
                length |= (digit & 0x7F) << shift;
                if ((digit & 0x80) == 0) break;
            }
            byte[] body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n == 0) throw new IOException("MQTT 服务器关闭了连接");
                read += n;
            }
            return ((byte)type, body);
        }

        private void Close()
        {
            IsConnected = false;
            _pingTimer?.Dispose();
            _pingTimer = null;
            lock (_writeLock)
            {
                _stream = null;
                _client?.Close();
                _client = null;
            }
        }

        private static void WriteString(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            WriteUShort(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUShort(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }
}
