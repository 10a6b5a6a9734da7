/*
 * Tests the remoting link between client programs and the service, in both directions.
 * Client.Publish makes one loopback TCP channel per application domain and marshals each callback
 * object under a new URI, so the service can call a Tune back. Tune turns each callback into a
 * text in a blocking queue, and the test thread waits on that queue with a 10 s timeout.
 * FakeService takes the service's place once the shared service (DispatchTests.Service) is
 * stopped, and Caller calls it from another application domain. All of these tests run in the
 * Remoting collection and share its registry fixture.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Brimerel.Prometheus;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Com;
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
        [Fact]
        public void ServiceCallsClientBackUntilItHasGone()
        {
            Tune tune = new Tune();
            System.Collections.Generic.List<string> failures = new System.Collections.Generic.List<string>();
            // The first URL names a port where nothing listens, so the client has to go on to the
            // second, the Tune published on the test channel. The handler's second argument is
            // what the last assert matches: NopTune and then Death.
            ServiceToTune client = ServiceToTune.CreateClient(tune.Guid, new[] { "tcp://127.0.0.1:1/nobody", Client.Publish(tune) },
                (e, location) => failures.Add(location));
            // Tune queues only the message text, and Take blocks until the callback has put it
            // there.
            client.Log(5, 1, "Exactive", "hello client", 7, true, CallerInfo.Current);
            Assert.Equal("hello client", tune.Calls.Take());
            Assert.False(client.Error);

            // Disconnecting the Tune makes the next callback fail. The client records this in
            // Error and Exception rather than throwing, and the handler gets "Death".
            RemotingServices.Disconnect(tune);
            client.Death(5);
            Assert.True(client.Error);
            Assert.NotNull(client.Exception);
            Assert.Equal(new[] { "NopTune", "Death" }, failures);
        }

        [Fact]
        public void PublishedServiceIsReachedAndItsTakenPortGivesNoChannelNames()
        {
            // A random guid is answered with false, which shows the shared service is published
            // and answers calls.
            Assert.False(DispatchTests.Service.NopService(Guid.NewGuid()));
            // The shared service already holds the remoting port, so a second server gets no
            // channel and its ChannelNames is empty.
            using (TuneToService second = TuneToService.GetServer(new FakeService()))
            {
                Assert.Empty(second.ChannelNames);
            }
        }

        [Fact]
        public void CallThatStopsThePublishedServiceReturns()
        {
            // Service and client each in a domain of their own, as in their own programs.
            DispatchTests.Stop();
            // Both domains copy the test domain's setup, so they can load the test assembly and
            // create FakeService and Caller.
            AppDomain service = AppDomain.CreateDomain("Service", null, AppDomain.CurrentDomain.SetupInformation);
            AppDomain client = AppDomain.CreateDomain("Client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                ((FakeService)service.CreateInstanceAndUnwrap(typeof(FakeService).Assembly.FullName, typeof(FakeService).FullName)).Publish();
                Caller caller = (Caller)client.CreateInstanceAndUnwrap(typeof(Caller).Assembly.FullName, typeof(Caller).FullName);
                // FakeService disposes its own server while this call is still running. The call
                // must still return true, and afterwards nothing may listen on the remoting port.
                Assert.True(caller.GoodBye("tcp://127.0.0.1:" + Constants.RemotingPort + "/ExactiveService"));
                Assert.False(DispatchTests.Listens(Constants.RemotingPort));
            }
            finally
            {
                // Unloading is in the finally block so that both domains go away even when an
                // assert fails.
                AppDomain.Unload(client);
                AppDomain.Unload(service);
            }
        }

        /// <summary>
        /// A client program that says GoodBye.
        /// </summary>
        private class Caller : MarshalByRefObject
        {
            /// <summary>
            /// GetObject only builds a proxy for the URL. The connection is made when GoodBye is
            /// called, from the client domain, with Guid.Empty as the guid.
            /// </summary>
            public bool GoodBye(string url) => ((IService)Activator.GetObject(typeof(IService), url)).GoodBye(Guid.Empty);
        }

        /// <summary>
        /// The side of a client program: a channel for the callbacks of the service.
        /// </summary>
        internal static class Client
        {
            /// <summary>
            /// Returns a URL by which the service can call the callback. Under the lock, the
            /// channel is made once per domain. Port 0 lets the system pick a free port, and bindTo
            /// keeps the channel on the loopback address. The Full filter level lets the server
            /// sink deserialize object references that arrive in calls.
            /// </summary>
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
                // Each callback gets its own 32-hex-digit URI, so several Tunes can share the one
                // channel.
                string uri = Guid.NewGuid().ToString("N");
                RemotingServices.Marshal(callback, uri);
                return s_channel.GetUrlsForUri(uri)[0].Replace("localhost", "127.0.0.1");
            }

            private static readonly object s_lock = new object();
            /// <summary>
            /// Null until the first Publish; every later call in the domain uses it.
            /// </summary>
            private static TcpChannel s_channel;
        }

        /// <summary>
        /// A service that, once published, stops publishing itself at GoodBye; it is reached by nothing else.
        /// </summary>
        private class FakeService : MarshalByRefObject, IService
        {
            /// <summary>
            /// Set by Publish, and GoodBye disposes it, so Publish has to run first.
            /// </summary>
            private TuneToService m_server;

            /// <summary>
            /// Run only after the shared service has stopped, so that this server can take the
            /// remoting port.
            /// </summary>
            public void Publish() => m_server = TuneToService.GetServer(this);
            public bool GoodBye(Guid guid)
            {
                // Stopping the publishing from inside a remoted call; the test checks that the
                // reply still reaches the caller.
                m_server.Dispose();
                return true;
            }
            /// <summary>
            /// The tests use none of the other IService members, and each of them throws.
            /// </summary>
            public bool Hello(Guid guid, string[] clientConnect, CallerInfo callerInfo) => throw new NotSupportedException();
            public bool NopService(Guid guid) => throw new NotSupportedException();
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
            /// <summary>
            /// Identifies this client to the service. NopTune answers true only for this value, and
            /// GoodBye takes it.
            /// </summary>
            public readonly Guid Guid = Guid.NewGuid();
            /// <summary>
            /// Filled by the service's callback threads and drained by the test thread, which waits
            /// on it through TryTake.
            /// </summary>
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public readonly BlockingCollection<IdInstrumentSettings> Gains = new BlockingCollection<IdInstrumentSettings>();

            /// <summary>
            /// With a null lease, the marshaled object stays alive for the life of the domain,
            /// however long a test waits between callbacks.
            /// </summary>
            public override object InitializeLifetimeService() => null;

            /// <summary>
            /// The InstrumentGain of the instrument with this instrument directory, within 10 s.
            /// </summary>
            public IdInstrumentSettings Gain(string instrumentPath)
            {
                IdInstrumentSettings settings;
                // Each TryTake waits up to 10 s. Settings for other instrument paths are taken and
                // dropped, so later calls can't find them.
                while (Gains.TryTake(out settings, 10000))
                {
                    if (settings.InstrumentPath == instrumentPath)
                    {
                        return settings;
                    }
                }
                throw new TimeoutException("InstrumentGain " + instrumentPath);
            }

            /// <summary>
            /// Wait for a call that starts with each of the texts, in any order, within 10 s each.
            /// </summary>
            public void WaitFor(params string[] starts)
            {
                List<string> missing = new List<string>(starts);
                string call;
                // Each taken call removes every start it begins with, so one call can satisfy
                // several texts, and calls that match nothing are lost. If a wait times out, the
                // loop ends and the assert lists the texts still missing. Example: for starts
                // {"Connect", "TreeData"}, the calls "TreeData x" and "Connect a 1/1" empty the
                // list in two takes.
                while (missing.Count > 0 && Calls.TryTake(out call, 10000))
                {
                    missing.RemoveAll(start => call.StartsWith(start));
                }
                Assert.Empty(missing);
            }

            /// <summary>
            /// The next call that starts with the text, within 10 s; earlier other calls are dropped.
            /// </summary>
            public string Next(string start)
            {
                string call;
                // Calls that don't match are taken and lost. Only a 10 s gap with no call ends the
                // loop, not the total time.
                while (Calls.TryTake(out call, 10000))
                {
                    if (call.StartsWith(start))
                    {
                        return call;
                    }
                }
                throw new TimeoutException(start);
            }

            public bool NopTune(Guid guid) => guid == Guid;
            public void Log(int id, long creationTime, string instrumentName, string message, int messageClass, bool instrumentGenerated, CallerInfo callerInfo) => Calls.Add(message);
            public void BootpAddressRange(string addressRange) => Calls.Add("BootpAddressRange " + addressRange);
            public void InstrumentLoss(int id) => Calls.Add("InstrumentLoss " + id);
            public void InstrumentGain(IdInstrumentSettings settings) => Gains.Add(settings);
            public void Death(int id) => Calls.Add("Death " + id);
            /// <summary>
            /// WaitFor and Next match on these texts. For example, instrument "a" with 2
            /// connections in all and 1 control connection gives "Connect a 2/1".
            /// </summary>
            public void Connect(int id, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress, int allConnections, int controlConnections) => Calls.Add("Connect " + instrumentName + " " + allConnections + "/" + controlConnections);
            /// <summary>
            /// The values are joined with commas after the subscriber, so a single value gives no
            /// comma.
            /// </summary>
            public void TreeData(int id, ControlSubscriber subscriber, ControlTreeData[] dataList) => Calls.Add("TreeData " + subscriber + " " + string.Join(",", dataList.Select(data => data.Value)));
            public void TreeStructure(int id, ControlSubscriber subscriber, ControlTreeStructure[] structureList) => Calls.Add("TreeStructure " + subscriber + " " + string.Join(",", structureList.Select(structure => structure.NodeName)));
            public void DisplayContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem[] contextList) => Calls.Add("DisplayContextMenu " + node.Subscriber + " " + string.Join(",", contextList.Select(item => item.Name)));
            public void StartAcquisition(int id, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName) => Calls.Add("StartAcquisition " + trueRawFileName);
            public void ScanDone(int id, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList) => Calls.Add("ScanDone " + chunkList.Length);
            public void AnalogTraces(int id, string traceinfo) => Calls.Add("AnalogTraces " + traceinfo);
            public void EndAcquisition(int id) => Calls.Add("EndAcquisition");
        }
    }
}
