using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Brimerel.Prometheus;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Remoting;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// Client programs reach the service over remoting, and the service calls them back.
    /// </summary>
    [Collection("Remoting")]
    public class RemotingTests
    {
        public RemotingTests()
        {
            DispatchTests.Release();
        }

        [Fact]
        public void ClientReachesServiceAndIsCalledBack()
        {
            FakeService service = new FakeService();
            using (TuneToService server = TuneToService.GetServer(service))
            {
                Assert.Single(server.ChannelNames);
                Tune tune = new Tune();
                string url = Client.Publish(tune);
                IService proxy = (IService)Activator.GetObject(typeof(IService), server.ChannelNames[0]);

                Assert.True(proxy.Hello(tune.Guid, new[] { "tcp://127.0.0.1:1/nobody", url }, CallerInfo.Current));
                service.Client.Log(5, 1, "Exactive", "hello client", 7, true, CallerInfo.Current);
                Assert.Equal("hello client", tune.Calls.Take());
                Assert.False(service.Client.Error);

                RemotingServices.Disconnect(tune);
                service.Client.Death(5);
                Assert.True(service.Client.Error);
                Assert.NotNull(service.Client.Exception);
                Assert.Equal(new[] { "NopTune", "Death" }, service.Failures.ToArray());
            }
        }

        [Fact]
        public void TakenPortGivesNoChannelNames()
        {
            using (TuneToService first = TuneToService.GetServer(new FakeService()))
            using (TuneToService second = TuneToService.GetServer(new FakeService()))
            {
                Assert.Single(first.ChannelNames);
                Assert.Empty(second.ChannelNames);
            }
        }

        /// <summary>
        /// The side of a client program: a channel for the callbacks of the service.
        /// </summary>
        internal static class Client
        {
            public static string Publish(MarshalByRefObject callback)
            {
                lock (s_lock)
                {
                    if (s_channel == null)
                    {
                        Hashtable properties = new Hashtable();
                        properties["name"] = "TestClient";
                        properties["port"] = 0;
                        properties["bindTo"] = "127.0.0.1";
                        s_channel = new TcpChannel(properties, null, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full });
                        ChannelServices.RegisterChannel(s_channel, false);
                    }
                }
                string uri = Guid.NewGuid().ToString("N");
                RemotingServices.Marshal(callback, uri);
                return s_channel.GetUrlsForUri(uri)[0].Replace("localhost", "127.0.0.1");
            }

            private static readonly object s_lock = new object();
            private static TcpChannel s_channel;
        }

        /// <summary>
        /// Does on Hello what the dispatcher does: connects to the client's callback object.
        /// </summary>
        private class FakeService : IService
        {
            public ServiceToTune Client;
            public readonly BlockingCollection<string> Failures = new BlockingCollection<string>();

            public bool Hello(Guid guid, string[] clientConnect, CallerInfo callerInfo)
            {
                Client = ServiceToTune.CreateClient(guid, clientConnect, (e, location) => Failures.Add(location));
                return Client != null;
            }

            public bool NopService(Guid guid) => throw new NotSupportedException();
            public bool GoodBye(Guid guid) => throw new NotSupportedException();
            public bool Subscribe(int id, ControlTreeSubscriber[] watchList) => throw new NotSupportedException();
            public bool Unsubscribe(int id, ControlTreeSubscriber[] watchList) => throw new NotSupportedException();
            public bool RequestContextMenu(int id, ControlTreeSubscriber node) => throw new NotSupportedException();
            public bool ExecuteContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem item, string argument, PropagationContext propagationContext) => throw new NotSupportedException();
            public ServicedCommand Service(ServicedInstrumentCommand command) => throw new NotSupportedException();
            public ServicedCommand Service(ServicedCoreCommand command) => throw new NotSupportedException();
        }

        /// <summary>
        /// A client program's callback object; it records the log texts.
        /// </summary>
        internal class Tune : MarshalByRefObject, ITune
        {
            public readonly Guid Guid = Guid.NewGuid();
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public readonly BlockingCollection<IdInstrumentSettings> Gains = new BlockingCollection<IdInstrumentSettings>();

            public override object InitializeLifetimeService() => null;

            /// <summary>
            /// The next call that starts with the text, within 10 s; earlier other calls are dropped.
            /// </summary>
            public string Next(string start)
            {
                string call;
                while (Calls.TryTake(out call, 10000))
                {
                    if (call.StartsWith(start))
                    {
                        return call;
                    }
                }
                throw new TimeoutException(start);
            }

            /// <summary>
            /// The next InstrumentGain of the instrument with this path, within 10 s each; gains of others are dropped.
            /// </summary>
            public IdInstrumentSettings Gain(string instrumentPath)
            {
                IdInstrumentSettings settings;
                do
                {
                    Assert.True(Gains.TryTake(out settings, 10000), "InstrumentGain");
                } while (settings.InstrumentPath != instrumentPath);
                return settings;
            }

            public bool NopTune(Guid guid) => guid == Guid;
            public void Log(int id, long creationTime, string instrumentName, string message, int messageClass, bool instrumentGenerated, CallerInfo callerInfo) => Calls.Add(message);
            public void BootpAddressRange(string addressRange) => Calls.Add("BootpAddressRange " + addressRange);
            public void InstrumentLoss(int id) => Calls.Add("InstrumentLoss " + id);
            public void InstrumentGain(IdInstrumentSettings settings) => Gains.Add(settings);
            public void Death(int id) => Calls.Add("Death " + id);
            public void Connect(int id, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress, int allConnections, int controlConnections) => Calls.Add("Connect " + instrumentName);
            public void TreeData(int id, ControlSubscriber subscriber, ControlTreeData[] dataList) => Calls.Add("TreeData " + dataList.Length);
            public void TreeStructure(int id, ControlSubscriber subscriber, ControlTreeStructure[] structureList) => Calls.Add("TreeStructure " + structureList.Length);
            public void DisplayContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem[] contextList) => Calls.Add("DisplayContextMenu " + contextList.Length);
            public void StartAcquisition(int id, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName) => Calls.Add("StartAcquisition " + trueRawFileName);
            public void ScanDone(int id, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList) => Calls.Add("ScanDone " + chunkList.Length);
            public void AnalogTraces(int id, string traceinfo) => Calls.Add("AnalogTraces " + traceinfo);
            public void EndAcquisition(int id) => Calls.Add("EndAcquisition");
        }
    }
}
