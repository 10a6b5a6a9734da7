using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Manager.Remoting.Specific;
using Brimerel.Prometheus.Service;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The dispatcher as the program creates it, used by a client program over remoting.
    /// </summary>
    [Collection("Remoting")]
    public class DispatchTests
    {
        /// <summary>
        /// The service of the test process, as Program starts it, and a client that said Hello.
        /// </summary>
        internal static IService Service
        {
            get
            {
                lock (s_lock)
                {
                    if (s_service == null)
                    {
                        Assert.NotNull(Dispatch.Get(false, false));
                        // Activator.GetObject only builds a proxy for the URL; the service is
                        // contacted on the first call made through it.
                        s_service = (IService)Activator.GetObject(typeof(IService), "tcp://127.0.0.1:" + Constants.RemotingPort + "/ExactiveService");
                    }
                    return s_service;
                }
            }
        }

        /// <summary>
        /// Stop the service of the test process, as Ctrl+C does; the next use of <see cref="Service"/> starts it again.
        /// </summary>
        internal static void Stop()
        {
            lock (s_lock)
            {
                if (s_service != null)
                {
                    Dispatch.Get(false, false).Dispose();
                    s_service = null;
                }
            }
        }

        [Fact]
        public void ClientsSeeAddedInstrumentUntilDeletedAndLeaveWithGoodBye()
        {
            RemotingTests.Tune first = new RemotingTests.Tune();
            RemotingTests.Tune second = new RemotingTests.Tune();
            // The first client says Hello before the instrument exists and the second says Hello
            // after it was added, so the second must be told about the instrument already at
            // Hello.
            Assert.True(Service.Hello(first.Guid, new[] { RemotingTests.Client.Publish(first) }, CallerInfo.Current));
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A fresh temp directory is used as both log and instrument path, so Gain can pick out
            // this instrument by its directory.
            InstrumentSettings settings = new InstrumentSettings { PublicName = "Test", LogPath = directory, InstrumentPath = directory, Properties = "" };
            Assert.True(((BoolReply)Service.Service(new AddInstrument(settings))).Value);
            IdInstrumentSettings added = first.Gain(directory);
            try
            {
                Assert.True(Service.Hello(second.Guid, new[] { RemotingTests.Client.Publish(second) }, CallerInfo.Current));
                Assert.Equal(added.ServerId, second.Gain(directory).ServerId);
                // Each of the three ports after the base port has to accept connections;
                // Eventually allows about five seconds for the servers to start.
                for (int port = 1; port <= 3; port++)
                {
                    Assert.True(Eventually(() => Listens(added.BasePort + port)), "port +" + port);
                }
                Assert.NotNull(new RegistryInstrumentSettings(added.ServerId, true).InstrumentPath);
            }
            finally
            {
                // The delete runs in finally, so the instrument is removed even when an assertion
                // inside the try block fails.
                Assert.True(((BoolReply)Service.Service(new DeleteInstrument(added.Id))).Value);
            }
            Assert.Equal("InstrumentLoss " + added.Id, first.Next("InstrumentLoss"));
            Assert.True(Eventually(() => !Listens(added.BasePort + 2)));
            // Deleting the instrument also removes its registry settings, which existed while it
            // was added.
            Assert.Null(new RegistryInstrumentSettings(added.ServerId, true).InstrumentPath);
            Assert.True(Service.GoodBye(first.Guid));
            // After GoodBye the first client's guid is no longer known, so NopService answers
            // false.
            Assert.False(Service.NopService(first.Guid));
            Assert.True(Service.GoodBye(second.Guid));
        }

        [Fact]
        public void UnknownInstrumentIdIsAnswered()
        {
            ExceptionReply reply = Assert.IsType<ExceptionReply>(Service.Service(new GetInstrumentProperties(0x7FFF)));
            Assert.Contains("No instrument", reply.Message);
        }

        [Fact]
        public void ConsoleProgramWithRedirectedInputServesIdle()
        {
            // The program as the README starts it, with standard input from an empty pipe: it serves clients and
            // waits without reading keys from a console it does not have.
            Stop();
            // The assembly that contains Dispatch is run under mono as a separate process; its
            // input and output are redirected, so it has no console.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Dispatch).Assembly.CodeBase).LocalPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The child process gets the temp folder as HOMEPATH, and MONO_IOMAP=all has Mono map
            // Windows-style paths without regard to case or backslashes.
            start.EnvironmentVariables["HOMEPATH"] = Path.GetTempPath();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                try
                {
                    // Closing standard input gives the program an empty, ended input stream, which
                    // is the situation this test covers.
                    program.StandardInput.Close();
                    Assert.True(Eventually(() => Listens(Constants.RemotingPort)));
                    // Mono reports no processor time of another process: its clock ticks (1/100 s) from /proc.
                    Func<long> ticks = () => File.ReadAllText("/proc/" + program.Id + "/stat").Split(')')[1].Split(' ').Skip(12).Take(2).Sum(long.Parse);
                    long used = ticks();
                    Thread.Sleep(1000);
                    Assert.False(program.HasExited);
                    // At most 50 ticks, half a second of processor time in one second of sleep,
                    // counts as idle rather than as a busy loop.
                    Assert.InRange(ticks() - used, 0, 50);
                }
                finally
                {
                    // The child process is killed and waited for even when an assertion fails, so
                    // it does not keep holding the remoting port.
                    program.Kill();
                    program.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Checks the condition up to 50 times, 100 ms apart (about five seconds), and then
        /// evaluates it once more, so the result reflects the last state seen.
        /// </summary>
        internal static bool Eventually(Func<bool> condition)
        {
            for (int attempt = 0; attempt < 50 && !condition(); attempt++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// A successful connect on loopback means something listens on the port; a refusal surfaces
        /// as a SocketException and gives false.
        /// </summary>
        internal static bool Listens(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static readonly object s_lock = new object();
        private static IService s_service;
    }
}
