/*
 * Hosts the process in two ways: as a console program that takes command-line options, or as a
 * Windows service whose start parses a smaller option set. Both paths enable crash dumps, may
 * adjust shared settings such as the COM device name, linger time and foundation version, and then
 * create a LocalCall and a Dispatch that are held in static fields. The console path blocks on
 * m_stopProgram until a Ctrl+C watcher thread signals it, then disposes the Dispatch.
 * StopAsProgram, StopAsService and IsRunning all work on the same static Dispatch fields, so
 * shutdown and status checks see whichever path created it.
 */
using System;
using System.Diagnostics;
using Brimerel.Prometheus.IoWrapper;
using Brimerel.Prometheus.Manager.Ipc;
using Brimerel.Prometheus.Service;

namespace Brimerel.Prometheus.Service {
  /// <summary>
  /// Entry class for both the console and the service start. All of its shared state lives in
  /// static fields, so Dispatch ownership is process-wide.
  /// </summary>
  internal class Program {

    /// <summary>
    /// Console entry point. It turns on crash dumps restricted to threads before any other work, so
    /// that uncaught exceptions during option parsing are also captured.
    /// </summary>
    [ MTAThread ]
    internal static void Main(string[] args) {
      CrashDumping.SetDumpOnUncatchedException(CrashDumping.Mode.OnlyThreads);
      new Program().RunApplication(args);
    }

    /// <summary>
    /// Service entry point. It uses the same crash-dump setup as Main but runs RunService, which
    /// does not read keys or block.
    /// </summary>
    [ MTAThread ]
    internal static void MainService(string[] args) {
      CrashDumping.SetDumpOnUncatchedException(CrashDumping.Mode.OnlyThreads);
      new Program().RunService(args);
    }

    /// <summary>
    /// Parses the options in order, runs any one-shot action (which ends the process), checks for a
    /// conflicting installed service, and then runs the dispatcher until it is stopped. The
    /// switches -singleShot, -multiShot, -verbose and -noClientCheck only take effect if they come
    /// before the action option, because each action calls Exit right away. For example, "-verbose
    /// -install" installs verbosely, while "-install -verbose" does not.
    /// </summary>
    private void RunApplication(string[] args) {
      bool singleShot = false;
      bool multiShot = false;
      bool noClientCheck = false;
      bool verbose = false;

      // With no interactive user and neither HOMEDRIVE nor HOMEPATH set, the process is taken to
      // be started by the service control manager. It hands off to the service runner and skips
      // all option handling.
      if (!System.Windows.Forms.SystemInformation.UserInteractive && 
          System.Environment.GetEnvironmentVariable("HOMEDRIVE") == null && 
          System.Environment.GetEnvironmentVariable("HOMEPATH") == null) {
        IoWrapper.LoadCheck.Execute();
        Service.StartAsService();
        return;
      }

      try {
        System.Runtime.Remoting.RemotingConfiguration.CustomErrorsMode =
          System.Runtime.Remoting.CustomErrorsModes.Off;
      }
      catch { }
      // The exit code stays 1 unless a Dispatch is obtained and the wait on m_stopProgram ends
      // normally, where it is set to 0.
      System.Environment.ExitCode = 1;

      Brimerel.Prometheus.Security.UacRaiser.RestartInformation = System.Diagnostics.Process.GetCurrentProcess();
      bool hasPrivilege;
      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "-noClientCheck") {
          noClientCheck = true;
          continue;
        }

        // Arguments starting with '#' are skipped without effect.
        if (args[i].StartsWith("#")) {
          continue;
        }

        if (args[i] == "-singleShot") {
          singleShot = true;
          continue;
        }

        if (args[i] == "-multiShot") {
          multiShot = true;
          continue;
        }

        // Opens the just-in-time debugger prompt when no debugger is attached, then breaks.
        // Options after this one are still processed.
        if (args[i] == "-break") {
          if (!Debugger.IsAttached) {
            Debugger.Launch();
          }

          Debugger.Break();
          continue;
        }

        // Waits the given number of seconds on the current thread, for example "-sleep=5" blocks
        // for 5000 ms. A value that does not parse is ignored.
        if (args[i].StartsWith("-sleep=")) {
          int t;
          if (Int32.TryParse(
            args[i].Substring(7), 
            System.Globalization.NumberStyles.Integer, 
            System.Globalization.NumberFormatInfo.InvariantInfo, 
            out t)) {
            System.Threading.Thread.CurrentThread.Join(t * 1000);
          }
          continue;
        }

