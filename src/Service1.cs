/*
 * Runs as a Windows service that polls a PLC at a configured IP address and port and publishes
 * readings to an MQTT broker. On start it reads register groups from Config.xml and connection
 * settings from App.config, builds the PLC wrapper, starts a one-second timer for the Axis,
 * Cylinder and LRobot groups, connects to MQTT, and launches a loop that reads the PPM group about
 * every 500 ms. Both paths go through CollectAndPublishData, which reads each group's register
 * block, retries with reconnection, and passes the bytes to ProcessPLCData. ProcessPLCData decodes
 * values by register offset, and when a change is reported, UpMQTTServerDataNew serializes a
 * message built by MqttDataService and publishes it on that group's topic. _periodicLock keeps
 * timer ticks from overlapping each other and the first PLC connection, while _lastStationData
 * carries the PPM change state from one call to the next.
 */
using JinYuan.DataConvertLib;
using Newtonsoft.Json.Linq;
using PLCCommunication;
using PLCCommunication.MQTT;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using static WindowsService1.MqttDataService;


//C# ServiceBase	

//简介
//ServiceBase 是.NET Framework 中一个特殊的类，它是创建 Windows 服务的基类。
//Windows 服务是一类特殊的应用程序，它在后台运行，不依赖于用户界面，并且通常设置为自动启动。
//主要特点和用途
//后台运行：
//Windows 服务适合处理那些需要长时间运行的后台任务，例如系统监控、日志记录、定时任务等。

namespace WindowsService1
{
    /// <summary>
    /// The Windows service itself. The timer callback and the change-detection loop share
    /// _collectionGroups, _plcWrapper and mqttClient, and they run concurrently.
    /// </summary>
    public class Service1 : ServiceBase
    {

        #region MqttClient

        /// <summary>
        /// Assigned in InitializeMQTT before it connects. It stays null only if the constructor
        /// throws, and in that case OnStop skips the disconnect.
        /// </summary>
        private MqttClientWrapper mqttClient = null;

        #endregion

        #region Config PLC & MQTT 
        /// <summary>
        /// Despite the comment, InitializeTask fills this with the PPM group only, if Config.xml
        /// has one. RunChangeDetectionTaskAsync passes it to CollectAndPublishData. It stays null
        /// when Config.xml yields no groups at all.
        /// </summary>
        private AcquisitionType[] AcqTypes = null; // 从配置文件读取到的工位信息，工程名

        // PLC 地址配置
        public string PlcIpAddress = "127.0.0.1";
        /// <summary>
        /// InitializeConfig replaces these defaults and falls back to the same values when a key is
        /// missing from App.config.
        /// </summary>
        public int PlcPort = 9600;

        // MQTT 服务器配置【APP-APP】
        public string MQTTServerAddress = "127.0.0.1";
        public int MQTTServerPort = 1883;
        public string ClientId = "601UPW01";
        /// <summary>
        /// Topic carries PPM messages, Topic1 carries Axis and Cylinder messages, and LRobotTopic
        /// carries LRobot messages. InitializeMQTT subscribes to all four topics, JRobotTopic
        /// included, and incoming messages are only logged.
        /// </summary>
        public string Topic = "XYZ/60J/EQP/NEW_PPM/601UPW01";
        public string Topic1 = "xyz/60J/EQP/601UPW01";
        public string LRobotTopic = "XYZ/60J/LRobot/601PWM01_LUR01";
        public string JRobotTopic = "XYZ/60J/JRobot/601PWM01_STR01";

        /// <summary>
        /// Nothing in this class assigns it, so MqttClientWrapper is built with null credentials.
        /// </summary>
        public MqttCredential credentials = null;
        #endregion

        //- -- -- 增加上传文件描述信息局部变量，用于上传文件中出现与后台映射表人员名称不对应的问题 -- --
        public string BU_id = "XYZ2BU";
        /// <summary>
        /// InitializeConfig overwrites these descriptors and then copies them into
        /// MqttDataService's static fields.
        /// </summary>
        public string District_id = "QJ";
        public string Factory_id = "60J";
        public string Production_line_id = "MW-601";
        public string Device_name = "601UPW01";
        //- -- -- -- -- -- -- -- -- -- -- -- -- -- -- - //

        //- -- -- 根据需要增加或删除线程， 默认为每1秒读写1次 -- --
        public int ThreadInterval = 50; // 线程延迟时间:单位毫秒

        /// <summary>
        /// ProcessFloatData replaces _lastFloatStationData on each pass that has Float entries.
        /// _lastStationData holds the PPM stations last judged changed, and ProcessShortData
        /// compares each new read against it.
        /// </summary>
        private List<StationData> _lastFloatStationData = new List<StationData>();
        private List<StationData> _lastStationData = new List<StationData>();
        private readonly StationNameTimestampComparer _comparer = new StationNameTimestampComparer();

        #region 变量
        // 使用 List 管理任务
        private readonly List<Task> _tasks = new List<Task>();
        /// <summary>
        /// OnStop cancels it. That ends the change-detection loop and makes AttemptReconnection
        /// return false before its next try.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private PLCWrapper _plcWrapper;
        /// <summary>
        /// StartPeriodicTask creates it at most once, and OnStop disposes it.
        /// </summary>
        private Timer _periodicTimer; // 用于周期性任务
        /// <summary>
        /// Only InitializePLC and the timer callback take this lock. The change-detection loop
        /// reads the PLC without it.
        /// </summary>
        private readonly SemaphoreSlim _periodicLock = new SemaphoreSlim(1, 1); // 周期性任务与 PLC 首次连接互斥

        /// <summary>
        /// ReadConfigFromXml builds both dictionaries from the first enabled Device. Both stay null
        /// if Config.xml cannot be loaded, because they are created after the load.
        /// </summary>
        private Dictionary<AcquisitionType, CollectionGroupConfig> _collectionGroups;
        private Dictionary<AcquisitionType, Dictionary<string, string>> _plcAddresses; // [Type][DateName] == Address

        /// <summary>
        /// Also passed to PLCWrapper. Here it is the wait between reconnect tries in
        /// AttemptReconnection.
        /// </summary>
        private const int ReconnectionInterval = 5000; // 重连间隔 5 秒
        /// <summary>
        /// Bounds both the reads per call in CollectAndPublishData and the reconnect tries per
        /// AttemptReconnection. In the worst case, two reconnect rounds that each succeed only on
        /// the third try add 2 × (2 × 5 s) = 20 s of waiting to one call.
        /// </summary>
        private const int MaxReconnectAttempts = 3; // 最大重连次数
        #endregion

