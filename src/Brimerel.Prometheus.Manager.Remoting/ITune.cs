using System;
using System.Net;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// The callback object a client program publishes (a MarshalByRefObject) and names in Hello;
    /// the service calls it through <see cref="ServiceToTune"/>.
    /// </summary>
    public interface ITune
    {
        void BootpAddressRange(string addressRange);

        void InstrumentLoss(int id);

        void InstrumentGain(IdInstrumentSettings settings);

        void Death(int id);

        void Connect(int id, string instrumentName, uint instrumentVersion, IPAddress instrumentAddress,
            int allConnections, int controlConnections);

        void Log(int id, long creationTime, string instrumentName, string message, int messageClass,
            bool instrumentGenerated, CallerInfo callerInfo);

        /// <summary>
        /// Whether the client knows the GUID it said Hello with.
        /// </summary>
        bool NopTune(Guid guid);

        void TreeData(int id, ControlSubscriber subscriber, ControlTreeData[] dataList);

        void TreeStructure(int id, ControlSubscriber subscriber, ControlTreeStructure[] structureList);

        void DisplayContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem[] contextList);

        void StartAcquisition(int id, string initString, string tuneData, string trailer, string statusLog,
            string trueRawFileName);

        void ScanDone(int id, string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList);

        void AnalogTraces(int id, string traceinfo);

        void EndAcquisition(int id);
    }
}
