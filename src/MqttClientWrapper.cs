/*
 * Defines configuration and payload shapes for data collection, plus a wrapper that publishes and
 * subscribes over MQTT through the PLCCommunication client. The wrapper's constructor only stores
 * connection options. InitializeAndConnectAsync must run first because it creates mqttClient,
 * which every send, subscribe, unsubscribe and disconnect call dereferences. Both SendMessageAsync
 * overloads check the live connection, reconnect through ReconnectWithRetry when needed, and then
 * publish UTF-8 bytes at QoS 0. SubscribeMessage attaches a per-topic handler that decodes
 * payloads by MessageFormat and raises OnMessageReceived with a local timestamp. Outcomes go to
 * the static Logger's MQTT and error channels.
 */
namespace WindowsService1
{
    using PLCCommunication;
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Threading.Tasks;
    using PLCCommunication.MQTT;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Pairs a name and a value of any type with a timestamp.
    /// </summary>
    public class StationData
    {
        public string Name { get; set; }
        public object MainValue { get; set; }
        public DateTime Timestamp { get; set; }
    }
    public class TypeConfig
    {
        /// <summary>
        /// 数据类型名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 相对于采集组起始地址的选择位置
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 数据类型(ASCII, Boolean, Float, Double, Int16, Int32, Int64, UInt16, UInt32)
        /// </summary>
        public string DataType { get; set; }
    }
    public class CollectionGroupConfig
    {
        /// <summary>
        /// 采集组名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 起始地址
        /// </summary>
        public string StartAddress { get; set; }

        /// <summary>
        /// 采集长度
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// 默认数据类型
        /// </summary>
        public string DefaultDataType { get; set; }

        /// <summary>
        /// 该采集组下的数据类型配置
        /// </summary>
        public Dictionary<string, TypeConfig> Types { get; set; }
    }
    /// <summary>
    /// Robot record holding location and identity ids, names, and taglist, a list of timestamped
    /// samples; all scalar members are strings.
    /// </summary>
    public class LRobot
    {
        public string bu_id { get; set; }
        public string district_id { get; set; }
        public string factory_id { get; set; }
        public string production_line_id { get; set; }
        public string production_processes_id { get; set; }
        public string work_center_id { get; set; }
        public string station_id { get; set; }
        public string robot_name { get; set; }
        /// <summary>
        /// Set by the initializer at construction, so a new LRobot carries this value until a
        /// caller overwrites it.
        /// </summary>
        public string device_name { get; set; } = "601PWM01";

        public List<Taglist> taglist { get; set; }
    }
    /// <summary>
    /// Pairs a device time, kept as a string, with one Collection of values.
    /// </summary>
    public class Taglist
    {
        public string device_time { get; set; }
        public Collection collections_items { get; set; }
    }
    /// <summary>
    /// Holds one sample's values, all as strings, so Json.NET would write even the numeric-looking
    /// defaults as quoted JSON strings; x_value, y_value and z_value start null.
    /// </summary>
    public class Collection
    {
        public string robot_status { get; set; } = "1";
        public string x_value { get; set; }
        public string y_value { get; set; }
        public string z_value { get; set; }
        public string time_span { get; set; } = "2.5";
        public string hand_status { get; set; } = "1";
    }
    #region Pad_MQTT
    /// <summary>
    /// MQTT客户端包装类
    /// </summary>
    public class MqttClientWrapper
    {
        /// <summary>
        /// 消息格式枚举
        /// </summary>
        public enum MessageFormat
        {
            /// <summary>
            /// Each value picks a branch in HandleReceivedMessage: Binary gives spaced hex, Text
            /// gives raw UTF-8, and Xml and Json give reformatted text when the payload parses and
            /// raw UTF-8 otherwise.
            /// </summary>
            Binary,
            Text,
            Xml,
            Json
        }

        /// <summary>
        /// MQTT客户端实例
        /// </summary>
        private MqttClient mqttClient;

        /// <summary>
        /// MQTT连接状态标志
        /// </summary>
        private bool mqttIsConnected;

        /// <summary>
        /// 最大重连次数
        /// </summary>
        private const int MaxReconnectAttempts = 5;

        /// <summary>
        /// 重连延迟（毫秒）
        /// </summary>
        private const int ReconnectDelay = 5000;

        /// <summary>
        /// 消息接收计数器
        /// </summary>
        public long ReceiveCount { get; private set; }

