/*
 * Checks the control tree value types as other code relies on them. ControlSubscriber is tested
 * for equality, hashing and ordering after a BinaryFormatter round trip, SubscriberPool for unique
 * ids under parallel creation, ControlTreeHandle for well-known names, and
 * ControlTreeContextItem.Create for refusing empty names. Roundtrip serializes the value into a
 * MemoryStream and reads it back, so each test works with a new instance, as a value sent by a
 * client would be.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Brimerel.Prometheus.Data;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The control tree types as the dispatcher and the core application use them.
    /// </summary>
    public class DataTests
    {
        [Fact]
        public void SubscriberFromClientFindsItsMappingAndSortsById()
        {
            var map = new Dictionary<ControlSubscriber, string> { { new ControlSubscriber(42), "mapped" } };
            // The deserialized subscriber is a different object from the dictionary key, so the
            // lookup finds "mapped" only if equality and the hash code depend on the id alone.
            ControlSubscriber fromClient = Roundtrip(new ControlSubscriber(42));

            Assert.Equal("mapped", map[fromClient]);
            Assert.True(fromClient == new ControlSubscriber(42));
            Assert.True(fromClient != null);
            // Ordering follows the id: 7 sorts before 42, and comparing with null must not report
            // equality.
            Assert.True(new ControlSubscriber(7).CompareTo(fromClient) < 0);
            Assert.True(fromClient.CompareTo(null) != 0);
        }

        [Fact]
        public void PoolHandsOutUniqueNonZeroIdsAcrossThreads()
        {
            var pool = new SubscriberPool();
            ControlSubscriber[] created = new ControlSubscriber[4000];
            // 4000 subscribers are created from parallel threads; a Distinct count equal to 4000
            // means no id was handed out twice.
            Parallel.For(0, created.Length, i => created[i] = pool.CreateSubscriber());

            Assert.Equal(created.Length, created.Distinct().Count());
            Assert.DoesNotContain(new ControlSubscriber(0), created);
            // The first delete reports true; deleting the same subscriber again reports false.
            Assert.True(pool.DeleteSubscriber(created[0]));
            Assert.False(pool.DeleteSubscriber(created[0]));
        }

        [Fact]
        public void WellKnownHandlesSwitchAsTheirNodesAndOthersHaveNoName()
        {
            Assert.Equal(WellKnownNode.CoreProperties, (WellKnownNode)ControlTreeHandle.Properties);
            Assert.Equal("Version", ControlTreeHandle.Version.GetKnownName());
            Assert.True(default(ControlTreeHandle).IsRoot);
            Assert.Null(new ControlTreeHandle(0x1234).GetKnownName());
            // The text is the subscriber id as eight hex digits (42 becomes 0x0000002A), a colon,
            // and the handle as four hex digits.
            Assert.Equal("0x0000002A:0x1234", new ControlTreeSubscriber(new ControlSubscriber(42), new ControlTreeHandle(0x1234)).ToString());
        }

        [Fact]
        public void ContextItemWithoutNameIsRefused()
        {
            ControlTreeContextItem item;
            // Empty and null names are refused, and the out item is left null; an empty title is
            // accepted as long as there is a name.
            Assert.False(ControlTreeContextItem.Create("", "Title", "", "", out item));
            Assert.Null(item);
            Assert.False(ControlTreeContextItem.Create(null, "Title", "", "", out item));
            Assert.True(ControlTreeContextItem.Create("Permit", "", "", "", out item));
            Assert.Equal("Permit", item.Name);
        }

        private static T Roundtrip<T>(T value)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