        #region Server主入口方法

        /// <summary>
        /// Set from App.config's SwitchLog key, with true as the default. Because it is static,
        /// every instance shares it.
        /// </summary>
        public static bool SwitchLog;

        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent runs first and sets ServiceName to Service1. The assignment below
        /// then replaces it, so the service name is TestMqttService. AutoLog makes ServiceBase
        /// write start and stop entries to the event log.
        /// </summary>
        public Service1()
        {
            InitializeComponent();
            ServiceName = "TestMqttService";
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            // The steps below run in a fixed order. Config comes first because the PLC address and
            // port come from it. The timer starts before the PLC connects, but its first tick
            // comes one second later.
            Logger.WriteInfo($"OnStart：服务启动-{DateTime.Now}");

            // 初始化配置
            InitializeConfig();

            // 初始化 PLCWrapper
            _plcWrapper = new PLCWrapper(PlcIpAddress, PlcPort, MaxReconnectAttempts, ReconnectionInterval);

            // 初始化轮询任务
            InitializeTask();

            // 初始化 PLC 和 MQTT 客户端
            InitializePLC();
            // InitializePLC and InitializeMQTT are async void, so each returns at its first
            // pending await. OnStart therefore logs completion before either connection is known
            // to succeed. The change-detection loop simply waits until the PLC reports connected.
            InitializeMQTT();

            // 初始化变化检测任务
            Task.Run(() => RunChangeDetectionTaskAsync(_cts.Token));

            Logger.WriteInfo($"OnStart：服务启动完毕-{DateTime.Now}");
        }

        /// <summary>
        /// This is async void, so control returns to the service host at the first await. Work
        /// after that point runs later.
        /// </summary>
        protected override async void OnStop()
        {
            // Cancelling first lets the change-detection loop exit at its next check or delay, and
            // stops reconnect attempts in progress.
            _cts.Cancel();

            // Disposing stops new ticks, but a tick that is already running keeps going until it
            // ends.
            _periodicTimer?.Dispose();

            // 停止并等待 PLC 轮询任务
            if (_plcWrapper != null)
            {
                _plcWrapper.Disconnect();
                Logger.WriteInfo("PLC 通讯停止.");
            }
            // 关闭 MQTT 客户端
            if (mqttClient != null)
            {
                // The MQTT disconnect and the final log below may complete after OnStop has
                // returned.
                await mqttClient.Disconnect();
                Logger.WriteInfo("MQTT 连接已关闭.");
            }
            Logger.WriteInfo("OnStop");
        }

        #region  初始化：系统配置-OnStart方法.
        /// <summary>
        /// Loads Config.xml first, then App.config. A key missing from App.config falls back to the
        /// default after ??. A malformed number or boolean makes int.Parse or bool.Parse throw, and
        /// nothing here or in OnStart catches that, so start-up fails.
        /// </summary>
        private void InitializeConfig()
        {
            ReadConfigFromXml();
            //-- -- -- - 从配置文件 App.config 中读取配置参数 -- -- -- -
            // PLC 连接参数
            PlcIpAddress = ConfigurationManager.AppSettings["PlcIpAddress"] ?? "127.0.0.1"; // PLC 的 IP 地址
            PlcPort = int.Parse(ConfigurationManager.AppSettings["PlcPort"] ?? "9600"); // PLC 的端口号
            // MQTT 连接参数
            MQTTServerAddress = ConfigurationManager.AppSettings["MQTTServerAddress"] ?? "127.0.0.1"; // MQTT 服务的 IP 地址
            MQTTServerPort = int.Parse(ConfigurationManager.AppSettings["MQTTServerPort"] ?? "1883"); // MQTT 服务的端口号（默认 1883）
                                                                                                      // MQTT 客户端的 ClientId
            ClientId = ConfigurationManager.AppSettings["ClientId"] ?? "601UPW01"; // MQTT 客户端的标识符
                                                                                   // MQTT 发布/订阅的主题
            Topic = ConfigurationManager.AppSettings["Topic"] ?? "XYZ/60J/EQP/NEW_PPM/601UPW01"; // MQTT 的主题
            Topic1 = ConfigurationManager.AppSettings["Topic1"] ?? "xyz/60J/EQP/601UPW01"; // MQTT 的主题
            LRobotTopic = ConfigurationManager.AppSettings["LRobotTopic"] ?? "XYZ/60J/LRobot/601PWM01_LUR01";
            JRobotTopic = ConfigurationManager.AppSettings["JRobotTopic"] ?? "XYZ/60J/JRobot/601PWM01_STR01";
            //- -- - 增加上传文件描述信息局部变量 -- -- 
            BU_id = ConfigurationManager.AppSettings["BU_id"] ?? "601UPW01"; // 所有的 BU ID,一条线一个BUID
            District_id = ConfigurationManager.AppSettings["District_id"] ?? "QJ"; // 公司名称
            Factory_id = ConfigurationManager.AppSettings["Factory_id"] ?? "60J"; // 厂房名
            Production_line_id = ConfigurationManager.AppSettings["Production_line_id"] ?? "MW-601";// 线体名称
            Device_name = ConfigurationManager.AppSettings["Device_name"] ?? "601UPW01"; //  机台设备名称。通常名字会与registerName一致
            //- -- - 配置线程参数	ThreadInterval -- -- 
            ThreadInterval = int.Parse(ConfigurationManager.AppSettings["ThreadInterval"] ?? "50"); // 线程延迟时间:单位毫秒
            //- -- - 配置SwitchLog -- -- 
            SwitchLog = bool.Parse(ConfigurationManager.AppSettings["SwitchLog"] ?? "True");
            // These copies into MqttDataService's static fields must be in place before any
            // message is built. OnStart guarantees this by running config before any read starts.
            MqttDataService.BU_id = BU_id;
            MqttDataService.District_id = District_id;
            MqttDataService.Factory_id = Factory_id;
            MqttDataService.Production_line_id = Production_line_id;
            MqttDataService.Device_name = Device_name;
            // Unlike the values above, Work_Center_id is a fixed value here and is not read from
            // App.config.
            MqttDataService.Work_Center_id = "601FGE02";    // Work_Center_id 设备所属的工作中心名称
            //- -- -- -- -- -- -- -- -- -- -- -- -- -- -- - //
            Logger.WriteInfo("读取系统配置文件成功！");

        }

