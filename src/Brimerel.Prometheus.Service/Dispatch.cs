using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime;
using System.Runtime.Remoting;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;

using Brimerel.Prometheus.FileIO.StandardPath;
using Brimerel.Prometheus.Cmd.Acquisition.ZeroNoise;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Device;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Licensing;
using Brimerel.Prometheus.Manager;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Client.OfflineConfiguration;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Manager.Remoting.Specific;
using Brimerel.Prometheus.Manager.Licensing;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Service.Database;
using Brimerel.Prometheus.Device.BreakpointScans;
using Brimerel.Prometheus.Device.FileTransfer;
using Brimerel.Prometheus.Device.QueryTableEntries;
using Brimerel.Prometheus.Manager.IP;
using Brimerel.Prometheus.IO.ZeroNoise;
using Brimerel.Prometheus.Com.LibDC;
using Brimerel.Prometheus.Cmd.Acquisition.Prepare;

namespace Brimerel.Prometheus.Service
{
	/////////////////////////////////////////////////////////////////////////////

	// The main service object
	class Dispatch : IService, IDisposable
	{
		private static Dispatch m_singleton;

		public bool Disposed
		{
			get
			{
				// VolatileRead lets timer and remoting threads see the flag set by Dispose or the
				// finalizer without taking m_lock.
				return Thread.VolatileRead(ref m_disposed) != 0;
			}
		}

		///////////////////////////////////////////////////////////////////////

		public void Dispose()
		{
			// Only the current singleton tears down. A repeat call, or a call on an instance that
			// is no longer m_singleton, returns at once.
			if (m_singleton != this)
			{
				return;
			}

			m_singleton = null;

			// Interlocked.Exchange lets teardown run at most once even if two threads pass the
			// singleton check together.
			if (Interlocked.Exchange(ref m_disposed, 1) != 0)
			{
				return;
			}

			Dispose(true);
			// Suppressed only after full teardown, so the finalizer never repeats Dispose(false).
			GC.SuppressFinalize(this);
		}

		///////////////////////////////////////////////////////////////////////

