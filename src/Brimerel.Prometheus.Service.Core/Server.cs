using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.Security;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest;
using Brimerel.Prometheus.Service.Cmd.Net.Urgent;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Cmd.Net.InstrumentRegistry;
using Brimerel.Prometheus.Cmd.Net.InstrumentRequest;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Cmd.Net.RemoteRegistry;
using Brimerel.Prometheus.Manager.Client.OfflineConfiguration;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Exactive.Structure;
using Brimerel.Prometheus.Service.IO;
using Brimerel.Prometheus.Studio.Business;
using Brimerel.Prometheus.Studio.External.Swift.Zip;
using Brimerel.Exactive.Licensing;

namespace Brimerel.Prometheus.Service.Core
{
    internal class Server : IDisposable, IOrigin
    {
        #region Types

        internal delegate void DieDelegate(Server server);

        internal delegate void ConnectDelegate(Server server, string instrumentName, uint instrumentVersion,
                                               IPAddress instrumentAddress,
                                               int allConnections, int controlConnections);

        internal delegate void LogDelegate(Server server, string instrumentName, long creationTime, string message,
                                           MessageClass messageClass, bool instrumentGenerated, CallerInfo callerInfo);

        internal delegate void TreeDataDelegate(Server server, List<ControlTreeData> dataList);

        internal delegate void TreeStructureDelegate(Server server, List<ControlTreeStructure> structureList);

        internal delegate void ContextMenuDelegate(Server server, ControlTreeSubscriber node, List<ControlTreeContextItem> contextList);

        internal delegate void StartAcquisitionDelegate(Server server, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName);

        internal delegate void ScanDelegate(Server server, MemoryMappedFile shm, ScanEventChunk[] chunkList);

        internal delegate void AnalogTracesDelegate(Server server, string traceinfo);

        internal delegate void EndAcquisitionDelegate(Server server);

        internal struct ServerSettings : IIdInstrumentSettings, IInstrumentSettings, FileIO.StandardPath.IAccessor
        {
            public DieDelegate DieCallback;
            public ConnectDelegate ConnectCallback;
            public LogDelegate LogCallback;
            public TreeDataDelegate DataCallback;
            public TreeStructureDelegate StructureCallback;
            public ContextMenuDelegate ShowContextMenuCallback;
            public StartAcquisitionDelegate StartAcquisitionCallback;
            public ScanDelegate ScanCallback;
            public AnalogTracesDelegate AnalogTracesCallback;
            public EndAcquisitionDelegate EndAcquisitionCallback;
            public DirectoryInfo LogDirectory;
            public DirectoryInfo InstrumentDirectory;
            public int RegistryId;
            private int m_BasePort;
            private long m_macAddress;
            private IPAddress m_networkAddress;
            private int m_maxAuditRecordLength;
            private string m_PublicName;
            private string m_properties;
            private string m_lastKnownInitialization;

            public int Id
            {
                get { return RegistryId; }
            }

            public int ServerId
            {
                get { return Prometheus.IO.Id.Server(Id); }
            }

            public string Name
            {
                get { return Constants.ServerDisplayName(RegistryId); }
            }

            public bool Initialized
            {
                get { return true; }
            }

            public int BasePort
            {
                get { return m_BasePort; }
                set { m_BasePort = value; }
            }

            public long MacAddress
            {
                get { return m_macAddress; }
                set { m_macAddress = value; }
            }

            public IPAddress NetworkAddress
            {
                get { return m_networkAddress; }
                set { m_networkAddress = value; }
            }

            public int MaxAuditRecordLength
            {
                get { return m_maxAuditRecordLength; }
                set { m_maxAuditRecordLength = value; }
            }
            public string PublicName
            {
                get { return m_PublicName; }
                set { m_PublicName = value; }
            }

            public string Properties
            {
                get { return m_properties; }
                set { m_properties = value; }
            }

            public string LastKnownInstrumentInitialization
            {
                get { return m_lastKnownInitialization; }
                set { m_lastKnownInitialization = value; }
            }

            public string LogPath
            {
                get { return LogDirectory == null ? null : LogDirectory.FullName; }
            }

            public string InstrumentPath
            {
                get { return InstrumentDirectory == null ? null : InstrumentDirectory.FullName; }
            }

            public bool Equals(ServerSettings obj)
            {
                if (LogPath != obj.LogPath)
                    return false;
                if (InstrumentPath != obj.InstrumentPath)
                    return false;
                if (NetworkAddress == null)
                {
                    if (obj.NetworkAddress != null)
                        return false;
                }
                else
                {
                    if (!NetworkAddress.Equals(obj.NetworkAddress))
                        return false;
                }
                if (BasePort != obj.BasePort)
                    return false;
                if (MacAddress != obj.MacAddress)
                    return false;
                if (RegistryId != obj.RegistryId)
                    return false;
                if (MaxAuditRecordLength != obj.MaxAuditRecordLength)
                    return false;
                if (PublicName != obj.PublicName)
                    return false;
                if (Properties != obj.Properties)
                    return false;
                if (LastKnownInstrumentInitialization != obj.LastKnownInstrumentInitialization)
                    return false;
                return true;
            }
        }

        #endregion

        #region Constants

        public const string LogEntryTimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss.fffzzz";

        #endregion

        #region Fields

        private InstrumentStaticConfiguration m_instrumentStaticConfiguration;
        private IoNode m_ioNode;
        private CommandQueue m_queue;
        private ServerSettings m_settings;
        private ManualResetEvent m_killEvent;
        private EventWaitHandle m_queueEvent;
        private string m_logFileName;
        private StreamWriter m_logFile;
        private Thread m_thread;
        private RequestServer m_ircServer;
        private ControlServer m_iccServer;
        private DataServer m_idcServer;

