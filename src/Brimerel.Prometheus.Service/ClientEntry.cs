/*
 * Keeps one tune app client's two-way mapping between its own control subscribers and service-side
 * subscribers, and relays instrument events to that client's transport. ToService creates or
 * reuses a pooled service subscriber for a tune subscriber and records the pair in both
 * directions, plus the instrument id it was last used with. ToTune translates back, and tree and
 * menu events whose subscriber has no mapping are dropped. InstrumentLoss and Death delete every
 * mapping for that instrument before they notify the client. Each relay method rewrites the server
 * id with Id.Merge(serverId, ClientId), and does nothing once Dispose has cleared the transport.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Remoting;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Represents an entry for a tune app in the tune apps list.
    /// Maps between the global and client private data subscribers.
    /// </summary>
    class ClientEntry : IDisposable
    {
        #region variables
        /// <summary>
        /// Our access to the tune app.
        /// </summary>
        ServiceToTune m_transport;
        /// <summary>
        /// The subscribers pool.
        /// </summary>
        SubscriberPool m_pool;
        /// <summary>
        /// The client ID of this tune app entry.
        /// </summary>
        ushort m_clientId;
        /// <summary>
        /// Map of tune app subscribers to global subscribers.
        /// </summary>
        Dictionary<ControlSubscriber, ControlSubscriber> m_tuneToService;
        /// <summary>
        /// Map of global subscribers to tune app subscribers.
        /// </summary>
        Dictionary<ControlSubscriber, ControlSubscriber> m_serviceToTune;
        /// <summary>
        /// Map of global subscribers to instrument ids.
        /// </summary>
        Dictionary<ControlSubscriber, int> m_serviceToInstrument;
        /// <summary>
        /// Caller info for the tune app.
        /// </summary>
        CallerInfo m_callerInfo;
        /// <summary>
        /// The disposed flag.
        /// </summary>
        int m_disposed;
        #endregion

        #region c'tor/d'tor
        /// <summary>
        /// Inits a new instance of the ClientEntry class.
        /// </summary>
        internal ClientEntry(ServiceToTune transport, SubscriberPool pool, ushort clientId, CallerInfo callerInfo)
        {
            // The three maps start empty and only ToService adds entries; 101 is just their
            // starting capacity.
            m_pool = pool;
            m_transport = transport;
            m_clientId = clientId;
            m_callerInfo = callerInfo;
            m_tuneToService = new Dictionary<ControlSubscriber, ControlSubscriber>(101);
            m_serviceToTune = new Dictionary<ControlSubscriber, ControlSubscriber>(101);
            m_serviceToInstrument = new Dictionary<ControlSubscriber, int>(101);
        }
        /// <summary>
        /// Finalizer; releases the transport.
        /// </summary>
        ~ClientEntry()
        {
            // Setting the flag makes Disposed report true; Dispose(false) releases only the
            // transport and leaves the dictionaries alone, since other managed objects may already
            // be finalized.
            m_disposed = 1;
            Dispose(false);
        }
        /// <summary>
        /// Protected dispose method that implements a dispose pattern.
        /// </summary>
        protected void Dispose(bool disposeEvenManagedStuff)
        {
            // The field is nulled before the old transport is disposed, so relay methods that read
            // Transport from here on see null and skip their call; exceptions from the transport's
            // Dispose are swallowed so the map cleanup still runs.
            ServiceToTune transport = Transport;
            m_transport = null;
            if (transport != null)
            {
                try { transport.Dispose(); }
                catch { }
                transport = null;
            }
            if (disposeEvenManagedStuff)
            {
                // we go around managing the dictionaries before doing the clear
                // this is so that the subscribers go back to the pool in an orderly way
                // Also, the weird copy happens since we cannot change the collection while enumerating it
                try
                {
                    ControlSubscriber[] subscriberList = new ControlSubscriber[m_serviceToTune.Count];
                    m_serviceToTune.Keys.CopyTo(subscriberList, 0);
                    foreach (ControlSubscriber subscriber in subscriberList)
                        DeleteSubscriber(subscriber);
                }
                catch { }
                // These Clear calls also empty entries left behind if the per-subscriber loop
                // above threw part way through.
                m_serviceToTune.Clear();
                m_callerInfo = null;
                m_tuneToService.Clear();
                m_serviceToInstrument.Clear();
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets whether the object is disposed.
        /// </summary>
        public bool Disposed
        {
            get
            {
                // Any nonzero value counts as disposed; both Dispose() and the finalizer set it to
                // 1.
                return m_disposed != 0;
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Deletes the mapping regarding this particular subscriber.
        /// </summary>
        /// <param name="subscriber">The subscriber.</param>
        internal void DeleteSubscriber(ControlSubscriber subscriber)
        {
            // A null key would make the dictionary lookups throw, so it is only logged in debug
            // output and ignored.
            if (subscriber == null)
            {
                System.Diagnostics.Debug.WriteLine("Deleting a null subscriber...");
                return;
            }
            ControlSubscriber tuneSubscriber;
            // The reverse entry is keyed by the tune subscriber, so it must be looked up here
            // before the forward entry is removed; an unmapped subscriber makes all three removals
            // no-ops.
            if (m_serviceToTune.TryGetValue(subscriber, out tuneSubscriber))
                m_tuneToService.Remove(tuneSubscriber);
            m_serviceToTune.Remove(subscriber);
            m_serviceToInstrument.Remove(subscriber);
        }

        /// <summary>
        /// Deletes the mapping regarding the specified instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        internal void DeleteInstrument(int instrument)
        {
            // Matches are collected first because DeleteSubscriber removes from
            // m_serviceToInstrument, which is being enumerated. Example: {A→5, B→7, C→5} with
            // instrument 5 removes A and C and keeps B.
            List<ControlSubscriber> subscriberList = new List<ControlSubscriber>();
            foreach (ControlSubscriber subscriber in m_serviceToInstrument.Keys)
            {
                if (m_serviceToInstrument[subscriber] == instrument)
                    subscriberList.Add(subscriber);
            }
            foreach (ControlSubscriber subscriber in subscriberList)
                DeleteSubscriber(subscriber);
        }

        /// <summary>
        /// Implement IDispose.
        /// </summary>
        public void Dispose()
        {
            // Exchange sets the flag and returns the old value in one step, so only the first
            // caller, even under concurrent calls, runs the cleanup; every later call returns at
            // once.
            if (System.Threading.Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;
            Dispose(true);
            // The managed cleanup has already run, so the finalizer is skipped.
            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region implement ClientEntry
        internal ServiceToTune Transport { get { return m_transport; } }
        internal ushort ClientId { get { return m_clientId; } }
        internal CallerInfo CallerInfo { get { return m_callerInfo; } }
        internal string Signature
        {
            get
            {
                return CallerInfo.ToString();
            }
        }

        /// <summary>
        /// A known tune subscriber returns its existing service subscriber with isNew false, and
        /// its instrument id is overwritten, so the last call wins. Otherwise a new subscriber is
        /// taken from the pool, entered in both maps, and isNew is true. Example: a first call with
        /// (S, 3) creates P and maps S↔P, P→3; a second call with (S, 4) returns P and sets P→4.
        /// </summary>
        internal ControlSubscriber ToService(ControlSubscriber subscriber, int instrumentId, out bool isNew)
        {
            ControlSubscriber newSubscriber;
            if (m_tuneToService.TryGetValue(subscriber, out newSubscriber))
            {
                isNew = false;
                m_serviceToInstrument[newSubscriber] = instrumentId;
                return newSubscriber;
            }
            isNew = true;
            newSubscriber = m_pool.CreateSubscriber();
            m_tuneToService.Add(subscriber, newSubscriber);
            m_serviceToTune.Add(newSubscriber, subscriber);
            m_serviceToInstrument[newSubscriber] = instrumentId;
            return newSubscriber;
        }

        /// <summary>
        /// Returns null for a service subscriber that was never mapped or has since been deleted;
        /// the tree and menu relays use that to drop the event.
        /// </summary>
        internal ControlSubscriber ToTune(ControlSubscriber subscriber)
        {
            ControlSubscriber result;
            return (m_serviceToTune.TryGetValue(subscriber, out result) ? result : null);
        }

        #endregion
        #region implement ServiceToTune interface
        public void BootpAddressRange(string addressRange)
        {
            // The transport is copied to a local so that a concurrent Dispose nulling the field
            // between the check and the call cannot cause a null dereference.
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.BootpAddressRange(addressRange);
        }

        public void InstrumentLoss(int serverId)
        {
            // Mappings for the lost instrument are removed before the client is told, so later
            // tree events for its subscribers find no mapping.
            DeleteInstrument(serverId);
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.InstrumentLoss(Id.Merge(serverId, ClientId));
        }

        public void InstrumentGain(IIdInstrumentSettings settings)
        {
            ServiceToTune transport = Transport;
            if (transport != null)
            {
                // A new settings object is built from the incoming one and only its Id is set to
                // the merged value; the settings passed in are left as they are.
                IdInstrumentSettings newSettings = new IdInstrumentSettings(settings);
                newSettings.Id = Id.Merge(settings.ServerId, ClientId);
                transport.InstrumentGain(newSettings);
            }
        }

        public void Death(int serverId)
        {
            // A server death is handled like an instrument loss: its mappings are deleted, then
            // the client is notified with the merged id.
            DeleteInstrument(serverId);
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.Death(Id.Merge(serverId, ClientId));
        }

        public void Connect(int serverId, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress, int allConnections, int controlConnections)
        {
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.Connect(Id.Merge(serverId, ClientId), instrumentName, instrumentVersion, instrumentAddress, allConnections, controlConnections);
        }

        public void Log(int serverId, long creationTime, string instrumentName, string message, MessageClass messageClass, bool instrumentGenerated, CallerInfo callerInfo)
        {
            ServiceToTune transport = Transport;
            // The enum is passed on as its integer value; every other argument goes through
            // unchanged.
            if (transport != null)
                transport.Log(Id.Merge(serverId, ClientId), creationTime, instrumentName, message, (int)messageClass, instrumentGenerated, callerInfo);
        }

        public bool NopTune(Guid guid)
        {
            ServiceToTune transport = Transport;
            // Returns false when the transport has been released; otherwise the transport is
            // called with its own Guid, not with the guid argument.
            return transport != null && transport.NopTune(transport.Guid);
        }

        public void TreeData(int serverId, ControlSubscriber subscriber, ControlTreeData[] dataList)
        {
            ControlSubscriber newSubscriber;
            // The service-side subscriber is swapped for the tune app's own subscriber; if there
            // is no mapping, the data is not forwarded.
            if ((newSubscriber = ToTune(subscriber)) == null)
                return;
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.TreeData(Id.Merge(serverId, ClientId), newSubscriber, dataList);
        }

        public void TreeStructure(int serverId, ControlSubscriber subscriber, ControlTreeStructure[] structureList)
        {
            ControlSubscriber newSubscriber;
            if ((newSubscriber = ToTune(subscriber)) == null)
                return;
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.TreeStructure(Id.Merge(serverId, ClientId), newSubscriber, structureList);
        }

        public void DisplayContextMenu(int serverId, ControlTreeSubscriber node, ControlTreeContextItem[] contextList)
        {
            ControlSubscriber newSubscriber;
            // Only the subscriber inside the node is translated; a new ControlTreeSubscriber pairs
            // the tune subscriber with the original node.
            if ((newSubscriber = ToTune(node.Subscriber)) == null)
                return;
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.DisplayContextMenu(Id.Merge(serverId, ClientId), new ControlTreeSubscriber(newSubscriber, node.Node), contextList);
        }

        public void StartAcquisition(int serverId, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName)
        {
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.StartAcquisition(Id.Merge(serverId, ClientId), initString, tuneData, trailer, statusLog, trueRawFileName);
        }

        public void ScanDone(int serverId, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList)
        {
            // The shared memory name, size and chunk list are passed on unchanged; only the server
            // id is rewritten.
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.ScanDone(Id.Merge(serverId, ClientId), sharedMemoryName, sharedMemorySize, chunkList);
        }

        public void AnalogTraces(int serverId, string traceinfo)
        {
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.AnalogTraces(Id.Merge(serverId, ClientId), traceinfo);
        }

        public void EndAcquisition(int serverId)
        {
            ServiceToTune transport = Transport;
            if (transport != null)
                transport.EndAcquisition(Id.Merge(serverId, ClientId));
        }
        #endregion
    }
}