		// Returns the server object for the server id passed in. May return
		// null.
		private ServerEntry ServiceOf(int id)
		{
			lock (m_lock)
			{
				if (Disposed)
				{
					return null;
				}

				ServerEntry serviceEntry;

				if (m_serverIdToServiceEntry.TryGetValue(id, out serviceEntry))
				{
					return serviceEntry;
				}

				return null;
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Get the server and client objects out of a context id
		private Server ServerOf(int id, out ClientEntry client)
		{
			if (!Disposed)
			{
				ServerEntry serviceEntry = ServiceOf(Id.Server(id));

				if (serviceEntry != null)
				{
					Server server = serviceEntry.Server;
					// A died server is treated as absent, and client is then null too.
					if (server != null && !server.Died)
					{
						lock (m_lock)
						{
							// The client stays null if its id is unknown, even though the server
							// is returned. Callers check each separately.
							m_idToClient.TryGetValue(Id.Client(id), out client);
						}

						return server;
					}
				}
			}
			client = null;
			return null;
		}

		///////////////////////////////////////////////////////////////////////

		// Returns the server object for the server object passed in. May return
		// null.
		private ServerEntry ServiceOf(Server server)
		{
			lock (m_lock)
			{
				if (Disposed)
				{
					return null;
				}
			
				ServerEntry serviceEntry;

				// The map is null once teardown has run.
				if (m_serverToServiceEntry != null && m_serverToServiceEntry.TryGetValue(server, out serviceEntry))
				{
					return serviceEntry;
				}

				return null;
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Get the registry id to a server object
		private int IdOf(Server server)
		{
			ServerEntry serviceEntry = ServiceOf(server);
			if (serviceEntry != null)
			{
				return serviceEntry.RegistryId;
			}

			// -1 marks an unknown server or a disposed service. Every callback drops its event
			// when id < 0.
			return -1;
		}

		///////////////////////////////////////////////////////////////////////

		// Returns a list of all clients which need to be served
		private ClientEntry[] Clients()
		{
			// Lock all underlying data structures to make sure no one
			// changes in the middle
			lock (m_lock)
			{
				if (Disposed || m_clients.Count == 0)
				{
					return new ClientEntry[0];
				}

				// A snapshot lets callers call into clients without holding m_lock while Remove
				// changes m_clients.
				ClientEntry[] clients = new ClientEntry[m_clients.Keys.Count];
				m_clients.Keys.CopyTo(clients, 0);
				return clients;
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Post a message to all instrument servers. Used to simulate keystrokes.
		internal void MessageToAllClients(TextMessage msg)
		{
			List<Server> allServers = new List<Server>();

			lock (m_lock)
			{
				if (!Disposed)
				{
					try
					{
						// Keys are copied under the lock and servers are called outside it, so a
						// slow server does not hold m_lock.
						allServers.AddRange(m_serverToServiceEntry.Keys);
					}
					catch
					{
						// Misc. exceptions while we snapshot the set of instruments
					}
				}
			}

			foreach (Server server in allServers)
			{
				try
				{
					// One failing server does not stop the message reaching the rest.
					server.HandleTextMessage(msg);
				}
				catch
				{
					// Misc. exceptions while logging
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Must be called with m_lock locked!
		private void LockedRemove(ServerEntry entry, ClientEntry[] watchers, bool destroy)
		{
			// Order matters: both maps are cleared, then optional Delete, then watchers are told
			// of the loss, then the subscriber is freed. Modify and Reset pass destroy false.
			if (Disposed)
			{
				return;
			}

			m_serverIdToServiceEntry.Remove(entry.RegistryId);
			m_serverToServiceEntry.Remove(entry.Server);

			if (destroy)
				entry.Delete();

			foreach (ClientEntry client in watchers)
			{
				client.InstrumentLoss(entry.RegistryId);
			}
			if (entry.LocalSubscriber != null)
			{
				m_subscriberPool.DeleteSubscriber(entry.LocalSubscriber);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called when an instrument server is no longer in existence
		private void Remove(ServerEntry entry)
		{
			if (entry == null)
			{
				return;
			}

			// The static configuration is deleted before the client snapshot and the lock.
			m_instrumentStaticConfiguration.DeleteInstrument(entry.RegistryId);

			ClientEntry[] clients = Clients();

			lock (m_lock)
			{
				LockedRemove(entry, clients, true);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called when a client disappears
		private void Remove(ClientEntry client)
		{
			bool clientExists = false;

			lock (m_lock)
			{
				if (!Disposed)
				{
					if (m_clients.ContainsKey(client))
					{
						// The id goes back to the pool together with both map entries, so ClientId
						// can be reused.
						m_clientIds.DeleteId(client.ClientId);
						m_idToClient.Remove(client.ClientId);
						m_clients.Remove(client);

						clientExists = true;
					}

					foreach (Server server in m_serverToServiceEntry.Keys)
					{
						// Every server drops the client's direct-access locks, even when the
						// client was not registered.
						server.ProcessDirectAccessLockRequest(new DirectAccessLockRequest(-1, DirectAccessLockRequest.OperationType.UnlockForAll), client);
					}
				}
			}

			// Only a registered client gets the status message, unlock and Dispose. A second
			// Remove of the same client stops here.
			if (!clientExists)
			{
				return;
			}

			string stat = String.Format(Messages.LostApplication, client.Transport.Guid, client.ClientId, client.Signature);
			new TextMessage(NoOrigin.Singleton, stat, MessageClass.Status).Fire();

			// We need to relinquish our lock before finishing master locked sections
			lock (m_lock)
			{
				foreach (ServerEntry entry in m_serverToServiceEntry.Values)
				{
					// Repeated until TryUnlock reports nothing released, so every level of lock
					// the client held on an entry is released.
					while (entry.TryUnlock(client))
					{
					}
				}
			}

			client.Dispose();

			// Single-shot mode ends the process when the last client leaves.
			if (m_singleShot)
			{
				if (m_clients.Count == 0)
				{
					Dispose();
					System.Environment.Exit(0);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Must have the m_lock locked
		private void LockedAdd(ServerEntry entry, ClientEntry[] watchers, bool start)
		{
			if (Disposed)
			{
				return;
			}

			// Dictionary.Add throws on a duplicate RegistryId or server. An entry being re-added
			// must go through LockedRemove first.
			m_serverIdToServiceEntry.Add(entry.RegistryId, entry);

			if (start)
				entry.Start();

			// Make all clients aware of this change
			Server server = entry.Server;

			m_serverToServiceEntry.Add(server, entry);

			foreach (ClientEntry client in watchers)
			{
				// Watchers get InstrumentGain before Death or Connect, the same order Hello uses.
				client.InstrumentGain(entry);
				if (server.Died)
				{
					client.Death(entry.RegistryId);
				}
				else
				{
					client.Connect(
						entry.RegistryId,
						server.Instrument,
						server.InstrumentVersion,
						server.InstrumentAddress,
						server.AllConnections,
						server.ControlConnections);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called when we have a new instrument server
		private void Add(ServerEntry entry)
		{
			if (entry == null)
			{
				return;
			}

			// The snapshot is taken before the configuration is replaced and before the lock.
			ClientEntry[] clients = Clients();

			m_instrumentStaticConfiguration.ReplaceInstrument(entry);

			lock (m_lock)
			{
				LockedAdd(entry, clients, true);
			}
		}

		///////////////////////////////////////////////////////////////////////

		private void ResetBootp()
		{
			if (Disposed)
			{
				return;
			}

			if (m_bootpServer == null)
			{
				// Created and started only on the first call. Later calls only refresh the entry
				// list.
				m_bootpServer = new Bootp.Server();

				m_bootpServer.Start();
			}

			// Tell it how to tell the instructions to all instruments
			List<ServerEntry> all = new List<ServerEntry>(m_serverToServiceEntry.Count);
			lock (m_lock)
			{
				foreach (ServerEntry se in m_serverToServiceEntry.Values)
					all.Add(se);
			}

			m_bootpServer.SetServerEntries(all.ToArray());
		}

		///////////////////////////////////////////////////////////////////////

		// The methods Modify, Reset, Remove, Add must only be accessed by
		// the main thread.

		private void Modify(ServerEntry entry, String publicName, int basePort, string logPath, string dataPath, long macAddress, IPAddress ipAddress, string properties, int maxAuditRecordLength)
		{
			// Unlike Reset, a disposed service or a null entry throws instead of returning.
			if (Disposed)
			{
				throw new ObjectDisposedException("Dispatch");
			}
			else if (entry == null)
			{
				throw new ObjectDisposedException("InstrumentServer");
			}

			ClientEntry[] clients = Clients();

			lock (m_lock)
			{
				// Removed without destroy, changed, then re-added without Start, all under one
				// lock hold. Clients see a loss followed by a gain.
				LockedRemove(entry, clients, false);

				entry.Modify(publicName, basePort, logPath, dataPath, macAddress, ipAddress, properties, maxAuditRecordLength);

				m_instrumentStaticConfiguration.ReplaceInstrument(entry);

				LockedAdd(entry, clients, false);
			}
		}

		///////////////////////////////////////////////////////////////////////

		private void Reset(ServerEntry entry)
		{
			if (entry == null || Disposed)
			{
				return;
			}

			ClientEntry[] clients = Clients();

			lock (m_lock)
			{
				LockedRemove(entry, clients, false);

				// Restart stands in for the Start that LockedAdd skips when start is false.
				entry.Restart();

				LockedAdd(entry, clients, false);
			}
		}

		///////////////////////////////////////////////////////////////////////

		internal ControlSubscriber GetNewSubscriber()
		{
			if (Disposed)
			{
				// After disposal, a subscriber built from 0u is returned instead of one drawn from
				// the pool.
				return new ControlSubscriber(0u);
			}
			else
			{
				return m_subscriberPool.CreateSubscriber();
			}
		}

		/////////////////////////////////////////////////////////////////////////

		internal static Dispatch Get(bool singleShot, bool noClientCheck)
		{
			if (m_singleton == null)
			{
				// If no channel opens, the instance is disposed and null returned. Dispose clears
				// m_singleton, so the next Get tries again.
				m_singleton = new Dispatch(singleShot, noClientCheck);
				if (m_singleton.m_callIn == null || m_singleton.m_callIn.ChannelNames.Length == 0)
				{
					new TextMessage(NoOrigin.Singleton, "Cannot establish a server for client programs. Is another service program running?", MessageClass.Warning).Fire();
					try
					{
						m_singleton.Dispose();
					}
					catch
					{
					}
					return null;
				}

				StringBuilder sb = new StringBuilder();
				sb.Append("Client programs may access using");
				foreach (string cn in m_singleton.m_callIn.ChannelNames)
				{
					sb.Append(" ");
					sb.Append(cn);
				}
				new TextMessage(NoOrigin.Singleton, sb.ToString(), MessageClass.Information).Fire();
			}
			return m_singleton;
		}

		///////////////////////////////////////////////////////////////////////

		private void ErrorTest(ClientEntry client)
		{
			if (!Disposed)
			{
				ServiceToTune transport = client.Transport;
				if (transport != null && transport.Error)
				{
					// We have a problem abort this one
					Remove(client);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called to find if any transport connections are dead
		private void NopTune(object lockObject)
		{
			// TryEnter on the timer's own state object, so a tick that fires while the previous
			// one still runs is skipped, not queued.
			if (Monitor.TryEnter(lockObject))
			{
				try
				{
					if (Disposed)
					{
						return;
					}

					if (!m_noClientCheck)
					{
						// Alert all clients that we have no new instrument births and deaths
						ClientEntry[] clients = Clients();

						foreach (ClientEntry client in clients)
						{
							ServiceToTune transport = client.Transport;
							if (transport != null)
							{
								// A failed no-op marks the transport bad. ErrorTest then removes
								// that client.
								if (!client.NopTune(transport.Guid))
								{
									// Mark the transport as bad
									transport.Error = true;
								}
							}

							ErrorTest(client);
						}
					}

					// Check for changed IPv4 registry address ranges
					string newRange = IpV4.RegistryAddressRangeString;
					// A changed registry range rebuilds the Bootp entry list and pushes the new
					// range to every client.
					if (newRange != m_bootpServer.AddressRange)
					{
						m_autoRangeBackup = newRange;
						ResetBootp();
						BootpAddressRange(newRange);
					}
				}
				finally
				{
					Monitor.Exit(lockObject);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		internal void BootpAddressRange(string newRange)
		{
			ClientEntry[] clients = Clients();

			lock (m_lock)
			{
				if (Disposed)
				{
					return;
				}

				foreach (ClientEntry client in clients)
				{
					client.BootpAddressRange(newRange);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		internal void DieCallback(Server server)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.Death(id);

				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Callback from instrument server to the service. Called whenever the data
		// tree or the message subsystem forces a connect.
		internal void ConnectCallback(Server server, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress, int allConnections, int controlConnections)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.Connect(id, instrumentName, instrumentVersion, instrumentAddress, allConnections, controlConnections);

				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Callback from instrument server to the service. Called when the server
		// has a new log record it would like to send to the clients. The instrument
		// name where the failure occured is included and whether it came from the
		// instrument itself.
		internal void LogCallback(Server server, string instrumentName, long creationTime, string message, MessageClass messageClass, bool instrumentGenerated, CallerInfo callerInfo)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.Log(id, creationTime, instrumentName, message, messageClass, instrumentGenerated, callerInfo);

				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Callback from instrument server to the service. Called when a subscription
		// data structure has been updated and should be sent to the clients.
		private int SortCompare(ControlTreeData data1, ControlTreeData data2)
		{
			// Sorting by subscriber keeps equal subscribers adjacent for the grouping loop below.
			return data1.Subscriber.Subscriber.CompareTo(data2.Subscriber.Subscriber);
		}

		internal void TreeDataCallback(Server server, List<ControlTreeData> dataList)
		{
			// Find out the id
			int id = IdOf(server);

			// We don't need to know what clients we may have right now
			if (Disposed || id < 0 || dataList.Count == 0)
			{
				return;
			}

			ClientEntry[] clients = Clients();

			// Go through the data and sent each cluster to each client. The data
			// are not serializable, but the callback is waited for in the dont
			// care mode, so we can reuse the arraylist.
			// What is "sent" is:
			// 1) the callback information
			// 2) the id
			// 3) the count of clusters
			// 4) the cluster id (subscriber)
			// 5) the number of data items in the cluster
			// 6) the data items (index, memberinfo, memberdata)
			dataList.Sort(SortCompare);

			// dataList was sorted in place, so the caller's list order changes.
			ControlTreeData[] sortedData = dataList.ToArray();
			ControlSubscriber currentSubscriber = sortedData[0].Subscriber.Subscriber;
			int index = 0;

			// Runs one past the end with a null next subscriber so the last group is flushed. For
			// example, A,A,B sends [A,A] at i=2 and [B] at i=3.
			for (int i = 1; i <= sortedData.Length; ++i)
			{
				ControlSubscriber nextSubscriber = (i >= sortedData.Length) ? null : sortedData[i].Subscriber.Subscriber;

				if (currentSubscriber.CompareTo(nextSubscriber) != 0)
				{
					int count = i - index;
					ControlTreeData[] data;
					// A single group reuses the sorted array without copying.
					if (count == sortedData.Length)
					{
						data = sortedData;
					}
					else
					{
						data = new ControlTreeData[count];
						Array.Copy(sortedData, index, data, 0, count);
					}

					foreach (ClientEntry client in clients)
					{
						client.TreeData(id, data[0].Subscriber.Subscriber, data);

						ErrorTest(client);
					}

					index = i;
				}

				currentSubscriber = nextSubscriber;
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Callback from instrument server to the service. Called when a subscription
		// data structure has been updated and should be sent to the clients.
		internal void TreeStructureCallback(Server server, List<ControlTreeStructure> structureList)
		{
			// Find out the id
			int id = IdOf(server);

			// We don't need to know what clients we may have right now
			if (Disposed || id < 0 || structureList.Count == 0)
			{
				return;
			}

			ClientEntry[] clients = Clients();

			Dictionary<ControlSubscriber, List<ControlTreeStructure>> listsByCluster = new Dictionary<ControlSubscriber, List<ControlTreeStructure>>();
			ControlSubscriber lastCluster = null;
			List<ControlTreeStructure> clusterStructures = null;

			foreach (ControlTreeStructure cts in structureList)
			{
				ControlSubscriber cluster = cts.Subscriber.Subscriber;

				// The dictionary lookup is skipped while consecutive items share the same cluster
				// reference. For A,B,A, cluster A gets items 1 and 3 in order and B gets item 2.
				// Clusters go out in dictionary order.
				if (cluster != lastCluster && !listsByCluster.TryGetValue(cluster, out clusterStructures))
				{
					clusterStructures = new List<ControlTreeStructure>();
					listsByCluster[cluster] = clusterStructures;
				}
				clusterStructures.Add(cts);
			}

			foreach (List<ControlTreeStructure> structures in listsByCluster.Values)
			{
				// Go through the data and sent each cluster to each client. The data
				// are not seralizable, but the callback is waited for in the dont
				// care mode, so we can reuse the arraylist.
				// What is "sent" is:
				// 1) the callback information
				// 2) the id
				// 3) the count of clusters
				// 4) the cluster id (subscriber)
				// 5) the number of data items in the cluster
				// 6) the data items (index, memberinfo, memberdata)
				ControlTreeStructure[] data = structures.ToArray();

				foreach (ClientEntry client in clients)
				{
					client.TreeStructure(id, data[0].Subscriber.Subscriber, data);

					ErrorTest(client);
				}
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Callback from instrument server to the service. Called when a context
		// menu has been updated and should be shown on the client.
		internal void ContextMenuCallback(Server server, ControlTreeSubscriber node, List<ControlTreeContextItem> contextList)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			ClientEntry[] clients = Clients();

			// Copied once and shared by all clients.
			ControlTreeContextItem[] data = contextList.ToArray();

			foreach (ClientEntry client in clients)
			{
				client.DisplayContextMenu(id, node, data);
				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called when an acquisition is starting
		internal void StartAcquisitionCallback(Server server, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.StartAcquisition(id, initString, tuneData, trailer, statusLog, trueRawFileName);

				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////

		// Called when a scan is done
		internal void ScanCallback(Server server, MemoryMappedFile shm, ScanEventChunk[] chunkList)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			string shmName = shm.Name;
			// Clients receive only the mapping's name and size and open it themselves.
			IntPtr shmSize = (IntPtr) shm.Size;
			foreach (ClientEntry client in Clients())
			{
				client.ScanDone(id, shmName, shmSize, chunkList);

				ErrorTest(client);
			}
		}

		//////////////////////////////////////////////////////////////////////////

		// Called when new analog values should be displayed
		internal void AnalogTracesCallback(Server server, string traceinfo)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.AnalogTraces(id, traceinfo);

				ErrorTest(client);
			}
		}

		//////////////////////////////////////////////////////////////////////////

		// Called when an acquisition is over
		internal void EndAcquisitionCallback(Server server)
		{
			// Find out the id
			int id = IdOf(server);

			if (Disposed || id < 0)
			{
				return;
			}

			foreach (ClientEntry client in Clients())
			{
				client.EndAcquisition(id);

				ErrorTest(client);
			}
		}

		///////////////////////////////////////////////////////////////////////////

		// Interface for remoting, the _simple_ no-op
		public bool NopService(Guid guid)
		{
			// No-op remoting - we just need to ensure that someone can hear us
			try
			{
				ClientEntry[] clients = Clients();

				foreach (ClientEntry client in clients)
				{
					ServiceToTune transport = client.Transport;
					if (transport != null && transport.Guid == guid)
					{
						// True only when a registered client's transport has this guid. Otherwise
						// the known clients are logged and false is returned, even after an
						// exception.
						return true;
					}
				}
				StringBuilder tx = new StringBuilder("Unknown client ");
				tx.Append(guid.ToString());
				tx.Append(", known clients are ");
				for (int i = 0; i < clients.Length; ++i)
				{
					if (i != 0)
					{
						tx.Append(", ");
					}
					ServiceToTune transport = clients[i].Transport;
					if (transport == null)
					{
						tx.Append(clients[i].CallerInfo.ToString(CallerInfo.Format.SingleLine));
					}
					else
					{
						tx.Append(transport.Guid.ToString());
					}
				}
				new TextMessage(NoOrigin.Singleton, tx.ToString(), MessageClass.RealInfo).Fire();
			}
			catch (System.Exception e)
			{
				new TextMessage(NoOrigin.Singleton, "Error in incoming NopService in service: " + e.Message, MessageClass.Error, e).Fire();
			}

			return false;
		}

		///////////////////////////////////////////////////////////////////////////

		// The client is saying goodbye
		public bool GoodBye(Guid guid)
		{
			// The no-op remoting - we just need to ensure that someone can hear us
			bool foundGuid = false;
			try
			{
				ClientEntry[] clients = Clients();

				foreach (ClientEntry client in clients)
				{
					ServiceToTune transport = client.Transport;
					if (transport != null && transport.Guid == guid)
					{
						// All clients with that guid are removed, not just the first. Remove takes
						// m_lock itself.
						Remove(client);
						foundGuid = true;
					}
				}
			}
			catch (System.Exception e)
			{
				new TextMessage(NoOrigin.Singleton, "Error in incoming GoodBye in service: " + e.Message, MessageClass.Error, e).Fire();
				throw e;
			}

			return foundGuid;
		}

		///////////////////////////////////////////////////////////////////////

		// We should add a new client
		public bool Hello(Guid guid, string[] clientConnect, CallerInfo callerInfo)
		{
			// The no-op remoting - we just need to ensure that someone can hear us
			bool foundGuid = false;
			try
			{
				if (Disposed)
				{
					return foundGuid;
				}

				// Is it already in the list of known clients?
				ServiceToTune st = ServiceToTune.CreateClient(guid, clientConnect, ExceptionReceivedWhileRemoting);
				// A null transport means nothing is registered and false is returned.
				if (st == null)
				{
					return foundGuid;
				}

				// Create a full-fledged client object
				ClientEntry client;

				lock (m_lock)
				{
					// The id is allocated and both maps are updated in one lock hold, so Remove
					// never sees half a client.
					client = new ClientEntry(st, m_subscriberPool, m_clientIds.CreateId(), callerInfo);
					m_clients.Add(client, client);
					m_idToClient[client.ClientId] = client;

					if (m_bootpServer != null)
					{
						client.BootpAddressRange(m_bootpServer.AddressRange);
					}
					// A client whose transport already failed gets no instrument list. Otherwise
					// each entry is sent as InstrumentGain, then Death or Connect.
					if (!client.Transport.Error)
					{
						foreach (ServerEntry entry in m_serverToServiceEntry.Values)
						{
							client.InstrumentGain(entry);

							if (entry.Died)
							{
								client.Death(entry.RegistryId);
							}
							else
							{
								Server iserver = entry.Server;
								client.Connect(
									entry.RegistryId,
									iserver.Instrument,
									iserver.InstrumentVersion,
									iserver.InstrumentAddress,
									iserver.AllConnections,
									iserver.ControlConnections);
							}
						}
					}
				}

				// Send all already known instruments to this new client
				Exception exception = client.Transport.Exception;
				// A transport exception during that replay unregisters the client again and is
				// rethrown to the caller.
				if (exception != null)
				{
					Remove(client);
					throw exception;
				}

				foundGuid = true;

				string stat = String.Format(Messages.NewApplication, guid, client.ClientId, callerInfo.ToString());
				new TextMessage(NoOrigin.Singleton, stat, MessageClass.Status) { CallerInfo = callerInfo }.Fire();
			}
			catch (System.Exception e)
			{
				new TextMessage(NoOrigin.Singleton, "Error in incoming Hello(" + callerInfo.ToString() + ") in service: " + e.Message, MessageClass.Error, e) { CallerInfo = callerInfo }.Fire();
				throw e;
			}

			return foundGuid;
		}

		///////////////////////////////////////////////////////////////////////////

		private int FindFreeBaseport()
		{
			List<int> usedPorts = InstrumentConfigurationControl.GetServerPortList();

			int size = 10;

			// first 6018 is tried, followed by 6028, 6038, ..., then 5008, 5018, .. up to 6008
			const int initial = 6018;
			int baseport = initial;

			while (true)
			{
				bool free = true;
				// Port+1: Command for Service -> Server
				// Port+2: Command for Server -> Service
				// Port+3: Callback for Service <- Server
				// Port+4: Configuration Service <- Server
				// Port+5: Messages for Service <- Server
				// Port+6:7:8:9: Block of subscriber data, interleaved service-server

				for (int i = 0; i < size; i++)
				{
					if (usedPorts.Contains(baseport + i))
					{
						free = false;
						break;
					}
				}
				if (free)
				{
					return baseport;
				}

				if (baseport == (initial - 10))
				{
					break;
				}

				// IPEndPoint.MaxPort is 65535, so the wrap happens once baseport reaches 65525. It
				// then restarts at 4998 + 10 = 5008.
				if (baseport >= IPEndPoint.MaxPort - size)
				{
					baseport = 4998; // wraps around
				}
				baseport += 10;
			}

			return -1;
		}

		///////////////////////////////////////////////////////////////////////

		// Adds a new client subscription and request for more data. The subscribers are
		// never saved to disk, so if the service terminates, all subscribers are gone
		// forever.
		public bool Subscribe(int id, ControlTreeSubscriber[] watchList)
		{
			IOrigin origin = NoOrigin.Singleton;
			TextMessage tm;
			CallerInfo callerInfo = null;
			try
			{
				ClientEntry client;
				Server server = ServerOf(id, out client);

				if (client != null && server != null)
				{
					callerInfo = client.CallerInfo;

					origin = server;

					// First, re-id each watch subscriber using this client
					foreach (ControlTreeSubscriber ws in watchList)
					{
						bool bogus;
						// Translated in place, so the caller's watchList elements now hold
						// service-side subscribers.
						ws.Subscriber = client.ToService(ws.Subscriber, Id.Server(id), out bogus);
					}

					return server.Subscribe(new List<ControlTreeSubscriber>(watchList), callerInfo ?? CallerInfo.Current);
				}
			}

			// Exceptions here are all programming errors
			catch (System.Exception e)
			{
				tm = new TextMessage(origin, "Error in incoming Subscribe in service: " + e.Message, MessageClass.Error, e);
				if (callerInfo != null)
				{
					tm.CallerInfo = callerInfo;
				}

				tm.Fire();

				throw e;
			}

			// Reached when the id has no live server or no known client.
			return false;
		}

		///////////////////////////////////////////////////////////////////////

		// Client would no longer like to see updates from a subscriber
		public bool Unsubscribe(int id, ControlTreeSubscriber[] watchList)
		{
			IOrigin origin = NoOrigin.Singleton;
			TextMessage tm;
			CallerInfo callerInfo = null;
			try
			{
				ClientEntry client;
				Server server = ServerOf(id, out client);

				if (client != null)
				{
					callerInfo = client.CallerInfo;
				}
				if (server != null)
				{
					origin = server;
					if (client != null)
					{
						// First, re-id each watch subscriber using this client
						foreach (ControlTreeSubscriber ws in watchList)
						{
							bool bogus;
							ws.Subscriber = client.ToService(ws.Subscriber, Id.Server(id), out bogus);
							// Unsubscribing a root node also deletes the translated subscriber
							// from the client.
							if (ws.Node.IsRoot)
							{
								client.DeleteSubscriber(ws.Subscriber);
							}
						}
					}
					// Sent even when the client is unknown. The subscribers are then passed on
					// untranslated.
					return server.Unsubscribe(new List<ControlTreeSubscriber>(watchList), callerInfo ?? CallerInfo.Current);
				}
			}

			// Exceptions here are all programming errors
			catch (System.Exception e)
			{
				tm = new TextMessage(origin, "Error in incoming Unsubscribe in service: " + e.Message, MessageClass.Error, e);
				if (callerInfo != null)
				{
					tm.CallerInfo = callerInfo;
				}

				tm.Fire();

				throw e;
			}

			return false;
		}

		///////////////////////////////////////////////////////////////////////

		// Client is requesting a context menu
		public bool RequestContextMenu(int id, ControlTreeSubscriber node)
		{
			IOrigin origin = NoOrigin.Singleton;
			TextMessage tm;
			CallerInfo callerInfo = null;
			try
			{
				ClientEntry client;
				Server server = ServerOf(id, out client);

				if (client != null && server != null)
				{
					callerInfo = client.CallerInfo;

					origin = server;

					// First, re-id the node using this client
					bool bogus;
					node.Subscriber = client.ToService(node.Subscriber, Id.Server(id), out bogus);

					return server.RequestContextMenu(node, callerInfo ?? CallerInfo.Current);
				}
			}

			// Exceptions here are all programming errors
			catch (System.Exception e)
			{
				tm = new TextMessage(origin, "Error in incoming RequestContextMenu in service: " + e.Message, MessageClass.Error, e);
				if (callerInfo != null)
				{
					tm.CallerInfo = callerInfo;
				}

				tm.Fire();

				throw e;
			}

			return false;
		}

		///////////////////////////////////////////////////////////////////////

		// Client is telling the instrument to run a context menu function. The instrument
		// may send errors and new context menus back to the client.
		public bool ExecuteContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem item, string argument, PropagationContext propagationContext)
		{
			IOrigin origin = NoOrigin.Singleton;
			TextMessage tm;
			CallerInfo callerInfo = null;
			try
			{
				ClientEntry client;
				Server server = ServerOf(id, out client);

				if (client != null && server != null)
				{
					callerInfo = client.CallerInfo;

					origin = server;

					// First, re-id the node using this client
					bool bogus;
					node.Subscriber = client.ToService(node.Subscriber, Id.Server(id), out bogus);

					// Sanity check the propagation context
					propagationContext = propagationContext ?? new PropagationContext();
					if (propagationContext.PreferredMessageClass.HasValue)
					{
						MessageClass messageClass = propagationContext.PreferredMessageClass.Value;
						// After masking with ClassAndFlags, the class must be at least Information
						// and carry neither action flag. Otherwise the ArgumentException is logged
						// and rethrown.
						if (((int) messageClass & (int) MessageClass.ClassAndFlags) < (int) MessageClass.Information
							|| ((int) messageClass & (int) (MessageClass.FlagLowAction | MessageClass.FlagHighAction)) != 0)
						{
							throw new ArgumentException("Invalid preferred message class.");
						}
					}
					return server.ExecuteContextMenu(node, item,  argument, propagationContext, callerInfo ?? CallerInfo.Current);
				}
			}

			// Exceptions here are all programming errors
			catch (System.Exception e)
			{
				tm = new TextMessage(origin, "Error in incoming ExecuteContextMenu in service: " + e.Message, MessageClass.Error, e);
				if (callerInfo != null)
				{
					tm.CallerInfo = callerInfo;
				}

				tm.Fire();

				throw e;
			}

			return false;
		}

		///////////////////////////////////////////////////////////////////////////

		public ServicedCommand Service(ServicedInstrumentCommand command)
		{
			if (Disposed)
			{
				return new ExceptionReply(new ObjectDisposedException("Dispatch"));
			}

			IOrigin origin = NoOrigin.Singleton;
			TextMessage tm;
			CallerInfo callerInfo = null;

			ServicedCommand reply = null;

			try
			{
				ClientEntry client;
				Server server = ServerOf(command.Id, out client);

				if (client != null)
				{
					callerInfo = client.CallerInfo;
				}

				if (server != null)
				{
					origin = server;

					reply = server.Execute(command, client);

					// The command is logged after execution. The logging class comes from the
					// command, else the reply, else Information.
					var loggingClass = command.LoggingClass;

					if (!loggingClass.HasValue && reply != null)
						loggingClass = reply.LoggingClass;

					tm = new TextMessage(origin, Messages.ExecutingServiceCommand + server.InstrumentName + ": " + command, loggingClass ?? MessageClass.Information);

					if (callerInfo != null)
					{
						tm.CallerInfo = callerInfo;
					}

					server.Queue.Enqueue(tm);
				}
				else
				{
					// Unlike Subscribe and the others, this failure is returned as an
					// ExceptionReply by the catch, not thrown to the remote caller.
					throw new ArgumentException("No instrument is associated with the passed ID.", "command.Id");
				}
			}

			// Exceptions here are all programming errors
			catch (System.Exception e)
			{
				tm = new TextMessage(origin, "Error in incoming Service command in service: " + e.Message, MessageClass.Error, e);
				if (callerInfo != null)
				{
					tm.CallerInfo = callerInfo;
				}

				tm.Fire();

				return new ExceptionReply(e);
			}

			return reply;
		}

		///////////////////////////////////////////////////////////////////////////

		public ServicedCommand Service(ServicedCoreCommand command)
		{
			if (Disposed)
			{
				return new ExceptionReply(new ObjectDisposedException("Dispatch"));
			}

			IOrigin origin = NoOrigin.Singleton;
			CallerInfo callerInfo = command.Caller;

			try
			{
				// -- General purpose commands

				if (command is BootpState)
				{
					return ProcessBootpState((BootpState) command, callerInfo);
				}

				// -- Config editor commands

				else if (command is ChangeBootpAddressRange)
				{
					return ProcessChangeBootpAddressRange((ChangeBootpAddressRange) command, callerInfo);
				}
				else if (command is ModifyInstrument)
				{
					return ProcessModifyInstrument((ModifyInstrument) command, callerInfo);
				}
				else if (command is DeleteInstrument)
				{
					return ProcessDeleteInstrument((DeleteInstrument) command, callerInfo);
				}
				else if (command is AddInstrument)
				{
					return ProcessAddInstrument((AddInstrument) command, callerInfo);
				}

				// -- Bakery commands

				else if (command is ResetInstrument)
				{
					return ProcessResetInstrument((ResetInstrument) command, callerInfo);
				}
				else if (command is AddMissingInstrument)
				{
					return ProcessAddMissingInstrument((AddMissingInstrument) command, callerInfo);
				}

				new TextMessage(origin, "Unknown service command: " + command, MessageClass.Error) { CallerInfo = callerInfo }.Fire();
				// Falls through to return null - command was unknown
			}
			catch (System.Exception e)
			{
				new TextMessage(origin, "Error in incoming " + command + "[" + callerInfo.ToString() + "] in service: " + e.Message, MessageClass.Error, e) { CallerInfo = callerInfo }.Fire();

				return new ExceptionReply(e);
			}

			return null;
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessBootpState(BootpState command, CallerInfo callerInfo)
		{
			if (m_bootpServer == null)
			{
				return new StringReply("Boot service: server is not available");
			}
			else
			{
				return new StringReply(m_bootpServer.State);
			}
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessChangeBootpAddressRange(ChangeBootpAddressRange command, CallerInfo callerInfo)
		{
			{
				IOrigin origin = NoOrigin.Singleton;

				// A null range is treated as empty. A single blank element such as " " clears the
				// range to null. An empty string gives zero elements and stores "".
				string range = ((command.Range == null) ? "" : command.Range);
				string[] elements = range.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				if (elements.Length == 1 && elements[0].Trim() == "")
				{
					elements = null;
					range = null;
				}
				// Parse runs before the registry write, so if it throws the stored range is
				// unchanged.
				IpV4AddressRanges.Parse(elements);
				string previous = ((IpV4.RegistryAddressRangeString ?? "").Trim());
				if (previous == "")
				{
					previous = null;
				}
				// The NopTune tick notices the new value against the Bootp server's range, then
				// resets the server and tells every client.
				IpV4.RegistryAddressRangeString = range;
				new TextMessage(NoOrigin.Singleton, "Changed BOOTP address range from " + (previous ?? "<empty>") + " to " + (range ?? "<empty>"), MessageClass.Error) { CallerInfo = callerInfo }.Fire();
			}

			return new StringReply("");
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessModifyInstrument(ModifyInstrument command, CallerInfo callerInfo)
		{
			IOrigin origin = NoOrigin.Singleton;
			StringBuilder sb = new StringBuilder(512);

			ServerEntry serviceEntry = null;
			int id = command.Id;

			// Ensure that we have a configuration for this ID
			serviceEntry = ServiceOf(Id.Server(id));
			// Missing settings are reported as an unknown id too.
			if (serviceEntry == null || command.Settings == null)
			{
				throw new ArgumentException("No instrument is associated with the passed ID.", "command.Id");
			}

			string publicName = (command.Settings.PublicName ?? "").Trim();
			string logPath = (command.Settings.LogPath ?? "").Trim();
			string dataPath = (command.Settings.InstrumentPath ?? "").Trim();
			int basePort = command.Settings.BasePort;
			int maxAuditRecordLength = command.Settings.MaxAuditRecordLength;
			IPAddress ipAddress = command.Settings.NetworkAddress;
			long macAddress = command.Settings.MacAddress;
			bool propertyChanged = (command.Settings.Properties != null);
			string properties = (command.Settings.Properties ?? "").Trim();

			// A base port of 0 means pick one. The 65520 bound keeps the 10-port block at or below
			// 65529.
			if (basePort == 0)
			{
				basePort = FindFreeBaseport();
			}

			if (basePort < 1024 || basePort > 65520 || logPath == "" || dataPath == "")
			{
				throw new ArgumentException("BasePort, LogPath and InstrumentPath need to be present.");
			}
			// Only 0 or 50 and above are allowed. For example, 49 is rejected, while 0 and 50
			// pass.
			if (maxAuditRecordLength < 0 || (maxAuditRecordLength > 0 && maxAuditRecordLength < 50))
			{
				throw new ArgumentException("MaxAuditRecordLength must be either 0 or a number >= 50.");
			}

			// Indexes 15 and 16 put the audit lengths after the other fields, so the argument
			// order must match.
			sb.AppendFormat("Will modify instrument {0}: from port={1}, Net={2:X12}, IP={3}, Data={4}, Logs={5}, PublicName={6}, Properties=\"{7}\", MaxAudit={15} to port={8}, Net={9:X12}, IP={10}, Data={11}, Logs={12}, PublicName={13}, Properties=\"{14}\", MaxAudit={16}",
				serviceEntry.RegistryName,
				serviceEntry.BasePort,
				serviceEntry.MacAddress,
				serviceEntry.NetworkAddress,
				serviceEntry.InstrumentPath,
				serviceEntry.LogPath,
				serviceEntry.PublicName,
				serviceEntry.Properties,
				basePort,
				macAddress,
				ipAddress,
				dataPath,
				logPath,
				publicName,
				propertyChanged ? properties : serviceEntry.Properties,
				serviceEntry.MaxAuditRecordLength,
				maxAuditRecordLength
				);

			TextMessage tm = new TextMessage(origin, sb.ToString(), MessageClass.Error);

			tm.CallerInfo = callerInfo;

			serviceEntry.Server.Queue.Enqueue(tm);

			// Modify receives null when the request carried no properties.
			serviceEntry.Server.SetProperties(propertyChanged ? properties : serviceEntry.Properties);
			Modify(serviceEntry, publicName, basePort, logPath, dataPath, macAddress, ipAddress, propertyChanged ? properties : null, maxAuditRecordLength);

			// Rebuilt so the Bootp server sees the changed entry.
			ResetBootp();

			return new BoolReply(true);
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessDeleteInstrument(DeleteInstrument command, CallerInfo callerInfo)
		{
			NoOrigin origin = NoOrigin.Singleton;
			StringBuilder sb = new StringBuilder(512);
			TextMessage tm;

			ServerEntry serviceEntry = null;
			int id = command.Id;

			serviceEntry = ServiceOf(Id.Server(id));
			if (serviceEntry == null)
			{
				throw new ArgumentException("No instrument is associated with the passed ID.", "command.Id");
			}
			sb.AppendFormat("Will remove instrument {0} on user request NOW", serviceEntry.InstrumentName);
			tm = new TextMessage(origin, sb.ToString(), MessageClass.Warning);

			tm.CallerInfo = callerInfo;

			serviceEntry.Server.Queue.Enqueue(tm);

			// The warning is queued on the server before Remove deletes the entry.
			Remove(serviceEntry);

			return new BoolReply(true);
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessAddInstrument(AddInstrument command, CallerInfo callerInfo)
		{
			IOrigin origin = NoOrigin.Singleton;
			StringBuilder sb = new StringBuilder(512);
			TextMessage tm;

			ServerEntry serviceEntry = null;

			if (command.Settings == null)
			{
				throw new ArgumentException("Settings need to be present.");
			}

			string publicName = (command.Settings.PublicName ?? "").Trim();
			string logPath = (command.Settings.LogPath ?? "").Trim();
			string dataPath = (command.Settings.InstrumentPath ?? "").Trim();
			int basePort = command.Settings.BasePort;
			int maxAuditRecordLength = command.Settings.MaxAuditRecordLength;
			IPAddress ipAddress = command.Settings.NetworkAddress;
			long macAddress = command.Settings.MacAddress;
			bool propertyChanged = (command.Settings.Properties != null);
			string properties = (command.Settings.Properties ?? "").Trim();

			if (basePort == 0)
			{
				basePort = FindFreeBaseport();
			}

			if (basePort < 1024 || basePort > 65520 || logPath == "" || dataPath == "")
			{
				throw new ArgumentException("BasePort, LogPath and InstrumentPath need to be present.");
			}
			if (maxAuditRecordLength < 0 || (maxAuditRecordLength > 0 && maxAuditRecordLength < 50))
			{
				throw new ArgumentException("MaxAuditRecordLength must be either 0 or a number >= 50.");
			}

			InstrumentSettings settings = new InstrumentSettings(command.Settings);
			settings.BasePort = basePort;
			// The copied settings carry the chosen port. A null entry gives a false reply.
			serviceEntry = ServerEntry.Create(this, settings, m_instrumentStaticConfiguration);
			if (serviceEntry == null)
			{
				return new BoolReply(false);
			}

			Add(serviceEntry);

			ResetBootp();

			sb.AppendFormat("Created instrument: base port={0}, Net={1:X12}, IP={2}, Data={3}, Logs={4}, PublicName={5}, Properties=\"{6}\", MaxAudit={7}",
				basePort,
				macAddress,
				ipAddress,
				dataPath,
				logPath,
				publicName,
				properties,
				maxAuditRecordLength
				);

			tm = new TextMessage(origin, sb.ToString(), MessageClass.Information);

			tm.CallerInfo = callerInfo;

			serviceEntry.Server.Queue.Enqueue(tm);

			return new BoolReply(true);
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessResetInstrument(ResetInstrument command, CallerInfo callerInfo)
		{
			IOrigin origin = NoOrigin.Singleton;
			StringBuilder sb = new StringBuilder(512);
			TextMessage tm;

			ServerEntry serviceEntry = null;
			int id = command.Id;

			serviceEntry = ServiceOf(Id.Server(id));
			if (serviceEntry == null)
			{
				throw new ArgumentException("No instrument is associated with the passed ID.", "command.Id");
			}

			Server server = serviceEntry.Server;

			sb.AppendFormat("Will restart instrument server {0} on user request NOW", serviceEntry.InstrumentName);
			tm = new TextMessage(server, sb.ToString(), MessageClass.Warning);

			tm.CallerInfo = callerInfo;

			serviceEntry.Server.Queue.Enqueue(tm);

			Reset(serviceEntry);

			return new BoolReply(true);
		}

		///////////////////////////////////////////////////////////////////////////

		private ServicedCommand ProcessAddMissingInstrument(AddMissingInstrument command, CallerInfo callerInfo)
		{
			IOrigin origin = NoOrigin.Singleton;
			StringBuilder sb = new StringBuilder(512);
			TextMessage tm;

			ServerEntry serviceEntry = null;

			// The index is used both for the existence check and as the new entry's registry
			// index. Problems are returned as strings, except the audit-length check, which
			// throws.
			int index = command.Index;
			serviceEntry = ServiceOf(Id.Server(index));
			if (serviceEntry != null)
			{
				// We agree - it already exists
				return new StringReply("Exists");
			}
			if (command.Settings == null)
			{
				return new StringReply("Missing parameter set");
			}
			if (index < 1)
			{
				return new StringReply("Invalid desired index");
			}

			string publicName = (command.Settings.PublicName ?? "").Trim();
			string logPath = (command.Settings.LogPath ?? "").Trim();
			string dataPath = (command.Settings.InstrumentPath ?? "").Trim();
			int basePort = command.Settings.BasePort;
			int maxAuditRecordLength = command.Settings.MaxAuditRecordLength;
			IPAddress ipAddress = command.Settings.NetworkAddress;
			long macAddress = command.Settings.MacAddress;
			string properties = command.Settings.Properties;
			bool propertyChanged = (properties != null);
			properties = (properties ?? "").Trim();

			if (basePort == 0)
			{
				basePort = FindFreeBaseport();
			}

			if (basePort < 1024 || basePort > 65520 || logPath == "" || dataPath == "")
			{
				// Bakery client is supposed to send the right ones!!!
				return new StringReply("Invalid parameters");
			}
			if (maxAuditRecordLength < 0 || (maxAuditRecordLength > 0 && maxAuditRecordLength < 50))
			{
				throw new ArgumentException("MaxAuditRecordLength must be either 0 or a number >= 50.");
			}

			InstrumentSettings settings = new InstrumentSettings(command.Settings);
			settings.BasePort = basePort;
			serviceEntry = ServerEntry.Create(index, this, settings, m_instrumentStaticConfiguration);
			if (serviceEntry == null)
			{
				// That one was ugly!
				return new StringReply("Error creating an instrument entry in the registry. Please, "
					+ "run the service with administrator privileges or change registry security settings."); //Remediation advice...
			}

			Add(serviceEntry);

			ResetBootp();

			sb.AppendFormat("Created instrument: base port={0}, Net={1:X12}, IP={2}, Data={3}, Logs={4}, PublicName={5}, Properties=\"{6}\", MaxAudit={7}",
				basePort,
				macAddress,
				ipAddress,
				dataPath,
				logPath,
				publicName,
				properties,
				maxAuditRecordLength
				);

			tm = new TextMessage(origin, sb.ToString(), MessageClass.Information);

			tm.CallerInfo = callerInfo;

			serviceEntry.Server.Queue.Enqueue(tm);

			return new StringReply("OK");
		}

		///////////////////////////////////////////////////////////////////////////

		public void ExceptionReceivedWhileRemoting(Exception e, string location)
		{
			if (e is RemotingException)
			{
				Debug.WriteLine("remoting remoting exception in outgoing " + location + " in service: " + e.Message);
			}
			else
			{
				Debug.WriteLine("foreign exception in outgoing " + location + " in service: " + e.Message);
			}
		}

		private Dispatch(bool singleShot, bool noClientCheck)
		{
			m_singleShot = singleShot;
			m_lock = new object();
			m_clientIds = new IdPool();
			m_idToClient = new Dictionary<ushort, ClientEntry>(101);
			m_subscriberPool = new SubscriberPool();
			m_serverToServiceEntry = new Dictionary<Server, ServerEntry>(53);
			m_serverIdToServiceEntry = new Dictionary<int, ServerEntry>(53);

			m_clients = new Dictionary<ClientEntry, ClientEntry>();

			m_callIn = TuneToService.GetServer(this);
			
			bool firstInstrument = true;

			m_instrumentStaticConfiguration = new InstrumentStaticConfiguration();
			// Create an instrument server for each file in the registry
			foreach (int key in ServerEntry.EnumRegistryIds())
			{
				// Only the first loaded entry propagates the VirDev interface, and not when
				// VirDevOverwrite is set.
				ServerEntry entry = ServerEntry.Lookup(this, key, m_instrumentStaticConfiguration);
				if (entry != null)
				{
					if (Constants.VirDevOverwrite || Constants.FoundationVersionOverwrite || entry.NeedSave)
						// Save again, even if it was not modified
						entry.Save();
					if (firstInstrument && !Constants.VirDevOverwrite)
						entry.PropagateVirDevInterface();
					Add(entry);
					firstInstrument = false;
				}
			}

			ResetBootp();

			m_noClientCheck = noClientCheck;

			// Create a timer that will try to tune connection several times a second
			m_timer = new Timer(NopTune, new object(), 1000, 1000);
		}

		~Dispatch()
		{
			// Set directly so Disposed already reads true while Dispose(false) runs.
			m_disposed = 1;
			Dispose(false);
		}

		protected void Dispose(bool disposeEvenManagedStuff)
		{
			// Waits at most 10 ms for m_lock so teardown, including from the finalizer thread,
			// cannot hang behind a holder. If the wait times out it proceeds unlocked and skips
			// Exit.
			bool locked = Monitor.TryEnter(m_lock, 10);
			try
			{
				// Free your own state (unmanaged objects).
				// Set large fields to null.
				if (m_bootpServer != null)
				{
					// Each member is released in its own try so one failure does not stop the
					// rest. Fields are nulled afterwards.
					try
					{
						m_bootpServer.Dispose();
					}
					catch
					{
					}
					m_bootpServer = null;
				}
				if (m_timer != null)
				{
					try
					{
						m_timer.Dispose();
					}
					catch
					{
					}
					m_timer = null;
				}
				if (m_callIn != null)
				{
					try
					{
						m_callIn.Dispose();
					}
					catch
					{
					}
					m_callIn = null;
				}
				if (m_clients != null)
				{
					try
					{
						if (m_clients.Count > 0)
						{
							foreach (ClientEntry client in m_clients.Keys)
							{
								try
								{
									client.Dispose();
								}
								catch
								{
								}
							}
						}
					}
					catch
					{
					}
					m_clients = null;
				}
				if (m_serverToServiceEntry != null)
				{
					try
					{
						foreach (Server server in m_serverToServiceEntry.Keys)
						{
							try
							{
								server.Dispose();
							}
							catch
							{
							}
						}
					}
					catch
					{
					}
					m_serverToServiceEntry = null;
				}
				if (m_instrumentStaticConfiguration != null)
				{
					try
					{
						m_instrumentStaticConfiguration.Dispose();
					}
					catch
					{
					}
					m_instrumentStaticConfiguration = null;
				}
			}
			finally
			{
				if (locked)
				{
					Monitor.Exit(m_lock);
				}
			}
		}


		/////////////////////////////////////////////////////////////////////////

		private Brimerel.Prometheus.Data.SubscriberPool m_subscriberPool;

		/// <summary>
		/// Guards the client and server maps and the id pool. Calls out to clients are made on
		/// snapshots outside it.
		/// </summary>
		private Object m_lock;

		// Instrumentservers to server map
		private Dictionary<Server, ServerEntry> m_serverToServiceEntry;
		// Instrumentserver entries to id map
		private Dictionary<int, ServerEntry> m_serverIdToServiceEntry;

		// Clients map
		private Dictionary<ClientEntry, ClientEntry> m_clients;

		// Client id allocations
		private IdPool m_clientIds;

		// Client ids to clients map
		private Dictionary<ushort, ClientEntry> m_idToClient;

		// Receive attempts
		private TuneToService m_callIn;

		// Timer clients
		private Timer m_timer;

		// Bootp server
		private Bootp.Server m_bootpServer;

		private bool m_singleShot;

		private string m_autoRangeBackup;

		private bool m_noClientCheck;

		private InstrumentStaticConfiguration m_instrumentStaticConfiguration;

		/// <summary>
		/// 0 while live, 1 once disposed. It is an int so Interlocked and VolatileRead can use it.
		/// </summary>
		private int m_disposed;
	}

	/////////////////////////////////////////////////////////////////////////////
}
