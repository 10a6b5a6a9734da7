/*
 * Tests the instrument commands that client programs send to the shared service through
 * TestInstrument.Service. They cover temporary files, the two kinds of locks between clients,
 * clean-up after a client vanishes, and privilege and information queries. Service fails the test
 * on any ExceptionReply, and Granted reads a BoolReply through it. The privilege test also reads
 * the instrument's control stream, with ControlTests helpers, to see which Permit commands the
 * service executes there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Remoting;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The instrument service commands of client programs.
    /// </summary>
    [Collection("Remoting")]
    public class ServiceCommandTests
    {
        [Fact]
        public void TemporaryFileIsStoredInsideInstrumentDirectoryOnly()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                string outside = Guid.NewGuid().ToString("N");
                Service(new StoreTemporaryFile(instrument.Settings.Id, Path.Combine("methods", "a.tmp"), new byte[] { 1, 2, 3 }));
                // This path climbs out of the instrument directory, and the test expects nothing
                // to be written beside it.
                Service(new StoreTemporaryFile(instrument.Settings.Id, Path.Combine("..", outside), new byte[] { 4 }));

                string stored = Path.Combine(instrument.Directory, "methods", "a.tmp");
                // Sharing read, write and delete lets the test open the file while the service may
                // still have it open.
                using (FileStream stream = new FileStream(stored, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] content = new byte[4];
                    // Reading into four bytes checks that the file holds the three stored bytes
                    // and nothing more.
                    Assert.Equal(3, stream.Read(content, 0, 4));
                    Assert.Equal(new byte[] { 1, 2, 3, 0 }, content);
                }
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(instrument.Directory), outside)));
            }
        }

        [Fact]
        public void LocksRefuseSecondClientUntilReleased()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                RemotingTests.Tune second = new RemotingTests.Tune();
                int first = instrument.Settings.Id;
                // Hello registers the second Tune as another client and returns its id. The
                // finally block says GoodBye for it even when an assert fails.
                int other = instrument.Hello(second);
                try
                {
                    // A plain lock held by the first client refuses the second client until the
                    // first one releases it.
                    Assert.True(Granted(new LockRequest(first, true)));
                    Assert.False(Granted(new LockRequest(other, true)));
                    Assert.True(Granted(new LockRequest(first, false)));
                    Assert.True(Granted(new LockRequest(other, true)));

                    // Cooperative direct-access locks can be held by both clients, but an
                    // exclusive one is refused while another client holds a cooperative one. After
                    // Unlock and UnlockAll, the exclusive lock is granted and then refuses the
                    // first client.
                    Assert.True(Granted(new DirectAccessLockRequest(first, DirectAccessLockRequest.OperationType.LockCoperative)));
                    Assert.True(Granted(new DirectAccessLockRequest(other, DirectAccessLockRequest.OperationType.LockCoperative)));
                    Assert.False(Granted(new DirectAccessLockRequest(other, DirectAccessLockRequest.OperationType.LockExclusively)));
                    Assert.True(Granted(new DirectAccessLockRequest(first, DirectAccessLockRequest.OperationType.Unlock)));
                    Assert.True(Granted(new DirectAccessLockRequest(other, DirectAccessLockRequest.OperationType.UnlockAll)));
                    Assert.True(Granted(new DirectAccessLockRequest(other, DirectAccessLockRequest.OperationType.LockExclusively)));
                    Assert.False(Granted(new DirectAccessLockRequest(first, DirectAccessLockRequest.OperationType.LockCoperative)));
                }
                finally
                {
                    TestInstrument.Service.GoodBye(second.Guid);
                }
            }
        }

        [Fact]
        public void VanishedClientIsRemovedAndItsLocksReleased()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                RemotingTests.Tune second = new RemotingTests.Tune();
                int other = instrument.Hello(second);
                Assert.True(Granted(new LockRequest(other, true)));
                Assert.True(Granted(new DirectAccessLockRequest(other, DirectAccessLockRequest.OperationType.LockExclusively)));

                // Disconnecting makes the service's callbacks to this Tune fail. The test waits
                // until the service no longer knows its guid, then expects both of its locks to be
                // free for the first client.
                RemotingServices.Disconnect(second);
                Assert.True(DispatchTests.Eventually(() => !TestInstrument.Service.NopService(second.Guid)));
                Assert.True(Granted(new LockRequest(instrument.Settings.Id, true)));
                Assert.True(Granted(new DirectAccessLockRequest(instrument.Settings.Id, DirectAccessLockRequest.OperationType.LockExclusively)));
            }
        }

        [Fact]
        public void PrivilegeManagerPermitsEveryRoleForNoTimeAndClientsReadWhatTheInstrumentKnows()
        {
            // This property text is what GetInstrumentProperties must return below.
            using (TestInstrument instrument = new TestInstrument("InstrumentType=2"))
            {
                int id = instrument.Settings.Id;
                NetworkStream control = instrument.ConnectControl();
                // Takes the id of the Version node from the Subs entries the instrument receives,
                // so that the view can set it.
                uint core = ControlTests.Entries(TestInstrument.Receive(control, ControlTests.Subs))
                    .First(entry => entry.Value == (ulong)WellKnownNode.Version).Key;
                // A view with two entries: the version text and the user role Tune.
                TestInstrument.Send(control, TestInstrument.Packet(ControlTests.View, 2, BitConverter.GetBytes(2),
                    ControlTests.ViewEntry(core, WellKnownNode.Version, "0011223344AA;1;2;3;4"),
                    ControlTests.ViewEntry(core, WellKnownNode.UserRole, "Tune")));
                // Every role is expected with 0 as its last field once the view has set the
                // version and the role.
                string[] permits = { "1,Factory,0", "1,Service,0", "1,Tune,0" };
                Assert.Equal(permits, Permits(control));

                // After a privilege is added and the privilege server reset, the next three Permit
                // commands must carry the same arguments.
                Service(new AddPrivilege(id, "QUJDRA==", true));
                Service(new ResetPrivilegeServer(id));
                Assert.Equal(permits, Permits(control));
                Assert.Empty(((GetLicensesReply)Service(new GetLicenses(id))).Licenses);
                Assert.Equal("InstrumentType=2", ((StringReply)Service(new GetInstrumentProperties(id))).Value);
                Assert.Contains("Setting.InstrumentPath=" + instrument.Directory + "\n",
                    ((StringReply)Service(new GetInstrumentInitialization(id))).Value);
            }
        }

        private static ServicedCommand Service(ServicedInstrumentCommand command)
        {
            ServicedCommand reply = TestInstrument.Service.Service(command);
            // An ExceptionReply fails the test and shows the service's message.
            Assert.False(reply is ExceptionReply, (reply as ExceptionReply)?.Message);
            return reply;
        }

        private static bool Granted(ServicedInstrumentCommand command)
        {
            // Any reply that is not a BoolReply throws an InvalidCastException here.
            return ((BoolReply)Service(command)).Value;
        }

        /// <summary>
        /// The arguments of the next three Permit commands the service executes on the instrument, sorted.
        /// </summary>
        private static string[] Permits(NetworkStream control)
        {
            List<string> permits = new List<string>();
            while (permits.Count < 3)
            {
                // Executed commands other than Permit are taken from the stream and dropped.
                KeyValuePair<string, string> item = ControlTests.Executed(TestInstrument.Receive(control, ControlTests.ConE));
                if (item.Key == "Permit")
                {
                    permits.Add(item.Value);
                }
            }
            // Sorting makes the result independent of the order in which the permits are executed.
            permits.Sort(StringComparer.Ordinal);
            return permits.ToArray();
        }
    }
}
