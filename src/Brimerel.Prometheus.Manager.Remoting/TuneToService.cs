/*
 * Publishes a service to local client programs over .NET Remoting and withdraws it again.
 * GetServer wraps the service in a Forwarder, registers a uniquely named TCP server channel bound
 * to loopback, marshals the forwarder under a fixed URI and returns an instance holding the
 * channel, the forwarder and the URL. On any failure it tears down what was built and returns an
 * instance with no channel names. Dispose disconnects the forwarder first, then stops and
 * unregisters the channel on a separate thread; clearing both fields lets it run more than once.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Com;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// The service's endpoint for client programs: publishes an <see cref="IService"/> on a loopback
    /// TCP channel at <see cref="Constants.RemotingPort"/>.
    /// </summary>
    public sealed class TuneToService : IDisposable
    {
        private TuneToService(TcpServerChannel channel, Forwarder forwarder, string[] channelNames)
        {
            m_channel = channel;
            m_forwarder = forwarder;
            m_channelNames = channelNames;
        }

        /// <summary>
        /// Publish the service. When the port or the name is taken, the result has no channel names.
        /// </summary>
        public static TuneToService GetServer(IService service)
        {
            TcpServerChannel channel = null;
            Forwarder forwarder = new Forwarder(service);
            try
            {
                Hashtable properties = new Hashtable();
                // The GUID suffix keeps the channel name unique in the process, because
                // registering a second channel under a name already taken throws.
                properties["name"] = "ExactiveService" + Guid.NewGuid().ToString("N");
                properties["port"] = Constants.RemotingPort;
                properties["bindTo"] = "127.0.0.1";
                // Low type filtering limits which types the binary formatter will deserialize from
                // incoming calls.
                channel = new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low });
                ChannelServices.RegisterChannel(channel, false);
                RemotingServices.Marshal(forwarder, ObjectUri, typeof(IService));
                return new TuneToService(channel, forwarder,
                    new string[] { "tcp://127.0.0.1:" + Constants.RemotingPort + "/" + ObjectUri });
            }
            catch (Exception)
            {
                // The channel is null if its constructor threw. Disposing with no forwarder only
                // stops the channel, and the unregister step checks registration first.
                new TuneToService(channel, null, null).Dispose();
                // An empty array rather than null lets callers iterate ChannelNames without a
                // check.
                return new TuneToService(null, null, new string[0]);
            }
        }

        /// <summary>
        /// The URLs client programs may use.
        /// </summary>
        public string[] ChannelNames
        {
            get { return m_channelNames; }
        }

        /// <summary>
        /// Stop publishing the service.
        /// </summary>
        public void Dispose()
        {
            if (m_forwarder != null)
            {
                RemotingServices.Disconnect(m_forwarder);
                m_forwarder = null;
            }
            if (m_channel != null)
            {
                // Under Mono a stopping channel aborts its pool threads. A call that came in through the
                // channel and stops it lets another thread stop it, and goes on when it is aborted.
                Thread stopping = new Thread(() =>
                {
                    m_channel.StopListening(null);
                    // The channel is unregistered only if it is registered; a RegisterChannel that
                    // failed in GetServer leaves it unregistered.
                    if (ChannelServices.GetChannel(m_channel.ChannelName) != null)
                    {
                        ChannelServices.UnregisterChannel(m_channel);
                    }
                });
                stopping.Start();
                try
                {
                    stopping.Join();
                }
                catch (ThreadAbortException)
                {
                    // Cancels the abort of this thread and waits again, so the caller goes on once
                    // the stopping thread has finished.
                    Thread.ResetAbort();
                    stopping.Join();
                }
                // Cleared only after the join, because the stopping thread reads m_channel.
                m_channel = null;
            }
        }

        /// <summary>
        /// The published object: forwards every call to the service.
        /// </summary>
        private sealed class Forwarder : MarshalByRefObject, IService
        {
            public Forwarder(IService service)
            {
                m_service = service;
            }

            /// <summary>
            /// A null lease means an infinite lifetime, so the published forwarder is not
            /// disconnected while clients stay idle.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }

            /// <summary>
            /// Each member passes its arguments unchanged to the wrapped service and returns its
            /// result; Dispose disconnects this object, not the service.
            /// </summary>
            public bool NopService(Guid guid)
            {
                return m_service.NopService(guid);
            }

            public bool GoodBye(Guid guid)
            {
                return m_service.GoodBye(guid);
            }

            public bool Hello(Guid guid, string[] clientConnect, CallerInfo callerInfo)
            {
                return m_service.Hello(guid, clientConnect, callerInfo);
            }

            public bool Subscribe(int id, ControlTreeSubscriber[] watchList)
            {
                return m_service.Subscribe(id, watchList);
            }

            public bool Unsubscribe(int id, ControlTreeSubscriber[] watchList)
            {
                return m_service.Unsubscribe(id, watchList);
            }

            public bool RequestContextMenu(int id, ControlTreeSubscriber node)
            {
                return m_service.RequestContextMenu(id, node);
            }

            public bool ExecuteContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem item, string argument,
                PropagationContext propagationContext)
            {
                return m_service.ExecuteContextMenu(id, node, item, argument, propagationContext);
            }

            public ServicedCommand Service(ServicedInstrumentCommand command)
            {
                return m_service.Service(command);
            }

            public ServicedCommand Service(ServicedCoreCommand command)
            {
                return m_service.Service(command);
            }

            private readonly IService m_service;
        }

        private const string ObjectUri = "ExactiveService";
        private TcpServerChannel m_channel;
        private Forwarder m_forwarder;
        private readonly string[] m_channelNames;
    }
}
