using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindowsService1.Tests
{
    /// <summary>
    /// Service1 started and stopped as the service host does it, with Config.xml of src/, the PLC
    /// stand-in on the port of the tests' App.config, and mosquitto.
    /// </summary>
    [Collection("Broker")]
    public class ServiceTests
    {
        /// <summary>
        /// Must equal the PLC port the service reads from the tests' App.config, because the
        /// service connects there and not to a free port.
        /// </summary>
        private const int PlcPort = 19600;
        /// <summary>
        /// 69 distinct values 0.5, 1.5 … 68.5, so a published number shows which robot address it
        /// was read from.
        /// </summary>
        private static readonly float[] Robot = Enumerable.Range(0, 69).Select(i => i + 0.5f).ToArray();

        /// <summary>
        /// Each float takes two words, so Robot[i] sits at D400 + 2i; for example Robot[68] is at
        /// D536.
        /// </summary>
        private static string[] Memory(string ppm = "D100 Float 0\nD106 Float 0")
        {
            var lines = new List<string>(ppm.Split('\n'))
            {
                "D200 Float 1.5", "D202 Float 2.25", "D204 Float 3.125",
                "D300 Float 10.5", "D302 Float 20.25", "D304 Float 30.125"
            };
            lines.AddRange(Robot.Select((value, i) => $"D{400 + 2 * i} Float {value}"));
            return lines.ToArray();
        }

        /// <summary>
        /// A station takes six words: the float value at address and address + 1, then hour,
        /// minute, second and millisecond as shorts, so stations at 100 and 106 lie side by side.
        /// </summary>
        private static string Station(int address, double value, DateTime time) =>
            $"D{address} Float {value}\nD{address + 2} Short {time.Hour}\nD{address + 3} Short {time.Minute}\nD{address + 4} Short {time.Second}\nD{address + 5} Short {time.Millisecond}";

        private static async Task<(TestService, Subscriber)> StartAsync()
        {
            var service = new TestService();
            // The subscriber is connected before StartService, so the service's first messages are
            // received.
            var subscriber = await Subscriber.ConnectAsync(MqttClientWrapper.MessageFormat.Text, service.Topic, service.Topic1, service.LRobotTopic);
            service.StartService();
            return (service, subscriber);
        }

        /// <summary>
        /// Takes collection_items of the first taglist entry, which holds one property per
        /// published item.
        /// </summary>
        private static JObject Items(string message) => (JObject)JObject.Parse(message)["taglist"][0]["collection_items"];

        [Fact]
        public async Task PpmStationsArePublishedWithTheirTimesAndOnlyChangedStationsFollow()
        {
            // A time about half an hour in the past, so the published times come from the PLC
            // memory and not from the clock.
            DateTime first = DateTime.Now.AddMinutes(-30).AddMilliseconds(-DateTime.Now.Millisecond + 250);
            DateTime second = first.AddSeconds(3);
            using (var standIn = new StandIn(PlcPort, Memory(Station(100, 2.5, first) + "\n" + Station(106, 0, second))).Start())
            {
                var (service, subscriber) = await StartAsync();
                try
                {
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic).Any(), 10));
                    JObject items = Items(subscriber.On(service.Topic)[0]);
                    // OP20, whose value is still 0, is not in the first message.
                    Assert.Equal(new[] { "OP10" }, items.Properties().Select(p => p.Name));
                    Assert.Equal(2500, (int)items["OP10"]["Item_Value"]);
                    // Start_Time is End_Time less the value taken as seconds: value 2.5 with
                    // End_Time 10:00:00.250 gives 09:59:57.750; Item_Value is the value times
                    // 1000, 2500.
                    Assert.Equal(first.AddSeconds(-2.5).ToString("yyyy-MM-dd HH:mm:ss.fff"), (string)items["OP10"]["Start_Time"]);
                    Assert.Equal(first.ToString("yyyy-MM-dd HH:mm:ss.fff"), (string)items["OP10"]["End_Time"]);

                    DateTime later = first.AddSeconds(10);
                    // Only OP10's time changes, and the second message holds only OP10, so an
                    // unchanged station is not sent again.
                    standIn.Write(Memory(Station(100, 2.5, later) + "\n" + Station(106, 0, second)));
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic).Count == 2, 10));
                    items = Items(subscriber.On(service.Topic)[1]);
                    Assert.Equal(new[] { "OP10" }, items.Properties().Select(p => p.Name));
                    Assert.Equal(later.ToString("yyyy-MM-dd HH:mm:ss.fff"), (string)items["OP10"]["End_Time"]);

                    // Now only OP20's value changes, from 0 to 3.75, which brings OP20 alone into
                    // the third message.
                    standIn.Write(Memory(Station(100, 2.5, later) + "\n" + Station(106, 3.75, second)));
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic).Count == 3, 10));
                    items = Items(subscriber.On(service.Topic)[2]);
                    Assert.Equal(new[] { "OP20" }, items.Properties().Select(p => p.Name));
                    Assert.Equal(3750, (int)items["OP20"]["Item_Value"]);
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public async Task AxisAndCylinderArePublishedOnTopic1OnceATick()
        {
            // Snapshot of the log so far, so the check below sees only lines written during this
            // test.
            string info = LogText("LogInfo");
            using (new StandIn(PlcPort, Memory()).Start())
            {
                var (service, subscriber) = await StartAsync();
                try
                {
                    // Waiting for two messages gets past startup; Clear then drops them so the
                    // three seconds after it count only steady ticks.
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic1).Count >= 2, 10));
                    subscriber.Clear();
                    Thread.Sleep(3000);
                    List<JObject> messages = subscriber.On(service.Topic1).Select(Items).ToList();

                    JObject axis = messages.First(m => m["Axis_X"] != null);
                    // Axis floats 1.5, 2.25 and 3.125 are published times 1000.
                    Assert.Equal(new[] { 1500, 2250, 3125 }, new[] { "Axis_X", "Axis_Y", "Axis_Z" }.Select(n => (int)axis[n]["Item_Value"]));
                    JObject cylinder = messages.First(m => m["Cylinder_1"] != null);
                    Assert.Equal(new[] { 10500, 20250, 30125 }, new[] { "Cylinder_1", "Cylinder_2", "Cylinder_3" }.Select(n => (int)cylinder[n]["Item_Value"]));
                    // One message of each a second; two timers would send each twice.
                    Assert.InRange(messages.Count(m => m["Axis_X"] != null), 2, 4);
                    // The first tick waits for the first PLC connection, so no read fails.
                    Assert.DoesNotContain("尝试重新连接到 PLC", LogText("LogInfo").Substring(info.Length));
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public async Task LRobotPointsArePublishedInLRobotMessageOrder()
        {
            using (new StandIn(PlcPort, Memory()).Start())
            {
                var (service, subscriber) = await StartAsync();
                try
                {
                    Assert.True(Wait.Until(() => subscriber.On(service.LRobotTopic).Any(), 10));
                    // The 69 robot floats become 27 taglist entries: some carry x and z with y as
                    // 0, others all three, and the checked entries cover both kinds and the first
                    // and last value.
                    JArray taglist = (JArray)JObject.Parse(subscriber.On(service.LRobotTopic)[0])["taglist"];

                    Assert.Equal(27, taglist.Count);
                    // LRobot entries keep their point under "collections_items", not the
                    // "collection_items" read by Items.
                    string Point(int entry) => string.Join(" ", new[] { "x_value", "y_value", "z_value" }.Select(k => (string)taglist[entry]["collections_items"][k]));
                    Assert.Equal($"{Robot[0]} 0 {Robot[1]}", Point(0));
                    Assert.Equal($"{Robot[13]} 0 {Robot[14]}", Point(6));
                    Assert.Equal($"{Robot[20]} {Robot[21]} {Robot[22]}", Point(9));
                    Assert.Equal($"{Robot[67]} 0 {Robot[68]}", Point(26));
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public async Task PublishingBeginsOnceAPlcThatWasDownAtStartComesUp()
        {
            string info = LogText("LogInfo");
            using (var standIn = new StandIn(PlcPort, Memory()))
            {
                var (service, subscriber) = await StartAsync();
                try
                {
                    Thread.Sleep(3000);
                    // No messages at all while the PLC is down.
                    Assert.Empty(subscriber.Messages);
                    // The tick that tries to reconnect runs on; the ticks after it are skipped.
                    Assert.Single(Regex.Matches(LogText("LogInfo").Substring(info.Length), "定期触发任务"));

                    standIn.Start();
                    // The long wait allows for a reconnection round that is in progress when the
                    // PLC comes up.
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic1).Any(), 30));
                    // Reconnection rounds begun while the PLC was down end before the service stops.
                    Thread.Sleep(6000);
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public async Task GroupsMissingFromConfigXmlAreNotRead()
        {
            // Config.xml in the test output directory, which the service reads when it starts.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
            string full = File.ReadAllText(config);
            // Singleline lets .*? cross lines, and being lazy it stops at the first closing tag,
            // so only the Cylinder and LRobot groups are removed.
            File.WriteAllText(config, Regex.Replace(full, "<CollectionGroup name=\"(Cylinder|LRobot)\".*?</CollectionGroup>", "", RegexOptions.Singleline));
            string info = LogText("LogInfo");
            try
            {
                using (new StandIn(PlcPort, Memory()).Start())
                {
                    var (service, subscriber) = await StartAsync();
                    try
                    {
                        Assert.True(Wait.Until(() => subscriber.On(service.Topic1).Count >= 2, 10));
                        // Every Topic1 message carries Axis_X, so no cylinder message is sent.
                        Assert.All(subscriber.On(service.Topic1), m => Assert.NotNull(Items(m)["Axis_X"]));
                        // No reconnect line either, so nothing was read for the removed groups.
                        Assert.DoesNotContain("尝试重新连接到 PLC", LogText("LogInfo").Substring(info.Length));
                    }
                    finally
                    {
                        service.StopService();
                    }
                }
            }
            finally
            {
                // The full file is written back in the outer finally, so later tests see the whole
                // configuration even after a failure.
                File.WriteAllText(config, full);
            }
        }

        [Fact]
        public async Task ServiceLogsItsWorkAndEachReceivedMessageOnce()
        {
            using (new StandIn(PlcPort, Memory()).Start())
            {
                var (service, subscriber) = await StartAsync();
                try
                {
                    Assert.True(Wait.Until(() => subscriber.On(service.Topic1).Any(), 10));
                    string id = Guid.NewGuid().ToString("N");
                    var publisher = Subscriber.NewClient();
                    await publisher.InitializeAndConnectAsync();
                    // The service is subscribed to JRobotTopic; the random id makes this message's
                    // log line unique.
                    await publisher.SendMessageAsync("test", service.JRobotTopic, "Text", "point " + id);

                    string today = DateTime.Now.ToString("yyyyMMdd");
                    string infoLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "LogInfo", today);
                    string mqttLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "LogMqtt", today);
                    // Counts lines of today's MQTT log that name the topic and carry the id.
                    Func<int> received = () => ReadAll(mqttLog).Split('\n').Count(l => l.Contains("收到主题 [" + service.JRobotTopic) && l.Contains(id));
                    Assert.True(Wait.Until(() => received() > 0, 5));
                    Thread.Sleep(1000);
                    // After an extra second the count is still one, so the message is logged once
                    // and not once per handler.
                    Assert.Equal(1, received());
                    Assert.Contains("OnStart：服务启动", ReadAll(infoLog));
                    Assert.Contains("MQTT 连接服务器成功", ReadAll(mqttLog));
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public async Task NothingIsPublishedAfterStop()
        {
            using (new StandIn(PlcPort, Memory()).Start())
            {
                var (service, subscriber) = await StartAsync();
                Assert.True(Wait.Until(() => subscriber.On(service.LRobotTopic).Any(), 10));

                service.StopService();
                // The pause lets messages already on their way arrive before Clear, so only later
                // ones would be counted.
                Thread.Sleep(500);
                subscriber.Clear();
                // Longer than two of the service's one-second ticks, so a timer still running
                // after stop would publish in this window.
                Thread.Sleep(2500);

                Assert.Empty(subscriber.Messages);
            }
        }

        /// <summary>
        /// Returns an empty string when today's folder does not exist yet, so a snapshot taken
        /// before any logging still works with Substring.
        /// </summary>
        private static string LogText(string name)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", name, DateTime.Now.ToString("yyyyMMdd"));
            return Directory.Exists(folder) ? ReadAll(folder) : "";
        }

        private static string ReadAll(string folder)
        {
            return string.Concat(Directory.GetFiles(folder).Select(file =>
            {
                // FileShare.ReadWrite lets the test read log files the running service still has
                // open for writing; files are joined in the order GetFiles returns them.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }));
        }
    }
}
