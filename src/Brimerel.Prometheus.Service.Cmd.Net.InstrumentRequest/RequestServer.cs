/*
 * Serves the instrument request port. An init request is passed to the core server for
 * verification, and read, write, info and convert requests are carried out against the instrument
 * directory. Each request's result is queued as a reply command, and that command's handler
 * serialises it and hands the packet to the I/O node. Handlers hang on static events of the
 * command types, attached by AddServerHandler and detached by RemoveServerHandler. A connection
 * must send exactly one init before any other request, or it is destroyed.
 */
using System;
using System.IO;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Service.Core.InstrumentData;
using Brimerel.Prometheus.Service.IO;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
    /// <summary>
    /// Server of the instrument request port: files of the instrument directory are read and written,
    /// named values told and raw files converted into their chromatogram. Every answer is a packet
    /// {u32 code | u64 size-12 | u64 id | u64 requestId | payload}: "Repl" with a u32 status, "Data" with a
    /// u32 timestamp (seconds since 1970, UTC) and the file's bytes (i64 length), "Note" with the text (i32 length).
    /// </summary>
    internal class RequestServer : TcpServer
    {
        /// <summary>
        /// Limit handed to every RequestInterpreter this server starts; 16777216 is 16 × 1024 ×
        /// 1024.
        /// </summary>
        private static long m_maxRequest = 16777216L;

        public RequestServer(IoNode ioNode, global::Brimerel.Prometheus.Service.Core.Server coreServer, int port)
            : base(ioNode, coreServer, port, "request")
        {
            // The server name is "IRS" followed by the I/O node's registry id.
            StartServer(new RequestInterpreter(this, m_maxRequest), "IRS" + ioNode.RegistryId);
        }

        protected override void AddServerHandler()
        {
            // These events are static, so every RequestServer instance receives every such
            // command; that is why each handler first checks that the connection belongs to this
            // server.
            RequestInit.Handler += RequestInitEvent;
            RequestRead.Handler += RequestReadEvent;
            RequestWrite.Handler += RequestWriteEvent;
            RequestInfo.Handler += RequestInfoEvent;
            RequestConvert.Handler += RequestConvertEvent;
            RequestReply.Handler += RequestReplyEvent;
            RequestReadDone.Handler += RequestReadDoneEvent;
            RequestInfoDone.Handler += RequestInfoDoneEvent;
        }

        protected override void RemoveServerHandler()
        {
            // Must detach exactly what AddServerHandler attached; a handler left on a static event
            // keeps firing for, and holding, a stopped server.
            RequestInit.Handler -= RequestInitEvent;
            RequestRead.Handler -= RequestReadEvent;
            RequestWrite.Handler -= RequestWriteEvent;
            RequestInfo.Handler -= RequestInfoEvent;
            RequestConvert.Handler -= RequestConvertEvent;
            RequestReply.Handler -= RequestReplyEvent;
            RequestReadDone.Handler -= RequestReadDoneEvent;
            RequestInfoDone.Handler -= RequestInfoDoneEvent;
        }

        private void RequestInitEvent(object sender, RequestInitEventArgs e)
        {
            Connection connection = e.Command.Connection;
            // The command belongs to another server's connection.
            if (!Connections.ContainsKey(connection))
            {
                return;
            }
            // A second init on the same connection breaks the protocol.
            if (connection.Initialized)
            {
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                return;
            }
            // Verification runs on the core queue; the Ok reply below does not wait for its
            // outcome.
            CoreServer.Queue.Enqueue(new CoreInstrumentVerification(connection, e.Command.InstrumentName,
                e.Command.InstrumentVersion, CoreServer, this, Connections.Count));
            // Marked before replying so the client's next request passes Accepted.
            connection.Initialized = true;
            Enqueue(new RequestReply(connection, e.Command.Id, ReplyStatus.Ok));
        }

        private void RequestReadEvent(object sender, RequestReadEventArgs e)
        {
            RequestRead command = e.Command;
            if (Accepted(command))
            {
                Answer(command, "Reading " + command.Path, () =>
                {
                    string path = InsideDirectory(command.Path);
                    // Whole seconds since the epoch, truncated; a file last written 86400.5
                    // seconds after the epoch reports 86400.
                    uint timestamp = (uint)(File.GetLastWriteTimeUtc(path) - Epoch).TotalSeconds;
                    return new RequestReadDone(command.Connection, command.Id, File.ReadAllBytes(path), timestamp);
                });
            }
        }

        private void RequestWriteEvent(object sender, RequestWriteEventArgs e)
        {
            RequestWrite command = e.Command;
            if (Accepted(command))
            {
                Answer(command, "Writing " + command.Path, () =>
                {
                    string path = InsideDirectory(command.Path);
                    // Lets a write create nested folders; an existing directory is left as it is.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, command.Data);
                    // Restores the client's timestamp, so a later read of this file returns the
                    // same value.
                    File.SetLastWriteTimeUtc(path, Epoch.AddSeconds(command.Timestamp));
                    return new RequestReply(command.Connection, command.Id, ReplyStatus.Ok);
                });
            }
        }

        private void RequestInfoEvent(object sender, RequestInfoEventArgs e)
        {
            RequestInfo command = e.Command;
            if (Accepted(command))
            {
                Answer(command, "Telling " + command.Tag, () =>
                {
                    string value = InfoOf(command.Tag);
                    // An unknown tag gets ItemUnknown rather than an empty text; the cast gives
                    // both branches one type.
                    return value == null ? (ServiceCommand)new RequestReply(command.Connection, command.Id, ReplyStatus.ItemUnknown) :
                        new RequestInfoDone(command.Connection, command.Id, value);
                });
            }
        }

        private void RequestConvertEvent(object sender, RequestConvertEventArgs e)
        {
            RequestConvert command = e.Command;
            if (Accepted(command))
            {
                Answer(command, "Converting " + command.Arguments, () =>
                {
                    // The chromatogram lands beside the raw file, "run.raw" giving
                    // "run.raw.chromatogram", so it stays inside the directory too.
                    string path = InsideDirectory(command.Arguments);
                    RawFile.WriteChromatogram(path, path + ".chromatogram");
                    return new RequestReply(command.Connection, command.Id, ReplyStatus.Ok);
                });
            }
        }

        /// <summary>
        /// The values the service knows about the instrument, by tag; null for an unknown tag.
        /// </summary>
        private string InfoOf(string tag)
        {
            // Tags match case-sensitively; "instrumentname" is unknown.
            switch (tag)
            {
                case "InstrumentName":
                    return CoreServer.InstrumentName;
                case "RegistryName":
                    return CoreServer.RegistryName;
                case "InstrumentDirectory":
                    return CoreServer.InstrumentDirectory;
                case "Properties":
                    return CoreServer.Properties.ToString();
                case "ServiceVersion":
                    return typeof(RequestServer).Assembly.GetName().Version.ToString();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether the request comes from a connection of this server that has been initialized; an
        /// uninitialized one is dropped.
        /// </summary>
        private bool Accepted(ServiceCommand command)
        {
            Connection connection = command.Connection;
            // Commands without a connection, or from another server's connections, are ignored
            // without an answer.
            if (connection == null || !Connections.ContainsKey(connection))
            {
                return false;
            }
            if (!connection.Initialized)
            {
                // Any request before init breaks the protocol and ends the connection.
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Send the answer of a request; a failure is answered with UnknownFailure and logged.
        /// </summary>
        private void Answer(BaseCommand command, string action, Func<ServiceCommand> work)
        {
            ServiceCommand answer;
            try
            {
                // Work runs synchronously on this thread; any exception, including the
                // UnauthorizedAccessException from InsideDirectory, turns into the failure reply
                // below.
                answer = work();
            }
            catch (Exception ex)
            {
                answer = new RequestReply(command.Connection, command.Id, ReplyStatus.UnknownFailure);
                // The warning carries the action text, e.g. "Reading logs\a.txt: " followed by the
                // exception message.
                CoreServer.Queue.Enqueue(new TextMessage(command.Connection, action + ": " + ex.Message, MessageClass.Warning));
            }
            // Queued on this server; the matching Reply, ReadDone or InfoDone handler later builds
            // and sends the packet.
            Enqueue(answer);
        }

        private string InsideDirectory(string name)
        {
            // The base ends in exactly one separator, so the prefix test cannot accept a sibling:
            // with base "C:\Inst\", the name "..\Inst2\x" resolves to "C:\Inst2\x" and is refused.
            string basePath = Path.GetFullPath(CoreServer.InstrumentDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A rooted name replaces the base in Path.Combine, and the prefix check below then
            // refuses it unless it points inside the directory.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            // Compared ignoring case, as Windows paths are.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("\"" + name + "\" is outside of the instrument directory.");
            }
            return fullPath;
        }

        private void RequestReplyEvent(object sender, RequestReplyEventArgs e)
        {
            // The payload of a reply is the 4-byte status alone.
            Send(e.Command, (uint)InstrumentRequestCode.IrcReply, e.Command.RequestId, BitConverter.GetBytes((uint)e.Command.Status));
        }

        private void RequestReadDoneEvent(object sender, RequestReadDoneEventArgs e)
        {
            byte[] content = e.Command.Content;
            // Payload is u32 timestamp at 0, i64 length at 4 and the bytes from 12; a 100-byte
            // file gives 112 bytes.
            byte[] payload = new byte[12 + content.Length];
            BitConverter.GetBytes(e.Command.Timestamp).CopyTo(payload, 0);
            BitConverter.GetBytes((long)content.Length).CopyTo(payload, 4);
            content.CopyTo(payload, 12);
            Send(e.Command, (uint)InstrumentRequestCode.IrcReadDone, e.Command.RequestId, payload);
        }

        private void RequestInfoDoneEvent(object sender, RequestInfoDoneEventArgs e)
        {
            // A null reply goes out as empty text; the length counts encoded bytes, not
            // characters.
            byte[] text = ServiceCommand.Encoding.GetBytes(e.Command.Reply ?? "");
            byte[] payload = new byte[4 + text.Length];
            BitConverter.GetBytes(text.Length).CopyTo(payload, 0);
            text.CopyTo(payload, 4);
            Send(e.Command, (uint)InstrumentRequestCode.IrcInfoDone, e.Command.RequestId, payload);
        }

        /// <summary>
        /// Serialise an answer as {code | size-12 | id | requestId | payload} and send it.
        /// </summary>
        private void Send(BaseCommand command, uint code, ulong requestId, byte[] payload)
        {
            // The connection may have closed while the answer waited in the queue; the answer is
            // then dropped.
            if (command.Connection == null || !Connections.ContainsKey(command.Connection))
            {
                return;
            }
            // The header is 28 bytes: code 4, size 8, id 8, requestId 8.
            byte[] packet = new byte[28 + payload.Length];
            BitConverter.GetBytes(code).CopyTo(packet, 0);
            // Size counts everything after the code and size fields; a 4-byte reply payload makes
            // a 32-byte packet with size 20.
            BitConverter.GetBytes((ulong)packet.Length - 12).CopyTo(packet, 4);
            // The command's network id when it has one, otherwise its own Id.
            BitConverter.GetBytes(command.NetId ?? command.Id).CopyTo(packet, 12);
            BitConverter.GetBytes(requestId).CopyTo(packet, 20);
            payload.CopyTo(packet, 28);
            IoNode.Enqueue(new SendNetworkData(packet, command));
        }

        /// <summary>
        /// Origin of the seconds in read and write timestamps, in UTC.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