        if (args[i] == "-verbose") {
          verbose = true;
          continue;
        }

        // The value is in minutes and is parsed with the current culture, so the decimal separator
        // depends on the locale. For example, "-linger=1.5" becomes 90 seconds on a locale that
        // uses '.'. A negative or unparseable value ends the process with exit code 1.
        if (args[i].StartsWith("-linger=")) {
          double t;
          if (double.TryParse(
            args[i].Substring(8), 
            System.Globalization.NumberStyles.Float, 
            System.Globalization.NumberFormatInfo.CurrentInfo, 
            out t) &&
            (t >= 0.0)) {
            Prometheus.Manager.Client.OfflineConfiguration.InstrumentStaticConfiguration.LingerBeforeFileSystemInitialization = TimeSpan.FromMinutes(t);
          }
          else {
            Console.WriteLine("Illegal amount of minutes for initialization lingering.");
            System.Environment.Exit(1);
          }
          continue;
        }

        // Only "inproc" or "outproc" (case-insensitive) switch the device name and move on to the
        // next argument. Any other value falls through the later checks and ends at the
        // unknown-command exit.
        if (args[i].StartsWith("-COM=")) {
          string mode = args[i].Substring(5);
          if (mode.Equals("inproc", StringComparison.InvariantCultureIgnoreCase)) {
            Prometheus.Manager.Com.Constants.VirDev = "Brimerel Exactive.Xcalibur2.x_";
            continue;
          }
          if (mode.Equals("outproc", StringComparison.InvariantCultureIgnoreCase)) {
            Prometheus.Manager.Com.Constants.VirDev = "Brimerel Exactive.Xcalibur2.x_OP";
            continue;
          }
        }

        if (args[i] == "-version") {
          CheckComMode();
          ShowVersion();
          System.Environment.Exit(0);
        }

        // Each privileged action first asks for installation rights and exits with code 1 if they
        // are not granted.
        if (args[i] == "-install") {
          if (!Prometheus.Security.UacRaiser.Singleton.RequireUserInstallation()) {
            Console.WriteLine("Not enough privileges");
            System.Environment.Exit(1);
          }

          CheckComMode();
          // Installs the assemblies and firewall rules without registering a service.
          UninstallInstall(verbose, true/*install*/, false, true/*firewallSetup*/);
          System.Environment.Exit(0);
        }

        if (args[i] == "-installAsService") {
          if (!Prometheus.Security.UacRaiser.Singleton.RequireUserInstallation()) {
            Console.WriteLine("Not enough privileges");
            System.Environment.Exit(1);
          }
          CheckComMode();
          // Same as -install but also registers the executable as a service. UninstallInstall
          // forces install to true in that case anyway.
          UninstallInstall(verbose, true, true, true);
          System.Environment.Exit(0);
        }

        if (args[i] == "-uninstall") {
          if (!Prometheus.Security.UacRaiser.Singleton.RequireUserInstallation()) {
            Console.WriteLine("Not enough privileges");
            System.Environment.Exit(1);
          }
          // Passing false for both install and firewallSetup is what selects the uninstall branch
          // inside UninstallInstall.
          UninstallInstall(verbose, false, false, false);
          System.Environment.Exit(0);
        }

        if (args[i] == "-firewallSetup") {
          if (!Prometheus.Security.UacRaiser.Singleton.RequireUserInstallation()) {
            Console.WriteLine("Not enough privileges");
            System.Environment.Exit(1);
          }
          // Only the firewall steps run, because install is false and firewallSetup prevents the
          // uninstall branch.
          UninstallInstall(verbose, false, false, true);
          System.Environment.Exit(0);
        }

        if (args[i] == "-instruments") {
          CheckComMode();
          ShowInstruments();
          System.Environment.Exit(0);
        }

        // Matched by prefix, so any argument starting with "-securityCheck" triggers it.
        if (args[i].StartsWith("-securityCheck")) {
          if (!Prometheus.Security.UacRaiser.Singleton.RequireUserInstallation()) {
            Console.WriteLine("Not enough privileges");
            System.Environment.Exit(1);
          }

          CheckComMode();
          InstallHelper.CheckSecurityAccount();
          System.Environment.Exit(0);
        }

