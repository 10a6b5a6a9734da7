// Stand-in for a tune application: a console client of the ExactiveService over .NET Remoting that prints every
// callback of the service and calls the service's methods and commands from lines read on stdin.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Manager.Remoting.Specific;

namespace Brimerel.Prometheus.Stubs.Client
{
    /// <summary>
    /// Usage: Client [service URL]. Says Hello with the URL of its callback object, prints each callback as a line
    /// starting with "*", runs one command per input line (see <see cref="Usage"/>; an instrument is given by its
    /// id or by its name) and says GoodBye at "quit" or at the end of the input.
    /// </summary>
    internal sealed class Tune : MarshalByRefObject, ITune
    {
        private const string Usage = @"Commands (instrument = id or name; node = number, 0x-hex or well-known name):
  add name directory [basePort [address [properties]]]
  modify instrument name directory [basePort [address [properties]]]
  addmissing index name directory [basePort [address [properties]]]
  delete instrument | reset instrument | bootp | bootprange [range] | nop | quit
  subscribe instrument subscriber node... | unsubscribe instrument subscriber node...
  menu instrument subscriber node | execute instrument subscriber node item [argument]
  properties | initialization | acquisition | licenses | resetprivileges | lock | unlock  instrument
  privilege instrument licence [temporary] | directlock instrument LockCoperative|LockExclusively|Unlock|UnlockAll
  tempfile instrument name localFile | message instrument text";