        /// <summary>
        /// Expects Device elements with isEnable and name, CollectionGroup children with name,
        /// StartAddress, length and an optional DataType, and Type children with name, an address
        /// attribute or text, and an optional DataType. Any exception is logged and swallowed.
        /// Groups added before the failure stay in the dictionaries.
        /// </summary>
        private void ReadConfigFromXml()
        {
            try
            {
                // BaseDirectory is the executable's folder, which for a service is not necessarily
                // the process's current directory.
                var xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
                var doc = XDocument.Load(xmlPath);
                string mtName="";

                _plcAddresses = new Dictionary<AcquisitionType, Dictionary<string, string>>();
                _collectionGroups = new Dictionary<AcquisitionType, CollectionGroupConfig>();

                foreach (var device in doc.Descendants("Device"))
                {
                    // A missing isEnable counts as false. A value other than true or false makes
                    // bool.Parse throw, which ends the whole read.
                    bool isEnable = bool.Parse(device.Attribute("isEnable")?.Value ?? "false");
                    if (isEnable)
                    {
                        mtName = device.Attribute("name")?.Value;

                        foreach (var group in device.Elements("CollectionGroup"))
                        {
                            // The group name must match an AcquisitionType member exactly, or
                            // Enum.Parse throws and the remaining groups are skipped. A missing
                            // name, StartAddress or length attribute throws as well.
                            string groupName = group.Attribute("name").Value;
                            Logger.WriteInfo("添加寄存器组类型: " + groupName);
                            AcquisitionType acquisitionType = (AcquisitionType)Enum.Parse(typeof(AcquisitionType), groupName);
                            var groupConfig = new CollectionGroupConfig
                            {
                                Name = groupName,
                                StartAddress = group.Attribute("StartAddress").Value,
                                Length = int.Parse(group.Attribute("length").Value),
                                DefaultDataType = group.Attribute("DataType")?.Value ?? "Short",
                                Types = new Dictionary<string, TypeConfig>()
                            };

                            var addresses = new Dictionary<string, string>();
                            foreach (var type in group.Elements("Type"))
                            {
                                string attName = type.Attribute("name").Value;
                                // The address attribute wins. Without it, the element's text is
                                // used as the address.
                                string addressValue = type.Attribute("address")?.Value ?? type.Value;

                                // A per-Type DataType overrides the group's DataType, which itself
                                // defaults to Short.
                                string dataType = type.Attribute("DataType")?.Value ?? groupConfig.DefaultDataType;

                                var typeConfig = new TypeConfig
                                {
                                    Name = attName,
                                    Address = addressValue,
                                    DataType = dataType
                                };
                                // If a name repeats within a group, the later Type replaces the
                                // earlier one in both dictionaries.
                                groupConfig.Types[attName] = typeConfig;
                                addresses[attName] = addressValue;
                                Logger.WriteInfo("添加类型: " + attName + ", 地址: " + addressValue + ", 数据类型: " + dataType);
                            }

                            // If a group name repeats within the Device, the later group replaces
                            // the earlier one.
                            _collectionGroups[acquisitionType] = groupConfig;
                            _plcAddresses[acquisitionType] = addresses;
                        }
                        // Only the first enabled Device is used. Later Device elements are ignored
                        // even if they are enabled.
                        break;
                    }
                }

                // mtName stays empty when no Device is enabled, and the dictionaries are then
                // empty, so InitializeTask starts nothing.
                Logger.WriteInfo("读取 【" + mtName + "】地址文件成功！！！");
            }
            catch (Exception ex)
            {
                Logger.WriteError("读取配置文件错误: " + ex.Message);
            }

        }

        /// <summary>
        /// An explicit attribute wins and is parsed case-sensitively into PLCDataType. Without one,
        /// the group name decides: PPM gives Short, and Axis or Cylinder gives Float. Any other
        /// group name, or a null or empty one, throws ArgumentException.
        /// </summary>
        private static PLCDataType DetermineDataType(string groupName, string dataTypeAttribute)
        {
            // 这里可以根据需要进行复杂逻辑的判断，比如组名或特定属性
            // 为了简单演示，这里直接读取属性
            if (!string.IsNullOrEmpty(dataTypeAttribute))
            {
                return (PLCDataType)Enum.Parse(typeof(PLCDataType), dataTypeAttribute);
            }
            else
            {
                // 这里的组名和特定属性的判断可以根据需要更改
                if (!string.IsNullOrEmpty(groupName))
                {
                    switch ((AcquisitionType)Enum.Parse(typeof(AcquisitionType), groupName))
                    {
                        case AcquisitionType.PPM:
                            return PLCDataType.Short;
                        case AcquisitionType.Cylinder:
                        case AcquisitionType.Axis:
                            return PLCDataType.Float;
                        default:
                            throw new ArgumentException("未知的组名: " + groupName);
                    }
                }
                else
                {
                    throw new ArgumentException("未知的组名: " + groupName);
                }
            }
        }

        /// <summary>
        /// 创建 PLC数据读取新任务：其他 +间隔
        /// </summary>
        private void InitializeTask()
        {
            // _collectionGroups is null when Config.xml failed to load, and in that case AcqTypes
            // stays null.
            if (this._collectionGroups != null && this._collectionGroups.Count > 0)
            {
                List<AcquisitionType> acqTypes = new List<AcquisitionType>();
                foreach (var group in this._collectionGroups)
                {
                    switch (group.Key)
                    {
                        // PPM is the only type added, so the change-detection loop reads only the
                        // PPM group.
                        case AcquisitionType.PPM:
                            acqTypes.Add(group.Key);
                            break;
                        // 实体轴坐标测量上传
                        case AcquisitionType.Axis:
                        case AcquisitionType.Cylinder:
                            // The one timer reads Axis, Cylinder and LRobot, so it is started
                            // once, whether one or both of Axis and Cylinder are present.
                            if (_periodicTimer == null)
                                StartPeriodicTask();
                            break;
                        // LRobot and any other group start nothing here. The timer reads LRobot
                        // only if an Axis or Cylinder group started it.
                        default:
                            break;
                    }
                }
                // With no PPM group, this is an empty array, and each change-detection pass reads
                // nothing.
                AcqTypes = acqTypes.ToArray();
                if (AcqTypes.Length > 0)
                    Logger.WriteInfo("添加类型: " + string.Join(", ", AcqTypes));
            }
        }

