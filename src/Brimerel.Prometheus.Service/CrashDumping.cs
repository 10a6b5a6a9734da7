using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Crash reports: an exception nobody catches is written to "Crash-&lt;time&gt;-&lt;process&gt;.txt"
    /// in the common data folder, with a minidump ".dmp" where the system can write one (dbghelp).
    /// </summary>
    internal static class CrashDumping
    {
        /// <summary>
        /// What the minidump holds (values of MINIDUMP_TYPE).
        /// </summary>
        public enum Mode
        {
            OnlyThreads = 0x1000,
        }

        /// <summary>
        /// Report uncaught exceptions of the current application domain; again only changes the mode.
        /// </summary>
        public static void SetDumpOnUncatchedException(Mode mode)
        {
            bool hook = !m_hooked;
            m_mode = mode;
            m_hooked = true;
            if (hook)
            {
                AppDomain.CurrentDomain.UnhandledException += Dump;
            }
        }

        private static void Dump(object sender, UnhandledExceptionEventArgs e)
        {
            Process process = Process.GetCurrentProcess();
            string name = Path.Combine(Security.DefaultFile.CommonPath,
                "Crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + process.Id);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(name));
                string report = e.ExceptionObject.ToString();
                bool dumped = false;
                using (FileStream dump = new FileStream(name + ".dmp", FileMode.Create))
                {
                    try
                    {
                        dumped = MiniDumpWriteDump(process.Handle, (uint)process.Id, dump.SafeFileHandle, (uint)m_mode,
                            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch (Exception x) when (x is DllNotFoundException || x is EntryPointNotFoundException)
                    {
                        report += Environment.NewLine + "No minidump: " + x.Message;
                    }
                }
                if (!dumped)
                {
                    File.Delete(name + ".dmp");
                }
                File.WriteAllText(name + ".txt", report);
                Console.Error.WriteLine("Crash report written to " + name + ".txt");
            }
            catch (Exception x)
            {
                Console.Error.WriteLine("Cannot write the crash report " + name + ": " + x.Message);
            }
        }

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr process, uint processId, SafeFileHandle file, uint dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        // Static fields are per application domain, as the hook is.
        private static bool m_hooked;
        private static Mode m_mode;
    }
}