        /// <summary>
        /// MQTT连接选项
        /// </summary>
        private MqttConnectionOptions options;

        /// <summary>
        /// 日志记录器
        /// </summary>
        public PLCCommunication.LogNet.ILogNet LogNet = new PLCCommunication.LogNet.LogNetDateTime(@"D:\APILog\Logs\MQTTLogs", PLCCommunication.LogNet.GenerateMode.ByEveryDay, 20);

        /// <summary>
        /// 消息接收事件
        /// </summary>
        /// <param name="time">接收时间</param>
        /// <param name="topic">主题</param>
        /// <param name="payload">消息内容</param>
        public event Action<string, string, string> OnMessageReceived;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MqttClientWrapper(string ipAddress, int port, string clientId, MqttCredential credentials)
        {
            // No network activity happens here; the client object itself is created later in
            // InitializeAndConnectAsync.
            InitializeMqttOptions(ipAddress, port, clientId, credentials);
        }

        /// <summary>
        /// 初始化MQTT连接选项
        /// </summary>
        private void InitializeMqttOptions(string ipAddress, int port, string clientId, MqttCredential credentials)
        {
            // CleanSession false asks the broker to keep this ClientId's session across
            // reconnects, as MQTT defines. TLS, the RSA provider and a will message are all off.
            // The keep-alive period is 30 seconds, with a send interval of 10.
            options = new MqttConnectionOptions
            {
                IpAddress = ipAddress,
                Port = port,
                ClientId = clientId,
                Credentials = credentials,
                UseRSAProvider = false,
                CleanSession = false,
                UseSSL = false,
                SSLSecure = false,
                CertificateFile = "",
                KeepAlivePeriod = TimeSpan.FromSeconds(30),     // 保持连接时间
                KeepAliveSendInterval = TimeSpan.FromSeconds(10), // 按照时间发送保持连接
                ConnectTimeout = 5,                             // 连接超时
                WillMessage = null                              // 遗嘱信息
            };
        }