        /// <summary>
        /// The lock is taken before connecting, so timer ticks skip until the attempt ends. A
        /// failed connection is only logged and is not retried here. Later reads reconnect through
        /// CollectAndPublishData.
        /// </summary>
        private async void InitializePLC()
        {
            // When the semaphore is free, WaitAsync completes synchronously. The lock is therefore
            // held before OnStart moves on to InitializeMQTT.
            await _periodicLock.WaitAsync();
            try
            {
                bool connected = await _plcWrapper.ConnectAsync();
                if (connected)
                {
                    Logger.WriteInfo("PLC初始化并连接成功.");
                }
                else
                {
                    Logger.WriteInfo("无法连接 PLC.");
                    // The throw only routes the failure into the catch below, which logs it.
                    throw new Exception("PLC 连接失败");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"初始化 PLC 错误: {ex.Message}");
            }
            finally
            {
                // Releasing in finally means a failed connect still lets later ticks run.
                _periodicLock.Release();
            }
        }

        /// <summary>
        /// Subscriptions happen only after a successful connect. If connecting throws, the error is
        /// logged, no topic is subscribed, and this method does not try again.
        /// </summary>
        private async void InitializeMQTT()
        {
            try
            {
                mqttClient = new MqttClientWrapper(MQTTServerAddress, MQTTServerPort, ClientId, credentials);
                await mqttClient.InitializeAndConnectAsync();

                // Each call adds a separate handler to OnMessageReceived, so four handlers are
                // attached in total.
                SubscribeTopic(Topic);
                SubscribeTopic(Topic1);
                SubscribeTopic(LRobotTopic);
                SubscribeTopic(JRobotTopic);

            }
            catch (Exception ex)
            {
                Logger.WriteError($"连接 MQTT 代理时出错: {ex.Message}");
            }
        }

        private void SubscribeTopic(string topicToSubscribe)
        {
            // Each call adds a handler to the same event; each handler logs only its own topic,
            // so a message is written once.
            mqttClient.OnMessageReceived += (string timestamp, string topic, string message) =>
            {
                if (topic == topicToSubscribe)
                    Logger.WriteMqtt($"{timestamp} 收到主题 [{topic}] 消息: {message}");
            };
            mqttClient.SubscribeMessage(topicToSubscribe, MqttClientWrapper.MessageFormat.Json, true);
        }

        /// <summary>
        /// Same as the string overload below, but forwards a JObject payload.
        /// </summary>
        private async Task SendMqttAsync(string source, string publishTopic, string type, JObject messageObj)
        {
            try
            {
                // A null topic fails the pattern test, so nothing is sent. Send errors go to the
                // error log.
                if (publishTopic is string topic)
                    await mqttClient.SendMessageAsync(source, topic, type, messageObj);

            }
            catch (Exception ex)
            {
                Logger.WriteError($"发布信息: {ex.Message}");
            }
        }
        /// <summary>
        /// UpMQTTServerDataNew uses this overload, passing JSON that it has already serialized.
        /// </summary>
        private async Task SendMqttAsync(string source, string publishTopic, string type, string messageObj)
        {
            try
            {
                if (publishTopic is string topic)
                    await mqttClient.SendMessageAsync(source, topic, type, messageObj);
            }
            catch (Exception ex)
            {
                Logger.WriteError($"发布信息: {ex.Message}");
            }
        }

        #endregion

        #region 轮询任务

