/*
 * Resolves the local and remote addresses of queued CreateConnection requests one request at a
 * time, and hands each result back to the owning IoNode as a DnsResolved command. Enqueue adds a
 * request and, when no lookup is outstanding, runs PendingCompleted. PendingCompleted is a state
 * machine that starts an asynchronous lookup and returns while the lookup is unfinished. The
 * lookup's wait handle is registered with the IoNode under this object's UDP socket, so the
 * IoNode's thread calls PendingCompleted again when the lookup completes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Internal;
namespace Brimerel.Prometheus.Service.IO
{
   internal class DnsConnection : Connection, IDisposable
   {
      #region Ctor

      public DnsConnection(IoNode controller, CommandQueue replyQueue)
         :
         base(controller, replyQueue)
      {
         m_createQueue = new Queue<CreateConnection>();
         // The UDP socket serves as a key: the IoNode maps it to this connection, and lookups
         // register their wait handles under it so completions are routed back here.
         Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
         m_state = State.NotStarted;
         m_pendingCreate = null;
         m_pendingResolved = null;
         m_pendingResult = null;
      }

      #endregion Ctor

      #region Methods
      /// <summary>
      /// Only when managed cleanup is requested is each still-queued request answered with a "DNS
      /// lookup aborted" DnsResolved, and a failure to post one is swallowed so the rest are still
      /// answered. The outstanding wait handle is deregistered, and any in-flight request gets the
      /// same abort reply. errorDescription and messageClass are not used here.
      /// </summary>
      protected override void Dispose(bool disposeEvenManagedStuff, string errorDescription, MessageClass messageClass)
      {
         m_disposed = 1;
         // all managed stuff
         if (disposeEvenManagedStuff)
         {
            foreach (CreateConnection createConnection in m_createQueue)
            {
               try
               {
                  DnsResolved replyCommand = new DnsResolved(createConnection);
                  replyCommand.ErrorDescription = "DNS lookup aborted";
                  Controller.Enqueue(replyCommand);
               }
               catch
               {
               }
            }
         }
         m_createQueue = null;
         // the socket
         Socket = null;
         // name resolution
         m_pendingCreate = null;
         if (m_pendingResult != null)
         {
            Controller.RemovePendingConnection(m_pendingResult.AsyncWaitHandle);
         }
         m_pendingResult = null;
         if (disposeEvenManagedStuff && m_pendingResolved != null)
         {
            DnsResolved replyCommand = m_pendingResolved;
            m_pendingResolved = null;
            replyCommand.ErrorDescription = "DNS lookup aborted";
            Controller.Enqueue(replyCommand);
         }
      }

      public bool Disposed
      {
         get { return m_disposed != 0; }
      }

      /// <summary>
      /// Takes the outcome of the outstanding lookup and always clears it. Returns null if nothing
      /// is outstanding, if the lookup is unfinished, or if it failed or found nothing. Otherwise
      /// the last IPv4 address wins, falling back to the first address of any family: {IPv6 a, IPv4
      /// b, IPv4 c} gives c, and {IPv6 a} gives a.
      /// </summary>
      private IPAddress GetAddressFromResult()
      {
         if (m_pendingResult == null)
         {
            return null;
         }
         Controller.RemovePendingConnection(m_pendingResult.AsyncWaitHandle);
         if (!m_pendingResult.IsCompleted)
         {
            m_pendingResult = null;
            return null;
         }
         IPAddress[] addresses;
         try
         {
            addresses = Dns.EndGetHostAddresses(m_pendingResult);
         }
         catch
         {
            addresses = new IPAddress[0];
         }
         m_pendingResult = null;
         IPAddress address = null;
         foreach (IPAddress actAddress in addresses)
         {
            if (actAddress.AddressFamily == AddressFamily.InterNetwork)
            {
               address = actAddress;
            }
         }
         if (address == null && addresses.Length > 0)
         {
            address = addresses[0];
         }
         return address;
      }

      /// <summary>
      /// Runs until it must wait or the queue is empty; waitHandle is null when called from
      /// Enqueue. Each pass does one step: NotStarted takes the next request, ResolvingLocalStart
      /// starts the local lookup, ResolvingRemoteStart stores MyEndPoint and starts the remote
      /// lookup, and ResolvingRemoteEnd stores RemoteEndPoint and posts the reply.
      /// </summary>
      public override void PendingCompleted(System.Threading.WaitHandle waitHandle)
      {
         IPAddress resolvedAddress = null;
         do
         {
               // The count is reset at the end of every pass, so it only accumulates over calls
               // that return early because the signalled handle is not the outstanding lookup.
               m_dirtyCount++;
               if (waitHandle != null)
               {
                  if (m_pendingResult == null)
                  {
                     if (m_dirtyCount < 100)
                     {
                        return;
                     }
                  }
                  else if (m_pendingResult.AsyncWaitHandle != waitHandle)
                  {
                     if (m_dirtyCount < 100)
                     {
                        return;
                     }
                  }
                  waitHandle = null;
                  resolvedAddress = GetAddressFromResult();
               }
               // On the 100th such unmatched call in a row, a FATAL message is fired and the state
               // returns to NotStarted, so the next queued request is taken.
               if (m_dirtyCount >= 100)
               {
                  new TextMessage(this, "Probable loss of functionality in DnsConnection. Reboot on demand.", MessageClass.FATAL).Fire();
                  m_state = State.NotStarted;
               }
               m_dirtyCount = 0;
               string name;
               switch (m_state)
               {
                  case State.NotStarted:
                     if (m_createQueue.Count == 0)
                     {
                        return;
                     }
                     m_pendingCreate = m_createQueue.Dequeue();
                     m_pendingResolved = new DnsResolved(m_pendingCreate);
                     m_state = State.ResolvingLocalStart;
                     break;
                  case State.ResolvingLocalStart:
                  case State.ResolvingRemoteStart:
                     // The local step only picks the name. The remote step first stores the local
                     // result with MyPort, and a null address gives a null endpoint.
                     if (m_state == State.ResolvingLocalStart)
                     {
                        m_state = State.ResolvingRemoteStart;
                        name = m_pendingCreate.MyAddress;
                     }
                     else
                     {
                        if (resolvedAddress != null)
                        {
                           m_pendingResolved.MyEndPoint = new IPEndPoint(resolvedAddress, m_pendingCreate.MyPort);
                        }
                        else
                        {
                           m_pendingResolved.MyEndPoint = null;
                        }
                        resolvedAddress = null;
                        m_state = State.ResolvingRemoteEnd;
                        name = m_pendingCreate.RemoteAddress;
                     }
                     // A blank name gives IPAddress.None and "*" gives IPAddress.Any without any
                     // lookup, and the loop moves straight to the next state.
                     if (name.Trim().Equals(""))
                     {
                        resolvedAddress = IPAddress.None;
                        break;
                     }
                     if (name.Trim().Equals("*"))
                     {
                        resolvedAddress = IPAddress.Any;
                        break;
                     }
                     try
                     {
                        // The callback does nothing, and completion is noticed through
                        // AsyncWaitHandle. A lookup that finished synchronously is read at once.
                        // Otherwise its handle is registered and the method returns until the
                        // IoNode reports it.
                        m_pendingResult = Dns.BeginGetHostAddresses(name, AsyncCallback, null);
                        if (!m_pendingResult.IsCompleted)
                        {
                           Controller.AddPendingConnection(m_pendingResult.AsyncWaitHandle, this.Socket);
                           return;
                        }
                        resolvedAddress = GetAddressFromResult();
                     }
                     catch
                     {
                        // A lookup that cannot be started counts as an unresolved address.
                        resolvedAddress = null;
                     }
                     break;

                  case State.ResolvingRemoteEnd:
                     m_state = State.NotStarted;
                     if (resolvedAddress != null)
                     {
                        m_pendingResolved.RemoteEndPoint = new IPEndPoint(resolvedAddress, m_pendingCreate.RemotePort);
                     }
                     else
                     {
                        m_pendingResolved.RemoteEndPoint = null;
                     }
                     resolvedAddress = null;
                     DnsResolved replyCommand = m_pendingResolved;
                     m_pendingResolved = null;
                     m_pendingCreate = null;
                     Controller.Enqueue(replyCommand);
                     break;
               } // switch
         } while (true);
      }

      /// <summary>
      /// A new lookup is only started when none is outstanding. Otherwise the request waits until
      /// the running state machine returns to NotStarted.
      /// </summary>
      public virtual void Enqueue(CreateConnection createConnection)
      {
         m_createQueue.Enqueue(createConnection);
         if (m_pendingResult == null)
         {
            PendingCompleted(null);
         }
      }


      private void Enqueue(SendNetworkData sendNetworkData)
      {
      }


      private enum State
      {
         NotStarted,
         ResolvingLocalStart,
         ResolvingRemoteStart,
         ResolvingRemoteEnd
      }

      public override void Activate()
      {
      }
      private void AsyncCallback(IAsyncResult dummy)
      {
      }


      #endregion Methods
      #region Debugging
      public override string ToString()
      {
         return "DnsConnection";

      }

      public override string DebugString
      {
         get { return "Dns"; }
      }

      #endregion Debugging
      #region Fields
      private Queue<CreateConnection>    m_createQueue;
      private CreateConnection     m_pendingCreate;
      /// <summary>
      /// Reply being built for m_pendingCreate. Its endpoints are filled in as each lookup
      /// finishes.
      /// </summary>
      private DnsResolved m_pendingResolved;
      private State     m_state;
      /// <summary>
      /// Outstanding lookup, null when there is none; the IoNode waits on its handle.
      /// </summary>
      private IAsyncResult              m_pendingResult;
      private int                       m_dirtyCount;
      private int m_disposed;
      #endregion Fields

   } // class DnsConnection
}