        /// <summary>
        /// 初始化并连接到MQTT服务器
        /// </summary>
        public async Task InitializeAndConnectAsync()
        {
            try
            {
                // Each call replaces any previous client with a new one. If construction throws,
                // mqttClient keeps its old value, which is null on a first call, and the failure
                // is only logged.
                mqttClient = new MqttClient(options);
                Logger.WriteMqtt("MQTT 初始化成功");
                await ConnectMqttAsync();
            }
            catch (Exception ex)
            {
                Logger.WriteError("MQTT 初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 异步连接到MQTT服务器
        /// </summary>
        private async Task ConnectMqttAsync()
        {
            try
            {
                // Success sets mqttIsConnected, and nothing here clears it. Failures and
                // exceptions are logged and swallowed, so callers must check the connection
                // afterwards.
                JYResult resultConnect = await mqttClient.ConnectServerAsync();
                if (resultConnect.IsSuccess)
                {
                    mqttIsConnected = true;
                    Logger.WriteMqtt("MQTT 连接服务器成功");
                }
                else
                {
                    Logger.WriteError("MQTT 无法连接到服务器");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("MQTT 无法连接到服务器: " + ex.Message);
            }
        }

        /// <summary>
        /// 异步发送MQTT消息
        /// </summary>
        public async Task SendMessageAsync(string source, string publishTopic, string type, JObject messageObj)
        {
            // Checks the client's live IsConnected rather than the mqttIsConnected flag. When all
            // retries fail, about 25 s of delays pass before the InvalidOperationException below
            // is thrown. It is thrown outside the try, so it reaches the caller, unlike publish
            // errors, which are only logged.
            if (!mqttClient.IsConnected)
            {
                mqttIsConnected = false;
                Logger.WriteMqtt("客户端未连接到服务器。正在尝试重新连接...");
                await ReconnectWithRetry();
                if (!mqttClient.IsConnected)
                {
                    throw new InvalidOperationException("无法与 MQTT 代理建立连接.");
                }
            }

            try
            {
                // A null message publishes nothing and logs nothing, though a reconnect may
                // already have happened.
                if (messageObj != null)
                {
                    // JObject.ToString() produces indented JSON, so the payload carries line
                    // breaks and spaces.
                    string messageJson = messageObj.ToString();
                    // AtMostOnce means no broker acknowledgement or redelivery; Retain false means
                    // late subscribers do not get this message.
                    JYResult msg = await mqttClient.PublishMessageAsync(new MqttApplicationMessage
                    {
                        Topic = publishTopic,
                        QualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce,
                        Payload = Encoding.UTF8.GetBytes(messageJson),
                        Retain = false
                    });

                    if (msg.IsSuccess)
                    {
                        // Successful sends are logged only when Service1.SwitchLog is on; the
                        // failures below are always logged.
                        if (Service1.SwitchLog)
                        {
                            Logger.WriteMqtt($"线程 [{source}] 发送 [{type}] 消息到主题 [{publishTopic}]: {messageJson}");
                        }
                    }
                    else
                    {
                        Logger.WriteMqtt($"线程 [{source}] 发送 [{type}] 消息到主题 [{publishTopic}] 失败: {msg.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("发送消息错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 异步发送MQTT消息
        /// </summary>
        public async Task SendMessageAsync(string source, string publishTopic, string type, string messageObj)
        {
            // Same flow as the JObject overload, but the string is sent as-is, UTF-8 encoded, with
            // no JSON parsing or reformatting.
            if (!mqttClient.IsConnected)
            {
                mqttIsConnected = false;
                Logger.WriteMqtt("客户端未连接到服务器。正在尝试重新连接...");
                await ReconnectWithRetry();
                if (!mqttClient.IsConnected)
                {
                    throw new InvalidOperationException("无法与 MQTT 代理建立连接.");
                }
            }

            try
            {
                if (messageObj != null)
                {
                    JYResult msg = await mqttClient.PublishMessageAsync(new MqttApplicationMessage
                    {
                        Topic = publishTopic,
                        QualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce,
                        Payload = Encoding.UTF8.GetBytes(messageObj),
                        Retain = false
                    });

                    if (msg.IsSuccess)
                    {
                        if (Service1.SwitchLog)
                        {
                            Logger.WriteMqtt($"线程 [{source}] 发送 [{type}] 消息到主题 [{publishTopic}]: {messageObj}");
                        }
                    }
                    else
                    {
                        Logger.WriteMqtt($"线程 [{source}] 发送 [{type}] 消息到主题 [{publishTopic}] 失败: {msg.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("发送消息错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 订阅MQTT主题
        /// </summary>
        public void SubscribeMessage(string topic, MessageFormat format = MessageFormat.Text, bool truncateLongMessage = false)
        {
            // Blocks the calling thread on a single connect attempt with no retry. A failed
            // connect is only logged, and the subscribe below is tried anyway.
            if (!mqttClient.IsConnected)
            {
                ConnectMqttAsync().Wait();
            }

            try
            {
                // One topic per call; the result is checked before any handler is attached.
                JYResult subscribeResult = mqttClient.SubscribeMessage(new string[] { topic });
                if (!subscribeResult.IsSuccess)
                {
                    Logger.WriteMqtt($"订阅消息失败: {subscribeResult.Message}");
                    return;
                }

                // The handler captures format and truncateLongMessage as given on this call, so
                // each subscription decodes with its own format.
                SubscribeTopic subscribeTopic = mqttClient.GetSubscribeTopic(topic);
                if (subscribeTopic != null)
                {
                    subscribeTopic.OnMqttMessageReceived += (sender, args) =>
                    {
                        HandleReceivedMessage(args.Topic, args.Payload, format, truncateLongMessage);
                    };
                    Logger.WriteMqtt($"成功订阅主题: {topic}");
                }
                else
                {
                    Logger.WriteMqtt($"无法获取订阅主题 {topic}");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"订阅主题时出错 {topic}: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理收到的MQTT消息
        /// </summary>
        private void HandleReceivedMessage(string topic, byte[] payload, MessageFormat format, bool truncateLongMessage)
        {
            // Counted before decoding, so messages whose handling later throws are included.
            ReceiveCount++;

            string str = string.Empty;
            try
            {
                switch (format)
                {
                    case MessageFormat.Binary:
                        // Example: bytes 0x01 0xAB become "01-AB" from BitConverter, then "01 AB"
                        // once the dashes are replaced.
                        str = BitConverter.ToString(payload).Replace("-", " ");
                        break;
                    case MessageFormat.Text:
                        str = Encoding.UTF8.GetString(payload);
                        break;
                    case MessageFormat.Xml:
                        // Parsing only pretty-prints; malformed XML falls back to the raw text so
                        // subscribers still receive it.
                        try
                        {
                            str = System.Xml.Linq.XElement.Parse(Encoding.UTF8.GetString(payload)).ToString();
                        }
                        catch
                        {
                            str = Encoding.UTF8.GetString(payload);
                        }
                        break;
                    case MessageFormat.Json:
                        try
                        {
                            // JObject.Parse accepts only a top-level object, so a JSON array or
                            // bare value also takes the raw-text fallback.
                            str = JObject.Parse(Encoding.UTF8.GetString(payload)).ToString();
                        }
                        catch
                        {
                            str = Encoding.UTF8.GetString(payload);
                        }
                        break;
                }

                // Local time with millisecond precision, taken when the message is handled, not a
                // time from the broker.
                string timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Subscriber handlers run inside this try, so an exception they throw is logged
                // here instead of propagating into the client library.
                OnMessageReceived?.Invoke(timeString, topic, str);
            }
            catch (Exception ex)
            {
                Logger.WriteError("处理收到的消息时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 取消订阅主题
        /// </summary>
        public void UnsubscribeMessage(string topic)
        {
            try
            {
                // No connection check comes before this call; a failed result or an exception is
                // logged, never thrown.
                JYResult unsubscribeResult = mqttClient.UnSubscribeMessage(new[] { topic });
                if (unsubscribeResult.IsSuccess)
                {
                    Logger.WriteMqtt($"成功取消订阅主题: {topic}");
                }
                else
                {
                    Logger.WriteMqtt($"取消订阅主题失败 {topic}: {unsubscribeResult.Message}");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"取消订阅主题时出错 {topic}: {ex.Message}");
            }
        }

        /// <summary>
        /// 重试连接MQTT服务器
        /// </summary>
        private async Task ReconnectWithRetry()
        {
            // Counts only failed attempts, up to MaxReconnectAttempts (5). The loop condition also
            // re-checks IsConnected, so a connection restored elsewhere ends it. This method never
            // updates mqttIsConnected; SendMessageAsync re-checks the client afterwards.
            int attempts = 0;
            while (!mqttClient.IsConnected && attempts < MaxReconnectAttempts)
            {
                try
                {
                    // A failed result counts as a failed attempt, like an exception.
                    JYResult result = await mqttClient.ConnectServerAsync();
                    if (!result.IsSuccess)
                        throw new InvalidOperationException(result.Message);
                    Logger.WriteMqtt("重新连接成功.");
                    return;
                }
                catch (Exception ex)
                {
                    attempts++;
                    Logger.WriteMqtt($"重新连接尝试 {attempts} 失败的: {ex.Message}");
                    // The delay also follows the fifth failure: 5 × 5000 ms gives about 25 s of
                    // waiting before giving up.
                    await Task.Delay(ReconnectDelay);
                }
            }

            if (!mqttClient.IsConnected)
            {
                Logger.WriteMqtt("尝试次数达到上限后仍无法重新连接.");
            }
        }

        /// <summary>
        /// 重新连接到MQTT服务器
        /// </summary>
        private async Task ReconnectAsync()
        {
            // Uses the mqttIsConnected flag rather than the client's state: it clears the flag,
            // and ConnectMqttAsync sets it only on success. Each unsuccessful pass increments
            // retryCount and waits 5000 ms; success breaks out before the delay.
            Logger.WriteMqtt("正在尝试重新连接...");
            mqttIsConnected = false;

            int retryCount = 0;
            while (!mqttIsConnected && retryCount < MaxReconnectAttempts)
            {
                try
                {
                    await ConnectMqttAsync();
                    if (mqttIsConnected)
                    {
                        Logger.WriteMqtt("重新连接成功");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteMqtt($"重新连接尝试 {retryCount + 1} 失败的: {ex.Message}");
                }

                retryCount++;
                await Task.Delay(ReconnectDelay);
            }

            if (!mqttIsConnected)
            {
                Logger.WriteMqtt("多次尝试后仍无法重新连接");
            }
        }

        /// <summary>
        /// 断开MQTT连接
        /// </summary>
        public async Task Disconnect()
        {
            // The result of ConnectCloseAsync is not checked. The flag is cleared and the line
            // logged regardless, and mqttClient is kept rather than discarded.
            await mqttClient.ConnectCloseAsync();
            mqttIsConnected = false;
            Logger.WriteMqtt("与 MQTT服务端断开连接！！！");
        }
    }
    #endregion
}
