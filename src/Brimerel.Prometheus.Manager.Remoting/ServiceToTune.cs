using System;
using System.Collections;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Reports an exception of a call to a client program and where it happened.
    /// </summary>
    public delegate void RemotingErrorHandler(Exception exception, string location);

    /// <summary>
    /// The service's proxy to the callback object (<see cref="ITune"/>) of one client program. A call
    /// that fails sets <see cref="Error"/>, keeps the first exception, reports it and never throws;
    /// once in error, no further call is made.
    /// </summary>
    public sealed class ServiceToTune : IDisposable
    {
        private ServiceToTune(Guid guid, ITune tune, RemotingErrorHandler errorHandler)
        {
            m_guid = guid;
            m_tune = tune;
            m_errorHandler = errorHandler;
        }

        /// <summary>
        /// Connect to the callback object at the first of the URLs that answers; null when none does.
        /// </summary>
        public static ServiceToTune CreateClient(Guid guid, string[] clientConnect, RemotingErrorHandler errorHandler)
        {
            lock (s_lock)
            {
                if (s_channel == null)
                {
                    Hashtable properties = new Hashtable();
                    properties["name"] = "ExactiveServiceToTune";
                    properties["timeout"] = CallTimeout;
                    s_channel = new TcpClientChannel(properties, null);
                    ChannelServices.RegisterChannel(s_channel, false);
                }
            }
            foreach (string url in clientConnect ?? new string[0])
            {
                ServiceToTune client = new ServiceToTune(guid, (ITune)Activator.GetObject(typeof(ITune), url), errorHandler);
                if (client.NopTune(guid))
                {
                    return client;
                }
            }
            return null;
        }

        /// <summary>
        /// The GUID the client said Hello with.
        /// </summary>
        public Guid Guid
        {
            get { return m_guid; }
        }

        /// <summary>
        /// Whether a call failed; the client is then dropped.
        /// </summary>
        public bool Error
        {
            get { return m_error; }
            set { m_error = value; }
        }

        /// <summary>
        /// The first exception of a failed call.
        /// </summary>
        public Exception Exception
        {
            get { return m_exception; }
        }

        public void Dispose()
        {
            m_tune = null;
        }

        public void BootpAddressRange(string addressRange)
        {
            Call("BootpAddressRange", tune => tune.BootpAddressRange(addressRange));
        }

        public void InstrumentLoss(int id)
        {
            Call("InstrumentLoss", tune => tune.InstrumentLoss(id));
        }

        public void InstrumentGain(IdInstrumentSettings settings)
        {
            Call("InstrumentGain", tune => tune.InstrumentGain(settings));
        }

        public void Death(int id)
        {
            Call("Death", tune => tune.Death(id));
        }

        public void Connect(int id, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress,
            int allConnections, int controlConnections)
        {
            // a copy, since the framework's read-only addresses (IPAddress.Any, ...) cannot be serialized
            IPAddress address = instrumentAddress == null ? null : new IPAddress(instrumentAddress.GetAddressBytes());
            Call("Connect", tune => tune.Connect(id, instrumentName, instrumentVersion, address,
                allConnections, controlConnections));
        }

        public void Log(int id, long creationTime, string instrumentName, string message, int messageClass,
            bool instrumentGenerated, CallerInfo callerInfo)
        {
            Call("Log", tune => tune.Log(id, creationTime, instrumentName, message, messageClass, instrumentGenerated,
                callerInfo));
        }

        /// <summary>
        /// Ping the client; false when it does not answer or does not know the GUID.
        /// </summary>
        public bool NopTune(Guid guid)
        {
            bool known = false;
            Call("NopTune", tune => known = tune.NopTune(guid));
            return known;
        }

        public void TreeData(int id, ControlSubscriber subscriber, ControlTreeData[] dataList)
        {
            Call("TreeData", tune => tune.TreeData(id, subscriber, dataList));
        }

        public void TreeStructure(int id, ControlSubscriber subscriber, ControlTreeStructure[] structureList)
        {
            Call("TreeStructure", tune => tune.TreeStructure(id, subscriber, structureList));
        }

        public void DisplayContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem[] contextList)
        {
            Call("DisplayContextMenu", tune => tune.DisplayContextMenu(id, node, contextList));
        }

        public void StartAcquisition(int id, string initString, string tuneData, string trailer, string statusLog,
            string trueRawFileName)
        {
            Call("StartAcquisition", tune => tune.StartAcquisition(id, initString, tuneData, trailer, statusLog,
                trueRawFileName));
        }

        public void ScanDone(int id, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList)
        {
            Call("ScanDone", tune => tune.ScanDone(id, sharedMemoryName, sharedMemorySize, chunkList));
        }

        public void AnalogTraces(int id, string traceinfo)
        {
            Call("AnalogTraces", tune => tune.AnalogTraces(id, traceinfo));
        }

        public void EndAcquisition(int id)
        {
            Call("EndAcquisition", tune => tune.EndAcquisition(id));
        }

        private void Call(string location, Action<ITune> call)
        {
            ITune tune = m_tune;
            if (m_error || tune == null)
            {
                return;
            }
            try
            {
                call(tune);
            }
            catch (Exception e)
            {
                Interlocked.CompareExchange(ref m_exception, e, null);
                m_error = true;
                if (m_errorHandler != null)
                {
                    m_errorHandler(e, location);
                }
            }
        }

        private const int CallTimeout = 5000;
        private static readonly object s_lock = new object();
        private static TcpClientChannel s_channel;
        private readonly Guid m_guid;
        private readonly RemotingErrorHandler m_errorHandler;
        private volatile ITune m_tune;
        private volatile bool m_error;
        private Exception m_exception;
    }
}