        /// <summary>
        /// Each tick reads Axis, Cylinder and LRobot in that order and awaits each one in turn.
        /// </summary>
        private void StartPeriodicTask()
        {
            Logger.WriteInfo("启动定期数据收集任务");
            // The callback returns to the timer at its first await, so a tick is skipped while the
            // previous one, or the first PLC connection in InitializePLC, still runs. The first
            // tick fires one period after the start. Groups missing from Config.xml are not read.
            _periodicTimer = new Timer(async _ =>
            {
                if (!_periodicLock.Wait(0)) return;
                try
                {
                    Logger.WriteInfo($"定期触发任务: {DateTime.Now}");
                    // Each group gets its own call, so a read failure and its reconnect retries in
                    // one group do not re-read the others. Axis and Cylinder both report the
                    // source name AxisTask.
                    await CollectAndPublishData("AxisTask", new[]
                    {
                                                AcquisitionType.Axis
                                            });
                    await CollectAndPublishData("AxisTask", new[]
                    {
                                                AcquisitionType.Cylinder
                                            });
                    await CollectAndPublishData("LRobotTask", new[]
                    {
                                                AcquisitionType.LRobot
                                            });
                    Logger.WriteInfo($"定期任务完成: {DateTime.Now}");
                }
                catch (Exception ex)
                {
                    Logger.WriteError($"周期性任务执行错误: {ex.Message}");
                }
                finally
                {
                    _periodicLock.Release();
                }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        #endregion

        #region 开启线程

        // 主检测循环（异步方法）
        private async Task RunChangeDetectionTaskAsync(CancellationToken ct)
        {
            // Loops until cancellation. While _plcIsConnected is false, the loop only sleeps 500
            // ms and checks again, and the flag is read without _periodicLock.
            while (!ct.IsCancellationRequested)
            {
                if (_plcWrapper._plcIsConnected)
                {
                    try
                    {
                        // Reads the AcqTypes groups and then waits 500 ms, so a pass takes the
                        // read time plus half a second.
                        await CollectAndPublishData("ChangeTask", AcqTypes);
                        await Task.Delay(500, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // 正常退出
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteError($"变更检测任务错误: {ex.Message}");
                        // Cancellation during this wait, or during the delay in the else branch,
                        // happens outside the try. The OperationCanceledException then leaves the
                        // method and ends the task.
                        await Task.Delay(1000, ct); // 错误后延长等待
                    }
                }
                else
                {
                    await Task.Delay(500, ct);
                }
            }
        }
        #endregion

        /// <summary>
        /// 异步采集和发布 PLC数据
        /// </summary>
        private async Task CollectAndPublishData(string source, AcquisitionType[] types)
        {
            // Makes up to MaxReconnectAttempts passes over all requested groups. For example, if
            // retry 0 fails, it reconnects and sets retry to 1. If that also fails, it reconnects
            // and sets retry to 2. A third failure logs that the limit was reached, and the loop
            // ends with retry at 3.
            int retry = 0;
            while (retry < MaxReconnectAttempts)
            {
                try
                {
                    var requests = new List<PLCDataReadRequest>();
                    // A type without a group in Config.xml is not read.
                    foreach (var type in types.Where(_collectionGroups.ContainsKey))
                    {
                        var config = _collectionGroups[type];
                        // The cast truncates to 16 bits, so a configured length of 70000 would
                        // become 4464.
                        requests.Add(new PLCDataReadRequest
                        {
                            StartAddress = config.StartAddress,
                            Length = (ushort)config.Length,
                            StorageName = config.Name
                        });
                    }
                    foreach (var request in requests)
                    {
                        // Groups are read one at a time, and each success is processed before the
                        // next read. If a later read fails, the retry re-reads and re-publishes
                        // the groups that already succeeded. ProcessPLCData catches its own
                        // errors, so only failed reads reach the catch below.
                        PLCDataResult result = await _plcWrapper._dataReader.ReadDataAsync(request);
                        if (result.IsSuccess)
                        {
                            await ProcessPLCData(source, request.StorageName, result.Data);
                        }
                        else
                        {
                            Logger.WriteInfo($"错误读取 {result.StorageName}: {result.ErrorMessage}");
                            // 触发重连
                            throw new Exception($"读取 PLC 数据失败: {result.ErrorMessage}");
                        }
                    }

                    // One full pass without a read failure ends the retries.
                    break; // 如果成功，跳出循环
                }
                catch (Exception ex)
                {
                    Logger.WriteError($"Error {source}: {ex.Message}");
                    // Only the first two failures lead to a reconnect. The last one is just
                    // logged.
                    if (retry < MaxReconnectAttempts - 1)
                    {
                        Logger.WriteInfo($"尝试重新连接到 PLC，尝试 {retry + 1}");
                        // This call sits inside the catch block. An OperationCanceledException
                        // from its delay therefore leaves CollectAndPublishData and reaches the
                        // caller.
                        bool reconnected = await AttemptReconnection(_cts.Token);
                        if (!reconnected)
                        {
                            Logger.WriteError("无法重新连接 PLC，放弃进一步尝试");
                            // A failed reconnect round stops all further reads in this call.
                            break;
                        }
                    }
                    else
                    {
                        Logger.WriteError($"最大重试次数 ({MaxReconnectAttempts}) 已到达，放弃操作");
                    }
                }
                retry++;
            }
        }
        /// <summary>
        /// Calls ReconnectAsync up to three times, with a ReconnectionInterval wait between tries
        /// and no wait after the last one. Cancellation is checked before each try, and a cancelled
        /// wait throws OperationCanceledException.
        /// </summary>
        private async Task<bool> AttemptReconnection(CancellationToken ct)
        {
            // 尝试最多3次重连
            for (int attempt = 1; attempt <= MaxReconnectAttempts; attempt++)
            {
                if (ct.IsCancellationRequested)
                    return false;

                Logger.WriteInfo($"尝试重新连接PLC，第 {attempt} 次尝试");

                bool reconnected = await _plcWrapper.ReconnectAsync();
                if (reconnected)
                {
                    Logger.WriteInfo($"PLC重新连接成功");
                    return true;
                }

                // 如果尚未达到最大重试次数，等待后再尝试
                if (attempt < MaxReconnectAttempts)
                {
                    await Task.Delay(ReconnectionInterval, ct);
                }
            }

            // 如果在所有重试后仍未连接，则记录错误并返回 false
            Logger.WriteError($"PLC重新连接失败，已尝试 {MaxReconnectAttempts} 次");
            return false;
        }


        /// <summary>
        /// 处理读取到的数据
        /// </summary>
        private async Task ProcessPLCData(string source, string acquisitionTypeName, byte[] data)
        {
            try
            {
                // StorageName was set from the group's name in CollectAndPublishData, so it parses
                // back to the same AcquisitionType.
                AcquisitionType type = (AcquisitionType)Enum.Parse(typeof(AcquisitionType), acquisitionTypeName);
                // Offsets in the Process methods count from the group's StartAddress, where the read
                // begins. A Type whose address lies below it gives a negative offset and is
                // skipped.
                var typeConfigs = GetTypeConfigs(type).ToList();

                bool hasChanges = false;
                List<StationData> processedValues = null;

                switch (type)
                {
                    // PPM goes through ProcessShortData, which compares against earlier reads. The
                    // other three types go through ProcessFloatData.
                    case AcquisitionType.PPM:
                        (hasChanges, processedValues) = ProcessShortData(type, data, typeConfigs);
                        break;

                    case AcquisitionType.LRobot:
                    case AcquisitionType.Axis:
                    case AcquisitionType.Cylinder:
                        (hasChanges, processedValues) = ProcessFloatData(type, data, typeConfigs);
                        break;
                    default:
                        Logger.WriteError($"未知的采集类型: {type}");
                        return;
                }

                // Nothing is published unless the Process method reports a change and returns a
                // list.
                if (hasChanges && processedValues != null)
                {
                    await UpMQTTServerDataNew(source, type, processedValues);
                }
                else
                {
                    Logger.WriteInfo($"{type} 数据未改变，未上传");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"处理 PLC 数据时出错（源: {source}, 类型: {acquisitionTypeName}): {ex.Message}");
            }
        }

        #region 轴坐标 工艺数据处理方法（Float）

        /// <summary>
        /// Decodes each entry at its register offset into values, which is indexed like
        /// typeConfigs. An entry whose offset is out of range keeps a null slot. The returned
        /// stations come from the Float entries only, in typeConfigs order, each stamped with the
        /// service's current time.
        /// </summary>
        private (bool hasChanges, List<StationData> values) ProcessFloatData(AcquisitionType type, byte[] rawData, List<TypeConfig> typeConfigs)
        {
            bool hasChanges = false;
            var values = new DataValue[typeConfigs.Count];
            Logger.WriteInfo($"开始处理数据: typeConfigs.Count={typeConfigs.Count}, rawData.Length={rawData.Length}");
            var stopwatch = new Stopwatch();
            stopwatch.Restart();

            var currentStationData = new List<StationData>();

            try
            {
                // 找出所有Float类型的配置,（Float）类型处理
                var floatTypes = typeConfigs.Where(t => t.DataType.Equals("Float", StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var floatType in floatTypes)
                {
                    // A non-numeric address fails TryParse, and that entry is skipped. An empty
                    // address makes Substring throw, and the outer catch then returns false.
                    if (int.TryParse(floatType.Address.Substring(1), out int address))
                    {
                        // 计算相对于采集组起始地址的偏移量
                        int firstAddress = int.Parse(_collectionGroups[type].StartAddress.Substring(1));
                        // Offsets count from the group StartAddress, at 2 bytes per register. The
                        // first character of each address is dropped before parsing. For example,
                        // with numbers 100 for the start and 104 for this one, (104 - 100) * 2 = 8,
                        // so this Float uses rawData[8..11].
                        int relativeOffset = (address - firstAddress) * 2;

                        // With rawData.Length 20, an offset of 18 needs bytes 18 through 21, so 18
                        // + 4 = 22 > 20 and the entry is skipped.
                        if (relativeOffset >= 0 && relativeOffset + 4 <= rawData.Length)
                        {
                            var bytes = new byte[4];
                            for (int i = 0; i < 4; i++)
                            {
                                bytes[i] = rawData[relativeOffset + i];
                            }

                            int typeIndex = typeConfigs.IndexOf(floatType);
                            values[typeIndex] = new DataValue
                            {
                                Name = floatType.Name,
                                Value = ConvertFromBytes(bytes, "Float"),
                                DataType = floatType.DataType
                            };
                        }
                    }
                }

                //坐标数据Short
                var shortTypes = typeConfigs.Where(t => t.DataType.Equals("Short", StringComparison.OrdinalIgnoreCase)).ToList();

                // Short entries are decoded the same way, using 2 bytes at their offset.
                foreach (var shortType in shortTypes)
                {
                    // 解析类型的地址
                    if (int.TryParse(shortType.Address.Substring(1), out int address))
                    {
                        // 计算相对于采集组起始地址的偏移量（每个元素2字节）
                        int firstAddress = int.Parse(_collectionGroups[type].StartAddress.Substring(1));
                        int relativeOffset = (address - firstAddress) * 2;

                        // 确保不会越界
                        if (relativeOffset >= 0 && relativeOffset + 2 <= rawData.Length)
                        {
                            var bytes = new byte[2]; // 每个元素占用2字节
                            for (int i = 0; i < 2; i++)
                            {
                                bytes[i] = rawData[relativeOffset + i];
                            }

                            int typeIndex = typeConfigs.IndexOf(shortType);
                            values[typeIndex] = new DataValue
                            {
                                Name = shortType.Name,
                                Value = ConvertFromBytes(bytes, "Short"),
                                DataType = shortType.DataType
                            };
                        }
                    }
                }

                // 专属于机械手数据 和 实体轴数据 处理
                foreach (var stationConfig in floatTypes)
                {
                    string stationName = stationConfig.Name;
                    // 获取到工位对应的最新值
                    object filterValue = values[typeConfigs.IndexOf(stationConfig)]?.Value;

                    // 创建工位数据
                    var station = new StationData
                    {
                        Name = stationName,
                        MainValue = filterValue, // 存储所有工位值
                        Timestamp = DateTime.Now
                    };

                    currentStationData.Add(station);
                    Logger.WriteInfo($"添加工位数据: {station.Name}, 值: {station.MainValue}, 时间戳: {station.Timestamp:HH:mm:ss.fff}");
                }

                // 变化检测逻辑
                if (currentStationData.Any())
                {
                    // Every Float entry yields a station, so this is true on every pass that has
                    // Float entries. There is no comparison with _lastFloatStationData.
                    hasChanges = true;
                    _lastFloatStationData = currentStationData;
                }
                else
                {
                    Logger.WriteInfo("没有发现时间戳变化的数据");
                    hasChanges = false;
                }

                stopwatch.Stop();
                Logger.WriteInfo($"处理结束耗时：{stopwatch.ElapsedMilliseconds}ms");
                return (hasChanges, currentStationData);

            }
            catch (Exception ex)
            {
                Logger.WriteError($"处理数据时出错: {ex.Message}");
                // Returning false means ProcessPLCData uploads nothing for this read.
                return (false, currentStationData);
            }
        }

        #endregion

        #region PPM Short
        /// <summary>
        /// 处理读取到的数据
        /// </summary>
        private (bool hasChanges, List<StationData> values) ProcessShortData(AcquisitionType type, byte[] rawData, List<TypeConfig> typeConfigs)
        {
            // Each Float entry is a station whose value must be positive to count. Short entries
            // named with the station's name plus _Hour, _Min, _Sec or _MSec give the PLC-side time
            // for that station. The result counts as changed on the first read, when a station is
            // new, when a value moves by more than 0.001, or when its time moves by 500 ms or
            // more.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            Logger.WriteInfo($"开始新一轮数据处理");

            try
            {
                var currentStationData = new Dictionary<string, StationData>();
                bool hasChanges = false;

                // int.Parse in the sort throws on a non-numeric address. The whole call then falls
                // to the catch and returns false with an empty list.
                var floatTypes = typeConfigs
                                     .Where(t => string.Equals(t.DataType, "Float", StringComparison.OrdinalIgnoreCase))
                                     .OrderBy(t => int.Parse(t.Address.Substring(1))) // 按地址排序
                                     .ToList();

                Logger.WriteInfo($"找到 {floatTypes.Count} 个Float类型配置");
                foreach (var floatType in floatTypes)
                {
                    Logger.WriteInfo($"Float配置: {floatType.Name}, 地址: {floatType.Address}");
                }

                // 所有Short类型配置
                var shortTypes = typeConfigs
                    .Where(t => string.Equals(t.DataType, "Short", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // 逐个处理每个工位
                foreach (var stationConfig in floatTypes)
                {
                    string stationName = stationConfig.Name;

                    // 1. 读取工位主值（Float）
                    var mainValue = ReadFloatValue(stationConfig, rawData, _collectionGroups[type].StartAddress);
                    // Stations with a zero, negative or unreadable value are left out of the
                    // current set. Stations left out can never trigger a change, and if every
                    // station is left out, hasChanges stays false and the stored state is kept.
                    if (mainValue == null || mainValue <= 0)
                    {
                        Logger.WriteInfo($"工位 {stationName} 主值无效: {mainValue}");
                        continue;
                    }

                    // 2. 读取时间戳（Short类型）
                    var timestamp = ReadTimestamp(
                        stationName,
                        shortTypes,
                        rawData,
                        _collectionGroups[type].StartAddress
                    );

                    // 3. 创建工位数据
                    var station = new StationData
                    {
                        Name = stationName,
                        MainValue = mainValue,
                        Timestamp = timestamp
                    };

                    // If two Float entries share a name, the later one wins, because the
                    // dictionary is keyed by name.
                    currentStationData[stationName] = station;
                    Logger.WriteInfo($"读取工位数据: {stationName}, 值: {mainValue}, 时间: {timestamp:HH:mm:ss.fff}");
                }

                // 4. 变化检测逻辑
                if (currentStationData.Any())
                {
                    // 第一次数据采集
                    if (_lastStationData == null || !_lastStationData.Any())
                    {
                        // This covers the first read after start-up, and any read after the stored
                        // list has become empty.
                        hasChanges = true;
                        Logger.WriteInfo("首次数据采集，记录所有数据");
                    }
                    // 比较与上次数据
                    else
                    {
                        foreach (var currentStation in currentStationData.Values)
                        {
                            // Stations that were present last time but are missing now are not
                            // checked. Only current stations are compared.
                            var lastStation = _lastStationData.FirstOrDefault(x => x.Name == currentStation.Name);
                            if (lastStation == null)
                            {
                                hasChanges = true;
                                Logger.WriteInfo($"发现新工位数据: {currentStation.Name}");
                                break;
                            }

                            // 比较主值和时间戳
                            bool valueChanged = Math.Abs(Convert.ToDouble(lastStation.MainValue) -
                                                       Convert.ToDouble(currentStation.MainValue)) > 0.001;
                            // For example, a stored time of 10:00:00.000 against a new one of
                            // 10:00:00.300 is not a change, but 10:00:00.600 is. Because the
                            // stored state moves only on a change, the comparison is always
                            // against the last reported read.
                            bool timeChanged = Math.Abs((currentStation.Timestamp - lastStation.Timestamp).TotalMilliseconds) >= 500;

                            if (valueChanged || timeChanged)
                            {
                                // The first differing station ends the scan. One change is enough
                                // to upload the whole set.
                                hasChanges = true;
                                Logger.WriteInfo($"工位 {currentStation.Name} 数据发生变化 - 值变化: {valueChanged}, 时间变化: {timeChanged}");
                                break;
                            }
                        }
                    }
                }

                // 5. 更新状态并返回结果
                var result = currentStationData.Values.ToList();
                if (hasChanges)
                {
                    // The list is copied, but the StationData objects inside are the same ones
                    // returned to the caller.
                    _lastStationData = new List<StationData>(result);
                    Logger.WriteInfo($"更新状态数据，数量: {result.Count}");
                }

                stopwatch.Stop();
                Logger.WriteInfo($"处理完成，耗时: {stopwatch.ElapsedMilliseconds}ms, 数据点数量: {result.Count}, 有变化: {hasChanges}");

                return (hasChanges, result);
            }
            catch (Exception ex)
            {
                Logger.WriteError($"数据处理错误: {ex.Message}\n{ex.StackTrace}");
                // Any exception yields no change and an empty list, so nothing is uploaded.
                return (false, new List<StationData>());
            }
        }

        /// <summary>
        /// Returns null for an unparsable address, an out-of-range offset, a failed conversion or
        /// any exception. For example, with a start number of 200 and an entry number of 206, the
        /// offset is 12, which needs rawData to hold at least 16 bytes.
        /// </summary>
        private double? ReadFloatValue(TypeConfig config, byte[] rawData, string baseAddress)
        {
            try
            {
                if (!int.TryParse(config.Address.Substring(1), out int address) ||
                    !int.TryParse(baseAddress.Substring(1), out int firstAddress))
                {
                    return null;
                }

                int relativeOffset = (address - firstAddress) * 2;
                if (relativeOffset < 0 || relativeOffset + 4 > rawData.Length)
                {
                    return null;
                }

                byte[] floatBytes = new byte[4];
                Array.Copy(rawData, relativeOffset, floatBytes, 0, 4);

                // 转换为float，然后转为double
                var floatValue = ConvertFromBytes(floatBytes, "Float");
                return floatValue == null ? (double?)null : Convert.ToDouble(floatValue);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the station's time of day from four Short registers and attaches today's date
        /// from the service's clock. A missing register reads as 0.
        /// </summary>
        private DateTime ReadTimestamp(string stationName, List<TypeConfig> timeConfigs, byte[] rawData, string baseAddress)
        {
            // 获取时间相关的配置
            var hourConfig = timeConfigs.FirstOrDefault(t => t.Name == $"{stationName}_Hour");
            var minConfig = timeConfigs.FirstOrDefault(t => t.Name == $"{stationName}_Min");
            var secConfig = timeConfigs.FirstOrDefault(t => t.Name == $"{stationName}_Sec");
            var msecConfig = timeConfigs.FirstOrDefault(t => t.Name == $"{stationName}_MSec");

            // 读取各个时间值
            int hour = ReadShortValue(hourConfig, rawData, baseAddress);
            int min = ReadShortValue(minConfig, rawData, baseAddress);
            int sec = ReadShortValue(secConfig, rawData, baseAddress);
            int msec = ReadShortValue(msecConfig, rawData, baseAddress);

            // 数据合法性检查
            hour = Math.Min(Math.Max(hour, 0), 23);
            min = Math.Min(Math.Max(min, 0), 59);
            sec = Math.Min(Math.Max(sec, 0), 59);
            msec = Math.Min(Math.Max(msec, 0), 999);

            // 获取当前日期并构造时间戳
            var now = DateTime.Now;
            // Only the time of day comes from the PLC. The date is always the service's current
            // local date.
            var timestamp = new DateTime(now.Year, now.Month, now.Day, hour, min, sec, msec);

            // 如果时间戳大于当前时间，说明可能是跨天了
            if (timestamp > now)
            {
                // For example, if the service clock reads 00:00:05 and the PLC reports 23:59:58,
                // the built time would lie in the future, so it is moved to the previous day.
                timestamp = timestamp.AddDays(-1);
                Logger.WriteInfo($"检测到跨天数据，调整日期为前一天: {timestamp:yyyy-MM-dd HH:mm:ss.fff}");
            }

            return timestamp;
        }

        /// <summary>
        /// Returns 0 for a missing config, an unparsable address, an out-of-range offset or any
        /// exception. A real 0 from the PLC cannot be told apart from these cases.
        /// </summary>
        private int ReadShortValue(TypeConfig config, byte[] rawData, string baseAddress)
        {
            try
            {
                if (config == null ||
                    !int.TryParse(config.Address.Substring(1), out int address) ||
                    !int.TryParse(baseAddress.Substring(1), out int firstAddress))
                {
                    return 0;
                }

                int relativeOffset = (address - firstAddress) * 2;
                if (relativeOffset < 0 || relativeOffset + 2 > rawData.Length)
                {
                    return 0;
                }

                byte[] shortBytes = new byte[2];
                Array.Copy(rawData, relativeOffset, shortBytes, 0, 2);
                var shortValue = ConvertFromBytes(shortBytes, "Short");
                // If the conversion returned null, Convert.ToInt32 of a null object gives 0.
                return Convert.ToInt32(shortValue);
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region 上传MQTTServer数据
        /// <summary>
        /// PPM data is published on Topic, Axis and Cylinder data on Topic1, and LRobot data on
        /// LRobotTopic. Serialization and send errors are logged, not thrown.
        /// </summary>
        public async Task UpMQTTServerDataNew(string source, AcquisitionType type, List<StationData> processedValues)
        {
            try
            {
                if (processedValues != null && processedValues.Count > 0)
                {
                    // This message is built for every type, LRobot included. For LRobot, neither
                    // branch below publishes it.
                    var message = MqttDataService.CreateMqttMessage(source, type, processedValues, _plcAddresses, _collectionGroups);
                    if (message != null)
                    {
                        // 正确的序列化方式
                        var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                            Formatting = Newtonsoft.Json.Formatting.None
                        };
                        string messageJson = Newtonsoft.Json.JsonConvert.SerializeObject(message, serializerSettings);


                        // 发布
                        if (type.ToString() == "PPM")
                        {
                            // The serialized JSON string goes through the string overload of
                            // SendMqttAsync.
                            await SendMqttAsync(source, Topic, type.ToString(), messageJson);
                        }
                        else if (type.ToString() == "Axis" || type.ToString() == "Cylinder")
                        {
                            await SendMqttAsync(source, Topic1, type.ToString(), messageJson);
                        }
                    }
                    if (type.ToString() == "LRobot")
                    {
                        // LRobot data has its own builder, and its own serialized message,
                        // separate from the one above.
                        var robotMessage = MqttDataService.LRobotMessage(source, type, processedValues, _plcAddresses, _collectionGroups);

                        if (robotMessage != null)
                        {
                            // 正确的序列化方式
                            var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
                            {
                                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                                Formatting = Newtonsoft.Json.Formatting.None
                            };
                            string messageJson = Newtonsoft.Json.JsonConvert.SerializeObject(robotMessage, serializerSettings);

                            // 发布
                            if (type.ToString() == "LRobot")
                            {
                                await SendMqttAsync(source, LRobotTopic, type.ToString(), messageJson);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This call also passes the exception object itself to the logger, along with the
                // message.
                Logger.WriteError($"方法：上传MQTTServer数据，上传失败: {ex.Message}", ex);
            }
        }

        #endregion

        #region BitConverter转换工具方法

        private List<short> ConvertToShortList(object[] data)
        {
            // Convert.ToInt16 throws for values outside the short range or for values that are not
            // convertible.
            return data.Select(d => Convert.ToInt16(d)).ToList();
        }

        private List<float> ConvertToFloatList(object[] data)
        {
            return data.Select(d => Convert.ToSingle(d)).ToList();
        }

        /// <summary>
        /// 获取数据类型
        /// </summary>
        /// <param name="acquisitionType"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public string GetDataType(AcquisitionType acquisitionType, string typeName)
        {
            // Falls back to Short when either the group or the type name is not configured.
            if (_collectionGroups.TryGetValue(acquisitionType, out var group))
            {
                if (group.Types.TryGetValue(typeName, out var typeConfig))
                {
                    return typeConfig.DataType;
                }
            }
            return "Short"; // 默认值
        }

        /// <summary>
        /// 获取类型大小
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public int GetTypeSize(string dataType)
        {
            // 更多类型大小可在此处扩展
            switch (dataType.ToLower())
            {
                // bool and short count as one 2-byte register, and int and float as two registers.
                // An unknown type name counts as 2 bytes, and a null name throws at ToLower.
                case "bool":
                    return 2; // 2字节
                case "short":
                    return 2; // 2字节
                case "int":
                    return 4; // 4字节
                case "float":
                    return 4; // 4字节
                default:
                    return 2; // 默认值
            }
        }

        public IEnumerable<TypeConfig> GetTypeConfigs(AcquisitionType acquisitionType)
        {
            // Returns the dictionary's own Values collection, not a copy. ProcessPLCData takes a
            // list of it right away.
            if (_collectionGroups.TryGetValue(acquisitionType, out var group))
            {
                return group.Types.Values;
            }
            // An unconfigured group gives an empty sequence, so the Process methods produce no
            // stations and nothing is uploaded.
            return Enumerable.Empty<TypeConfig>();
        }

        /// <summary>
        /// 根据数据类型转换为对应的 C#  类型   
        /// </summary>
        private object ConvertFromBytes(byte[] bytes, string dataType)
        {
            try
            {
                // Null or empty input returns null without logging. Callers treat null as an
                // unreadable value.
                if (bytes == null || bytes.Length == 0) return null;

                switch (dataType.ToLower())
                {
                    case "bool":
                        // Unlike the other cases, bool uses BitConverter, which reads in the
                        // machine's byte order rather than in the CDAB word order passed to the
                        // other decoders.
                        return BitConverter.ToInt16(bytes, 0) != 0;
                    case "short":
                        return ShortLib.GetShortFromByteArray(bytes, 0, JinYuan.DataConvertLib.DataFormat.CDAB);
                    case "int":
                        return IntLib.GetIntFromByteArray(bytes, 0, JinYuan.DataConvertLib.DataFormat.CDAB);
                    case "float":
                        return FloatLib.GetFloatFromByteArray(bytes, 0, JinYuan.DataConvertLib.DataFormat.CDAB);
                    default:
                        // 如果找不到对应的类型，默认转换为 Short 类型
                        return ShortLib.GetShortFromByteArray(bytes, 0, JinYuan.DataConvertLib.DataFormat.CDAB); //默认短用
                }
            }
            catch (Exception ex)
            {
                // A failed conversion is logged with the raw bytes as text and returns null.
                Logger.WriteError($"转换数据类型失败: {BitConverter.ToString(bytes)} to {dataType}, {ex.Message}");
                return null;
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent always creates components, so disposing with true also shuts
            // down the logger before the base class disposes.
            if (disposing && (components != null))
            {
                this.components.Dispose();
                Logger.Shutdown();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from the constructor. The ServiceName set here is replaced right afterwards by
        /// the constructor's own assignment.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
