using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindowsService1.Tests
{
    /// <summary>
    /// MqttClientWrapper against the mosquitto broker that the README's test command starts.
    /// </summary>
    [Collection("Broker")]
    public class MqttTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so the topic has exactly one level
        /// below "test/" and no MQTT wildcard characters.
        /// </summary>
        private static string NewTopic() => "test/" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task SendMessageIsReceivedByASecondSubscriber()
        {
            string topic = NewTopic();
            // The subscription is in place before anything is published, so the message has a
            // subscriber to reach.
            var subscriber = await Subscriber.ConnectAsync(MqttClientWrapper.MessageFormat.Text, topic);
            var publisher = Subscriber.NewClient();
            await publisher.InitializeAndConnectAsync();

            // Non-ASCII text checks that the payload keeps its characters through the publish and
            // receive encoding.
            await publisher.SendMessageAsync("test", topic, "Text", "hello 你好");

            Assert.True(Wait.Until(() => subscriber.On(topic).Contains("hello 你好"), 5));
        }

        [Fact]
        public async Task JsonTopicFormatsObjectsAndPassesOtherTextAsSent()
        {
            string topic = NewTopic();
            // With Json format on the subscriber side, the expected values below show that an
            // object arrives as JObject.ToString() of that object and that text that is not JSON
            // arrives as sent.
            var subscriber = await Subscriber.ConnectAsync(MqttClientWrapper.MessageFormat.Json, topic);
            var publisher = Subscriber.NewClient();
            await publisher.InitializeAndConnectAsync();

            await publisher.SendMessageAsync("test", topic, "Json", new JObject { ["a"] = 1 });
            await publisher.SendMessageAsync("test", topic, "Text", "not json");

            // Waiting for both before indexing matters: On returns messages in arrival order, so
            // [0] is the object and [1] the text only once both have arrived in publish order.
            Assert.True(Wait.Until(() => subscriber.On(topic).Count == 2, 5));
            Assert.Equal(new JObject { ["a"] = 1 }.ToString(), subscriber.On(topic)[0]);
            Assert.Equal("not json", subscriber.On(topic)[1]);
        }

        [Fact]
        public async Task NothingArrivesAfterUnsubscribe()
        {
            string topic = NewTopic();
            var subscriber = await Subscriber.ConnectAsync(MqttClientWrapper.MessageFormat.Text, topic);
            var publisher = Subscriber.NewClient();
            await publisher.InitializeAndConnectAsync();
            await publisher.SendMessageAsync("test", topic, "Text", "first");
            Assert.True(Wait.Until(() => subscriber.On(topic).Count == 1, 5));

            subscriber.Client.UnsubscribeMessage(topic);
            await publisher.SendMessageAsync("test", topic, "Text", "second");
            // After unsubscribing there is no arrival to wait for, so a fixed second gives the
            // second message time to show up if it were still delivered.
            Thread.Sleep(1000);

            Assert.Single(subscriber.On(topic));
        }

        [Fact]
        public async Task SendConnectsAgainAfterTheConnectionDropped()
        {
            string topic = NewTopic();
            // The same ClientId is used by the publisher and by the client connected below, which
            // makes the broker close the publisher's connection.
            string clientId = "test-" + Guid.NewGuid().ToString("N");
            var subscriber = await Subscriber.ConnectAsync(MqttClientWrapper.MessageFormat.Text, topic);
            var publisher = Subscriber.NewClient(clientId);
            await publisher.InitializeAndConnectAsync();

            // The broker drops a connection when another client connects with the same ClientId.
            await Subscriber.NewClient(clientId).InitializeAndConnectAsync();
            // The pause lets the broker close the publisher's connection first, so
            // SendMessageAsync finds it dropped and has to connect again.
            Thread.Sleep(1000);
            await publisher.SendMessageAsync("test", topic, "Text", "after drop");

            Assert.True(Wait.Until(() => subscriber.On(topic).Contains("after drop"), 5));
        }

        [Fact]
        public async Task SendTriesAgainUntilABrokerThatWasDownComesUp()
        {
            string topic = NewTopic();
            // Nothing listens on this port yet, so the publisher's connect and first send attempts
            // fail.
            int port = StandIn.FreePort();
            var publisher = new MqttClientWrapper("127.0.0.1", port, "test-" + Guid.NewGuid().ToString("N"), null);
            await publisher.InitializeAndConnectAsync();
            // The send is started but not awaited: it must keep trying while no broker is up, and
            // is awaited only once the broker and a subscriber exist.
            Task send = publisher.SendMessageAsync("test", topic, "Text", "late");

            using (Process broker = Process.Start("mosquitto", "-p " + port))
            {
                try
                {
                    // The broker is started by its process name and takes a moment to open the
                    // port.
                    Assert.True(Wait.Until(() => StandIn.Listens(port), 5));
                    var subscriber = new MqttClientWrapper("127.0.0.1", port, "test-" + Guid.NewGuid().ToString("N"), null);
                    await subscriber.InitializeAndConnectAsync();
                    string received = null;
                    // The handler is attached before subscribing, so a message delivered right
                    // after the subscription is not missed.
                    subscriber.OnMessageReceived += (time, t, text) => received = text;
                    subscriber.SubscribeMessage(topic);

                    await send;
                    Assert.True(Wait.Until(() => received == "late", 5));
                }
                finally
                {
                    // Killing in finally keeps a failed assertion from leaving the broker process
                    // running on that port.
                    broker.Kill();
                }
            }
        }
    }
}
