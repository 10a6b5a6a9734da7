/*
 * Runs a background thread that collects license files from the instrument directory, standard
 * places and removable drives, merges licenses delivered by tune files, and turns the resulting
 * privileges into Permit commands and LicensesChanged notifications for the server. Callers feed
 * the thread through the Connected and Id setters, AddLicense and Reset, which store values under
 * m_lock and set m_waker. The thread wakes on that event or after its idle time, copies the shared
 * fields, and then either rebuilds all license sources with reloadFiles or checks them
 * incrementally with validateFiles. Both paths end in calcPrivileges, which compares the new
 * PrivilegeSet against the previous master to produce a full or delta command list. Dispose marks
 * the instance, signals the event, and the thread leaves its loop on that wake.
 */
using System.Collections.Generic;

namespace Brimerel.Prometheus.Service.Privileges
{
    /// <summary>
    /// Taking care for notifying about all changes in privileges.
    /// </summary>
    internal class Manager : System.IDisposable
    {
        /// <summary>
        /// Longest wait, in milliseconds, between two passes of the thread when nobody sets
        /// m_waker.
        /// </summary>
        private const int ThreadIdleTime = 3000;
        /// <summary>
        /// Interval, in milliseconds, after which validateFiles sends the full privilege set even
        /// without a request; 120000 ms is two minutes.
        /// </summary>
        private const int FullUpdateTime = 120000;

