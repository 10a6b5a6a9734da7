using System;
using System.Collections.Generic;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Cmd.Net.Base;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Service.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net
{
  /// <summary>
  /// Create a base type for all servers, who provide services for instruments.
  /// This type creates a new thread, which takes the role of a "service thread". The service
  /// thread is terminated only within the destructor of the server.
  /// </summary>
  internal abstract class TcpServer : IDisposable
  {
    #region private members

    private IoNode m_ioNode;                                                    // interface to the network
    private int m_port;                                                         // port, where the instrument's TCP server listen
    private string m_connectionName;                                            // name of this TCP connection
    private ManualResetEvent m_killEvent;                                       // synchronize destructor
    private EventWaitHandle m_queueEvent;                                       // synchronize thread termination
    private CommandQueue m_queue;                                               // this queue is used by the service commands
    private Thread m_thread = null;                                             // thread object
    private Connection m_masterConnection = null;                               // temporary TCP listener, which waits for connection requests
    private Server m_coreServer;                                                // core server, which handles the requests of the IoServices
    private CreateConnection m_create = null;                                   // this request represents the TCP listener (not the connections)
    private Dictionary<Connection,Connection> m_dictConnections = null;         // dictionary of all connection objects, which associate instruments or programs
    private bool m_dieNow = false;                                              // set to true by the Dispose()-method
    private object m_lock = new object();                                       // make critical parts save
    private ManualResetEvent m_executionerEvent = null;                         // prevent thread from dying, before all the connections are deleted
    private List<Connection> m_listFinalizeConnections = new List<Connection>();// prepare termination (e.g. of all the connections)
    private int m_disposed = 0;                                                 // prevent a second call to the dispose method

    /// <summary>
    /// Add the handler to the object
    /// </summary>
    protected abstract void AddServerHandler ();



    /// <summary>
    /// Remove the handler from the object
    /// </summary>
    protected abstract void RemoveServerHandler ();

    #endregion

    #region properties

    /// <summary>
    /// Return the interface to the network
    /// </summary>
    protected IoNode IoNode
    {
      get { return m_ioNode; }
    }

    /// <summary>
    /// Return a reference to the Core.Server object
    /// </summary>
    internal Server CoreServer
    {
      get { return m_coreServer; }
    }

    /// <summary>
    /// Return a reference to the list of active connections
    /// </summary>
    protected Dictionary<Connection, Connection> Connections
    {
      get { return m_dictConnections; }
    }

    /// <summary>
    /// Return a reference to the service thread
    /// </summary>
    protected Thread Thread
    {
      get { return m_thread; }
    }

    #endregion

    #region constructor and destructor

    /// <summary>
    /// Only the synchronization objects and the queue are created here; the service thread starts
    /// in StartServer.
    /// </summary>
    public TcpServer (IoNode ioNode, Server coreServer, int port, string connectionName)
    {
      // set parameters
      m_ioNode = ioNode;
      m_coreServer = coreServer;
      m_port = port;
      m_connectionName = connectionName;

      // create synchronization objects and queue
      m_killEvent = new ManualResetEvent(false);
      m_queueEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
      m_queue = new CommandQueue(new NotifyingQueue<Command>.ChangedDataDelegate(QueueChanged));
      m_dictConnections = new Dictionary<Connection,Connection>();
    }

    /// <summary>
    /// Close all client connections and stop the TcpConnection
    /// </summary>
    ~TcpServer ()
    {
      // prevent re-entrance
      m_disposed = 1;

      // clean-up everything remaining
      Dispose(false);
    }

    /// <summary>
    /// Close all client connections and stop the TcpConnection and free ressources.
    /// </summary>
    /// <param name="disposeEvenManagedStuff">True for managed stuff</param>
    protected virtual void Dispose(bool disposeEvenManagedStuff)
    {
      // Only the first call cancels the listener and terminates the clients; the finalizer and
      // Dispose() both end here with the same behaviour.
      if (false == m_dieNow)
      {
        m_dieNow = true;

        if (null != m_create)
        {
          // A canceled request makes EstablishedConnectionEvent destroy any connection that still
          // arrives for it.
          try { m_create.SetCanceled(); }
          catch { }
        }

        //  suspend communication threads
        try { TerminateClients(); }
        catch { }
      }
    }

    /// <summary>
    /// Return whether the object was disposed already
    /// </summary>
    public bool Disposed
    {
      get { return 0 != m_disposed; }
    }

    /// <summary>
    /// Implementation of IDisposable
    /// </summary>
    public void Dispose()
    {
      // prevent re-entrance
      if (0 != Interlocked.Exchange(ref m_disposed, 1))
        // already disposed
        return;

      // clean-up everything remaining
      Dispose(true);

      // do not call the destructor, we freed everything already
      GC.SuppressFinalize(this);
    }

    #endregion

    #region protected and internal methods

    /// <summary>
    /// Start the TCP listener and the service thread
    /// </summary>
    protected virtual void StartServer (Brimerel.Prometheus.Cmd.ICommandInterpreter commandInterpreter, string serverName)
    {
      // add the handler
      EstablishedConnection.Handler += EstablishedConnectionEvent;
      LostConnection.Handler += LostConnectionEvent;

      // prepare TCP-Listener
      m_create = new CreateConnection(IoNode, "*", m_port, "", 0, false, commandInterpreter, m_queue, serverName);
      // The handlers are attached above before this enqueue, so the EstablishedConnection event
      // for the listener cannot be missed.
      CoreServer.Queue.Enqueue(m_create);

      // start thread
      ThreadStart ts = new ThreadStart(this.Run);
      m_thread = new Thread(ts);
      // A background thread does not keep the process alive at shutdown.
      m_thread.IsBackground = true;
      m_thread.Name = serverName;
      m_thread.Start();
    }




    /// <summary>
    /// Stop the thread and destroy all the connections (closing the TCP sockets inevitably).
    /// </summary>
    public virtual void TerminateClients()
    {
      // create out event, which gets set if about to delete connections
      ManualResetEvent executionerEvent;
      // The lock is shared with Run and LostConnectionEvent, so all three see the same executioner
      // event instance.
      lock (m_lock)
      {
        // make sure an event object and a list for temporary use are available
        if (null == m_executionerEvent)
          m_executionerEvent = new ManualResetEvent(false);
        executionerEvent = m_executionerEvent;

        // stop listener thread
        try { m_killEvent.Set(); }
        catch { }
      }

      // wait for deletion of connection objects
      try { executionerEvent.WaitOne (500, true); }
      catch { }
    }

    #endregion
    #region private methods and event handlers

    /// <summary>
    /// Handle a newly established connection.
    /// </summary>
    private void EstablishedConnectionEvent(object sender, EstablishedConnectionEventArgs e)
    {
      CreateConnection cmd = e.Command.CreateRequest;
      Connection connection = e.Command.Connection;

      // check whether this request is canceled already
      if (cmd == m_create && null != m_create && m_create.Canceled)
      {
        this.IoNode.Enqueue(new DestroyConnection(connection));
        return;
      }

      // check whether the command fits this server
      if (cmd != m_create || null == m_create)
        return;

      // maybe creating the connection failed?
      if (null == connection)
      {
        // no connection for a previously established listener?
        if (null == m_masterConnection)
        {
          // expose a text message about the problem for the CoreServer
          string s =
            e.Command.ErrorDescription ??
            "Can't start a TCP server for port " + m_port + ".";
          // No listener exists yet, so the failure is reported against the core server itself.
          TextMessage reply = new TextMessage(CoreServer, s, MessageClass.Error);
          CoreServer.Queue.Enqueue(reply);
        }
        else
        {
          // tell the clients that there is already a listener
          CoreServer.Queue.Enqueue(new TextMessage(m_masterConnection,
            "Port scanner active or a network program is not properly configured.",
            Connection.GetPortScannerMessageClass()));
        }
        return;
      }

      // A server-side connection is the listener; every other connection is a client data
      // connection.
      if (connection.IsServer)
      {
        m_masterConnection = connection;
      }
      else
      {
        NewDataConnection(connection);
      }
    }

    /// <summary>
    /// Add a connection. This method is called when a connection is established.
    /// </summary>
    /// <param name="connection">Connection object, which was created (established by the network)</param>
    protected virtual void NewDataConnection(Connection connection)
    {
      // Dictionary.Add throws on a duplicate key.
      Connections.Add(connection, connection);
    }

    /// <summary>
    /// Remove a connection. This method is called when a connection is lost.
    /// </summary>
    /// <param name="sender">not used</param>
    /// <param name="e">Arguments including the Command object</param>
    protected virtual void LostConnectionEvent(object sender, LostConnectionEventArgs e)
    {
      // check for null reference
      if (null == e)
        // should not happen
        return;
      Connection connection = e.Command.Connection;
      if (null == connection)
        // should not happen
        return;

      // after a terminate command inform the thread
      // the my source is deleted (depends when the lost connection event was fired)
      if (0 < m_listFinalizeConnections.Count)
      {
        // m_listFinalizeConnections is filled only while the service thread is terminating; each
        // lost connection removes itself, and the last one releases the executioner event.
        int idx = m_listFinalizeConnections.IndexOf(connection);
        if (0 <= idx)
          m_listFinalizeConnections.RemoveAt(idx);
        if (0 == m_listFinalizeConnections.Count)
        {
          // let the thread end all pending operations
          lock (m_lock)
          {
            if (null != m_executionerEvent)
            {
              // Set followed by Reset leaves the event unsignaled afterwards; a thread that starts
              // waiting later ends through its 500 ms timeout instead.
              m_executionerEvent.Set();
              m_executionerEvent.Reset();
            }
          }
        }
      }

      // if connection is the main listener of this thread
      if (connection == m_masterConnection)
      {
        // ======= handle the main connection =======
        TextMessage msg = null;

        string s = e.Command.ErrorDescription ?? "unknown reason why the server could not start";
        msg = new TextMessage(m_masterConnection, s, MessageClass.Error);
        // Cleared so that a later failed establishment is reported as a failure to start the
        // server.
        m_masterConnection = null;

        // send message to the connection, where "connection" is associated
        if (!m_dieNow && !CoreServer.Disposed)
          // The CoreServer does not check for a null reference, but using the connection object
          // allows the transfer of logging messages through the network system.
          CoreServer.Queue.Enqueue(msg);
      }
      else
      {
        // check the dictionary entry for the new connection
        if (Connections.ContainsKey(connection))
        {
          // delete the dictonary entry
          Connections.Remove(connection);

          // send message to the connection, where "connection" is associated
          if (e.Command.ErrorDescription != null)
          {
            // An Undefined class is reported as a warning.
            MessageClass messageClass = e.Command.MessageClass;
            CoreServer.Queue.Enqueue(new TextMessage(connection, e.Command.ErrorDescription,
              (messageClass == MessageClass.Undefined) ? MessageClass.Warning : messageClass));
          }
          else if (false == m_dieNow)
          {
            // The "lost" message is suppressed while the server is shutting down.
            CoreServer.Queue.Enqueue(new TextMessage(connection, "lost instrument " + m_connectionName + " connection", MessageClass.Information));
          }

          // notify core server
          CoreServer.Queue.Enqueue(new CoreInstrumentVerification(CoreServer, this, Connections.Count));
        }
      }
    }

    /// <summary>
    /// Set the event in the thread to signal new queue entries
    /// </summary>
    protected virtual void QueueChanged()
    {
      // Called by the queue on every change; the auto-reset event wakes WaitAny once, and
      // DequeueAll drains every queued command.
      m_queueEvent.Set();
    }

    /// <summary>
    /// Queue a new command.
    /// </summary>
    /// <param name="command">Command to enqueue</param>
    public void Enqueue(ServiceCommand command)
    {
      // queue event is set by the queue, when pending commands can be dequeued
      m_queue.Enqueue(command);
    }

    /// <summary>
    /// Run the thread of this server
    /// </summary>
    protected virtual void Run()
    {
      // notify the service about the started thread
      TextMessage notification = new TextMessage(CoreServer, "instrument " + m_connectionName + " server thread " + Thread.CurrentThread.ManagedThreadId + " started", MessageClass.Debug);
      CoreServer.Queue.Enqueue(notification);
      notification = null;

      // add the handler
      AddServerHandler();

      // create an event handler array (onto the stack)
      string errorDescription = null;
      Exception exception = null;
      try
      {
        // WaitAny reports the lowest signaled index, so the kill event in slot 0 takes priority
        // over pending queue commands.
        WaitHandle[] events = new WaitHandle[2];
        events[0] = m_killEvent;
        events[1] = m_queueEvent;

        // local variables
        bool terminationFailsafe = false;
        // MaxValue means there is no deadline until termination starts.
        DateTime endTime = DateTime.MaxValue;

        // main loop: start listener and wait for new connection requests
        while (false == terminationFailsafe && endTime > DateTime.Now)
        {
          // use the appropriate event as handle for the WaitAny()-method
          events[0] = (terminationFailsafe) ? m_executionerEvent : m_killEvent;

          // wait for any of several events changing their state to "signaled"
          int nEvent = WaitHandle.WaitAny(events);
          switch (nEvent)
          {
            // kill the TCP connection
            case WaitHandle.WaitTimeout:
              // no ManualResetEvent
              break;
            case 0:
              if (terminationFailsafe)
              {
                // event state remains "signaled"
                endTime = DateTime.Now;
              }
              else
              {
                // destroy all connections
                lock (m_lock)
                {
                  // reset event
                  m_killEvent.Reset();

                  // signal maybe working threads to stop (TCP servers do not have any threads)
                  if (m_dieNow)
                  {
                    // service thread is killed, too
                    if (null != m_masterConnection)
                    {
                      // The listener is given up only when the whole server is dying; a plain kill
                      // drops the data connections and keeps listening.
                      m_listFinalizeConnections.Add(m_masterConnection);
                      m_masterConnection = null;
                    }

                    // prepare execution event
                    if (null == m_executionerEvent)
                      m_executionerEvent = new ManualResetEvent(false);
                  }

                  // control the termination of the connections
                  m_listFinalizeConnections.AddRange(Connections.Keys);
                  // Clearing here means LostConnectionEvent no longer finds these connections in
                  // the dictionary, so their destruction sends no "lost" message and no
                  // CoreInstrumentVerification.
                  Connections.Clear();
                  // TerminateClients creates the executioner event before setting the kill event,
                  // so it exists here; with nothing to destroy, no LostConnection event would ever
                  // set it.
                  if (0 == m_listFinalizeConnections.Count)
                    // we have no connection objects at all
                    m_executionerEvent.Set();
                }

                // destroy connection objects
                foreach (Connection connection in m_listFinalizeConnections)
                  IoNode.Enqueue(new DestroyConnection(connection));

                if (m_dieNow)
                {
                  // a working connection signals the event and the next
                  // "if (m_killEvent.WaitOne(5, false))" triggers the
                  // destruction of this thread. A protocol USLEEP command
                  // waits for 20ms and afterwards the destruction of the
                  // connection is the earliest.
                  endTime = DateTime.Now + new System.TimeSpan (5000000);
                  // This ends the main loop at the next condition check.
                  terminationFailsafe = true;
                }
              }
              break;
            case 1:
              // dequeue all commands and process them
              foreach (Command command in m_queue.DequeueAll())
              {
                // Commands run on the service thread, each one fired and then revealed before the
                // next.
                command.Fire();
                command.Revealed();
              }
              break;
          }
        }
      }
      catch (Exception e)
      {
        // The exception is only recorded here and reported after cleanup.
        exception = e;
        errorDescription = e.Message;
      }
      finally
      {
        // Cancel the listener request so that a late establishment of the listener is destroyed
        // rather than adopted.
        m_create.SetCanceled();

        // The finally block collects the connections again, so they are destroyed even when the
        // loop left through an exception.
        lock (m_lock)
        {
          // prepare execution event
          if (null == m_executionerEvent)
            m_executionerEvent = new ManualResetEvent(false);

          // service thread is killed, too
          if (null != m_masterConnection)
          {
            m_listFinalizeConnections.Add(m_masterConnection);
            m_masterConnection = null;
          }
          m_listFinalizeConnections.AddRange(Connections.Keys);
          Connections.Clear();
        }

        // remove the handler
        EstablishedConnection.Handler -= EstablishedConnectionEvent;
        // The handlers are removed before the DestroyConnection commands are queued, so
        // LostConnectionEvent will not drain m_listFinalizeConnections for them; the event is
        // therefore set directly below.
        LostConnection.Handler -= LostConnectionEvent;
        RemoveServerHandler();

        // destroy connection objects
        foreach (Connection connection in m_listFinalizeConnections)
          IoNode.Enqueue(new DestroyConnection(connection));
        // Set unconditionally so TerminateClients and the wait below return without relying on
        // LostConnectionEvent.
        m_executionerEvent.Set();
      }

      // exception occurred?
      if (null != errorDescription)
      {
        CoreServer.Queue.Enqueue(new TextMessage(CoreServer, "instrument " + m_connectionName + " server crashed: " + errorDescription, MessageClass.Error, exception));
      }

      // stay alive until all connections are dead
      m_executionerEvent.WaitOne(500, true);

      // notify the service about the stopped thread
      notification = new TextMessage(CoreServer, "instrument " + m_connectionName + " server thread " + Thread.CurrentThread.ManagedThreadId + " stopped", MessageClass.Information);
      CoreServer.Queue.Enqueue(notification);
    }

    #endregion
  }
}