        if (args[i].StartsWith("-security=")) {
          CheckComMode();
          // Passes everything after "-security=" (10 characters) unchanged to
          // InstallHelper.SetSecurity.
          InstallHelper.SetSecurity(args[i].Substring(10));
          System.Environment.Exit(0);
        }

        if (args[i].StartsWith("-compileHelpMapping=")) {
          CheckComMode();
          // Prints the count returned by HelpMapper.Compile for the path after the 20-character
          // prefix.
          Console.WriteLine(
            HelpMapper.Compile(args[i].Substring(20), true) + " help mapping files compiled");
          System.Environment.Exit(0);
        }

        // Prints the full name of the assembly file, or the exception message if it cannot be
        // read. The exit code is 0 either way.
        if (args[i].StartsWith("-queryAssembly=")) {
          CheckComMode();
          string assemblyFile = args[i].Substring(15);
          try {
            Console.WriteLine(
              System.Reflection.AssemblyName.GetAssemblyName(assemblyFile).FullName);
          }
          catch (Exception e) {
            Console.WriteLine("Error: " + e.Message);
          }
          System.Environment.Exit(0);
        }

        // Prints the relative GAC folder for the assembly, built as architecture folder, name, and
        // then version, culture name and public key token joined by underscores.
        if (args[i].StartsWith("-queryFolderForAssembly=")) {
          CheckComMode();
          string assemblyFile = args[i].Substring(24);
          try {
            System.Reflection.AssemblyName asmName =
              System.Reflection.AssemblyName.GetAssemblyName(assemblyFile);
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Each token byte becomes two lowercase hex digits, for example bytes 0x0a and 0xff
            // give "0aff".
            foreach (byte b in asmName.GetPublicKeyToken()) {
              builder.AppendFormat(System.Globalization.NumberFormatInfo.InvariantInfo, "{0:x2}", b);
            }
            string publicKeyToken = builder.ToString();
            string path;
            switch (asmName.ProcessorArchitecture) {
              case System.Reflection.ProcessorArchitecture.Amd64: path = "GAC_64"; break;
              case System.Reflection.ProcessorArchitecture.IA64: path = "GAC_64"; break;
              case System.Reflection.ProcessorArchitecture.MSIL: path = "GAC_MSIL"; break;
              case System.Reflection.ProcessorArchitecture.X86: path = "GAC_32"; break;
              default: path = "GAC"; break;
            }

            Console.WriteLine(path + "\\" + asmName.Name + "\\" + asmName.Version + "_" + asmName.CultureInfo.Name + "_" + publicKeyToken);
          }
          catch (Exception e) {
            Console.WriteLine("Error: " + e.Message);
          }
          System.Environment.Exit(0);
        }

        // Any argument that no check above accepts ends the process with exit code 0 after the
        // message.
        CheckComMode();
        Console.WriteLine("Unknown command " + args[i]);
        System.Environment.Exit(0);
      }