        /// <summary>
        /// Version of the executing assembly; every license query asks for licenses valid for this
        /// version.
        /// </summary>
        private static System.Version m_prometheusVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        private Brimerel.Prometheus.Service.Core.Server m_server;
        /// <summary>
        /// Passed as the subscriber of every Permit command the thread executes.
        /// </summary>
        private Brimerel.Prometheus.Data.ControlTreeSubscriber m_subscriber;
        /// <summary>
        /// Receives SetDate from the thread about once a minute.
        /// </summary>
        private Brimerel.Prometheus.Service.Core.CoreApplication m_app;
        private System.Threading.Thread m_thread;
        /// <summary>
        /// Manual-reset event the thread waits on; setting it starts a pass early.
        /// </summary>
        private System.Threading.EventWaitHandle m_waker;
        /// <summary>
        /// Address the licenses are evaluated for; Run treats 0 and -1 as having no usable address.
        /// </summary>
        private long m_id;
        /// <summary>
        /// Last connection state; Run only sends Permit commands while this is true.
        /// </summary>
        private bool m_connected;
        /// <summary>
        /// Guards m_id, m_connected, m_sendFullSet and m_newLicenses, which callers write and the
        /// worker thread reads, and also the source rebuild in reloadFiles.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Starts true so the first pass publishes the whole privilege set; set again on every
        /// connection or address change and cleared when Run takes its snapshot.
        /// </summary>
        private bool m_sendFullSet = true;
        /// <summary>
        /// Privilege set from the previous calculation, used as the baseline for deltas.
        /// </summary>
        private PrivilegeSet m_master;
        /// <summary>
        /// Dictionary last announced through LicensesChanged; a new one is only queued when it
        /// differs from this.
        /// </summary>
        private Brimerel.Exactive.Licensing.LicenseDescriptionDictionary m_publishedLicenseSet;
        private Brimerel.Prometheus.Manager.Client.Licensing.Licenses m_licenses;
        /// <summary>
        /// License file that receives licenses written from tune files; chosen in reloadFiles and
        /// validateFiles.
        /// </summary>
        private Brimerel.Exactive.Licensing.LicenseFile m_persistentLicenses;
        /// <summary>
        /// In-memory license file for temporary tune licenses; replaced by an empty one on every
        /// reload, so its content is lost then.
        /// </summary>
        private Brimerel.Exactive.Licensing.LicenseFile m_volatileLicenses;
        /// <summary>
        /// Set by Dispose through Interlocked.Exchange and by the finalizer, and read by the thread
        /// through Disposed.
        /// </summary>
        private int m_disposed; // 0 = not yet, 1 = disposed
        /// <summary>
        /// Resolves a drive name such as C: to its device path, used to skip floppy and CD-ROM
        /// drives.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint QueryDosDevice(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpDeviceName,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder lpTargetPath,
            uint ucchMax
        );
        /// <summary>
        /// Opens a drive volume so that its hotplug information can be queried.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern System.IntPtr CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            System.IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            System.IntPtr hTemplateFile
        );
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(
            System.IntPtr hHandle
        );
        /// <summary>
        /// Queries storage information of an opened volume into a HotPlug structure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DeviceIoControl(
            System.IntPtr hDevice,
            int IoControlCode,
            System.IntPtr InBuffer,
            int nInBufferSize,
            out HotPlug OutBuffer,
            int nOutBufferSize,
            ref int pBytesReturned,
            System.IntPtr pOverlapped
        );

        /// <summary>
        /// Create the privilege manager.
        /// </summary>
        /// <param name="server">The parent server.</param>
        /// <param name="app">The application service which should be informed about license changes.</param>
        /// <param name="subscriber">Something to propagate status messages.</param>
        internal Manager(Brimerel.Prometheus.Service.Core.Server server, Brimerel.Prometheus.Service.Core.CoreApplication app,
            Brimerel.Prometheus.Data.ControlTreeSubscriber subscriber)
        {
            // The server's MAC address is the initial address; the Id setter can replace it later.
            m_server = server;
            m_app = app;
            m_subscriber = subscriber;
            m_id = server.MacAddress;
            // Created signalled, so the thread's first WaitOne returns at once and the initial
            // load happens without waiting the idle time.
            m_waker = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset);
            m_thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            // Background thread, so it does not keep the process alive if Dispose is never called.
            m_thread.IsBackground = true;
            m_thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            m_thread.Start();
        }

        /// <summary>
        /// Finalize this instance.
        /// </summary>
        ~Manager()
        {
            // Marks the instance disposed so a still running thread leaves its loop;
            // Dispose(false) does nothing beyond this, since all its work sits inside the managed
            // branch.
            m_disposed = 1;
            Dispose(false);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposeEvenManagedStuff">true to dispose of internal managed resources as well as unmanaged resources.</param>
        protected void Dispose(bool disposeEvenManagedStuff)
        {
            // All clean-up happens in this branch; the finalizer passes false and skips it.
            if (disposeEvenManagedStuff)
            {
                if (m_thread != null)
                {
                    try
                    {
                        // Wakes the thread so it sees Disposed and returns instead of sleeping out
                        // its idle time.
                        m_waker.Set();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The thread gets 40 ms to finish; if it is still running it is aborted
                        // and given a further 20 ms.
                        if (!m_thread.Join(40))
                        {
                            m_thread.Abort();
                            System.Threading.Thread.Sleep(20);
                        }
                    }
                    catch
                    {
                    }
                    m_thread = null;
                }

                if (m_waker != null)
                {
                    try
                    {
                        m_waker.Close();
                    }
                    catch
                    {
                    }
                    m_waker = null;
                }

                m_publishedLicenseSet = null;
                m_persistentLicenses = null;
                m_volatileLicenses = null;

                if (m_licenses != null)
                {
                    try {
                        // Detaches the recheck handler so the license collection no longer calls
                        // back into this instance.
                        m_licenses.NeedsRecheck -= Licenses_NeedsRecheck;
                        } catch { }
                    try
                    {
                        m_licenses.DestroyContent();
                    }
                    catch
                    {
                    }
                    m_licenses = null;
                }

                m_server = null;
                m_newLicenses = null;
            }
        }

        /// <summary>
        /// Indicating whether this instance was disposed.
        /// </summary>
        public bool Disposed
        {
            get { return m_disposed != 0; }
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            // Only the first call sees 0 and performs the clean-up; later calls return at once, so
            // Dispose may be called repeatedly.
            if (System.Threading.Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;


            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Explicitly notify the privilege manager about changes of connection status.
        /// </summary>
        internal bool Connected
        {
            get
            {
                return m_connected;
            }
            set
            {
                // Setting the same value again does nothing; a real change forces a full resend so
                // a newly connected peer receives every privilege.
                if (m_connected != value)
                {
                    lock (m_lock)
                    {
                        m_sendFullSet = true;
                        m_connected = value;
                        m_waker.Set();
                    }
                }
            }
        }

        /// <summary>
        /// A MAC address or the address of the peer.
        /// </summary>
        internal long Id
        {
            set
            {
                // Only values above 0 and below the upper limit are accepted; anything else,
                // including 0 and negatives, is ignored without error.
                if (value > 0 && value < 281474976710655L)
                {
                    lock (m_lock)
                    {
                        // An unchanged address neither wakes the thread nor forces a full set.
                        if (m_id != value)
                        {
                            m_sendFullSet = true;
                            m_id = value;
                            m_waker.Set();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One queued tune license; a null Code marks a reset request rather than a license.
        /// </summary>
        private struct LicenseText
        {
            internal string Code;
            internal bool Temporary;

            internal LicenseText(string code, bool temporary)
            {
                Code = code;
                Temporary = temporary;
            }
        }

        /// <summary>
        /// Licenses queued by AddLicense and Reset since the last pass; Run takes the whole list
        /// and leaves null behind, so each entry is handled once.
        /// </summary>
        private List<LicenseText> m_newLicenses;

        /// <summary>
        /// Indicate a license has been transmitted by a tune file.
        /// </summary>
        /// <param name="licenseInfo">The license string. If this parameter is null nothing happens.</param>
        /// <param name="temporary">True if the license is kept in memory only.</param>
        internal void AddLicense(string licenseInfo, bool temporary)
        {
            // The license is only queued here; parsing and storing happen on the worker thread at
            // its next pass, which may be up to ThreadIdleTime later because m_waker is not set.
            if (licenseInfo != null)
            {
                lock (m_lock)
                {
                    if (m_newLicenses == null)
                        m_newLicenses = new List<LicenseText>();
                    m_newLicenses.Add(new LicenseText(licenseInfo, temporary));
                }
            }
        }

        /// <summary>
        /// Indicate the private licenses should be cleared.
        /// </summary>
        internal void Reset()
        {
            lock (m_lock)
            {
                if (m_newLicenses == null)
                    m_newLicenses = new List<LicenseText>();
                // The null entry makes processNewTuneLicenses return true, which makes Run rebuild
                // everything through reloadFiles; the rebuild starts with an empty volatile file,
                // so temporary licenses are dropped.
                m_newLicenses.Add(new LicenseText(null, false));
            }
        }

        /// <summary>
        /// Instrument directory in effect at the last reload; a different directory reported by the
        /// server triggers a reload.
        /// </summary>
        private string m_usedInstrumentDirectory;

        /// <summary>
        /// Thread code...
        /// </summary>
        private void Run()
        {
            System.Threading.Thread.CurrentThread.Name = "PrivilegeMgr" + m_server.RegistryId;
            // Address used for the last reload; starts at 0 so the first pass with a valid address
            // reloads.
            long usedId = 0;
            string errorMessage = null;

            // MinValue makes the first pass call SetDate immediately.
            System.DateTime nextDate = System.DateTime.MinValue;

            try
            {
                while (true)
                {
                    // Returns early when m_waker is set, otherwise after ThreadIdleTime; the reset
                    // that follows makes the next wait block again.
                    m_waker.WaitOne(ThreadIdleTime, true);
                    m_waker.Reset();

                    // Dispose sets the flag before signalling, so the thread ends here on the wake
                    // that Dispose causes.
                    if (Disposed)
                        return;

                    long id;
                    bool connected;
                    bool sendAll;
                    List<LicenseText> newLicenses;
                    // Copies the shared state and clears the one-shot requests in one locked step,
                    // so a request made during the pass is kept for the next one.
                    lock (m_lock)
                    {
                        id = m_id;
                        connected = m_connected;
                        sendAll = m_sendFullSet;
                        m_sendFullSet = false;
                        newLicenses = m_newLicenses;
                        m_newLicenses = null;
                    }

                    // Calls SetDate at most once a minute, measured from the previous call.
                    if (System.DateTime.Now > nextDate)
                    {
                        nextDate = System.DateTime.Now.AddMinutes(1);
                        m_app.SetDate();
                    }

                    Brimerel.Exactive.Licensing.LicenseDescriptionDictionary licenseDictionary;

                    var licensesChange = false;
                    licenseDictionary = null;
                    // A true result means a reset request was seen, which forces a full reload
                    // below.
                    if (newLicenses != null)
                        licensesChange = processNewTuneLicenses(newLicenses, id, out licenseDictionary);

                    List<string> ret;

                    // With a usable address the privileges are calculated for it and may be sent;
                    // with 0 or -1 the license set is only refreshed and published.
                    if ((id != 0) &&
                        (id != -1L))
                    {
                        var instrumentDirectory = m_server.InstrumentDirectory;
                        // A reload happens when the address or instrument directory differs from
                        // the last reload or a reset arrived; otherwise the cheaper incremental
                        // check runs.
                        if (((id != usedId) || (instrumentDirectory != m_usedInstrumentDirectory)) || licensesChange)
                        { // physical network address has changed
                            try
                            {
                                usedId = id;
                                m_usedInstrumentDirectory = instrumentDirectory;
                                ret = reloadFiles(id, out licenseDictionary);
                            }
                            catch
                            {
                                // A failed reload gives no commands for this pass; usedId and the
                                // directory are already updated, so the next pass goes through
                                // validateFiles.
                                ret = null;
                            }
                            // read new content, read licenses, calculate
                        }
                        else
                            ret = validateFiles(sendAll, id, out licenseDictionary);
                        // Commands are computed while disconnected too, which keeps m_master
                        // current; they are only dropped, and a later connection forces the full
                        // set anyway.
                        if (connected && (ret != null))
                        { // only send changes if connected
                            Brimerel.Prometheus.Data.ControlTreeContextItem item;
                            // All commands run as context menu actions of one Permit item, each
                            // with the participant message class.
                            Brimerel.Prometheus.Data.ControlTreeContextItem.Create("Permit", "",
                                "", "", out item);
                            foreach (var cmd in ret)
                            {
                                m_server.ExecuteContextMenu(m_subscriber, item, cmd,
                                    new Brimerel.Prometheus.Data.PropagationContext()
                                    {
                                        PreferredMessageClass = Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Participant
                                    },
                                    CallerInfo.Current);
                            }
                        }
                    }
                    else
                    {
                        var instrumentDirectory = m_server.InstrumentDirectory;
                        if ((instrumentDirectory != m_usedInstrumentDirectory) || licensesChange)
                        {
                            try
                            {
                                m_usedInstrumentDirectory = instrumentDirectory;
                                reloadFiles(0, out licenseDictionary);
                            }
                            catch { }
                        }
                        else
                            validateFiles(sendAll, 0, out licenseDictionary);
                        // Whatever reloadFiles or validateFiles returned, the dictionary published
                        // from this branch is the one for address 0.
                        licenseDictionary = m_licenses.GetLicensesFor(m_prometheusVersion, 0, true);
                    }

                    if (licenseDictionary != null)
                    {
                        // Queues LicensesChanged only when the new dictionary differs from the
                        // last published one; the final flag tells whether it was computed for a
                        // real address.
                        var updateLicenses = !licenseDictionary
                            .Equals(m_publishedLicenseSet);
                        m_publishedLicenseSet = licenseDictionary;
                        if (updateLicenses)
                            m_server.Queue.Enqueue(
                                new Brimerel.Prometheus.Service.Cmd.Internal.LicensesChanged(m_server, licenseDictionary,
                                    (id != 0) && (id != -1L))
                                    .Synchronize());
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop and the thread; nothing restarts it.
                errorMessage = ex.Message;
            }

            // Errors after disposal, such as the abort raised by Dispose, are not reported.
            if (Disposed)
                errorMessage = null;

            if (errorMessage != null)
            {
                errorMessage = "Privilege and license service: Fatal error: " + errorMessage;
                // Falls back to NoOrigin when the server is not an IOrigin or has already been
                // cleared.
                new Brimerel.Prometheus.Cmd.Internal.TextMessage(
                    (m_server as Brimerel.Prometheus.IO.IOrigin) ?? Brimerel.Prometheus.IO.NoOrigin.Singleton,
                    errorMessage, Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.FatalError).Fire();
            }
        }

        /// <summary>
        /// Check if licenses in tune file can be used, see if anything can be done (do not reload all licenses!)
        /// </summary>
        /// <returns>True if the license set has been changed.</returns>
        private bool processNewTuneLicenses(List<LicenseText> newLicenses, long id,
            out Brimerel.Exactive.Licensing.LicenseDescriptionDictionary licenseDictionary)
        {
            // After disposal no license is parsed and the caller gets no dictionary.
            if (Disposed) {
                licenseDictionary = null;
                return false;
            }

            var ret = false;
            var persistentLicenseStrings = new List<string>();
            var temporaryLicenseStrings = new List<string>();
            foreach (var nl in newLicenses)
            {
                // Reset markers only set the result; license strings are split by whether they are
                // kept in memory only.
                if (nl.Code == null)
                    ret = true;
                else if (nl.Temporary)
                    temporaryLicenseStrings.Add(nl.Code);
                else
                    persistentLicenseStrings.Add(nl.Code);
            }

            // When new licenses arrive but no license source is loaded yet, a full reload first
            // creates the persistent and volatile files they go into.
            if (((persistentLicenseStrings.Count > 0) || (temporaryLicenseStrings.Count > 0)) &&
                ((m_licenses == null) || (m_licenses.LicenseBunches.Count == 0)))
                reloadFiles(id, out licenseDictionary);
            {

                if (persistentLicenseStrings.Count > 0)
                {
                    if (m_persistentLicenses != null)
                    {
                        try
                        {
                            var somethingChanged = false;
                            foreach (var newLicenseString in persistentLicenseStrings)
                            {
                                // Each string is parsed against the persistent file's source;
                                // strings that do not parse or have no target type are skipped.
                                var newLicense =
                                    Brimerel.Exactive.Licensing.LicenseSet.CreateFrom(newLicenseString,
                                        m_persistentLicenses.Source);
                                if ((newLicense != null) &&
                                    (newLicense.TargetType != Brimerel.Exactive.Licensing.Target.LicenseTargetType.None))
                                {
                                    var contained = false;
                                    // A license whose exact string is already in the file is not
                                    // added twice.
                                    foreach (var ls in m_persistentLicenses.Licenses)
                                    {
                                        if (ls.LicenseString == newLicenseString)
                                        {
                                            contained = true;
                                            break;
                                        }
                                    }

                                    if (!contained)
                                    {
                                        m_persistentLicenses.Add(newLicense);
                                        somethingChanged = true;
                                    }
                                }
                            }

                            // The file is written once after all strings, and only if at least one
                            // was added; any exception, including one from writing, ends this part
                            // silently.
                            if (somethingChanged)
                                m_persistentLicenses.Write();
                        }
                        catch {  }
                    }
                }

                if (temporaryLicenseStrings.Count > 0)
                {
                    if (m_volatileLicenses != null)
                    {
                        // Temporary licenses are added without a duplicate check and are never
                        // written to disk.
                        foreach (var newLicenseString in temporaryLicenseStrings)
                        {
                            var newLicense =
                                Brimerel.Exactive.Licensing.LicenseSet.CreateFrom(newLicenseString,
                                    m_volatileLicenses.Source);
                            if ((newLicense != null) &&
                                (newLicense.TargetType != Brimerel.Exactive.Licensing.Target.LicenseTargetType.None))
                            {
                                m_volatileLicenses.Add(newLicense);
                            }
                        }
                    }
                }
            }

            licenseDictionary = m_licenses.GetLicensesFor(m_prometheusVersion, id, true);
            // True only when the batch held a reset marker. Example: a batch of a temporary
            // license A and a reset adds A to the volatile file, returns true, and the reload Run
            // then performs replaces that file with an empty one, so A is gone.
            return ret;
        }

        /// <summary>
        /// Get file names that may contain licenses.
        /// </summary>
        /// <param name="defaultName">The (exact) name for button-added license files.</param>
        /// <param name="newDefaultName">The (exact) name for button-added license files.</param>
        /// <returns>A set of file name patterns that may contain license information.</returns>
        private HashSet<string> getFileNames(out string defaultName, out string newDefaultName)
        {
            // A HashSet keeps each path once, even when a standard place matches the instrument
            // directory.
            var ret = new HashSet<string>();
            // Both names in the instrument directory are handed back through the out parameters so
            // callers can pick the persistent file.
            defaultName = System.IO.Path.Combine(m_server.InstrumentDirectory, "ExactiveLicenses.txt");
            ret.Add(defaultName);
            newDefaultName = System.IO.Path.Combine(m_server.InstrumentDirectory, "Licenses.txt");
            ret.Add(newDefaultName);
            foreach (string standardPlace in Brimerel.Prometheus.Privileges.StandardPlaces.LicenseFiles)
            {
                ret.Add(System.IO.Path.Combine(standardPlace, "ExactiveLicenses.txt"));
                ret.Add(System.IO.Path.Combine(standardPlace, "Licenses.txt"));
            }
            try
            {
                var link = new System.Text.StringBuilder(2048);
                // Drive roots are only added for removable media; a failure on one drive skips
                // just that drive.
                foreach (var drive in System.IO.DriveInfo.GetDrives())
                {
                    try
                    {
                        link.Length = 0;
                        // A drive name such as C:\ is cut to C: for the lookup; the device path is
                        // only examined when the returned length is at least 14.
                        if (QueryDosDevice(drive.Name.Substring(0, 2), link, (uint)(link.Capacity - 1)) >= 14)
                        { // account for terminating zero hex 5C 3F 3F 5C (\??\)
                            string name = link.ToString();
                            // Floppy and CD-ROM drives are skipped before IsReady is queried.
                            if (name.StartsWith(@"\device\floppy", System.StringComparison.InvariantCultureIgnoreCase))
                                continue; // will destroy CD players
                            if (name.StartsWith(@"\device\cdrom", System.StringComparison.InvariantCultureIgnoreCase))
                                continue; // no change possible
                        }
                        // Drives without ready media are skipped.
                        if (!drive.IsReady)
                            continue;
                        switch (drive.DriveType)
                        {
                            // Removable drives contribute both file names in their root.
                            case System.IO.DriveType.Removable:
                                ret.Add(System.IO.Path.Combine(drive.RootDirectory.FullName, "ExactiveLicenses.txt"));
                                ret.Add(System.IO.Path.Combine(drive.RootDirectory.FullName, "Licenses.txt"));
                                break;
                            // A fixed drive counts only when its storage reports removable media
                            // through the hotplug query.
                            case System.IO.DriveType.Fixed:
                                try
                                {
                                    const uint FILE_SHARE_WRITE = 0x00000002;
                                    const uint FILE_SHARE_READ = 0x00000001;
                                    const uint OPEN_EXISTING = 3;
                                    const uint FILE_ATTRIBUTE_NORMAL = 0x80;
                                    // Zero desired access opens the volume for querying device
                                    // information without read or write rights; the path has the
                                    // form \\.\C:.
                                    var h = CreateFileW(@"\\.\" + drive.Name[0] + ":",
                                      0, FILE_SHARE_READ | FILE_SHARE_WRITE,
                                      System.IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, System.IntPtr.Zero);
                                    // Both zero and -1 are treated as failure to open.
                                    if (h != System.IntPtr.Zero &&
                                        h != new System.IntPtr(-1))
                                    {
                                        try
                                        {
                                            const int IOCTL_STORAGE_GET_HOTPLUG_INFO = 0x002d0c14;
                                            var hotPlugInfo = new HotPlug();
                                            var read = 0;
                                            // MediaRemovable is only trusted when the call
                                            // succeeded and at least 8 bytes came back with a Size
                                            // of at least 8.
                                            if (DeviceIoControl(h, IOCTL_STORAGE_GET_HOTPLUG_INFO,
                                              System.IntPtr.Zero, 0,
                                              out hotPlugInfo, 20, ref read, System.IntPtr.Zero) &&
                                              (read >= 8) &&
                                              (hotPlugInfo.Size >= 8) &&
                                              hotPlugInfo.MediaRemovable)
                                            {
                                                ret.Add(System.IO.Path.Combine(drive.RootDirectory.FullName, "ExactiveLicenses.txt"));
                                                ret.Add(System.IO.Path.Combine(drive.RootDirectory.FullName, "Licenses.txt"));
                                            }
                                        }
                                        finally
                                        {
                                            // The handle is closed whether or not the query
                                            // succeeded.
                                            CloseHandle(h);
                                        }
                                    }
                                }
                                catch { }
                                break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Check for changes in existing files, load new files, find all privileges.
        /// </summary>
        private List<string> validateFiles(bool sendAll, long id,
            out Brimerel.Exactive.Licensing.LicenseDescriptionDictionary licenseDictionary)
        {
            // Without a license collection the incremental check cannot run, so a full reload
            // happens instead.
            if (m_licenses == null)
            {
                return reloadFiles(id, out licenseDictionary);
            }

            string defaultName;
            string newDefaultName;
            var fileNames = getFileNames(out defaultName, out newDefaultName);
            var now = System.DateTime.Now;
            // Works on a copy so bunches can be removed from m_licenses while iterating.
            var bunches = new List<Brimerel.Exactive.Licensing.LicenseBunch>(m_licenses.LicenseBunches);
            foreach (var existing in bunches)
            {
                var existingFile = existing.Source as Brimerel.Exactive.Licensing.Source.DiskSource;
                // Disk files no longer among the candidate names, for example because a removable
                // drive went away, are dropped; device sources are kept.
                if ((existingFile != null) &&
                  (existingFile.Type != Brimerel.Exactive.Licensing.Source.LicenseSourceType.Device) &&
                  (existingFile.Filename != null))
                {
                    if (!fileNames.Contains(existingFile.Filename))
                        m_licenses.Remove(existing);
                }
            }
            foreach (var fn in fileNames)
            {
                var found = false;
                foreach (var existing in bunches)
                {
                    var existingFile = existing.Source as Brimerel.Exactive.Licensing.Source.DiskSource;
                    // Names are compared without regard to case; a device source is reset once its
                    // next check time has come, so it is read again.
                    if ((existingFile != null) && fn.Equals(existingFile.Filename, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        found = true;
                        if (existingFile.Type == Brimerel.Exactive.Licensing.Source.LicenseSourceType.Device)
                        {
                            if (existingFile.GetNextCheckTime(now).TotalSeconds <= 0)
                                existingFile.Reset(); // this is a device; they may change...
                        }
                    }
                }
                // Names not yet loaded become new license files; ExactiveLicenses.txt in the
                // instrument directory becomes the persistent file, and Licenses.txt only if none
                // is set yet.
                if (!found)
                {
                    var newFile = new Brimerel.Exactive.Licensing.LicenseFile(fn);
                    if (fn == defaultName)
                        m_persistentLicenses = newFile;
                    else if (fn == newDefaultName && m_persistentLicenses == null)
                        m_persistentLicenses = newFile;
                    m_licenses.Add(newFile);
                }
            }
            // Sends the full set when requested or when FullUpdateTime has passed since the last
            // full calculation, otherwise only changes; a pass 121 s after the last full update
            // sends everything.
            if (sendAll || (m_lastAutoUpdate + m_fullUpdateTimeSpan <= System.DateTime.Now))
            {
                m_lastAutoUpdate = System.DateTime.Now;
                return calcPrivileges(true, id, out licenseDictionary);
            }
            else
                return calcPrivileges(false, id, out licenseDictionary);
        }

        /// <summary>
        /// Time of the last full privilege calculation; MinValue makes the first validateFiles call
        /// send everything.
        /// </summary>
        System.DateTime m_lastAutoUpdate = System.DateTime.MinValue;
        System.TimeSpan m_fullUpdateTimeSpan = System.TimeSpan.FromMilliseconds(FullUpdateTime);

        /// <summary>
        /// Raised by the license collection; it only wakes the thread so the next pass validates
        /// early.
        /// </summary>
        void Licenses_NeedsRecheck(object sender, System.EventArgs e) {
            m_waker.Set();
        }

        /// <summary>
        /// From-scratch reload of files.
        /// </summary>
        private List<string> reloadFiles(long id, out Brimerel.Exactive.Licensing.LicenseDescriptionDictionary licenseDictionary)
        {
            // The rebuild runs under m_lock, so Connected, Id, AddLicense and Reset wait until the
            // sources are recreated.
            lock (m_lock)
            {
                if (Disposed) {
                    licenseDictionary = null;
                    return null;
                    }

                if (m_licenses == null)
                {
                    m_licenses = new Brimerel.Prometheus.Manager.Client.Licensing.Licenses();
                    m_licenses.NeedsRecheck += Licenses_NeedsRecheck;
                }
                // Existing content is destroyed and both special files recreated; the volatile
                // file starts empty with no file names, so temporary licenses do not survive a
                // reload.
                m_persistentLicenses = null;
                m_volatileLicenses = null;
                m_licenses.DestroyContent();
                m_volatileLicenses = new Brimerel.Exactive.Licensing.LicenseFile(new string[0]);
                m_licenses.Add(m_volatileLicenses);
                string defaultName;
                string newDefaultName;
                var fileNames = getFileNames(out defaultName, out newDefaultName);
                foreach (var fn in fileNames)
                {
                    var newFile = new Brimerel.Exactive.Licensing.LicenseFile(fn);
                    // If both names exist in the instrument directory, ExactiveLicenses.txt ends
                    // up as the persistent file whatever the enumeration order, since it
                    // overwrites unconditionally.
                    if (fn == defaultName)
                        m_persistentLicenses = newFile;
                    else if (fn == newDefaultName && m_persistentLicenses == null)
                        m_persistentLicenses = newFile;
                    m_licenses.Add(newFile);
                }
            }
            // A reload always counts as a full update and restarts the FullUpdateTime interval.
            m_lastAutoUpdate = System.DateTime.Now;
            return calcPrivileges(true, id, out licenseDictionary);
        }

        /// <summary>
        /// Determine the current privileges and the commands to publish them.
        /// </summary>
        private List<string> calcPrivileges(bool sendAll, long id,
            out Brimerel.Exactive.Licensing.LicenseDescriptionDictionary licenseDictionary)
        {
            var now = System.DateTime.Now;
            // The set is read from m_licenses for the given address; its dictionary is handed back
            // whether or not commands are produced.
            var current = new PrivilegeSet(id, m_licenses);
            licenseDictionary = current.Set;
            // A full request or the first calculation sends every privilege, otherwise only the
            // differences from the previous set; either way the new set becomes the master.
            if (sendAll || (m_master == null))
            {
                m_master = current;
                return current.FindApplyDelta(now, null);
            }
            var delta = current.FindApplyDelta(now, m_master);
            m_master = current;
            return delta;
        }

        /// <summary>
        /// The current state of all privileges.
        /// </summary>
        private class PrivilegeSet
        {
            /// <summary>
            /// Detect the current state of privileges.
            /// </summary>
            internal PrivilegeSet(long id, Brimerel.Prometheus.Manager.Client.Licensing.Licenses licenses)
            {
                Set = licenses.GetLicensesFor(m_prometheusVersion, id, true);
            }

            internal Brimerel.Exactive.Licensing.LicenseDescriptionDictionary Set { get; private set; }

            /// <summary>
            /// Remaining whole seconds until the license timeout, with expired licenses giving 0; a
            /// timeout 90.7 s ahead gives 90. A cast result below zero is taken as overflow and
            /// yields int.MaxValue.
            /// </summary>
            private int GetTimeoutOf(Brimerel.Exactive.Licensing.LicenseDescription ld, System.DateTime now)
            {
                var diff = (ld.Timeout - now).TotalSeconds;
                if (diff <= 0)
                    return 0;
                else
                {
                    int msec;
                    try
                    {
                        msec = (int)diff;
                        if (msec < 0)
                            return int.MaxValue;
                    }
                    catch
                    {
                        return int.MaxValue;
                    }
                    return msec;
                }
            }

            /// <summary>
            /// Remaining seconds for each granted license, plus 0 for every role except None and
            /// NoneWithMask whose machine name is not granted, so the full set also revokes missing
            /// roles.
            /// </summary>
            private System.Collections.Generic.Dictionary<string, int> GetTimeoutsFromSet(System.DateTime now)
            {
                var ret = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var ls in Set)
                {
                    ret[ls.Key] = GetTimeoutOf(ls.Value, now);
                }
                foreach (Brimerel.Prometheus.Privileges.Role.Set role in System.Enum.GetValues(typeof(Brimerel.Prometheus.Privileges.Role.Set)))
                {
                    if (role != Brimerel.Prometheus.Privileges.Role.Set.None && role != Brimerel.Prometheus.Privileges.Role.Set.NoneWithMask)
                    {
                        var machine = Brimerel.Prometheus.Privileges.Role.GetMachineNameOf(role);
                        if (!Set.ContainsKey(machine))
                        {
                            ret[machine] = 0;
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// All privileges as "1,name,remaining seconds"; roles not granted get 0.
            /// </summary>
            private System.Collections.Generic.List<string> GetFullSet(System.DateTime now)
            {
                var ret = new System.Collections.Generic.List<string>();
                var actions = GetTimeoutsFromSet(now);
                foreach (var mn in actions.Keys)
                {
                    // A granted entry with 90 s left gives "1,name,90"; an absent role gives
                    // "1,name,0".
                    ret.Add("1," + mn + "," + actions[mn].ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                }
                return ret;
            }

            /// <summary>
            /// The changes against the master set, or the full set if there is no master.
            /// </summary>
            internal System.Collections.Generic.List<string> FindApplyDelta(System.DateTime now, PrivilegeSet master)
            {
                var ret = new System.Collections.Generic.List<string>();
                if (master == null)
                {
                    return GetFullSet(now);
                }
                else
                {
                    var delta = new System.Collections.Generic.Dictionary<string, int>();
                    // Privileges present in the master but gone now are sent with 0.
                    foreach (var ls in master.Set.Keys)
                    {
                        if (!Set.ContainsKey(ls))
                        {
                            delta[ls] = 0;
                        }
                    }
                    // New privileges and those whose timeout moved are sent with their remaining
                    // seconds, and unchanged ones are left out. Example: master A and B, current A
                    // with a new timeout and C, gives B with 0, then A and C with their seconds.
                    foreach (var ls in Set)
                    {
                        Brimerel.Exactive.Licensing.LicenseDescription old;
                        if (!master.Set.TryGetValue(ls.Key, out old))
                        {
                            delta[ls.Key] = GetTimeoutOf(ls.Value, now);
                        }
                        else if (ls.Value.Timeout != old.Timeout)
                        {
                            delta[ls.Key] = GetTimeoutOf(ls.Value, now);
                        }
                    }
                    foreach (var ac in delta)
                    {
                        ret.Add("1," + ac.Key + "," + ac.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Receives the hotplug query output; only Size and MediaRemovable are read.
        /// </summary>
        private struct HotPlug
        {
            public int Size;
            public bool MediaRemovable;
            public bool MediaHotplug;
            public bool DeviceHotplug;
            public bool WriteCacheEnableOverride;
        }
    }
}