        private string m_registryName;
        private string m_instrument;
        private uint m_instrumentVersion;
        private IPAddress m_instrumentRegistryAddress;
        private IPAddress m_instrumentAddress;
        private Connection m_controlConnection;
        private LicenseDescriptionDictionary m_licenses;
        private int m_ircCount;
        private int m_iccCount;
        private int m_idcCount;
        private ServerEntry m_entry;
        private OfflineInstrumentProperties m_properties = new OfflineInstrumentProperties();
        private string m_instrumentName = "";
        private string m_instrumentInitializationString = "";
        private object m_lock = new object();
        private Dictionary<string, FileStream> m_temporaryFiles = new Dictionary<string, FileStream>();
        private CoreApplication m_app;
        private DataStart m_lastKnownDataStart;
        private EventLog m_eventLog;
        private Dictionary<int, int> m_directAccessLocks = new Dictionary<int, int>();
        private bool m_inUpdate;
        private int m_disposed;

        #endregion

        #region Construction and Finalization
        
        internal Server(ServerEntry entry, ServerSettings settings, string name,
            InstrumentStaticConfiguration instrumentStaticConfiguration)
        {
#if DEBUG
            if (Service.Started)
                m_eventLog = new EventLog(EventLog.LogNameFromSourceName(Service.UsedName, "."), Service.UsedName);
#endif
            m_instrumentStaticConfiguration = instrumentStaticConfiguration;
            m_entry = entry;
            m_registryName = name;
            m_properties.Evaluate(settings.Properties);
            m_instrumentRegistryAddress = entry.NetworkAddress;
            m_instrumentAddress = m_instrumentRegistryAddress;
            Version version;
            InstrumentInitialization initialization = InstrumentInitialization.Deserialize(settings.LastKnownInstrumentInitialization, "Exactive Series", out version);
            m_licenses = initialization.Licenses;

            if (settings.DieCallback == null)
                throw new NullReferenceException("At least the DieCallback must be set.");

            if (settings.BasePort == 0)
                throw new NullReferenceException("At least the BasePort must be set.");
            m_killEvent = new ManualResetEvent(false);
            m_queueEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            m_settings = settings;
            m_queue = new CommandQueue(QueueFilled);
            InstrumentName = Constants.DisplayName(SpecificInstrument.GetName(m_properties.InstrumentType), RegistryId);
            m_ioNode = new IoNode(Queue, m_settings.RegistryId, name, InstrumentName);


            TextMessage.Handler += TextMessageEvent;
            UrgentReboot.Handler += UrgentRebootEvent;
            CoreInstrumentVerification.Handler += InstrumentVerificationEvent;
            ControlView.Handler += ControlViewEvent;
            ControlStructure.Handler += ControlStructureEvent;
            ControlShowContextMenu.Handler += ControlShowContextMenuEvent;
            DataStart.Handler += DataStartEvent;
            DataContent.Handler += DataContentEvent;
            DataAnalogTraces.Handler += DataAnalogTracesEvent;
            DataEnd.Handler += DataEndEvent;
            Brimerel.Prometheus.Service.Cmd.Internal.LicensesChanged.Handler += LicensesChangedEvent;

            m_logFileName = "?";
            DirectoryInfo logDirectory = m_settings.LogDirectory;
            try
            {
                if (logDirectory == null)
                {
                    m_logFileName = DefaultFile.CommonPath + "\\" + RegistryName;
                    logDirectory = new DirectoryInfo(m_logFileName);
                }
                logDirectory.Create(DefaultFile.FolderSecurity);
            }
            catch (Exception e)
            {
                var textMessage = new TextMessage(this, "Error creating " + logDirectory.FullName, MessageClass.Fatal, e);
                textMessage.Synchronized = true;
                TextMessageEvent(textMessage);
                return;
            }

            try
            {
                string logFileBase = string.Format("{0}\\{1}--{2}", logDirectory.FullName,
                    name, DateTime.Now.ToString(@"yyyy'-'MM'-'dd--HH'-'mm'-'ss"));
                FileStream logFileStream = null;
                Exception exception = null;
                for (int i = 0; i<10000; i++)
                {
                    if (i == 0)
                        m_logFileName = logFileBase + ".log";
                    else
                        m_logFileName = string.Format(@"{0}-{1}.log", logFileBase, i);
                    try
                    {
                        logFileStream = new FileStream(m_logFileName, FileMode.CreateNew, FileSystemRights.Write,
                            FileShare.Read, 16384, FileOptions.WriteThrough | FileOptions.SequentialScan, DefaultFile.SafeSecurity);
                        break;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                }
                if (logFileStream == null)
                    throw exception;
                m_logFile = new StreamWriter(logFileStream, Encoding.UTF8, 16384);
            }
            catch (Exception e)
            {
                var textMessage = new TextMessage(NoOrigin.Singleton,
                    InstrumentName + ": Error creating " + m_logFileName + ": " + e.Message, MessageClass.Fatal, e);
                textMessage.Synchronized = true;
                TextMessageEvent(textMessage);
                return;
            }

            RemoveOutdatedLogFiles(logDirectory, name);

            if (m_settings.LogCallback != null)
            {
                var time = new TextMessage(this, "", MessageClass.Silent).CreationTime;
                m_settings.LogCallback(this, InstrumentName, time, "Log file " + m_logFileName + " created",
                    MessageClass.Info, false, CallerInfo.Current);
            }

            m_app = new CoreApplication(this, entry.LocalSubscriber);
            if (m_instrumentStaticConfiguration != null)
                m_instrumentStaticConfiguration.ValuesChanged += UpdateInstrumentInitialization;
            UpdateInstrumentInitialization(false);

            var start = new ThreadStart(Run);
            m_thread = new Thread(start);
            m_thread.IsBackground = true;
            m_thread.SetApartmentState(ApartmentState.MTA);
            m_thread.Name = "Core" + m_settings.RegistryId;
            m_thread.Start();
        }

        ~Server()
        {
            m_disposed = 1;
            Dispose(false);
        }

        protected virtual void Dispose(bool disposeEvenManagedStuff)
        {
            if (disposeEvenManagedStuff && m_instrumentStaticConfiguration != null)
            {
                try
                {
                    m_instrumentStaticConfiguration.ValuesChanged -= UpdateInstrumentInitialization;
                }
                catch
                { }
                m_instrumentStaticConfiguration = null;
            }
            if (m_controlConnection != null)
            {
                try
                {
                    m_controlConnection.Dispose();
                }
                catch
                { }
                m_controlConnection = null;
            }
            if (disposeEvenManagedStuff)
            {
                if (m_app != null)
                {
                    try
                    {
                        m_app.Dispose();
                    }
                    catch
                    { }
                    m_app = null;
                }

                if (m_killEvent != null)
                {
                    try
                    {
                        m_killEvent.Set();
                    }
                    catch
                    {}
                }

                m_lastKnownDataStart = null;
                m_instrumentStaticConfiguration = null;
                m_instrumentInitializationString = null;
            }
            if (m_ioNode != null)
            {
                try
                {
                    m_ioNode.Stop();
                }
                catch
                { }
            }
            CleanupTemporaryFiles();
        }

        private void CleanupTemporaryFiles()
        {
            try
            {
                lock (m_lock)
                {
                    if (m_temporaryFiles != null)
                    {
                        foreach (var fileStream in m_temporaryFiles.Values)
                        {
                            try
                            {
                                fileStream.Dispose();
                            }
                            catch
                            { }
                        }
                        var offset = InstrumentDirectory.Length + 1;
                        var done = new HashSet<string>();
                        foreach (var fileStream in m_temporaryFiles.Values)
                        {
                            for (var directories = Path.GetDirectoryName(fileStream.Name);
                                directories.Length > offset;
                                directories = Path.GetDirectoryName(directories))
                            {
                                if (done.Contains(directories))
                                    break;
                                try
                                {
                                    Directory.Delete(directories);
                                    done.Add(directories);
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                        m_temporaryFiles.Clear();
                        m_temporaryFiles = null;
                    }
                }
            }
            catch
            { }
        }

        public bool Disposed
        {
            get { return m_disposed != 0; }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void RemoveOutdatedLogFiles(DirectoryInfo dir, string name)
        {
            try
            {
                var whenToKeep = DateTime.Now - TimeSpan.FromDays(18.0 * 30);
                var logFiles = dir.GetFiles(name + @"--*.log", SearchOption.TopDirectoryOnly);
                var regex = new Regex(@"(?'start'([^-][^-])*)--(?'year'\d\d\d\d)-(?'month'\d\d)-(?'day'\d\d)--(?'end'.*)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
                foreach (var fileInfo in logFiles)
                {
                    var s = regex.Split(fileInfo.Name);
                    var yearGroupNumber = regex.GroupNumberFromName("year");
                    var monthGroupNumber = regex.GroupNumberFromName("month");
                    var dayGroupNumber = regex.GroupNumberFromName("day");
                    int year, month, day;
                    if (regex.GroupNumberFromName("end") != -1
                        && int.TryParse(s[yearGroupNumber], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out year)
                        && int.TryParse(s[monthGroupNumber], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out month)
                        && int.TryParse(s[dayGroupNumber], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out day)
                        && year >= 2005 && year <= 2200
                        && month >= 1 && month <= 12
                        && day >= 1 && day <= 31)
                    {
                        try
                        {
                            var whenIsLog = new DateTime(year, month, day);
                            if (whenIsLog < whenToKeep
                                && fileInfo.CreationTime < whenToKeep
                                && fileInfo.LastWriteTime < whenToKeep)
                            {
                                fileInfo.Delete();
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            catch
            { }
        }

        internal void UpdateInstrumentInitialization(bool propagateToRegistry)
        {
            var serialized = new InstrumentInitialization(m_instrumentStaticConfiguration, m_licenses,
                m_entry).Serialize("Exactive Series");
            var change = serialized != m_instrumentInitializationString;
            m_instrumentInitializationString = serialized;
            m_settings.LastKnownInstrumentInitialization = m_instrumentInitializationString;
            m_entry.LastKnownInstrumentInitialization = m_instrumentInitializationString;
            if (change)
            {
                if (propagateToRegistry && !m_inUpdate)
                {
                    try
                    {
                        m_inUpdate = true;
                        m_entry.Save();
                    }
                    finally
                    {
                        m_inUpdate = false;
                    }
                }
                var message = new TextMessage(this, "Updated InstrumentInitialization", MessageClass.FinestDetailed);
                Queue.Enqueue(message);
            }
        }

        internal void UpdateInstrumentInitialization(object sender, EventArgs e)
        {
            UpdateInstrumentInitialization(true);
        }

        public bool Subscribe(List<ControlTreeSubscriber> watchList, CallerInfo callerInfo)
        {
            var c =  m_controlConnection;
            if (c == null)
                return false;
            m_iccServer.Enqueue(new ControlSubscribe(c, watchList, callerInfo));
            return true;
        }

        public bool Unsubscribe(List<ControlTreeSubscriber> removeList, CallerInfo callerInfo)
        {
            var c = m_controlConnection;
            if (c == null)
                return false;
            m_iccServer.Enqueue(new ControlUnsubscribe(c, removeList, callerInfo));
            return true;
        }

        public bool RequestContextMenu(ControlTreeSubscriber node, CallerInfo callerInfo)
        {
            var c = m_controlConnection;
            if (c == null)
                return false;
            m_iccServer.Enqueue(new ControlRequestContextMenu(c, node, callerInfo));
            return true;
        }

        public bool ExecuteContextMenu(ControlTreeSubscriber node, ControlTreeContextItem item, string argument,
            PropagationContext propagationContext, CallerInfo callerInfo)
        {
            var c = m_controlConnection;
            if (c == null)
                return false;
            m_iccServer.Enqueue(new ControlExecuteContextItem(c, node, item, argument, propagationContext,
                callerInfo));
            return true;
        }

        internal ServicedCommand Execute(ServicedCommand command, ClientEntry client)
        {
            if (command is StoreTemporaryFile)
                return ProcessStoreTemporaryFile((StoreTemporaryFile) command);

            if (command is AddPrivilege)
                return ProcessAddPrivilege((AddPrivilege) command);

            if (command is GetLicenses)
                return ProcessGetPrivileges((GetLicenses) command);

            if (command is ResetPrivilegeServer)
                return ProcessResetPrivilegeServer((ResetPrivilegeServer) command);

            if (command is LockRequest)
                return ProcessLockRequest((LockRequest) command, client);

            if (command is GetInstrumentProperties)
                return ProcessGetInstrumentProperties();

            if (command is ShowMessage)
                return ProcessShowMessage((ShowMessage) command);

            if (command is GetStartAcquisitionInfo)
                return ProcessGetStartAcquisitionInfo();

            if (command is DirectAccessLockRequest)
                return ProcessDirectAccessLockRequest((DirectAccessLockRequest) command, client);

            if (command is GetInstrumentInitialization)
                return ProcessGetInstrumentInitialization();

            var msg = new TextMessage(this, "Unknown service command for " + InstrumentName + ": " + command,
                MessageClass.ImportantFatal);
            if (client != null && client.CallerInfo != null)
                msg.CallerInfo = client.CallerInfo;
            Queue.Enqueue(msg);
            return null;
        }

        private ServicedCommand ProcessStoreTemporaryFile(StoreTemporaryFile storeTemporaryFile)
        {
            try
            {
                var baseDirectory = Path.GetFullPath(InstrumentDirectory);
                var fileName = Path.GetFullPath(Path.Combine(baseDirectory, storeTemporaryFile.Filename));
                var basePrefix = baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? baseDirectory
                    : baseDirectory + Path.DirectorySeparatorChar;
                if (!fileName.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Path is outside the instrument directory.");
                var normalizedFilename = fileName.ToLowerInvariant();

                // create directory if not existent yet
                var directoryName = Path.GetDirectoryName(fileName);
                if (directoryName != null && directoryName != string.Empty)
                  Directory.CreateDirectory(directoryName, DefaultFile.FolderSecurity);

                var content = storeTemporaryFile.Content;
                var length = content.Length;
                FileStream fileStream;
                if (m_temporaryFiles.TryGetValue(normalizedFilename, out fileStream))
                {
                    m_temporaryFiles.Remove(normalizedFilename);
                    fileStream.Dispose();
                }
                fileStream = new FileStream(fileName, FileMode.Create,
                    FileSystemRights.Write,
                    FileShare.ReadWrite | FileShare.Delete, 256, FileOptions.DeleteOnClose, DefaultFile.SafeSecurity);
                fileStream.Write(content, 0, length);
                fileStream.Flush();
                lock (m_lock)
                    if (Disposed || m_temporaryFiles == null)
                        fileStream.Dispose();
                    else
                        m_temporaryFiles[normalizedFilename] = fileStream;
                var message = new TextMessage(this, "Created temporary file " + storeTemporaryFile.Filename,
                    MessageClass.Detailed);
                Queue.Enqueue(message);
            }
            catch (Exception exception)
            {
                var message =
                    new TextMessage(this,
                        "Could not create temporary file " + storeTemporaryFile.Filename + ": " + exception.Message,
                        MessageClass.Detailed);
                Queue.Enqueue(message);
            }

            return null;
        }

        internal ServicedCommand ProcessAddPrivilege(AddPrivilege addPrivilege)
        {
            if (m_app != null)
                m_app.AddPrivilege(addPrivilege.Privilege, addPrivilege.Temporary);
            return null;
        }

        internal ServicedCommand ProcessGetPrivileges(GetLicenses getLicenses)
        {
            return new GetLicensesReply(m_licenses);
        }

        internal ServicedCommand ProcessResetPrivilegeServer(ResetPrivilegeServer resetServer)
        {
            if (m_app != null)
                m_app.ResetPrivilegeServer();
            return null;
        }

        internal ServicedCommand ProcessLockRequest(LockRequest lockRequest, ClientEntry client)
        {
            if (m_entry != null)
            {
                if (lockRequest.Lock)
                    return new BoolReply(m_entry.TryLock(client));

                return new BoolReply(m_entry.TryUnlock(client));
            }
            return null;
        }

        internal ServicedCommand ProcessGetInstrumentProperties()
        {
            if (m_entry != null)
                return new StringReply(m_entry.Properties);
            return null;
        }

        internal ServicedCommand ProcessGetStartAcquisitionInfo()
        {
            if (m_lastKnownDataStart == null)
                return null;
            return new StartAcquisitionInfoReply(m_entry.RegistryId, m_lastKnownDataStart.InitString,
                m_lastKnownDataStart.TuneData,
                m_lastKnownDataStart.Trailer,
                m_lastKnownDataStart.StatusLog,
                m_lastKnownDataStart.TrueFileName, m_lastKnownDataStart.Time);
        }

        internal ServicedCommand ProcessShowMessage(ShowMessage message)
        {
            return new DialogResultReply(MessageBox.Show(message.Message, message.Caption, message.Buttons, message.Icon,
                message.DefaultButton, MessageBoxOptions.ServiceNotification));
        }

        internal ServicedCommand ProcessDirectAccessLockRequest(DirectAccessLockRequest lockRequest, ClientEntry client)
        {
            var clientId = client.ClientId;
            var success = false;
            int lockCounter;
            TextMessage msg = null;
            lock (m_directAccessLocks)
            {
                switch (lockRequest.Operation)
                {
                    case DirectAccessLockRequest.OperationType.LockCoperative:
                        var exclusivelyLocked = false;
                        if (m_directAccessLocks.Count == 1)
                        {
                            foreach (var value in m_directAccessLocks.Values)
                                if (value == -1)
                                    exclusivelyLocked = true;
                        }
                        if (exclusivelyLocked)
                        {
                            msg = new TextMessage(this,
                                "DirectAccess.CoperativeLock for " + client.Signature +
                                " not granted.", MessageClass.Detailed);
                            break;
                        }
                        if (!m_directAccessLocks.TryGetValue(clientId, out lockCounter))
                            lockCounter = 0;
                        m_directAccessLocks[clientId] = ++lockCounter;
                        success = true;
                        msg = new TextMessage(this,
                            "DirectAccess.CoperativeLock for " + client.Signature +
                            " granted and instance count set to " + lockCounter.ToString(CultureInfo.InvariantCulture) +
                            ".", MessageClass.Detailed);
                        break;
                    case DirectAccessLockRequest.OperationType.LockExclusively:
                        if (m_directAccessLocks.Count == 0)
                        {
                            m_directAccessLocks[clientId] = -1;
                            success = true;
                            msg = new TextMessage(this,
                                "DirectAccess.ExclusiveLock for " + client.Signature + " granted.",
                                MessageClass.Detailed);
                        }
                        else
                        {
                            msg = new TextMessage(this,
                                "DirectAccess.ExclusiveLock for " + client.Signature + " not granted.",
                                MessageClass.Detailed);
                        }
                        break;
                    case DirectAccessLockRequest.OperationType.Unlock:
                        if (m_directAccessLocks.TryGetValue(clientId, out lockCounter))
                        {
                            if (lockCounter <= 1)
                            {
                                m_directAccessLocks.Remove(clientId);
                                msg = new TextMessage(this,
                                    "DirectAccess.Unlock for " + client.Signature + " removed (last) lock.",
                                    MessageClass.Detailed);
                            }
                            else
                            {
                                m_directAccessLocks[clientId] = --lockCounter;
                                msg = new TextMessage(this,
                                    "DirectAccess.Unlock for " + client.Signature +
                                    " removed a cooperative lock to instance count " +
                                    lockCounter.ToString(CultureInfo.InvariantCulture) + ".",
                                    MessageClass.Detailed);
                            }
                            success = true;
                        }
                        else
                        {
                            msg = new TextMessage(this,
                                "DirectAccess.Unlock for " + client.Signature + " didn't remove any lock.",
                                MessageClass.Detailed);
                        }
                        break;
                    case DirectAccessLockRequest.OperationType.UnlockAll:
                        success = m_directAccessLocks.Remove(clientId);
                        if (success)
                            msg = new TextMessage(this,
                                "DirectAccess.UnlockAll for " + client.Signature +
                                (success ? " removed lock." : " didn't remove a lock."), MessageClass.Detailed);
                        break;
                    default:
                        msg = new TextMessage(this,
                            "Unsupported command DirectAccessLockRequest.OperationType." + lockRequest.Operation,
                            MessageClass.Error);
                        break;
                }
            }
            if (msg != null)
                TextMessageEvent(msg);
            return new BoolReply(success);
        }

        internal ServicedCommand ProcessGetInstrumentInitialization()
        {
            return new StringReply(m_instrumentInitializationString);
        }

        internal void HandleTextMessage(TextMessage textMessage)
        {
            var sb = new StringBuilder(512);
            string originName = textMessage.Origin == null ? null
                : string.IsNullOrEmpty(textMessage.Origin.InstrumentName) ? null : textMessage.Origin.InstrumentName;
            EventLogEntryType entryType = EventLogEntryType.SuccessAudit;
            if (textMessage.VisibleClass >= MessageClass.Detailed && !textMessage.DontPublish)
            {
                var localTime = textMessage.Time.ToLocalTime();
                sb.Append('[');
                sb.Append("Time=");
                sb.Append(localTime.ToString(LogEntryTimeFormat));
                sb.Append(']');
                sb.Append(textMessage.CallerInfo.ToString(CallerInfo.Format.Brief));
                if (originName != null)
                    sb.AppendFormat("[Inst={0}]", originName);
                if (textMessage.Connection != null)
                    sb.AppendFormat("[Conn={0}]", textMessage.Connection);
                else if (textMessage.Endpoint != null)
                    sb.AppendFormat("[Conn={0}]", textMessage.Endpoint);
                switch (textMessage.VisibleClass)
                {
                    case MessageClass.Logging:
                        sb.Append("[Type=logging]");
                        break;
                    case MessageClass.Info:
                        sb.Append("[Type=info]");
                        break;
                    case MessageClass.IncorrectOperation:
                        entryType = EventLogEntryType.Warning;
                        sb.Append("[Type=warning]");
                        break;
                    case MessageClass.Error:
                        entryType = EventLogEntryType.Warning;
                        sb.Append("[Type=error]");
                        break;
                    case MessageClass.Fatal:
                        entryType = EventLogEntryType.Error;
                        sb.Append("[Type=FATAL error]");
                        break;
                    default:
                        sb.Append("[Type=unknown]");
                        break;
                }
                var msg = textMessage.Message.Replace("\r", "").Replace('\n', ' ');
                if (msg.StartsWith("["))
                    sb.Append('\u00A0');
                sb.Append(msg);
                if (textMessage.Exception != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("STACK TRACE");
                    sb.Append(textMessage.Exception.StackTrace);
                }
                var outString = sb.ToString();
                if (textMessage.VisibleClass > MessageClass.Silent && m_logFile != null)
                {
                    m_logFile.WriteLine(outString);
                    m_logFile.Flush();
                }
                if (Service.Started)
                {
                    if(entryType != EventLogEntryType.SuccessAudit)
                    {
                        try
                        {
                            if (m_eventLog != null)
                                m_eventLog.WriteEntry(outString, entryType);
                        }
                        catch
                        { }
                    }
                }
                else
                {
                    Debug.WriteLine(outString);
                    if (textMessage.VisibleClass > MessageClass.Info)
                        Console.WriteLine(outString);
                }
            }
            if (m_settings.LogCallback != null)
                m_settings.LogCallback(this, originName, textMessage.CreationTime, textMessage.Message, textMessage.Class,
                    textMessage.InstrumentGenerated, textMessage.CallerInfo);
        }

        private void TextMessageEvent(TextMessage textMessage)
        {
            HandleTextMessage(textMessage);
            if (textMessage.VisibleClass == MessageClass.Fatal && textMessage.Origin.RegistryId == RegistryId)
            {
                if (textMessage.Exception != null)
                    m_killEvent.Set();
                else if (m_settings.DieCallback != null)
                    m_settings.DieCallback(this);
            }
        }

        private void TextMessageEvent(object sender, TextMessageEventArgs e)
        {
            var textMessage = e.Command;
            if (textMessage.Origin.RegistryId == RegistryId || NoOrigin.Singleton.Equals(textMessage.Origin))
            {
                if (!textMessage.Synchronized)
                    Queue.Enqueue(textMessage.Synchronize());
                else
                    TextMessageEvent(textMessage);
            }
        }

        private void TerminateClientConnections()
        {
            m_instrument = null;
            m_instrumentAddress = m_instrumentRegistryAddress;
            m_instrumentVersion = 0;
            m_ircCount = 0;
            m_iccCount = 0;
            m_idcCount = 0;
            if (m_settings.ConnectCallback != null)
            {
                m_app.Connected(0);
                m_settings.ConnectCallback(this, null, 0, null, 0, 0);
            }
            var ircServer = m_ircServer;
            if (ircServer != null)
                ircServer.TerminateClients();
            var iccServer = m_iccServer;
            if (iccServer != null)
                iccServer.TerminateClients();
            var idcServer = m_idcServer;
            if (idcServer != null)
                idcServer.TerminateClients();
        }

        // Handle urgent connection to kill all other connections if the instrument reboots.
        private void UrgentRebootEvent(object sender, UrgentRebootEventArgs e)
        {
            var reboot = e.Command;
            if (reboot.Origin.RegistryId != RegistryId)
                return;
            var name = reboot.InstrumentName;
            var regDisplayedName = (m_registryName ?? "");
            if (regDisplayedName.Length > 16)
                regDisplayedName = regDisplayedName.Substring(0, 16);
            var regInstName = (m_instrumentName ?? "");
            if (regInstName.Length > 16)
                regInstName = regInstName.Substring(0, 16);
            var nameHasChanged = name != null && !name.Equals(regDisplayedName, StringComparison.InvariantCulture) &&
                                 !name.Equals(regInstName, StringComparison.InvariantCulture);
            var version = reboot.InstrumentVersion;
            var address = reboot.InstrumentEndpoint?.Address;
            var sb = new StringBuilder(256);
            sb.AppendFormat(@"instrument ""{0}"", version {1}, address ""{2}"" reboots", name == null ? "<unknown>" : name, version == 0 ? "<unknown>"
                : ((ushort) (version >> 16) + "." + (ushort) version), address == null ? "<unknown>" : address.ToString());
            if (address != null && !address.Equals(m_instrumentAddress) && m_instrumentAddress != null)
                sb.AppendFormat(" from another address than registered ({0})", address.ToString());
            else if (nameHasChanged)
                sb.Append(" with another name than registered");
            var msg = new TextMessage(this, sb.ToString(), MessageClass.IncorrectOperation);
            msg.Endpoint = reboot.InstrumentEndpoint;
            if (!nameHasChanged || (address != null && address.Equals(m_instrumentAddress)))
                TerminateClientConnections();
            TextMessageEvent(msg);
        }

        private void InstrumentVerificationEvent(object sender, CoreInstrumentVerificationEventArgs e)
        {
            var verification = e.Command;
            if (verification.Server != this)
                return;
            bool clash = false;
            bool changedName = false;
            bool changedAddress = false;
            var name = verification.InstrumentName;
            if (name != null)
            {
                if (m_instrument != null)
                    clash = !name.Equals(m_instrument) || clash;
                else
                    m_instrument = name;
                var regDisplayedName = (m_registryName ?? "");
                if (regDisplayedName.Length > 16)
                    regDisplayedName = regDisplayedName.Substring(0, 16);
                var regInstName = (m_instrumentName ?? "");
                if (regInstName.Length > 16)
                    regInstName = regInstName.Substring(0, 16);
                if (!name.Equals(regDisplayedName, StringComparison.InvariantCulture) &&
                    !name.Equals(regInstName, StringComparison.InvariantCulture))
                    changedName = true;
            }
            var version = verification.InstrumentVersion;
            if (version != 0)
            {
                if (m_instrumentVersion != 0)
                    clash = version != m_instrumentVersion || clash;
                else
                    m_instrumentVersion = version;
            }
            var address = verification.InstrumentAddress;
            if (address != null)
            {
                if (m_instrumentAddress != null)
                    clash = !address.Equals(m_instrumentAddress) || clash;
                else
                    m_instrumentAddress = address;
                if (!address.Equals(m_instrumentRegistryAddress) && m_instrumentRegistryAddress != null)
                    changedAddress = true;
            }
            if (clash && AllConnections > 0)
            {
                var sb = new StringBuilder(1024);
                sb.Append("Two client connections clash at the port family ");
                sb.Append(m_settings.BasePort);
                sb.Append('.');
                sb.AppendLine();
                sb.AppendFormat(@"Present connection: instrument ""{0}"", version {1}, address ""{2}""",
                    m_instrument == null ? "<unknown>" : m_instrument,
                    m_instrumentVersion == 0 ? "<unknown>" : ((ushort) (m_instrumentVersion >> 16) + "." + (ushort) m_instrumentVersion),
                    m_instrumentAddress == null ? "<unknown>" : m_instrumentAddress.ToString());
                sb.AppendLine();
                sb.AppendFormat(@"Requested connection: instrument ""{0}"", version {1}, address ""{2}""",
                    name == null ? "<unknown>" : name,
                    version == 0 ? "<unknown>" : ((ushort) (version >> 16) + "." + (ushort) version),
                    address == null ? "<unknown>" : address.ToString());
                sb.AppendLine();
                sb.AppendLine();
                sb.Append("All client connections have been dropped to allow the instrument to connect consistently.");
                var msg = new TextMessage(this, sb.ToString(), MessageClass.Error);
                TerminateClientConnections();
                msg.Synchronized = true;
                TextMessageEvent(msg);
                return;
            }
            else
            {
                if (changedAddress)
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat(
                        "New connection is using a different instrument address ({0}) as registered ({1}). Changing registered address to the new one.",
                        address == null ? "<unknown>" : address.ToString(),
                        m_instrumentRegistryAddress == null ? "<unknown>" : m_instrumentRegistryAddress.ToString());
                    TextMessage msg;
                    if (verification.Connection != null)
                        msg = new TextMessage(verification.Connection, sb.ToString(), MessageClass.Error);
                    else
                        msg = new TextMessage(this, sb.ToString(), MessageClass.Error);
                    m_instrumentAddress = address;
                    m_instrumentRegistryAddress = address;
                    m_entry.NetworkAddress = address;
                    m_entry.Save();
                    msg.Synchronized = true;
                    TextMessageEvent(msg);
                }
                else if (changedName)
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("New connection is using a different instrument name ({0}) as registered", name);
                    TextMessage msg;
                    if (verification.Connection != null)
                        msg = new TextMessage(verification.Connection, sb.ToString(), MessageClass.Error);
                    else
                        msg = new TextMessage(this, sb.ToString(), MessageClass.Error);
                    msg.Synchronized = true;
                    TextMessageEvent(msg);
                }
            }
            if (verification.SourceServer == m_iccServer)
            {
                TextMessage msg;
                if (verification.Connection != null)
                    msg = new TextMessage(verification.Connection, "new control connection", MessageClass.Detailed);
                else
                    msg = new TextMessage(this, "new control connection", MessageClass.Detailed);
                TextMessageEvent(msg);
                m_controlConnection = verification.Connection;
                m_iccCount = verification.CountConnections;
            }
            else if (verification.SourceServer == m_ircServer)
            {
                m_ircCount = verification.CountConnections;
            }
            else if (verification.SourceServer == m_idcServer)
            {
                m_idcCount = verification.CountConnections;
            }
            if (m_settings.ConnectCallback != null)
            {
                if (m_app != null)
                    m_app.Connected(m_iccCount);
                m_settings.ConnectCallback(this, m_instrument, m_instrumentVersion, m_instrumentAddress,
                    m_ircCount + m_iccCount + m_idcCount, m_iccCount);
            }
        }

        private void ControlViewEvent(object sender, ControlViewEventArgs e)
        {
            var command = e.Command;
            if (m_controlConnection != command.Connection)
            {
                m_iccServer.TestForCandidateAction(command.Connection);
                return;
            }
            if (m_app.FilterData(command))
                return;
            if (m_settings.DataCallback != null)
                m_settings.DataCallback(this, command.DataList);
        }

        private void ControlStructureEvent(object sender, ControlStructureEventArgs e)
        {
            var command = e.Command;
            if (m_controlConnection != command.Connection)
            {
                m_iccServer.TestForCandidateAction(command.Connection);
                return;
            }
            if(m_app.FilterStructure(command))
                return;
            if (m_settings.StructureCallback != null)
                m_settings.StructureCallback(this, command.StructureList);
        }

        private void ControlShowContextMenuEvent(object sender, ControlShowContextMenuEventArgs e)
        {
            var command = e.Command;
            if (m_controlConnection != command.Connection)
            {
                m_iccServer.TestForCandidateAction(command.Connection);
                return;
            }
            if (m_settings.ShowContextMenuCallback != null)
                m_settings.ShowContextMenuCallback(this, command.Subscriber, command.ContextList);
        }

        private void DataStartEvent(object sender, DataStartEventArgs e)
        {
            var command = e.Command;
            if (command.Origin.RegistryId != RegistryId)
                return;
            m_lastKnownDataStart = command;
            if (m_settings.StartAcquisitionCallback != null)
                m_settings.StartAcquisitionCallback(this, command.InitString, command.TuneData, command.Trailer, command.StatusLog, command.TrueFileName);
        }

        private void DataContentEvent(object sender, DataContentEventArgs e)
        {
            var command = e.Command;
            if (command.Origin.RegistryId != RegistryId)
                return;
            var shm = command.SharedMemory;
            try
            {
                shm.IncrementUsers();
                if (m_settings.ScanCallback != null)
                    m_settings.ScanCallback(this, shm, command.Chunks);
            }
            catch
            {}
            finally
            {
                shm.DecrementUsers();
            }
        }

        private void DataAnalogTracesEvent(object sender, DataAnalogTracesEventArgs e)
        {
            var command = e.Command;
            if (command.Origin.RegistryId != RegistryId)
                return;
            if (m_settings.AnalogTracesCallback != null)
                m_settings.AnalogTracesCallback(this, command.TraceInfo);
        }

        private void DataEndEvent(object sender, DataEndEventArgs e)
        {
            var command = e.Command;
            if (command.Origin.RegistryId != RegistryId)
                return;
            if (m_settings.EndAcquisitionCallback != null)
                m_settings.EndAcquisitionCallback(this);
        }

        private void LicensesChangedEvent(object sender, Cmd.Internal.LicensesChangedEventArgs e)
        {
            var command = e.Command;
            if (command.Origin != this)
                return;
            m_licenses = command.Licenses;
            UpdateInstrumentInitialization(true);
        }

        private void QueueFilled()
        {
            m_queueEvent.Set();
        }

        private void Run()
        {
            TextMessage message;
            UrgentServer ursServer = null;
            string exceptionReport = null;
            Exception exception = null;
            try
            {
                message = new TextMessage(this,
                    "core server thread " + Thread.CurrentThread.ManagedThreadId + " started", MessageClass.Detailed);
                message.Synchronized = true;
                TextMessageEvent(message);

                var implementations = new object[]
                {
                    this,
                    new Constants(),
                    IoWrapper.WrapperBase.Singleton.CreateScanEventBuilder().GetObject()
                };
                message = new TextMessage(this, "using " + Classes.Names(implementations), MessageClass.Detailed);
                message.Synchronized = true;
                TextMessageEvent(message);
                message = null;

                ursServer = new UrgentServer(this, Constants.UrgentPort(m_settings.BasePort));
                m_ircServer = new RequestServer(m_ioNode, this, Constants.RequestPort(m_settings.BasePort));
                m_iccServer = new ControlServer(m_ioNode, this, Constants.ControlPort(m_settings.BasePort));
                m_idcServer = new DataServer(m_ioNode, this, Constants.DataPort(m_settings.BasePort));
                var handles = new WaitHandle[2];
                var stop = false;
                while (!stop)
                {
                    handles[0] = m_killEvent;
                    handles[1] = m_queueEvent;
                    var index = WaitHandle.WaitAny(handles);
                    switch (index)
                    {
                        case 0:
                        case 1:
                            if (index == 0)
                            {
                                m_ioNode.Stop();
                                stop = true;
                            }
                            foreach (var cmd in Queue.DequeueAll())
                            {
                                var msg = cmd as TextMessage;
                                if (msg != null)
                                {
                                    msg.Synchronized = true;
                                    TextMessageEvent(msg);
                                    msg.Revealed();
                                }
                                else
                                {
                                    cmd.Fire();
                                    cmd.Revealed();
                                }
                            }
                            break;
                        case WaitHandle.WaitTimeout:
                            Debug.WriteLine("TIMEOUT IN CORE SERVER");
                            break;
                        default:
                            Debug.WriteLine("UNKNOWN WAIT EVENT " + index + " IN CORE SERVER");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
                exceptionReport = exception.Message;
            }
            finally
            {
                // synchronously stop urgent server
                if (ursServer != null)
                    ursServer.Dispose();
                ursServer = null;
                if (m_ircServer != null)
                    m_ircServer.Dispose();
                m_ircServer = null;
                if (m_iccServer != null)
                    m_iccServer.Dispose();
                m_iccServer = null;
                if (m_idcServer != null)
                    m_idcServer.Dispose();
                m_idcServer = null;
            }

            TextMessage.Handler -= TextMessageEvent;
            UrgentReboot.Handler -= UrgentRebootEvent;
            CoreInstrumentVerification.Handler -= InstrumentVerificationEvent;
            ControlView.Handler -= ControlViewEvent;
            ControlStructure.Handler -= ControlStructureEvent;
            ControlShowContextMenu.Handler -= ControlShowContextMenuEvent;
            DataStart.Handler -= DataStartEvent;
            DataContent.Handler -= DataContentEvent;
            DataAnalogTraces.Handler -= DataAnalogTracesEvent;
            DataEnd.Handler -= DataEndEvent;
            Cmd.Internal.LicensesChanged.Handler -= LicensesChangedEvent;

            Thread.Sleep(10);
            if (exceptionReport != null)
            {
                var msg = new TextMessage(NoOrigin.Singleton, "core server crashed: " + exceptionReport,
                    MessageClass.Fatal,
                    exception);
                HandleTextMessage(msg);
            }
            if (m_settings.DieCallback != null)
                m_settings.DieCallback(this);
            m_thread = null;

            message = new TextMessage(NoOrigin.Singleton,
                "core server thread " + InstrumentName + " (" + Thread.CurrentThread.ManagedThreadId + ") stopped",
                MessageClass.IncorrectOperation);
            HandleTextMessage(message);
            try
            {
                m_logFile.Close();
                m_logFile = null;
            }
            catch 
            {}
            try
            {
                CleanupTemporaryFiles();
            }
            catch
            { }
        }

        #endregion

        #region Properties

        public string InstrumentDirectory
        {
            get
            {
                var path = m_settings.InstrumentPath;
                if (path != null)
                    return path;
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                path = Path.Combine(path, RegistryName);
                path = Path.Combine(path, "Instrument");
                Directory.CreateDirectory(path, DefaultFile.FolderSecurity);
                return path;
            }
        }

        public string LogDirectory
        {
            get
            {
                var path = m_settings.LogPath;
                if (path != null)
                    return path;
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                path = Path.Combine(path, RegistryName);
                path = Path.Combine(path, "Log");
                Directory.CreateDirectory(path, DefaultFile.FolderSecurity);
                return path;
            }
        }

        public CommandQueue Queue
        {
            get { return m_queue; }
        }

        public int RegistryId
        {
            get { return m_settings.RegistryId; }
        }

        public string InstrumentPublicName
        {
            get { return m_settings.PublicName; }
            set
            {
                m_settings.PublicName = value;
                m_app.SetPublicName();
            }
        }

        public string RegistryName
        {
            get { return m_registryName; }
        }

        public string Instrument
        {
            get { return m_instrument; }
        }

        public string InstrumentName
        {
            get { return m_instrumentName; }
            private set { m_instrumentName = value; }
        }

        public void SetProperties(string value)
        {
            if (value != "")
            {
                var modified = m_settings.Properties != value || m_entry.Properties != value;
                m_settings.Properties = value;
                m_entry.Properties = value;
                if (modified)
                {
                    m_properties.Evaluate(value ?? m_properties.ToString());
                    InstrumentName = Constants.DisplayName(SpecificInstrument.GetName(m_properties.InstrumentType), RegistryId);
                    m_ioNode.InstrumentName = InstrumentName;
                    UpdateInstrumentInitialization(true);
                }
            }
        }

        public OfflineInstrumentProperties Properties
        {
            get { return m_properties; }
        }

        internal long MacAddress
        {
            get { return m_settings.MacAddress; }
        }

        public uint InstrumentVersion
        {
            get { return m_instrumentVersion; }
        }

        public IPAddress InstrumentAddress
        {
            get { return m_instrumentAddress; }
        }

        public int AllConnections
        {
            get { return m_iccCount + m_ircCount + m_idcCount; }
        }

        public int ControlConnections
        {
            get { return m_iccCount; }
        }

        public bool Died
        {
            get { return m_thread == null || m_logFile == null; }
        }

        #endregion
    }
}