      // An installed service blocks the console run. Without -singleShot or -multiShot the process
      // always exits with code 1. With one of them it continues only if the service is in the
      // Stopped state.
      if (IsServiceInstalled()) {
        string procName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        using (System.ServiceProcess.ServiceController controller =
          new System.ServiceProcess.ServiceController(Service.UsedName)) {
          Console.WriteLine(procName + " is already installed as a Windows Service which is in the state " + controller.Status);
          if (singleShot || multiShot) {
            if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) {
              CheckComMode();
              System.Environment.Exit(1);
            }
          }
          else {
            CheckComMode();
            System.Environment.Exit(1);
          }
        }
      }

      // Runs after option parsing, so one-shot actions (apart from those that call CheckComMode)
      // do not see the adjusted foundation version.
      CheckFoundationVersion();

      // First tries to enable SeCreateGlobalPrivilege if the token holds it but it is disabled.
      // The check after that decides the outcome.
      if (Security.PrivilegeCheck.HasPrivilege("SeCreateGlobalPrivilege", out hasPrivilege) && !hasPrivilege) {
        Security.PrivilegeCheck.SetPrivilege("SeCreateGlobalPrivilege", true);
      }
      // If the privilege is still not held or enabled, shared memory falls back to the local
      // namespace and a warning is printed.
      if (!Security.PrivilegeCheck.HasPrivilege("SeCreateGlobalPrivilege", out hasPrivilege) || !hasPrivilege) {
        Data.SharedMemory.MemoryMappedFile.UseLocalSharedMemory = true;
        Console.WriteLine("========= RUNNING WITHOUT ELEVATED PRIVILEGES, XCALIBUR HAS NO ACCESS ========");
      }

      if (verbose) {
        Console.WriteLine("Starting the process.");
      }
      // Routes Debug output through DebugCatcher for the rest of the process.
      Debug.Listeners.Add(new DebugCatcher());

      // The key-reading watcher needs a real console. It is skipped when input is redirected or
      // when the service is already started, because Console.ReadKey would fail there.
      if (!Service.Started && !Console.IsInputRedirected) {
        System.Threading.ThreadPool.QueueUserWorkItem(TerminationThread);
      }

      IoWrapper.LoadCheck.Execute();

      // The LocalCall is created before Dispatch.Get, in the same order as RunService.
      m_localCall = new LocalCall(LocalCall.Application.ServiceHost, 0, null);
      m_dispatch = Dispatch.Get(singleShot, noClientCheck);
      // A null Dispatch means nothing is served. The method returns with exit code 1 and never
      // waits.
      if (m_dispatch != null) {
        try {
          // Blocks until TerminationThread sets m_stopProgram.
          m_stopProgram.WaitOne();
        }
        catch {
        }
        finally {
          // The field is copied to a local first because StopAsProgram may set m_dispatch to null
          // from the watcher thread at the same time.
          Dispatch dp = m_dispatch;
          if (dp != null && !dp.Disposed) {
            dp.Dispose();
          }
        }
        System.Environment.ExitCode = 0;
      }
    }

    /// <summary>
    /// Loops forever reading keys with echo off, with Ctrl+C delivered as a key instead of a
    /// signal. Each Ctrl+C calls StopAsProgram. The first key read only releases the main thread if
    /// no Dispatch exists, and a later Ctrl+C releases it in every case.
    /// </summary>
    private static void TerminationThread(object state) {
      Console.TreatControlCAsInput = true;
      bool firstTimeMask = true;
      while (true) {
        ConsoleKeyInfo ki = Console.ReadKey(true);
        if ((ki.Key == ConsoleKey.C) &&
            (ki.KeyChar == 3) &&
            (ki.Modifiers == ConsoleModifiers.Control)) {
          Console.WriteLine("Aborting...\n");
          StopAsProgram();
          if (!firstTimeMask || (m_dispatch == null)) {
            m_stopProgram.Set();
          }
        }
        // The flag is cleared after the first key of any kind, not only after Ctrl+C.
        firstTimeMask = false;
      }
    }

    /// <summary>
    /// Scans every service on the machine for Service.UsedName. Any error while enumerating counts
    /// as not installed.
    /// </summary>
    private bool IsServiceInstalled() {
      try {
        foreach (System.ServiceProcess.ServiceController controller in
          System.ServiceProcess.ServiceController.GetServices()) {
          if (controller.ServiceName == Service.UsedName) {
            return true;
          }
        }
      }
      catch {
      }
      return false;
    }

    /// <summary>
    /// Runs the uninstall, install, firewall and service-registration steps in that order, based on
    /// the flags. Uninstall runs only when neither install nor firewallSetup is set. Failed
    /// uninstall steps end the process with code 1. Results of the install steps are not checked.
    /// </summary>
    private void UninstallInstall(bool verbose, bool install, bool installAsService, bool firewallSetup) {
      bool uninstall = false;

      string fileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

      // Registering as a service requires the assemblies, so it implies install.
      if (installAsService) {
        install = true;
      }
      if (!install && !firewallSetup) {
        uninstall = true;
      }
      if (uninstall) {
        bool needRestart = true;

        // Asks a running service to stop and waits up to 20 seconds before removing it. Stop
        // errors, such as the service already being stopped, are swallowed so removal still goes
        // ahead.
        if (IsServiceInstalled()) {
          try {
            using (System.ServiceProcess.ServiceController controller =
              new System.ServiceProcess.ServiceController(Service.UsedName)) {
              controller.Refresh();
              controller.Stop();
              controller.WaitForStatus(
                System.ServiceProcess.ServiceControllerStatus.Stopped,
                new TimeSpan(0, 0, 20));
            }
          }
          catch {
          }

          // This call starts the success chain when the service exists. Otherwise the chain starts
          // at true.
          needRestart = InstallHelper.SvcUninstall(fileName, verbose || !install, !install).Success;
        }
        // The non-short-circuit &= runs every uninstall step even after one fails. The flag ends
        // true only if every step reported Success. This list is the exact reverse of the install
        // list below, with each Utl step placed before the Gac step of the same assembly.
        needRestart &= InstallHelper.UtlUninstall("ExactiveAccess.dll", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveAccess", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ESAPI-1.1", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ESAPI-1.0", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("API-1.1", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("API-1.0", verbose || !install, false).Success;
        needRestart &= InstallHelper.UtlUninstall("ExactiveManagerOutproc.dll", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveManagerOutproc", verbose || !install, false).Success;
        needRestart &= InstallHelper.UtlUninstall("ExactiveManager.dll", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveManager", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("PdfSharp-WPF", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ZedGraphWrapper", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ZedGraph", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.DataProcessing", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.Uhmr", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.ExactiveGC", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.Focus", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.HighRise", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.ExactiveNative", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.QExactive", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.Exactive", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.Framework", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("Brimerel.Janus.Core", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("BrimerelFisher.Janus.VI", verbose || !install, false).Success;
        needRestart &= InstallHelper.UtlUninstall("MassCalculator.dll", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("MassCalculator", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("IMassCalculator-1.2", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("IDataProcessing-1.1", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.Platform4Framework", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.IFramework-1.7", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ME.ILink-1.7", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("VI-1.0", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("Exactive.Interop1", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("Exactive", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveLicensing", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveIoWrapper", verbose || !install, false).Success;
        needRestart &= InstallHelper.GacUninstall("ExactiveVersion", verbose || !install, false).Success;
        // Within this branch install is false, so any failed step exits with code 1.
        if (!needRestart && !install) {
          System.Environment.Exit(1);
        }
      }

      // Each Utl step follows the Gac step of the same DLL.
      if (install) {
        InstallHelper.GacInstall("ExactiveVersion.dll", true, true);
        InstallHelper.GacInstall("ExactiveIoWrapper.dll", true, true);
        InstallHelper.GacInstall("ExactiveLicensing.dll", true, true);
        InstallHelper.GacInstall("Exactive.dll", true, true);
        InstallHelper.GacInstall("Exactive.Interop1.dll", true, true);
        InstallHelper.GacInstall("VI-1.0.dll", true, true);
        InstallHelper.GacInstall("ME.ILink-1.7.dll", true, true);
        InstallHelper.GacInstall("ME.IFramework-1.7.dll", true, true);
        InstallHelper.GacInstall("ME.Platform4Framework.dll", true, true);
        InstallHelper.GacInstall("IDataProcessing-1.1.dll", true, true);
        InstallHelper.GacInstall("IMassCalculator-1.2.dll", true, true);
        InstallHelper.GacInstall("MassCalculator.dll", true, true);
        InstallHelper.UtlInstall("MassCalculator.dll", true, true);
        InstallHelper.GacInstall("BrimerelFisher.Janus.VI.dll", true, true);
        InstallHelper.GacInstall("Brimerel.Janus.Core.dll", true, true);
        InstallHelper.GacInstall("ME.Framework.dll", true, true);
        InstallHelper.GacInstall("ME.Exactive.dll", true, true);
        InstallHelper.GacInstall("ME.QExactive.dll", true, true);
        InstallHelper.GacInstall("ME.ExactiveNative.dll", true, true);
        InstallHelper.GacInstall("ME.HighRise.dll", true, true);
        InstallHelper.GacInstall("ME.Focus.dll", true, true);
        InstallHelper.GacInstall("ME.ExactiveGC.dll", true, true);
        InstallHelper.GacInstall("ME.Uhmr.dll", true, true);
        InstallHelper.GacInstall("ME.DataProcessing.dll", true, true);
        InstallHelper.GacInstall("ZedGraph.dll", true, true);
        InstallHelper.GacInstall("ZedGraphWrapper.dll", true, true);
        InstallHelper.GacInstall("PdfSharp-WPF.dll", true, true);
        InstallHelper.GacInstall("ExactiveManager.dll", true, true);
        InstallHelper.UtlInstall("ExactiveManager.dll", true, true);
        InstallHelper.GacInstall("ExactiveManagerOutproc.dll", true, true);
        InstallHelper.UtlInstall("ExactiveManagerOutproc.dll", true, true);
        InstallHelper.GacInstall("API-1.0.dll", true, true);
        InstallHelper.GacInstall("API-1.1.dll", true, true);
        InstallHelper.GacInstall("ESAPI-1.0.dll", true, true);
        InstallHelper.GacInstall("ESAPI-1.1.dll", true, true);
        InstallHelper.GacInstall("ExactiveAccess.dll", true, true);
        InstallHelper.UtlInstall("ExactiveAccess.dll", true, true);
      }

      // Firewall rules are prepared and added for this executable under the given display name,
      // both on install and on a firewall-only setup.
      if (install || firewallSetup) {
        InstallHelper.WinFirewallPrepare(true, true);
        InstallHelper.WinFirewallInstall(fileName, "Brimerel Exactive Series", true, true);
      }
      // The service is registered last, after the assemblies it loads are installed.
      if (installAsService) {
        InstallHelper.SvcInstall(fileName, true, true);
      }

      Console.WriteLine("Task completed successfully, make sure the installation path is present in PATH");
    }

    private void CheckFoundationVersion() {
      string[] currFoundationParts = IoWrapper.AssemblyHelper.FoundationVersion.Split('.');
      string foundationVersion = null;
      if (currFoundationParts.Length >= 2) {
        foundationVersion = currFoundationParts[0] + "." + currFoundationParts[1];
      }
      else {
        Version assemblyVersion = IoWrapper.AssemblyHelper.IoAssemblyVersion;
        if (assemblyVersion != null) {
          foundationVersion =
            string.Format(
              System.Globalization.NumberFormatInfo.InvariantInfo, "{0}.{1}",
              assemblyVersion.Major,
              assemblyVersion.Minor);
        }
      }

      if ((foundationVersion != Prometheus.Manager.Com.Constants.FoundationVersion) && (foundationVersion != null)) {
        Prometheus.Manager.Com.Constants.FoundationVersion = foundationVersion;
      }
    }

    /// <summary>
    /// When the device name was overridden, rewrites every server entry that has a registry id. Ids
    /// whose lookup returns null are skipped. Nothing happens when there is no override.
    /// </summary>
    private void CheckComMode() {
      if (Prometheus.Manager.Com.Constants.VirDevOverwrite) {
        foreach (int id in ServerEntry.EnumRegistryIds()) {
          ServerEntry server = ServerEntry.Lookup(null, id, null);
          if (server != null) {
            server.Save();
          }
        }
      }
    }

    /// <summary>
    /// Service-start counterpart of RunApplication. It parses only -noClientCheck, -COM= and
    /// -linger=, ignores unknown arguments and bad linger values without exiting, and returns right
    /// after creating the Dispatch instead of blocking on m_stopProgram.
    /// </summary>
    private void RunService(string[] args) {
      bool noClientCheck = false;
      try {
        System.Runtime.Remoting.RemotingConfiguration.CustomErrorsMode =
          System.Runtime.Remoting.CustomErrorsModes.Off;
      }
      catch { }
      // The exit code starts at 0 here, unlike the console path.
      System.Environment.ExitCode = 0;

      CheckFoundationVersion();

      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "-noClientCheck") {
          noClientCheck = true;
        }

        if (args[i].StartsWith("-COM=")) {
          string mode = args[i].Substring(5);
          if (mode.Equals("inproc", StringComparison.InvariantCultureIgnoreCase)) {
            Prometheus.Manager.Com.Constants.VirDev = "Brimerel Exactive.Xcalibur2.x_";
            continue;
          }
          if (mode.Equals("outproc", StringComparison.InvariantCultureIgnoreCase)) {
            Prometheus.Manager.Com.Constants.VirDev = "Brimerel Exactive.Xcalibur2.x_OP";
            continue;
          }
        }

        if (args[i].StartsWith("-linger=")) {
          double t;
          if (double.TryParse(
            args[i].Substring(8),
            System.Globalization.NumberStyles.Float,
            System.Globalization.NumberFormatInfo.CurrentInfo,
            out t) &&
            (t >= 0.0)) {
            Prometheus.Manager.Client.OfflineConfiguration.InstrumentStaticConfiguration.LingerBeforeFileSystemInitialization = TimeSpan.FromMinutes(t);
          }
        }
      }

      m_localCall = new LocalCall(LocalCall.Application.ServiceHost, 0, null);
      Debug.Listeners.Add(new DebugCatcher());
      m_dispatch = Dispatch.Get(false, noClientCheck);
    }

    /// <summary>
    /// Called on each Ctrl+C. If the Dispatch is already disposed, the process exits with code 3.
    /// Otherwise it is disposed and the field cleared. If Dispose throws, the exception is
    /// swallowed and the field keeps its old value.
    /// </summary>
    public static void StopAsProgram() {
      if (m_dispatch != null) {
        if (m_dispatch.Disposed) {
          System.Environment.Exit(3);
        }
        else {
          try {
            m_dispatch.Dispose();
            m_dispatch = null;
          }
          catch {
          }
        }
      }
    }

    /// <summary>
    /// Takes the Dispatch out of m_dispatch atomically, so concurrent callers cannot both dispose
    /// the same instance. The first instance taken is kept in m_dispatchStopping, so IsRunning
    /// still reports true while disposal is under way. It is cleared once it shows as disposed.
    /// </summary>
    public static void StopAsService() {
      Dispatch dp = System.Threading.Interlocked.Exchange<Dispatch>(ref m_dispatch, null);
      try {
        m_dispatchStopping = m_dispatchStopping ?? dp;
        if (dp != null) {
          dp.Dispose();
        }
        if (m_dispatchStopping == null || m_dispatchStopping.Disposed) {
          m_dispatchStopping = null;
        }
      }
      catch {
      }
    }
    /// <summary>
    /// Indicate if the program is still running.
    /// </summary>
    internal static bool IsRunning {
      // Prefers the active Dispatch and falls back to the one being stopped. When neither is
      // alive, both fields are reset so later calls return false quickly.
      get {
        Dispatch dp = m_dispatch ?? m_dispatchStopping;
        if (dp == null || dp.Disposed) {
          m_dispatchStopping = null;
          m_dispatch = null;
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Messages are dropped when no Dispatch exists.
    /// </summary>
    internal static void AddLog(Prometheus.Cmd.Internal.TextMessage msg) {
      if (m_dispatch != null) {
        m_dispatch.MessageToAllClients(msg);
      }
    }

    /// <summary>
    /// Show the version number of this application.
    /// </summary>
    private void ShowVersion() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      System.Reflection.Assembly thisAssembly = typeof(Program).Assembly;
      // The configuration text is appended only when the assembly carries exactly one
      // AssemblyConfigurationAttribute.
      object[] attrs = thisAssembly.GetCustomAttributes(
        typeof(System.Reflection.AssemblyConfigurationAttribute), false);
      System.Reflection.AssemblyConfigurationAttribute attr = null;
      if (attrs != null && attrs.Length == 1) {
        attr = attrs[0] as System.Reflection.AssemblyConfigurationAttribute;
      }

      sb.Append("Configured: ");
      sb.Append(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion);
      if (attr != null) {
        sb.Append(", ");
        sb.Append(attr.Configuration);
      }
      sb.AppendLine();

      // The "Running" line is a fixed literal and does not depend on the loaded files.
      sb.Append("Running: ");
      sb.Append("2.12.0.3134");
      sb.Append(", Release");

      System.Console.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Show the list of instruments.
    /// </summary>
    private void ShowInstruments() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      // Lists every registry id whose lookup returns an entry, so the printed count can be lower
      // than the number of ids.
      int[] ids = ServerEntry.EnumRegistryIds();
      System.Collections.Generic.List<ServerEntry> instruments =
        new System.Collections.Generic.List<ServerEntry>();
      foreach (int id in ids) {
        ServerEntry server = ServerEntry.Lookup(null, id, null);
        if (server != null) {
          instruments.Add(server);
        }
      }

      sb.AppendLine("count = " + instruments.Count);
      sb.AppendLine();

      string naLiteral = "NetworkAddress:";
      string mdLiteral = "MacAddress:";
      string bpLiteral = "BasePort:";
      string ipLiteral = "InstrumentPath:";
      string lpLiteral = "LogPath:";
      string rpLiteral = "Properties:";

      // The padding width is the longest label plus one. "NetworkAddress:" and "InstrumentPath:"
      // are 15 characters each, which gives a width of 16. The values start in the same column
      // because "Properties:" is also shorter than 16.
      int maxLiteralLength = 0;
      maxLiteralLength = Math.Max(maxLiteralLength, naLiteral.Length);
      maxLiteralLength = Math.Max(maxLiteralLength, mdLiteral.Length);
      maxLiteralLength = Math.Max(maxLiteralLength, bpLiteral.Length);
      maxLiteralLength = Math.Max(maxLiteralLength, ipLiteral.Length);
      maxLiteralLength = Math.Max(maxLiteralLength, lpLiteral.Length);
      maxLiteralLength += 1;

      foreach (ServerEntry server in instruments) {
        sb.AppendLine("Instrument " + server.InstrumentName);
        System.Net.IPAddress iaddr = server.NetworkAddress;
        Prometheus.IO.MacAddress maddr = new Prometheus.IO.MacAddress(server.MacAddress);
        sb.AppendLine("  " + naLiteral.PadRight(maxLiteralLength) + iaddr);
        sb.AppendLine("  " + mdLiteral.PadRight(maxLiteralLength) + maddr);
        sb.AppendLine("  " + bpLiteral.PadRight(maxLiteralLength) + server.BasePort);
        sb.AppendLine("  " + ipLiteral.PadRight(maxLiteralLength) + server.InstrumentPath);
        sb.AppendLine("  " + lpLiteral.PadRight(maxLiteralLength) + server.LogPath);
        sb.AppendLine("  " + rpLiteral.PadRight(maxLiteralLength) + server.Properties);
        sb.AppendLine();
      }

      sb.AppendLine("BOOTP address range: " + Prometheus.Manager.IP.IpV4.RegistryAddressRangeString ?? "");
      Console.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Holds the Dispatch taken by StopAsService until its disposal is seen, so IsRunning covers
    /// the shutdown window.
    /// </summary>
    private static Dispatch m_dispatchStopping = null;
    /// <summary>
    /// The live Dispatch, read and cleared by both the console and service stop paths.
    /// </summary>
    private static Dispatch m_dispatch = null;
    /// <summary>
    /// Created before Dispatch.Get in both run paths and kept for the process lifetime.
    /// </summary>
    private static LocalCall m_localCall = null;
    /// <summary>
    /// Signalled by TerminationThread to release the wait in RunApplication. Being auto-reset, each
    /// Set releases one wait.
    /// </summary>
    private static System.Threading.AutoResetEvent m_stopProgram =
      new System.Threading.AutoResetEvent(false);

    /// <summary>
    /// This class replaces the debug output window
    /// </summary>
    private class DebugCatcher : TextWriterTraceListener {
      /// <summary>
      /// Collects Write fragments until the next WriteLine. It is null when nothing is pending.
      /// </summary>
      private string m_cache;

      /// <summary>
      /// Write one section to the debug output list.
      /// </summary>
      /// <param name="message">The section</param>
      public override void Write(string message) {
        // Appends the fragment to the pending text, for example Write("a") then Write("b") leaves
        // "ab".
        if (m_cache == null) {
          m_cache = message;
        }
        else {
          m_cache += message;
        }
      }

      /// <summary>
      /// Write one line to the debug output list.
      /// </summary>
      /// <param name="message">The line</param>
      public override void WriteLine(string message) {
        // Prepends any pending fragments and clears them, so Write("a"), Write("b"),
        // WriteLine("c") yields "abc".
        if (m_cache != null) {
          message = m_cache + message;
          m_cache = null;
        }

        // The joined line is passed on only while DebugMsg is collecting. Otherwise it is
        // discarded, although the cache has already been cleared.
        if (Prometheus.Cmd.DebugMsg.Collecting) {
          Prometheus.Cmd.DebugMsg.Msg(message);
        }
      }
    }

  }
}
