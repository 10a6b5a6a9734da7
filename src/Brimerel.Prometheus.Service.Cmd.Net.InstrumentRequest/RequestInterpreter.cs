/*
 * Turns raw bytes from an instrument connection into request commands. NetToCmd hands incoming
 * data to a TcpPacketGluer, which was given AnalyseWholePacket as its callback in the constructor.
 * AnalyseWholePacket checks the packet's framing, reads the code and request id, and builds a
 * RequestInit, RequestRead, RequestInfo, RequestWrite or RequestConvert from the payload. A
 * well-formed command goes to the server queue. A malformed payload gets an error TextMessage on
 * the connection's reply queue, and a framing that does not fit the buffer destroys the
 * connection. NetAcknowledgement does nothing.
 */
namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;
  using System.Text;

  using Brimerel.Prometheus.IO;

  using ICommandInterpreter = Brimerel.Prometheus.Cmd.ICommandInterpreter;
  using ServiceCommand = Brimerel.Prometheus.Cmd.ServiceCommand;
  using Net = Brimerel.Prometheus.Cmd.Net;
  using Urgent = Brimerel.Prometheus.Cmd.Net.Urgent;
  using Base = Brimerel.Prometheus.Cmd.Net.Base;
  using TcpCommandDelegate = Brimerel.Prometheus.Service.IO.TcpCommandDelegate;
  using TcpPacketGluer = Brimerel.Prometheus.Service.IO.TcpPacketGluer;
  using Internal = Brimerel.Prometheus.Cmd.Internal;

  /// <summary>
  /// de-serializes <see cref="ServiceCommand"/> commands from the net
  /// </summary>
  internal class RequestInterpreter : ICommandInterpreter
  {
    #region constants

    /// <summary>
    /// offset of a command code in a packet
    /// </summary>
    private static int m_posCode = 0;

    /// <summary>
    /// offset of the commands size in a command (after the command code)
    /// </summary>
    private static int m_posSize = sizeof(int);

    /// <summary>
    /// minimum length of these packets
    /// </summary>
    private static int m_minOverallSize = sizeof(UInt32) + 2 * sizeof(UInt64);

    #endregion constants

    #region constructors

    /// <summary>
    /// build a de-serializer that passes its commands to the given server
    /// </summary>
    internal RequestInterpreter(TcpServer server, long maxRequest)
    {
      // Instrument names are decoded with this fixed code page. Paths use the shared
      // ServiceCommand encoding set on the next line.
      m_encoder8859_15 = Encoding.GetEncoding(28605);
      m_encoder = ServiceCommand.Encoding;
      // The gluer gets AnalyseWholePacket as its callback, the 20-byte minimum (code, size,
      // request id), the offsets of the code and size fields, and the maxRequest limit from the
      // caller.
      m_gluer = new TcpPacketGluer(AnalyseWholePacket, m_minOverallSize,
                          m_posCode, m_posSize,
                          sizeof(UInt32) + 2 * sizeof(UInt64), maxRequest, 0);
      m_server = server;
    }

    #endregion constructors

    #region de-serializer

    /// <summary>
    /// Each packet corresponds to an instrument request.
    /// An instrument request consists of the packet code, size and
    /// a request id. The code determines the (sub-)class of the <see cref="ServiceCommand"/> and
    /// the following data is used to construct the <see cref="ServiceCommand"/>. E.g. a read
    /// <see cref="ServiceCommand"/> needs a filename to be read.
    /// The structure of a packet is therefore
    /// <code>
    /// {code (UInt32) | packet size (UInt64) | request id (UInt64) | command data}
    /// </code>
    /// </summary>
    /// <param name="packet"></param>
    private void AnalyseWholePacket(Base.ReadNetworkData packet)
    {
      bool sane = true;
      long packetLen = 0;
      byte[] packetData = packet.Data;
      // Used is where this packet starts inside the receive buffer, so every offset below is
      // relative to it.
      int packetOffset = (int)packet.Used;
      Connection connection = packet.Connection;
      // The buffer must hold at least the 4-byte code and the 8-byte size field before the size
      // can be read.
      sane = (packetData.Length >= packetOffset + m_posSize + sizeof(UInt64));
      if (sane)
      {
        // The size field counts only the bytes after itself, so the 12 header bytes are added
        // back. A size of 28 gives packetLen 40.
        packetLen = m_posSize + sizeof(UInt64) + BitConverter.ToInt64(packet.Data, packetOffset + m_posSize);
        // The packet must lie wholly inside the buffer and be long enough to hold the request id.
        sane = ((packetOffset + packetLen <= packet.Data.Length) && (packetLen >= m_minOverallSize));
      }
      if (!sane)
      {
        // A framing error drops the whole connection instead of replying, because the stream
        // position can no longer be trusted.
        connection.Controller.Enqueue(new Base.DestroyConnection(connection, "packet merger internally jammed"));
        return;
      }
      string errorMessage = null;
      ServiceCommand command = null;
      // The code and the request id are read in host byte order, at offsets 0 and 12.
      InstrumentRequestCode code = (InstrumentRequestCode)BitConverter.ToUInt32(packetData, packetOffset);
      ulong requestId = BitConverter.ToUInt64(packetData, packetOffset + m_posSize + sizeof(UInt64));
      switch (code)
      {
        case InstrumentRequestCode.IrcInit:
          // IrcInit has a fixed length of 40 bytes: the 20-byte header, a 4-byte version and a
          // 16-byte name field.
          if (packetLen != (sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 16))
          {
            errorMessage = String.Format("Malformed IrcInit packet, length={0}", packetLen);
          }
          else
          {
            uint version = BitConverter.ToUInt32(packetData, packetOffset + sizeof(UInt32) + 2 * sizeof(UInt64));
            // The 16-byte name field is padded with NULs, which are trimmed off here.
            String instrument = m_encoder8859_15.GetString(packetData, packetOffset + 
                  sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32), 16).TrimEnd('\0');
            command = new RequestInit(connection, requestId, version, instrument);
          }
          break;
        case InstrumentRequestCode.IrcRead:
          // The length must exceed 24 (header plus the 4-byte path length). Since the exact check
          // below then needs pathLen of at least 1, an empty path is rejected.
          if (packetLen <= sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32))
          {
            errorMessage = String.Format("Malformed IrcRead packet, length={0}", packetLen);
          }
          else
          {
            // The path length sits at offset 20 and the path bytes start at offset 24.
            int pathLen = BitConverter.ToInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64));
            // The length must match exactly. With pathLen 10, packetLen must be 34.
            if (packetLen != sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen || pathLen < 0)
            {
              errorMessage = String.Format("Malformed IrcRead packet, length={0}, computed={1}",
                    packetLen, sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen);
            }
            else
            {
              String path = m_encoder.GetString(packetData, packetOffset +
                    sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32), pathLen).TrimEnd('\0');
              command = new RequestRead(connection, requestId, path);
            }
          }
          break;
        case InstrumentRequestCode.IrcInfo:
          // IrcInfo uses the same layout and checks as IrcRead.
          if (packetLen <= sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32))
          {
            errorMessage = String.Format("Malformed IrcInfo packet, length={0}", packetLen);
          }
          else
          {
            int pathLen = BitConverter.ToInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64));
            if (packetLen != sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen || pathLen < 0)
            {
              errorMessage = String.Format("Malformed IrcInfo packet, length={0}, computed={1}",
                    packetLen, sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen);
            }
            else
            {
              String path = m_encoder.GetString(packetData, packetOffset +
                    sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32), pathLen).TrimEnd('\0');
              command = new RequestInfo(connection, requestId, path);
            }
          }
          break;
        case InstrumentRequestCode.IrcWrite:
          // The layout is flags at 20, timestamp at 24, path length at 28, path at 32, then an
          // 8-byte blob length and the blob. The length must exceed 40 before these fields are
          // read.
          if (packetLen <= sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32) + sizeof(UInt64))
          {
            errorMessage = String.Format("Malformed IrcWrite packet, length={0}", packetLen);
          }
          else
          {
            uint flags = BitConverter.ToUInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64));
            uint timestamp = BitConverter.ToUInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32));
            int pathLen = BitConverter.ToInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64) + 2 * sizeof(UInt32));
            // This makes sure the 8-byte blob length after the path lies inside the packet before
            // it is read.
            if (packetLen < (sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32))
                  + (long)pathLen + sizeof(UInt64) || pathLen < 0)
            {
              errorMessage = String.Format("Malformed IrcWrite packet, length={0}, minimum={1}",
                    packetLen, (sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) +
                    2 * sizeof(UInt32)) + (long)pathLen + sizeof(UInt64));
            }
            else
            {
              String path = m_encoder.GetString(packetData, packetOffset +
                    sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32), pathLen).TrimEnd('\0');
              // The blob length field directly follows the path, at offset 32 + pathLen.
              long blobLen = BitConverter.ToInt64(packetData, packetOffset + sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32) + pathLen);
              // The total must match exactly. A path of 8 bytes and a blob of 100 bytes need
              // packetLen 148.
              if (packetLen != sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32) + pathLen + sizeof(UInt64) + blobLen
                    || blobLen < 0)
              {
                errorMessage = String.Format("Malformed IrcWrite packet, length={0}, computed={1}",
                      packetLen, sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) +
                      2 * sizeof(UInt32) + pathLen + sizeof(UInt64) + blobLen);
              }
              else
              {
                // The blob is copied into its own array, so the command keeps no reference to the
                // receive buffer.
                byte[] content = new byte[blobLen];
                Array.Copy(packetData, packetOffset + sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + 2 * sizeof(UInt32) + pathLen + sizeof(UInt64),
                      content, 0, blobLen);
                command = new RequestWrite(connection, requestId, path, flags, timestamp, content);
              }
            }
          }
          break;
        case InstrumentRequestCode.IrcConvert:
          // IrcConvert uses the same layout and checks as IrcRead.
          if (packetLen <= sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32))
          {
            errorMessage = String.Format("Malformed IrcConvert packet, length={0}", packetLen);
          }
          else
          {
            int pathLen = BitConverter.ToInt32(packetData, packetOffset +
                  sizeof(UInt32) + 2 * sizeof(UInt64));
            if (packetLen != (sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen)
                  || pathLen < 0)
            {
              errorMessage = String.Format("Malformed IrcConvert packet, length={0}, computed={1}",
                    packetLen, (sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32) + pathLen));
            }
            else
            {
              String path = m_encoder.GetString(packetData, packetOffset +
                    sizeof(UInt32) + 2 * sizeof(UInt64) + sizeof(UInt32), pathLen).TrimEnd('\0');
              command = new RequestConvert(connection, requestId, path);
            }
          }
          break;
        default:
          // Unknown codes are reported with the code in hex and the packet length. The connection
          // stays open.
          errorMessage = String.Format("Unknown instrument request packet. code=0x{0:X8}, length={1}", (int)code, packetLen);
          break;
      }

      // The steps below run only for a rejected packet. Well-formed packets skip them.
      if (null != errorMessage)
      {
        // On a big-endian host a rejected packet throws here instead of being answered.
        if (!BitConverter.IsLittleEndian)
        {
          throw (new Exception("Big endian machines are not supported."));
        }
        // When a debugger is attached, execution stops here so the bad packet can be inspected.
        if (System.Diagnostics.Debugger.IsAttached)
        {
          System.Diagnostics.Debugger.Break();
        }
        // The error goes back to the sender as an Error-class TextMessage on this connection's
        // reply queue.
        command = new Internal.TextMessage(connection, errorMessage, Urgent.MessageClass.Error);
        connection.ReplyQueue.Enqueue(command);
      }
      else
      {
        // Only fully parsed commands reach the server queue.
        m_server.Enqueue(command);
      }
    }


    /// <summary>
    /// implements the ICommandInterpreter connection
    /// </summary>
    /// <param name="readNetworkData"></param>
    public void NetToCmd(Base.ReadNetworkData readNetworkData)
    {
      // The gluer collects incoming data and calls AnalyseWholePacket, the callback set in the
      // constructor.
      m_gluer.CommandReassemble(readNetworkData);
    }

    /// <summary>
    /// implements the ICommandInterpreter connection
    /// </summary>
    /// <param name="sendNetworkData"></param>
    /// <param name="errorDescription"></param>
    public void NetAcknowledgement(Base.SendNetworkData sendNetworkData, string errorDescription)
    {
    }

    /// <summary>
    /// encoding of the instrument names
    /// </summary>
    private Encoding m_encoder8859_15;

    /// <summary>
    /// encoding of the paths
    /// </summary>
    private Encoding m_encoder;

    /// <summary>
    /// packet gluer to use to implement the interpreter interface
    /// </summary>
    private TcpPacketGluer m_gluer;

    /// <summary>
    /// reference to the server to enqueue de-serialized commands
    /// </summary>
    private TcpServer m_server;
    #endregion de-serializer
  }
}