        private static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "tcp://127.0.0.1:" + Constants.RemotingPort + "/ExactiveService";
            Hashtable properties = new Hashtable { { "name", "TuneCallback" }, { "port", 0 }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } };
            TcpChannel channel = new TcpChannel(properties, null, new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);
            IService service = (IService)Activator.GetObject(typeof(IService), url);
            Guid guid = Guid.NewGuid();
            Tune tune = new Tune(service, guid);
            RemotingServices.Marshal(tune, "Tune" + guid.ToString("N"));
            string callback = channel.GetUrlsForUri("Tune" + guid.ToString("N"))[0];
            Console.WriteLine("= Hello {0}: {1}", callback, service.Hello(guid, new[] { callback }, CallerInfo.Current));
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    tune.Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("= {0}: {1}", e.GetType().Name, e.Message);
                }
            }
            Console.WriteLine("= GoodBye: " + service.GoodBye(guid));
        }

        private Tune(IService service, Guid guid)
        {
            m_service = service;
            m_guid = guid;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Run one command and print what the service answers.
        /// </summary>
        private void Execute(string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }
            object result;
            switch (words[0])
            {
                case "add":
                    result = m_service.Service(new AddInstrument(Settings(words, 1)));
                    break;
                case "modify":
                    result = m_service.Service(new ModifyInstrument(IdOf(words[1]), Settings(words, 2)));
                    break;
                case "addmissing":
                    result = m_service.Service(new AddMissingInstrument(int.Parse(words[1]), Settings(words, 2)));
                    break;
                case "delete":
                    result = m_service.Service(new DeleteInstrument(IdOf(words[1])));
                    break;
                case "reset":
                    result = m_service.Service(new ResetInstrument(IdOf(words[1])));
                    break;
                case "bootp":
                    result = m_service.Service(new BootpState());
                    break;
                case "bootprange":
                    result = m_service.Service(new ChangeBootpAddressRange(words.Length > 1 ? words[1] : ""));
                    break;
                case "nop":
                    result = m_service.NopService(m_guid);
                    break;
                case "subscribe":
                    result = m_service.Subscribe(IdOf(words[1]), words.Skip(3).Select(node => Node(words[2], node)).ToArray());
                    break;
                case "unsubscribe":
                    result = m_service.Unsubscribe(IdOf(words[1]), words.Skip(3).Select(node => Node(words[2], node)).ToArray());
                    break;
                case "menu":
                    result = m_service.RequestContextMenu(IdOf(words[1]), Node(words[2], words[3]));
                    break;
                case "execute":
                    ControlTreeContextItem item;
                    ControlTreeContextItem.Create(words[4], "", "", "", out item);
                    result = m_service.ExecuteContextMenu(IdOf(words[1]), Node(words[2], words[3]), item,
                        string.Join(" ", words.Skip(5)), new PropagationContext { UiRelatedOperation = true });
                    break;
                case "properties":
                    result = m_service.Service(new GetInstrumentProperties(IdOf(words[1])));
                    break;
                case "initialization":
                    result = m_service.Service(new GetInstrumentInitialization(IdOf(words[1])));
                    break;
                case "acquisition":
                    result = m_service.Service(new GetStartAcquisitionInfo(IdOf(words[1])));
                    break;
                case "licenses":
                    result = m_service.Service(new GetLicenses(IdOf(words[1])));
                    break;
                case "privilege":
                    result = m_service.Service(new AddPrivilege(IdOf(words[1]), words[2], words.Length > 3 && words[3] == "temporary"));
                    break;
                case "resetprivileges":
                    result = m_service.Service(new ResetPrivilegeServer(IdOf(words[1])));
                    break;
                case "lock":
                case "unlock":
                    result = m_service.Service(new LockRequest(IdOf(words[1]), words[0] == "lock"));
                    break;
                case "directlock":
                    result = m_service.Service(new DirectAccessLockRequest(IdOf(words[1]),
                        (DirectAccessLockRequest.OperationType)Enum.Parse(typeof(DirectAccessLockRequest.OperationType), words[2], true)));
                    break;
                case "tempfile":
                    result = m_service.Service(new StoreTemporaryFile(IdOf(words[1]), words[2], File.ReadAllBytes(words[3])));
                    break;
                case "message":
                    result = m_service.Service(new ShowMessage(IdOf(words[1]), string.Join(" ", words.Skip(2)), "Client",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1));
                    break;
                default:
                    Console.WriteLine(Usage);
                    return;
            }
            Console.WriteLine("= {0}: {1}", words[0], Describe(result));
        }

        /// <summary>
        /// Settings from "name directory [basePort [address [properties]]]" starting at words[first]; the directory
        /// holds the instrument's files and its logs, the address is the instrument's IP address.
        /// </summary>
        private static InstrumentSettings Settings(string[] words, int first)
        {
            string directory = Path.GetFullPath(words[first + 1]);
            Directory.CreateDirectory(directory);
            return new InstrumentSettings
            {
                PublicName = words[first],
                InstrumentPath = directory,
                LogPath = directory,
                BasePort = words.Length > first + 2 ? int.Parse(words[first + 2]) : 0,
                NetworkAddress = words.Length > first + 3 ? IPAddress.Parse(words[first + 3]) : null,
                Properties = words.Length > first + 4 ? words[first + 4] : null,
            };
        }

        /// <summary>
        /// The id of an instrument given by its id, its public name or its registry name.
        /// </summary>
        private int IdOf(string instrument)
        {
            int id;
            lock (m_instruments)
            {
                return m_instruments.TryGetValue(instrument, out id) ? id : int.Parse(instrument);
            }
        }

        /// <summary>
        /// A node of the control tree watched by the client's subscriber (a number of the client's choice).
        /// </summary>
        private static ControlTreeSubscriber Node(string subscriber, string node)
        {
            WellKnownNode known;
            ulong handle = Enum.TryParse(node, true, out known) && !char.IsDigit(node[0]) ? (ulong)known
                : node.StartsWith("0x") ? Convert.ToUInt64(node.Substring(2), 16) : ulong.Parse(node);
            return new ControlTreeSubscriber(new ControlSubscriber(uint.Parse(subscriber)), new ControlTreeHandle(handle));
        }

        /// <summary>
        /// A reply as its type and public properties.
        /// </summary>
        private static string Describe(object value)
        {
            if (value == null || value is bool)
            {
                return value?.ToString() ?? "no reply";
            }
            return value.GetType().Name + " " + string.Join(", ", value.GetType().GetProperties()
                .Where(property => property.GetIndexParameters().Length == 0 && property.Name != "Exception")
                .Select(property => property.Name + "=" + property.GetValue(value)));
        }

        private static void Print(string format, params object[] args)
        {
            Console.WriteLine("* " + format, args);
        }

        public bool NopTune(Guid guid)
        {
            return guid == m_guid;
        }

        public void BootpAddressRange(string addressRange)
        {
            Print("BootpAddressRange {0}", addressRange);
        }

        public void InstrumentGain(IdInstrumentSettings settings)
        {
            lock (m_instruments)
            {
                m_instruments[settings.PublicName ?? ""] = settings.Id;
                m_instruments[settings.Name ?? ""] = settings.Id;
            }
            Print("InstrumentGain {0} \"{1}\" ({2}): base port {3}, directory {4}, properties \"{5}\"", settings.Id, settings.PublicName,
                settings.Name, settings.BasePort, settings.InstrumentPath, settings.Properties);
        }

        public void InstrumentLoss(int id)
        {
            Print("InstrumentLoss {0}", id);
        }

        public void Death(int id)
        {
            Print("Death {0}", id);
        }

        public void Connect(int id, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress, int allConnections, int controlConnections)
        {
            Print("Connect {0} \"{1}\" version {2}.{3} at {4}: {5} connections, {6} control", id, instrumentName,
                instrumentVersion >> 16, instrumentVersion & 0xFFFF, instrumentAddress, allConnections, controlConnections);
        }

        public void Log(int id, long creationTime, string instrumentName, string message, int messageClass, bool instrumentGenerated, CallerInfo callerInfo)
        {
            Print("Log {0} {1} [0x{2:X8}{3}] {4}", id, instrumentName, messageClass, instrumentGenerated ? ", instrument" : "", message);
        }

        public void TreeData(int id, ControlSubscriber subscriber, ControlTreeData[] dataList)
        {
            foreach (ControlTreeData data in dataList)
            {
                Print("TreeData {0} {1}:{2} {3} = \"{4}\"", id, subscriber, data.Subscriber.Node, data.Status, data.Value);
            }
        }

        public void TreeStructure(int id, ControlSubscriber subscriber, ControlTreeStructure[] structureList)
        {
            foreach (ControlTreeStructure structure in structureList)
            {
                Print("TreeStructure {0} {1}:{2} \"{3}\" below {4}", id, subscriber, structure.Subscriber.Node, structure.NodeName, structure.Parent);
            }
        }

        public void DisplayContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem[] contextList)
        {
            Print("DisplayContextMenu {0} {1}: {2}", id, node, string.Join(", ", contextList.Select(item => item.Name + " \"" + item.Title + "\"")));
        }

        public void StartAcquisition(int id, string initString, string tuneData, string trailer, string statusLog, string trueRawFileName)
        {
            Print("StartAcquisition {0} {1}: {2}", id, trueRawFileName, (initString ?? "").Replace("\n", " | "));
        }

        public void ScanDone(int id, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList)
        {
            Print("ScanDone {0} {1} ({2} bytes): {3}", id, sharedMemoryName, sharedMemorySize,
                string.Join(", ", chunkList.Select(chunk => chunk.Type + " " + chunk.LongSize + " bytes")));
        }

        public void AnalogTraces(int id, string traceinfo)
        {
            Print("AnalogTraces {0} {1}", id, traceinfo);
        }

        public void EndAcquisition(int id)
        {
            Print("EndAcquisition {0}", id);
        }

        private readonly Guid m_guid;
        private readonly IService m_service;
        private readonly Dictionary<string, int> m_instruments = new Dictionary<string, int>();
    }
}
