namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// The id remote clients see: the client id in the high 16 bits, the server (registry) id in the low 16 bits.
    /// </summary>
    public static class Id
    {
        public static int Merge(int serverId, ushort clientId)
        {
            return (clientId << 16) | (serverId & 0xFFFF);
        }

        public static int Server(int id)
        {
            return id & 0xFFFF;
        }

        public static ushort Client(int id)
        {
            return (ushort)((uint)id >> 16);
        }
    }
}
