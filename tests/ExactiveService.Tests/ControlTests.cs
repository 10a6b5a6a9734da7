/*
 * Drives the control port of a TestInstrument alongside its data port. The first test sends the
 * data-port Init and then checks what follows: the service subscribes the core nodes in one Subs
 * packet, and after the test answers with View entries, the service sends ConE executions and
 * reports the console text and properties. The second test subscribes a node through the remoting
 * service and follows it onto the wire. It covers a malformed and then a well-formed View, a Stru
 * packet, a context menu round trip over ConG, ConS and ConE, and UnSu. The helpers build and
 * parse the packet bodies by fixed byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Remoting;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The control port: the instrument's control tree and the clients that watch it.
    /// </summary>
    [Collection("Remoting")]
    public class ControlTests
    {
        /// <summary>
        /// Control packet codes, made internal so other test classes can build and match the same
        /// packets.
        /// </summary>
        internal const uint Subs = 0x73627553;
        internal const uint UnSu = 0x75536E55;
        internal const uint ConG = 0x476E6F43;
        internal const uint ConE = 0x456E6F43;
        internal const uint View = 0x77656956;
        internal const uint Stru = 0x75727453;
        internal const uint ConS = 0x536E6F43;

        [Fact]
        public void InitConnectsInstrumentWhoseCoreNodesTakeEffect()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream control = instrument.ConnectControl();
                NetworkStream data = instrument.Connect(TestInstrument.Data);
                TestInstrument.Send(data, TestInstrument.Packet(0x74696e49, 1, BitConverter.GetBytes(0x10000u), TestInstrument.Name(instrument.WireName)));
                Assert.Equal("Connect " + instrument.WireName + " 2/1", instrument.Tune.Next("Connect " + instrument.WireName + " 2"));
                byte[] subscribe = TestInstrument.Receive(control, Subs);
                // The map is inverted to node → subscriber. ToDictionary throws on a repeated
                // node, so each node must be subscribed only once.
                Dictionary<ulong, uint> nodes = Entries(subscribe).ToDictionary(entry => entry.Value, entry => entry.Key);
                // All the core nodes must share the subscriber id used for Version.
                uint core = nodes[(ulong)WellKnownNode.Version];
                Assert.All(new[] { WellKnownNode.UserRole, WellKnownNode.CoreProperties, WellKnownNode.ConsoleMessage },
                    node => Assert.Equal(core, nodes[(ulong)node]));

                // Four View entries, all under the core subscriber, sent in an order different
                // from the subscription order.
                TestInstrument.Send(control, TestInstrument.Packet(View, 2, BitConverter.GetBytes(4),
                    ViewEntry(core, WellKnownNode.Version, "0011223344AA;1;2;3;4"),
                    ViewEntry(core, WellKnownNode.CoreProperties, "InstrumentType=2;AdMask=3"),
                    ViewEntry(core, WellKnownNode.ConsoleMessage, "console says hello"),
                    ViewEntry(core, WellKnownNode.UserRole, "Tune")));

                // ConE packets may arrive in any order and may include Permit items, so Permit is
                // skipped. The loop stops at three other names, and Add throws if one repeats.
                Dictionary<string, string> executed = new Dictionary<string, string>();
                while (executed.Count < 3)
                {
                    KeyValuePair<string, string> item = Executed(TestInstrument.Receive(control, ConE));
                    if (item.Key != "Permit")
                    {
                        executed.Add(item.Key, item.Value);
                    }
                }
                Assert.Equal("Test", executed["Name"]);
                Assert.Equal("2.12.0.3134", executed["DataSystemBuild"]);
                // DataSystemTime must consist of six comma-separated fields.
                Assert.Equal(6, executed["DataSystemTime"].Split(',').Length);
                Assert.Equal("console says hello", instrument.Tune.Next("console says hello"));
                // Eventually is used because no packet tells the test when the new properties take
                // effect.
                Assert.True(DispatchTests.Eventually(() => "InstrumentType=2;AdMask=3" ==
                    ((StringReply)TestInstrument.Service.Service(new GetInstrumentProperties(instrument.Settings.Id))).Value));
            }
        }

        [Fact]
        public void ClientWatchesNodesAndUsesContextMenus()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                // A second client that never subscribes. At the end it must have received no
                // TreeData or DisplayContextMenu calls for this node.
                RemotingTests.Tune other = new RemotingTests.Tune();
                Assert.True(TestInstrument.Service.Hello(other.Guid, new[] { RemotingTests.Client.Publish(other) }, Brimerel.Prometheus.CallerInfo.Current));
                NetworkStream control = instrument.ConnectControl();
                // Subscriber 77 and node handle 0x1234. On the wire the service uses its own id,
                // but clients are shown 77, which is 0x0000004D.
                ControlTreeSubscriber node = new ControlTreeSubscriber(new ControlSubscriber(77), new ControlTreeHandle(0x1234));
                int id = instrument.Settings.Id;

                Assert.True(TestInstrument.Service.Subscribe(id, new[] { node }));
                KeyValuePair<uint, ulong> watched = Watched(control, Subs, 0x1234);
                Assert.NotEqual(77u, watched.Key);
                byte[] entry = ViewEntry(watched.Key, (WellKnownNode)0x1234, "42");
                // The entry is cut short by one byte, which must produce a Malformed report. The
                // full entry sent next must still be accepted, so the connection keeps reading.
                TestInstrument.Send(control, TestInstrument.Packet(View, 3, BitConverter.GetBytes(1), entry.Take(entry.Length - 1).ToArray()));
                Assert.StartsWith("Malformed IccView packet", instrument.Tune.Next("Malformed"));
                TestInstrument.Send(control, TestInstrument.Packet(View, 4, BitConverter.GetBytes(1), entry));
                Assert.Equal("TreeData 0x0000004D 42", instrument.Tune.Next("TreeData"));
                // Stru body: a count of 1, the wire subscriber, node 0x1234, a u64 0, an i32 0,
                // then the text "Node".
                TestInstrument.Send(control, TestInstrument.Packet(Stru, 5, BitConverter.GetBytes(1), BitConverter.GetBytes(watched.Key),
                    BitConverter.GetBytes(0x1234ul), BitConverter.GetBytes(0ul), BitConverter.GetBytes(0), TestInstrument.Text("Node")));
                Assert.Equal("TreeStructure 0x0000004D Node", instrument.Tune.Next("TreeStructure"));

                Assert.True(TestInstrument.Service.RequestContextMenu(id, node));
                byte[] request = TestInstrument.Receive(control, ConG);
                // The ConG body carries the wire subscriber id at offset 20.
                Assert.Equal(watched.Key, BitConverter.ToUInt32(request, 20));
                // ConS body: wire subscriber, node, item count 1, then the item's four texts.
                TestInstrument.Send(control, TestInstrument.Packet(ConS, 6, BitConverter.GetBytes(watched.Key), BitConverter.GetBytes(0x1234ul),
                    BitConverter.GetBytes(1), TestInstrument.Text("Go"), TestInstrument.Text("Go!"), TestInstrument.Text(""), TestInstrument.Text("")));
                Assert.Equal("DisplayContextMenu 0x0000004D Go", instrument.Tune.Next("DisplayContextMenu"));
                ControlTreeContextItem item;
                Assert.True(ControlTreeContextItem.Create("Go", "Go!", "", "", out item));
                Assert.True(TestInstrument.Service.ExecuteContextMenu(id, node, item, "now", null));
                Assert.Equal(new KeyValuePair<string, string>("Go", "now"), Executed(TestInstrument.Receive(control, ConE)));

                Assert.True(TestInstrument.Service.Unsubscribe(id, new[] { node }));
                // UnSu must name the same wire subscriber and node pair that Subs named.
                Assert.Equal(watched, Watched(control, UnSu, 0x1234));
                Assert.DoesNotContain(other.Calls, call => call.StartsWith("TreeData") || call.StartsWith("DisplayContextMenu"));
                TestInstrument.Service.GoodBye(other.Guid);
            }
        }

        /// <summary>
        /// An IccView entry: owner, node, status, then the value and two empty texts.
        /// </summary>
        internal static byte[] ViewEntry(uint subscriber, WellKnownNode node, string value)
        {
            // Layout: u32 subscriber, u64 node, i32 status, so 16 bytes come before the three
            // texts.
            return BitConverter.GetBytes(subscriber).Concat(BitConverter.GetBytes((ulong)node))
                .Concat(BitConverter.GetBytes((int)DataStatus.Information))
                .Concat(TestInstrument.Text(value)).Concat(TestInstrument.Text("")).Concat(TestInstrument.Text("")).ToArray();
        }

        /// <summary>
        /// The (subscriber, node) entries of a Subs or UnSu packet.
        /// </summary>
        internal static IEnumerable<KeyValuePair<uint, ulong>> Entries(byte[] packet)
        {
            // The i32 count is at offset 20, and each entry takes 12 bytes: a u32 subscriber at
            // 24+12i and a u64 node at 28+12i. For example, entry 1 is at 36 and 40.
            for (int i = 0; i < BitConverter.ToInt32(packet, 20); i++)
            {
                yield return new KeyValuePair<uint, ulong>(BitConverter.ToUInt32(packet, 24 + 12 * i), BitConverter.ToUInt64(packet, 28 + 12 * i));
            }
        }

        /// <summary>
        /// The entry for the node of the next Subs or UnSu packet that has one.
        /// </summary>
        internal static KeyValuePair<uint, ulong> Watched(NetworkStream control, uint code, ulong node)
        {
            // Packets and entries for other nodes, such as the core nodes, are skipped until the
            // requested node appears.
            while (true)
            {
                foreach (KeyValuePair<uint, ulong> entry in Entries(TestInstrument.Receive(control, code)))
                {
                    if (entry.Value == node)
                    {
                        return entry;
                    }
                }
            }
        }

        /// <summary>
        /// The item name and argument of a ConE packet.
        /// </summary>
        internal static KeyValuePair<string, string> Executed(byte[] packet)
        {
            // The name length is at 32 and the name starts at 36. The argument length is at
            // 36+nameLength and the argument starts at 40+nameLength. For "Go"/"now" that puts the
            // length 3 at offset 38 and "now" at 42–44.
            int nameLength = BitConverter.ToInt32(packet, 32);
            return new KeyValuePair<string, string>(Encoding.UTF8.GetString(packet, 36, nameLength),
                Encoding.UTF8.GetString(packet, 40 + nameLength, BitConverter.ToInt32(packet, 36 + nameLength)));
        }
    }
}
