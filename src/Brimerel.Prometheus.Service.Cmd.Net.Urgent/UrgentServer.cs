using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Cmd.Net.Base;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Service.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.Urgent
{
  /// <summary>
  /// Create the UDP listener for URGENT packets and receive the packets.
  /// </summary>
  /// <remarks>
  /// Create this type in the IO node's thread. After calling the constructor ensure that
  /// the object is not garbage collected (e.g. store it in a member).
  /// </remarks>
  internal class UrgentServer : ICommandInterpreter, IDisposable
  {
    #region private members

    private Connection m_connection = null;                                     // socket to local end UDP-Listener
    private Server m_coreServer;                                                // Core Server
    private CreateConnection m_create = null;                                   // request for creating the UDP listener, it is non-null until we got the connection object from the IO node
    private System.Text.Encoding m_encoder;                                     // convert ByteArray to text message in Message-Package
    private System.Text.Encoding m_encoder8859_15;                              // convert ByteArray to text message in Urgent-Package
    private int m_port;                                                         // port, where the UDP server listens
    private bool m_handlerRemoved = false;                                      // remember to remove the handler once only
    private int m_disposed = 0;                                                 // prevent a second call to the dispose method

    #endregion

    #region constructor and destructor

    /// <summary>
    /// Create this object by the main Service thread!
    /// Do not throw any exception in this method!
    /// </summary>
    public UrgentServer(Server coreServer, int port)
    {
      // save reference to the Core Server
      this.m_coreServer = coreServer;
      this.m_port = port;
      m_encoder = ServiceCommand.Encoding;
      m_encoder8859_15 = System.Text.Encoding.GetEncoding(28605);

      // add the handler
      EstablishedConnection.Handler += EstablishedConnectionEvent;
      // These are static events, removed in Dispose(true) or, for EstablishedConnection, once the
      // listener answer has arrived.
      LostConnection.Handler += LostConnectionEvent;

      // create UDP-Listener
      m_create = new CreateConnection(coreServer, "*", m_port, "", 0, true, this, coreServer.Queue, "Urgent");
      // The listener is created asynchronously. m_create identifies which EstablishedConnection
      // belongs to this object.
      m_coreServer.Queue.Enqueue(m_create);
    }

    /// <summary>
    /// The finalizer path leaves the event subscriptions alone and only destroys the connection.
    /// </summary>
    ~UrgentServer()
    {
      // prevent re-entrance
      m_disposed = 1;

      // clean-up everything remaining
      Dispose(false);
    }

    /// <summary>
    /// Delete the protocol and all remaining references.
    /// </summary>
    /// <param name="disposeEvenManagedStuff">Dispose is encapsulated in both a Dispose() call and the a destructor</param>
    protected void Dispose(bool disposeEvenManagedStuff)
    {
      // m_handlerRemoved keeps a second removal from happening. EstablishedConnectionEvent may
      // already have unsubscribed itself, and removing a delegate that is absent has no effect.
      if (disposeEvenManagedStuff && !m_handlerRemoved)
      {
        m_handlerRemoved = true;

        // remove the handler
        EstablishedConnection.Handler -= EstablishedConnectionEvent;
        LostConnection.Handler -= LostConnectionEvent;
      }

      // maybe creating UDP listener failed?
      if (null != m_connection)
      {
        // Failures while enqueueing are swallowed, so neither Dispose nor the finalizer throws.
        try { m_coreServer.Queue.Enqueue(new DestroyConnection(m_connection)); }
        catch { }
        m_connection = null;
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
      if (0 != System.Threading.Interlocked.Exchange(ref m_disposed, 1))
      // already disposed
        return;

      // clean-up everything remaining
      Dispose(true);

      // do not call the destructor, we freed everything already
      GC.SuppressFinalize(this);
    }

    #endregion

    #region private methods and event handlers

    /// <summary>
    /// Handle the established listener connection.
    /// </summary>
    private void EstablishedConnectionEvent(object sender, EstablishedConnectionEventArgs e)
    {
      // connection requested by us?
      if (e.Command.CreateRequest != m_create || null == m_create)
        return;
      // Once m_create is cleared, any further EstablishedConnection is ignored by the check above.
      m_create = null;

      // connection processed, defuse the event handler
      EstablishedConnection.Handler -= EstablishedConnectionEvent;
      Connection connection = e.Command.Connection;

      // maybe creating the connection failed?
      if (null == connection)
      {
        // expose a text message about the problem for the core server
        string s =
          e.Command.ErrorDescription ??
          "Can't start an UDP server for port " + this.m_port + ".";
        // A failed creation leaves m_connection null, so Dispose has nothing to destroy.
        TextMessage reply = new TextMessage(m_coreServer, s, MessageClass.Error);
        m_coreServer.Queue.Enqueue(reply);
      }

      // save the connection
      m_connection = connection;
    }

    /// <summary>
    /// Remove the listener connection. This method is called when a connection is lost.
    /// </summary>
    /// <param name="sender">not used</param>
    /// <param name="e">Arguments including the Command object</param>
    private void LostConnectionEvent(object sender, LostConnectionEventArgs e)
    {
      // check for null reference
      if (null == e)
        // should not happen
        return;
      Connection connection = e.Command.Connection;
      if (null == connection)
        // should not happen
        return;

      // if connection is the main listener of this thread
      if (connection == m_connection)
      {
        if (null != m_connection)
        {
          // ======= handle the main connection failed =======
          TextMessage msg = null;

          // send message to the connection, where "connection" is associated
          string s = e.Command.ErrorDescription;
          if (null != s)
          {
            // transfer error message "silently"
            MessageClass mc = e.Command.MessageClass;
            // An Undefined class is reported as an Error.
            msg = new TextMessage(m_connection, s, (mc == MessageClass.Undefined) ? MessageClass.Error : mc);
          }

          // delete connection, but do not suspend the thread
          m_connection = null;

          // The message is enqueued only after m_connection is cleared.
          if (null != msg)
            m_coreServer.Queue.Enqueue(msg);
        }
      }
    }

    #endregion

    #region implementation of ICommandInterpreter

    /// <summary>
    /// Translate an incoming urgent packet into a service command.
    /// </summary>
    /// <param name="readNetworkData">Incoming network data packet</param>
    public void NetToCmd(ReadNetworkData readNetworkData)
    {
      // lets see what the instrument wants to tell us
      byte[] data = readNetworkData.Data;
      string errorDescription = null;
      ServiceCommand serviceCommand = null;
      string instrument = null;
      // Null data produces no command and nothing is enqueued.
      if (null != data)
      {
        // Every urgent packet starts with a 24-byte header: i32 code at 0, u32 version at 4 and a
        // 16-byte name at 8.
        if (data.Length < 24)
        {
          errorDescription = data.Length + " byte garbage gotten";
        }
        else
        {
          int code = BitConverter.ToInt32(data,0);
          uint version = BitConverter.ToUInt32(data,4);
          // instrument name is padded with nulls to a length of 16 bytes
          instrument = m_encoder8859_15.GetString(data, 8, 16).TrimEnd(new char[] {(char) 0});

          switch ((Brimerel.Prometheus.Cmd.Net.Urgent.UrgentCode) code)
          {
            // urgent message from the instrument to the service
            case Brimerel.Prometheus.Cmd.Net.Urgent.UrgentCode.Message:
              // A Message needs the i32 class at 24 and text from 32 on, with at least one byte.
              // Bytes 28 to 31 are not read.
              if (data.Length < 33)
              {
                errorDescription = "Not enough data transferred to build an UrgMessage packet.";
                break;
              }

              InstrumentMessageClass packageClass = (InstrumentMessageClass)BitConverter.ToInt32(data, 24);
              // The top bit is masked off only for the range test. The unmasked value goes to the
              // converter.
              InstrumentMessageClass iClass = packageClass & (InstrumentMessageClass)int.MaxValue;
              if ((iClass < InstrumentMessageClass.LogIdentification || iClass > InstrumentMessageClass.LogErrorHigh) &&
                  packageClass != InstrumentMessageClass.LogMissing) // LogMissing == -1
              {
                errorDescription = "UrgMessage packet uses a wrong message class.";
                break;
              }

              // The text runs to the end of the datagram; there is no length field.
              string text = m_encoder.GetString(data, 32, data.Length - 32);
              serviceCommand = new TextMessage(m_coreServer, text, Brimerel.Prometheus.Cmd.Net.Urgent.MessageClassConverter.Convert(packageClass))
              {
                CallerInfo = CallerInfo.Instrument,
                Endpoint = readNetworkData.Partner,
                InstrumentGenerated = true,
              };
              break;
            // reboot packet
            case Brimerel.Prometheus.Cmd.Net.Urgent.UrgentCode.Boot:
              // A Boot packet must be exactly the 24-byte header.
              if (data.Length > 24)
              {
                errorDescription = "Excessive packet length for UrgBoot. Wrong version?";
                break;
              }

              serviceCommand = new UrgentReboot(readNetworkData.Connection, instrument, version, readNetworkData.Partner);
              break;
            default:
              errorDescription = $"Unknown urgent packet. code=0x{code:X8}, length={data.Length}";
              break;
          }
        }
      }
      if (null != errorDescription)
      {
        // should be changed for big endians
        if (!System.BitConverter.IsLittleEndian)
          throw new Exception("Big endian machines are not supported.");
        // Errors are reported as warnings on the listener connection's reply queue; nothing is
        // sent back to the instrument.
        serviceCommand = new TextMessage(readNetworkData.Connection, errorDescription, MessageClass.Warning);
      }

      // transfer the packet to the Service class (probably via a central protocol instance)
      if (null != serviceCommand)
        readNetworkData.Connection.ReplyQueue.Enqueue(serviceCommand);
    }

    /// <summary>
    /// No interaction on acknowledgements
    /// </summary>
    /// <param name="sendNetworkData">Network package command
    /// (includes the reference to the local connection)</param>
    /// <param name="errorDescription">null, when the operations completed successfully,
    /// otherwise a description of the transmission error</param>
    public void NetAcknowledgement(SendNetworkData sendNetworkData, string errorDescription)
    {
    }
    #endregion
  }
}
