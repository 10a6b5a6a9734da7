/*
 * Runs the TCP server that receives acquisition data from instrument clients and writes it to a
 * raw file. Handlers attach to the static events of the data commands and first check that the
 * command's connection belongs to this server. A client is expected to send init, then start
 * (which opens the raw file unless the header says Xcalibur writes it), then scan and analog trace
 * content, then end (which closes the file); start, end and content from an uninitialized
 * connection, or a second init, destroy the connection. The open raw file and the last reported
 * messages are single fields shared by all of this server's connections. Replies are queued as
 * DataReply commands, which DataReplyEvent turns into 32-byte frames.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Service.Core.InstrumentData;
using Brimerel.Prometheus.Service.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    using Urgent = Brimerel.Prometheus.Cmd.Net.Urgent;
    class DataServer: TcpServer
    {
        /// <summary>
        /// Size limits handed to DataInterpreter in the constructor: 16 MiB for ordinary requests
        /// and 2047 MiB for shared-memory requests.
        /// </summary>
        private static long m_maxRequest = 16777216L;
        private static long m_maxShmRequest = 2146435072L;
        protected static Encoding m_encoder = ServiceCommand.Encoding;
        /// <summary>
        /// The raw file being written; null before the first start, after an end, and during
        /// Xcalibur runs. A new start disposes and replaces it, while end and Dispose close or
        /// dispose it.
        /// </summary>
        private RawFile m_rawFile;
        private ScanInfoParser m_scanInfoParser;
        private RawFileHeaderParser m_rawFileHeaderParser;
        private AnalogTracesParser m_analogTracesParser;
        /// <summary>
        /// Last texts reported for scan and analog writes; a message is queued only when it differs
        /// from these, and init, start and end reset both to null so the next write reports again.
        /// </summary>
        private string m_lastScanMessage;
        private string m_lastAnalogMessage;

        //---------------------------------------------------------------------
        public DataServer(IoNode ioNode, global::Brimerel.Prometheus.Service.Core.Server coreServer, int port)
            : base(ioNode, coreServer, port, "data")
        {
            m_rawFile = null;
            m_scanInfoParser = new ScanInfoParser();
            m_rawFileHeaderParser = new RawFileHeaderParser();
            m_analogTracesParser = new AnalogTracesParser();
            // The server is named "IDS" followed by the node's registry id.
            StartServer(new DataInterpreter(this, m_maxRequest, m_maxShmRequest), "IDS" + ioNode.RegistryId);
        }

        //---------------------------------------------------------------------
        protected override void Dispose(bool disposeEvenManagedStuff)
        {
            if (disposeEvenManagedStuff)
            {
                // Errors while disposing the raw file are swallowed so the remaining fields and
                // the base class are still released.
                if (m_rawFile != null)
                {
                    try
                    {
                        m_rawFile.Dispose();
                    }
                    catch
                    {
                        // ignore any errors
                    }
                    m_rawFile = null;
                }
                m_scanInfoParser = null;
                m_rawFileHeaderParser = null;
                m_analogTracesParser = null;
                m_lastScanMessage = null;
                m_lastAnalogMessage = null;
            }

            base.Dispose(disposeEvenManagedStuff);
        }

        //---------------------------------------------------------------------
        protected override void StartServer(ICommandInterpreter commandInterpreter, string serverName)
        {
            base.StartServer(commandInterpreter, serverName);
            // The server thread is set to the highest priority once the base has started the
            // server.
            Thread.Priority = System.Threading.ThreadPriority.Highest;
        }

        //---------------------------------------------------------------------
        protected override void AddServerHandler()
        {
            // These are static events, so they fire for commands from every server;
            // RemoveServerHandler must detach exactly the same set, or a disposed server keeps
            // receiving commands. DataStart is hooked at its pre-evaluation stage so this work,
            // including setting TrueFileName, runs before ordinary DataStart handlers.
            DataInit.Handler += DataInitEvent;
            DataStart.PreEvaluationHandler += DataStartPreEvaluationEvent;
            DataEnd.Handler += DataEndEvent;
            DataReply.Handler += DataReplyEvent;
            DataContent.Handler += DataContentEvent;
            DataAnalogTraces.Handler += DataAnalogTracesEvent;
        }

        //---------------------------------------------------------------------
        protected override void RemoveServerHandler()
        {
            DataInit.Handler -= DataInitEvent;
            DataStart.PreEvaluationHandler -= DataStartPreEvaluationEvent;
            DataEnd.Handler -= DataEndEvent;
            DataReply.Handler -= DataReplyEvent;
            DataContent.Handler -= DataContentEvent;
            DataAnalogTraces.Handler -= DataAnalogTracesEvent;
        }

        //---------------------------------------------------------------------
        private void DataInitEvent(object sender, DataInitEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataInit command = e.Command;
            Connection connection = command.Connection;
            if (connection == null)
            {
                return;
            }

            // Because the events are static, commands from other servers' connections arrive here
            // too and are ignored.
            if (!Connections.ContainsKey(connection)) // is it from me?
            {
                return;
            }

            // A second init on the same connection breaks the protocol, so the connection is
            // destroyed; a first init goes to the core server for instrument verification,
            // together with the current connection count.
            if (connection.Initialized)
            {
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
            }
            else
            {
                CoreServer.Queue.Enqueue(new CoreInstrumentVerification(connection,
                                                                       command.InstrumentName, command.InstrumentVersion,
                                                                       CoreServer, this, Connections.Count));
            }

            // The resets and the Initialized flag run on both branches, so a connection already
            // queued for destruction is marked initialized as well.
            m_lastScanMessage = null;
            m_lastAnalogMessage = null;
            connection.Initialized = true;
        }

        //---------------------------------------------------------------------
        private void DataStartPreEvaluationEvent(object sender, DataStartEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataStart command = e.Command;
            Connection connection = command.Connection;
            if (connection == null)
            {
                return;
            }

            if (!Connections.ContainsKey(connection)) // is it from me?
            {
                return;
            }

            if (!connection.Initialized)
            {
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                return;
            }

            ReplyStatus status = ReplyStatus.Success;
            string resultMessage = null;
            Urgent.MessageClass messageClass = 0;

            bool xcalibur = false;
            try
            {
                // A raw file left open by an earlier start without an end is disposed here,
                // without a Close call, before the new header is parsed.
                if (m_rawFile != null)
                {
                    m_rawFile.Dispose();
                    m_rawFile = null;
                }
                m_rawFileHeaderParser.Scan(command.InitString);

                // An empty or missing instrument name in the header falls back to the core
                // server's instrument name.
                if ((m_rawFileHeaderParser.InstrumentName ?? "") == "")
                {
                    m_rawFileHeaderParser.InstrumentName = CoreServer.InstrumentName;
                }

                // A header with StartRunInitiated set means Xcalibur writes the raw file itself:
                // only the expected file name is reported, m_rawFile stays null, and later scan
                // and analog writes store nothing.
                xcalibur = m_rawFileHeaderParser.StartRunInitiated != null;
                if (xcalibur)
                {
                    string trueFileName = RawFile.TrueFileNameOf(m_rawFileHeaderParser.RawFileName);
                    // When TrueFileNameOf finds no name, the message uses the requested name with
                    // a note and command.TrueFileName stays unset for later DataStart handlers.
                    if (trueFileName == null)
                    {
                        trueFileName = m_rawFileHeaderParser.RawFileName + " (and may add date/time to the name)";
                    }
                    else
                    {
                        command.TrueFileName = trueFileName;
                    }
                    resultMessage = "Xcalibur will write " + trueFileName;
                }
                else if (!string.IsNullOrEmpty(m_rawFileHeaderParser.RawFileName))
                {
                    // Both the raw file name and the method name are resolved inside the
                    // instrument directory; a name that leads outside it throws, and the catch
                    // below turns that into a failure reply.
                    string rawFileName = CombineInsideDirectory(CoreServer.InstrumentDirectory, m_rawFileHeaderParser.RawFileName);
                    m_rawFile = new RawFile(rawFileName, false, m_scanInfoParser, CoreServer.Properties.AdMask);
                    command.TrueFileName = m_rawFile.FileName;

                    string methodName = (m_rawFileHeaderParser.MethodFileName ?? "").Trim();
                    if (methodName != "")
                    {
                        methodName = CombineInsideDirectory(CoreServer.InstrumentDirectory, methodName);
                        m_rawFile.SetMethodName(methodName, CoreServer.InstrumentDirectory, CoreServer.RegistryName, CoreServer.InstrumentName);
                    }

                    m_rawFile.SampleName = m_rawFileHeaderParser.SampleName;
                    m_rawFile.Comment = m_rawFileHeaderParser.Comment;
                    // The file is saved before its MS part is initialized from the header, tune
                    // data, trailer and status log; Initialize returns null on success or an error
                    // text, which makes the reply UnknownFailure with an error message.
                    m_rawFile.Save(true);
                    resultMessage = m_rawFile.GetMs().Initialize(m_rawFileHeaderParser, command.TuneData, command.Trailer, command.StatusLog);
                    if (resultMessage == null)
                    {
                        resultMessage = "Opened " + m_rawFile.FileName + " for writing  with A/D mask 0x" + CoreServer.Properties.AdMask.ToString("X", NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        status = ReplyStatus.UnknownFailure;
                        messageClass = Urgent.MessageClass.Error | Urgent.MessageClass.I;
                    }
                    // The analog part is initialized even when the MS initialization reported an
                    // error.
                    m_rawFile.GetAnalogMS().Initialize(m_rawFileHeaderParser);
                }
            }
            catch (Exception ex)
            {
                resultMessage = ex.Message;
                status = ReplyStatus.UnknownFailure;
                messageClass = Urgent.MessageClass.Error;
                if (!xcalibur)
                {
                    messageClass |= Urgent.MessageClass.I;
                }
            }

            // The reply is always queued, while the text message is sent only when Xcalibur runs
            // or a raw file name was given, so a start naming no file gets a reply but no message.
            Enqueue(new DataReply(connection, command.RequestId, status));
            if (xcalibur ||  !string.IsNullOrEmpty(m_rawFileHeaderParser.RawFileName))
            {
                CoreServer.Queue.Enqueue(new TextMessage(connection, "Starting acquisition" + (resultMessage == null ? "" : ": " + resultMessage), messageClass));
            }

            m_lastScanMessage = null;
            m_lastAnalogMessage = null;
        }

        //---------------------------------------------------------------------
        private static string CombineInsideDirectory(string baseDirectory, string name)
        {
            // An empty or null base means the current directory. Both paths are made absolute, so
            // ".." segments are resolved before the check, and a separator is appended to the base
            // so that C:\Inst2 does not pass as inside C:\Inst. Example: base C:\Inst with name
            // ..\x.raw resolves to C:\x.raw, which lacks the C:\Inst\ prefix and throws. A rooted
            // name replaces the base in Path.Combine and passes only if it lies under the base; a
            // name that resolves to the base itself also throws. Case is ignored in the
            // comparison.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            string prefix = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name \"" + name + "\" is outside of the instrument directory.");
            }
            return fullPath;
        }

        //---------------------------------------------------------------------
        private void DataEndEvent(object sender, DataEndEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataEnd command = e.Command;
            Connection connection = command.Connection;
            if (connection == null)
            {
                return;
            }

            if (!Connections.ContainsKey(connection)) // is it from me?
            {
                return;
            }

            if (!connection.Initialized)
            {
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                return;
            }

            ReplyStatus status = ReplyStatus.Success;
            string resultMessage = null;
            Urgent.MessageClass messageClass = 0;

            // Without an open file (no start, or Xcalibur writes it) the end still replies Success
            // and only reports that.
            if (m_rawFile == null)
            {
                resultMessage = "No raw file is open for writing or it has been opened by Xcalibur.";
            }
            else
            {
                try
                {
                    // Close returns null on success or a warning text that marks the reply as
                    // failed; afterwards the file is disposed and dropped whether Close succeeded,
                    // warned or threw, so the next start begins without it.
                    resultMessage = m_rawFile.Close();
                    if (resultMessage != null)
                    {
                        status = ReplyStatus.UnknownFailure;
                        messageClass = Urgent.MessageClass.Warning;
                    }
                }
                catch (Exception ex)
                {
                    resultMessage = ex.Message;
                    messageClass = Urgent.MessageClass.Error;
                    status = ReplyStatus.UnknownFailure;
                }
                m_rawFile.Dispose();
                m_rawFile = null;
            }

            m_lastScanMessage = null;
            m_lastAnalogMessage = null;

            Enqueue(new DataReply(connection, command.RequestId, status));
            CoreServer.Queue.Enqueue(new TextMessage(connection, "Stopping acquisition" + (resultMessage == null ? "" : ": " + resultMessage), messageClass));
        }

        //---------------------------------------------------------------------
        private ReplyStatus WriteContent(ScanInfo scan, out string errorDescription)
        {
            // With no raw file the scan is accepted as Success but with a description, so the
            // client does not fail and DataContentEvent reports the text at Debug level.
            if (m_rawFile == null)
            {
                errorDescription = "No raw file is open for writing or it will be written by Xcalibur.";
                return ReplyStatus.Success;
            }

            if (m_rawFileHeaderParser.StartRunInitiated != null)
            {
                errorDescription = null;
                return ReplyStatus.Success;
            }

            try
            {
                ReplyStatus status = ReplyStatus.Success;
                errorDescription = null;

                VirtualMs targetMs = m_rawFile.GetMs();
                // If the MS part is not writable, the scan is dropped and Success is returned with
                // no description.
                if (targetMs.Writable)
                {
                    return targetMs.Write(scan, out errorDescription);
                }

                return status;
            }
            catch (Exception ex)
            {
                errorDescription = ex.Message;
                return ReplyStatus.UnknownFailure;
            }
        }

        //---------------------------------------------------------------------
        // Analog traces are "best effort" command/event. We do not return errors when they occur to
        // avoid control processes trying to send analog traces to interfere when an actual raw file is 
        // being written by Xcalibur.

        private ReplyStatus WriteContent(string analogTraceInfo, out string errorDescription)
        {
            if (m_rawFile == null || m_rawFileHeaderParser.StartRunInitiated != null)
            {
                errorDescription = null;
                return ReplyStatus.Success;
            }
            try
            {
                ReplyStatus status = ReplyStatus.Success;
                errorDescription = null;
                // Builds a channel mask: the first A/D gives 1, the second 2, both 3; any nonzero
                // mask enables writing.
                uint adChannels = (CoreServer.Properties.HasFirstAd ? 1u : 0) | (CoreServer.Properties.HasSecondAd ? 2u : 0);

                if (adChannels > 0)
                {
                    m_analogTracesParser.Scan(analogTraceInfo);
                    // Trace text that yields no time writes nothing; otherwise both intensities
                    // are written together, whichever channels the mask enabled.
                    if (m_analogTracesParser.Time != null)
                    {
                         m_rawFile.GetAnalogMS().Write(
                            m_analogTracesParser.Time.Value, 
                            new double?[]{m_analogTracesParser.Intensities[0], m_analogTracesParser.Intensities[1]});
                    }
                }

                return status;
            }
            catch (Exception ex)
            {
                errorDescription = ex.Message;
                return ReplyStatus.UnknownFailure;
            }
        }

        //---------------------------------------------------------------------
        private void DataContentEvent(object sender, DataContentEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataContent command = e.Command;
            ReplyStatus status;
            Connection connection;
            string errorDescription;
            try
            {
                // The shared memory's user count is raised before anything else and lowered in
                // finally, so early returns and exceptions leave it balanced; the scan is built
                // and written while the count is held.
                command.SharedMemory.IncrementUsers();

                connection = command.Connection;
                if (connection == null)
                {
                    // This return and the two below it send no reply.
                    return;
                }

                if (!Connections.ContainsKey(connection)) // is it from me?
                {
                    return;
                }

                MemoryMappedFile sharedMemory = command.SharedMemory;
                if (!connection.Initialized)
                {
                    IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                    return;
                }

                status = WriteContent(new ScanInfo(sharedMemory, command.Chunks), out errorDescription);
            }
            finally
            {
                command.SharedMemory.DecrementUsers();
            }

            // The reply is queued only after the shared memory has been released.
            Enqueue(new DataReply(connection, command.RequestId, status));

            string message = "Storing acquisition scan" + (errorDescription == null ? "" : ": " + errorDescription);
            // Repeated identical texts are reported once: a run of successful scans yields a
            // single "Storing acquisition scan" message until init, start or end resets the last
            // message. Warning level is used only for a status other than Success.
            if (message != m_lastScanMessage)
            {
                m_lastScanMessage = message;
                CoreServer.Queue.Enqueue(
                    new TextMessage(connection, 
                                    message, 
                                    status == ReplyStatus.Success ? Urgent.MessageClass.Debug : Urgent.MessageClass.Warning));
            }
        }

        //---------------------------------------------------------------------
        private void DataAnalogTracesEvent(object sender, DataAnalogTracesEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataAnalogTraces command = e.Command;
            Connection connection = command.Connection;
            if (connection == null)
            {
                return;
            }

            if (!Connections.ContainsKey(connection)) // is it from me?
            {
                return;
            }

            if (!connection.Initialized)
            {
                IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
                return;
            }

            string errorDescription;
            // Missing files and Xcalibur runs return Success with no description here, so analog
            // traces never fail the client for those reasons.
            ReplyStatus status = WriteContent(command.TraceInfo, out errorDescription);
            Enqueue(new DataReply(connection, command.RequestId, status));

            string message = "Storing acquisition analog traces" + (errorDescription == null ? "" : ": " + errorDescription);
            if (message != m_lastAnalogMessage)
            {
                m_lastAnalogMessage = message;
                CoreServer.Queue.Enqueue(
                    new TextMessage(connection, 
                                    message, 
                                    status == ReplyStatus.Success ? Urgent.MessageClass.Debug : Urgent.MessageClass.Warning));
            }
        }

        //---------------------------------------------------------------------
        private void DataReplyEvent(object sender, DataReplyEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            DataReply command = e.Command;
            Connection connection = command.Connection;
            if (connection == null)
            {
                return;
            }

            if (!Connections.ContainsKey(connection)) // is it from me?
            {
                return;
            }

            // Builds a 32-byte frame in BitConverter's host byte order: a 4-byte tag at offset 0,
            // an 8-byte size at 4, the command id at 12, the request id at 20 and the 4-byte
            // status at 28.
            byte[] replyBytes = new byte[32];

            const uint replyTemplate = 0x6C706552u; // "Repl" as written to the stream
            byte[] bytes = BitConverter.GetBytes(replyTemplate);
            Array.Copy(bytes, 0, replyBytes, 0, bytes.Length);

            // The size counts the bytes after the 12-byte tag and size header: 32 - 12 = 20, which
            // is the command id (8) plus the request id (8) plus the status (4).
            ulong size = (ulong)replyBytes.Length - 12;
            bytes = BitConverter.GetBytes(size);
            Array.Copy(bytes, 0, replyBytes, 4, bytes.Length);

            // The network id is sent back when the command has one, otherwise the local id.
            ulong commandId = command.NetId ?? command.Id;
            bytes = BitConverter.GetBytes(commandId);
            Array.Copy(bytes, 0, replyBytes, 12, bytes.Length);

            ulong requestId = command.RequestId;
            bytes = BitConverter.GetBytes(requestId);
            Array.Copy(bytes, 0, replyBytes, 20, bytes.Length);

            uint status = (uint)command.Status;
            bytes = BitConverter.GetBytes(status);
            Array.Copy(bytes, 0, replyBytes, 28, bytes.Length);

            IoNode.Enqueue(new SendNetworkData(replyBytes, command));
        }
    }
}
