/*
 * Helpers shared by the tests: a collection that runs them one at a time, since they share the
 * broker on port 1883 and the PLC port; TestService to call the protected start and stop; StandIn
 * to run PlcStandIn.exe with a memory file it can rewrite while running; Subscriber to record what
 * the broker delivers; and Wait to poll for a condition. A test writes the memory with StandIn,
 * starts it, starts the service or a client, then polls Subscriber through Wait.Until.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WindowsService1.Tests
{
    /// <summary>
    /// Tests that start the PLC stand-in, the service or talk to the broker run one at a time.
    /// </summary>
    [CollectionDefinition("Broker", DisableParallelization = true)]
    public class BrokerCollection
    {
    }

    /// <summary>
    /// Service1 as the service host starts and stops it.
    /// </summary>
    public class TestService : Service1
    {
        /// <summary>
        /// OnStart and OnStop are protected on the service base class, so these public methods let
        /// the tests call them directly.
        /// </summary>
        public void StartService() => OnStart(new string[0]);

        public void StopService() => OnStop();
    }

    /// <summary>
    /// The PLC stand-in (stubs/PlcStandIn) in a process of its own, with a memory file of the test.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string _memoryFile = Path.GetTempFileName();
        private Process _process;

        public StandIn(int port, params string[] memory)
        {
            Port = port;
            Write(memory);
        }

        public int Port { get; }

        /// <summary>
        /// Port 0 lets the OS pick an unused port; the listener is stopped so the port is free
        /// again for the caller.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The memory is written whole to a sibling file and copied over, so the memory file is
        /// replaced by a finished file rather than written in place line by line.
        /// </summary>
        public void Write(params string[] memory)
        {
            string next = _memoryFile + ".next";
            File.WriteAllLines(next, memory);
            File.Copy(next, _memoryFile, true);
        }

        public StandIn Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlcStandIn.exe");
            string args = $"{Port} \"{_memoryFile}\"";
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Outside Windows the exe runs through mono with its path as the first argument.
            _process = Process.Start(new ProcessStartInfo(windows ? exe : "mono", windows ? args : $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.True(Wait.Until(() => Listens(Port), 20), "PLC stand-in did not start");
            return this;
        }

        public static bool Listens(int port)
        {
            try
            {
                // Opens a real connection and closes it at once; a refused connection raises
                // SocketException and means nothing listens.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Stop()
        {
            if (_process == null) return;
            _process.Kill();
            // Waiting for exit frees the port before a later Start reuses it.
            _process.WaitForExit();
            _process = null;
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// Collects what arrives on the broker through the project's own MqttClientWrapper.
    /// </summary>
    public sealed class Subscriber
    {
        /// <summary>
        /// Topic and text pairs in arrival order; concurrent because the client's handler adds
        /// while the test reads.
        /// </summary>
        public readonly ConcurrentQueue<KeyValuePair<string, string>> Messages = new ConcurrentQueue<KeyValuePair<string, string>>();

        /// <summary>
        /// Each Subscriber gets its own client with a random ClientId, so it never drops another
        /// client's connection.
        /// </summary>
        public MqttClientWrapper Client { get; } = NewClient();

        public static MqttClientWrapper NewClient(string clientId = null)
        {
            return new MqttClientWrapper("127.0.0.1", 1883, clientId ?? "test-" + Guid.NewGuid().ToString("N"), null);
        }

        public static async Task<Subscriber> ConnectAsync(MqttClientWrapper.MessageFormat format, params string[] topics)
        {
            var subscriber = new Subscriber();
            await subscriber.Client.InitializeAndConnectAsync();
            // The handler is attached before subscribing, so nothing delivered right after a
            // subscription is missed.
            subscriber.Client.OnMessageReceived += (time, topic, text) => subscriber.Messages.Enqueue(new KeyValuePair<string, string>(topic, text));
            foreach (string topic in topics)
                subscriber.Client.SubscribeMessage(topic, format);
            return subscriber;
        }

        /// <summary>
        /// Returns a new list each call, so it can be indexed while messages keep arriving.
        /// </summary>
        public List<string> On(string topic) => Messages.Where(m => m.Key == topic).Select(m => m.Value).ToList();

        public void Clear()
        {
            // Empties the queue; a message arriving at the same moment may still be kept.
            while (Messages.TryDequeue(out _))
            {
            }
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls every 100 ms until seconds have passed, then checks once more, so a condition that
        /// turns true at the deadline still counts.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
