/*
 * Keeps one instrument server's settings in step with the local-machine registry and owns the
 * Server object that runs it. Static methods find the numeric ids used under the shadow and main
 * device roots, load an entry for an existing id from its stored settings, or pick a free id,
 * write its keys and return a new entry. NeedSave compares the values Save writes against what the
 * registry holds. Save rewrites those values and then the Settings branch through SaveBranch.
 * Modify, Restart, Start and Delete create, replace or dispose the running Server, while TryLock
 * and TryUnlock count nested locks held by a single client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Net;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Access;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Client.OfflineConfiguration;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;
using Brimerel.Prometheus.Cmd;
using static Brimerel.Prometheus.Service.Core.Server;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Maintains an instrument communication server (Server) and its properties.
    /// </summary>
    internal class ServerEntry : IOrigin, IIdInstrumentSettings, IInstrumentSettings, FileIO.StandardPath.IAccessor
    {
        #region HKLM Attribute
        /// <summary>
        /// Returns true when the main device key is missing, when a value differs from what Save
        /// would write, or when a value Save deletes is present. It also returns true when the
        /// Settings branch under the main key differs from the one under the shadow root. Any
        /// exception falls through to the final return true. A removed entry never needs saving.
        /// </summary>
        internal bool NeedSave
        {
            get
            {
                if (m_removed) return false;

                // All three keys are closed in the finally block, whichever return path is taken.
                RegistryKey main = null;
                RegistryKey cfg = null;
                RegistryKey branch = null;

                try
                {
                    main = Registry.LocalMachine.OpenSubKey(Constants.XCaliburDevices + "\\" + RegistryName);
                    if (main == null) return true; // could not save before!

                    // Invariant formatting keeps the id as plain digits, e.g. id 3 gives "3", so
                    // the composed names match the ones Save builds.
                    string serverId = m_settings.RegistryId.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);

                    if ((string)main.GetValue("CFGUI") != "Brimerel Exactive.Xcalibur2.x_" + serverId) return true;

                    if ((string)main.GetValue("Description") != DescriptionText) return true;
                    if ((string)main.GetValue("Device Type") != "0") return true;

                    if ((string)main.GetValue("Status") != "Brimerel Exactive.Xcalibur2.x_S" + serverId) return true;
                    if ((string)main.GetValue("UI") != "Brimerel Exactive.Xcalibur2.x_ME" + serverId) return true;
                    if ((string)main.GetValue("Version") != "2.12") return true;

                    if ((string)main.GetValue("HelpFileName") != HelpFileName) return true;
                    if ((string)main.GetValue("HlpFName") != HelpFileName) return true;

                    // Save deletes XCalVersion, so its mere presence means the key is out of date.
                    object value = main.GetValue("XCalVersion");
                    if (value != null) return true;

                    value = main.GetValue("FoundationVersion");
                    // When the overwrite flag is set, this condition holds on every call, so
                    // NeedSave keeps reporting that a save is needed.
                    if (Constants.FoundationVersionOverwrite || (value == null || value.ToString() != Constants.FoundationVersion))
                    {
                        return true;
                    }

                    // VirDev counts as current only in its in-process or out-of-process form for
                    // this id. Any other value, a missing value or a forced overwrite requires a
                    // save.
                    value = main.GetValue("VirDev");
                    bool inProc = ("Brimerel Exactive.Xcalibur2.x_" + serverId).Equals(value);
                    bool outProc = ("Brimerel Exactive.Xcalibur2.x_OP" + serverId).Equals(value);

                    if (Constants.VirDevOverwrite || value == null || (!inProc && !outProc))
                        return true;

                    value = main.GetValue("AppID");
                    // && binds tighter than ||. An in-process configuration must have no AppID,
                    // and an out-of-process one needs exactly the COM+ application id from
                    // OutProcAppId.
                    if (inProc && value != null || outProc && (string)value != OutProcAppId)
                    {
                        return true;
                    }

                    // The editor and API entries store the loading assembly's location and type
                    // name, so moving these assemblies makes the entry need a save.
                    Type configEditorType = typeof(JanusConfigEditorInterface);
                    if ((string)main.GetValue("CFGFileName") != configEditorType.Assembly.Location) return true;
                    if ((string)main.GetValue("CFGClassName") != configEditorType.FullName + serverId) return true;
                    Type methodEditorType = typeof(JanusMethodEditorInterface);
                    if ((string)main.GetValue("MEFileName") != methodEditorType.Assembly.Location) return true;
                    if ((string)main.GetValue("MEClassName") != methodEditorType.FullName + serverId) return true;
                    Type apiType = typeof(Brimerel.Prometheus.Access.InstrumentAccessContainerClr);
                    if ((string)main.GetValue("ApiFileName_Clr2_32_V1") != apiType.Assembly.Location) return true;
                    if ((string)main.GetValue("ApiClassName_Clr2_32_V1") != apiType.FullName) return true;

                    // Any other ApiFileName_ or ApiClassName_ value, compared case-insensitively,
                    // is one Save would delete, so its presence means a save is needed.
                    foreach (string entry in main.GetValueNames())
                    {
                        if (entry.StartsWith("ApiFileName_", StringComparison.InvariantCultureIgnoreCase)
                            && !entry.Equals("ApiFileName_Clr2_32_V1", StringComparison.InvariantCultureIgnoreCase))
                            return true;
                        if (entry.StartsWith("ApiClassName_", StringComparison.InvariantCultureIgnoreCase)
                            && !entry.Equals("ApiClassName_Clr2_32_V1", StringComparison.InvariantCultureIgnoreCase))
                            return true;
                    }

                    string installType = Installation.IsClient ? "Client" : "Full";
                    if ((string)main.GetValue("InstallType") != installType) return true;

                    // The two stored copies are compared with each other and m_settings takes no
                    // part, so in-memory changes that were never written are not detected here.
                    branch = main.OpenSubKey("Settings");
                    if (branch == null) return true;

                    cfg = Registry.LocalMachine.OpenSubKey(Constants.ShadowDevices + "\\" + RegistryName + "\\Settings");
                    if (cfg == null) return true;

                    ServerSettings mainSettings = new ServerSettings();
                    ServerSettings cfgSettings = new ServerSettings();

                    // Both copies are read with the same id, so the result depends only on the
                    // stored values and on how ServerSettings.Equals compares them.
                    FillSettingsFromKey(ref mainSettings, branch, RegistryId);
                    FillSettingsFromKey(ref cfgSettings, cfg, RegistryId);

                    return !mainSettings.Equals(cfgSettings);
                }
                catch
                {
                }
                finally
                {
                    if (cfg != null) cfg.Close();
                    if (branch != null) branch.Close();
                    if (main != null) main.Close();
                }

                // Reached only after an exception, because every path inside the try returns; a
                // failure to read counts as needing a save.
                return true;
            }
        }
        #endregion HKLM Attribute

        #region Write
        /// <summary>
        /// Copies the entry's current values into a RegistryInstrumentSettings for this id and
        /// writes it out. LogPath and InstrumentPath supply the stored strings rather than the
        /// DirectoryInfo objects in m_settings.
        /// </summary>
        private void SaveBranch()
        {
            RegistryInstrumentSettings br = new RegistryInstrumentSettings(RegistryId, true);

            br.BasePort = this.BasePort;
            br.InstrumentPath = this.InstrumentPath;
            br.LogPath = this.LogPath;
            br.MaxAuditRecordLength = this.MaxAuditRecordLength;
            br.PublicName = this.PublicName;
            br.Properties = this.Properties;
            br.MacAddress = this.MacAddress;
            br.NetworkAddress = this.NetworkAddress;
            br.LastKnownInstrumentInitialization = this.LastKnownInstrumentInitialization;

            br.WriteTo(RegistryId);
        }

        /// <summary>
        /// Returns false if the entry was removed or if any step threw; the error goes out as a
        /// fired message. Otherwise it creates or opens the main device key, writes each value
        /// NeedSave checks, removes stale ones, then writes the settings branch. A running server
        /// is told to update its instrument initialization afterwards, even when the save failed.
        /// </summary>
        internal bool Save()
        {
            if (m_removed) return false;

            bool success = true;
            try
            {
                // The progress notice reaches only a running server's queue; with no server it is
                // built and dropped.
                TextMessage message = new TextMessage(this, "Updating registry " + RegistryName, MessageClass.Immutable);
                if (m_server != null) m_server.Queue.Enqueue(message);

                // CreateSubKey opens the key if it already exists, so the same code serves both a
                // first save and later updates.
                using (RegistryKey main = Registry.LocalMachine.CreateSubKey(
                                                Constants.XCaliburDevices + "\\" + RegistryName))
                {
                    string serverId = m_settings.RegistryId.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);

                    // We need datatype REG_SZ(String) for compatibility reasons

                    main.SetValue("CFGUI", "Brimerel Exactive.Xcalibur2.x_" + serverId, RegistryValueKind.String);
                    main.SetValue("Description", DescriptionText, RegistryValueKind.String);
                    main.SetValue("Device Type", "0", RegistryValueKind.String);

                    main.SetValue("Status", "Brimerel Exactive.Xcalibur2.x_S" + serverId, RegistryValueKind.String);
                    main.SetValue("UI", "Brimerel Exactive.Xcalibur2.x_ME" + serverId, RegistryValueKind.String);
                    main.SetValue("Version", "2.12", RegistryValueKind.String);

                    main.SetValue("HelpFileName", HelpFileName, RegistryValueKind.String);
                    main.SetValue("HlpFName", HelpFileName, RegistryValueKind.String);
                    // Passing false means no exception when the value is absent.
                    main.DeleteValue("XCalVersion", false);

                    // FoundationVersion is written only when it is missing, different or forced,
                    // so an equal existing value is left untouched.
                    object value = main.GetValue("FoundationVersion");
                    if (Constants.FoundationVersionOverwrite || (value == null || Constants.FoundationVersion != value.ToString()))
                    {
                        main.SetValue("FoundationVersion", Constants.FoundationVersion, RegistryValueKind.String);
                    }

                    // An existing in-process or out-of-process VirDev is kept; otherwise
                    // Constants.VirDev plus the id is written. inProc and outProc reflect the
                    // value read before that write. After a fresh VirDev is written both are
                    // false, and the branch below writes the out-of-process AppID.
                    value = main.GetValue("VirDev");
                    bool inProc = ("Brimerel Exactive.Xcalibur2.x_" + serverId).Equals(value);
                    bool outProc = ("Brimerel Exactive.Xcalibur2.x_OP" + serverId).Equals(value);

                    if (Constants.VirDevOverwrite || value == null || (!inProc && !outProc))
                        main.SetValue("VirDev", Constants.VirDev + serverId, RegistryValueKind.String);

                    if (inProc)
                        main.DeleteValue("AppID", false); // Is not allowed in IN PROC configuration
                    else
                        main.SetValue("AppID", OutProcAppId, RegistryValueKind.String);

                    Type configEditorType = typeof(JanusConfigEditorInterface);
                    // These SetValue calls give no kind but pass strings, so they also produce
                    // string values.
                    main.SetValue("CFGFileName", configEditorType.Assembly.Location);
                    main.SetValue("CFGClassName", configEditorType.FullName + serverId);

                    Type methodEditorType = typeof(JanusMethodEditorInterface);
                    main.SetValue("MEFileName", methodEditorType.Assembly.Location);
                    main.SetValue("MEClassName", methodEditorType.FullName + serverId);

                    Type apiType = typeof(Brimerel.Prometheus.Access.InstrumentAccessContainerClr);
                    main.SetValue("ApiFileName_Clr2_32_V1", apiType.Assembly.Location);
                    main.SetValue("ApiClassName_Clr2_32_V1", apiType.FullName);

                    // GetValueNames returns an array, so deleting values inside the loop does not
                    // disturb the enumeration.
                    foreach (string entry in main.GetValueNames())
                    {
                        if (entry.StartsWith("ApiFileName_", StringComparison.InvariantCultureIgnoreCase)
                            && !entry.Equals("ApiFileName_Clr2_32_V1", StringComparison.InvariantCultureIgnoreCase))
                            main.DeleteValue(entry, false);
                        if (entry.StartsWith("ApiClassName_", StringComparison.InvariantCultureIgnoreCase)
                            && !entry.Equals("ApiClassName_Clr2_32_V1", StringComparison.InvariantCultureIgnoreCase))
                            main.DeleteValue(entry, false);
                    }

                    string installType = Installation.IsClient ? "Client" : "Full";
                    main.SetValue("InstallType", installType);

                    // Runs inside the using block, so the main key is still open while the branch
                    // is written. An exception here also makes the save count as failed.
                    SaveBranch();
                }
            }
            catch (Exception ex)
            {
                new TextMessage(this, "Cannot save instrument settings to the registry: " + ex.Message, MessageClass.Error).Fire();
                success = false;
            }

            // Placed after the catch, so it runs whether or not the registry writes succeeded.
            if (m_server != null) m_server.UpdateInstrumentInitialization(false);
            return success;
        }

        /// <summary>
        /// Restart this server after changing instrument settings
        /// </summary>
        internal void Restart()
        {
            // Does nothing unless a server is running and static configuration exists; a stopped
            // entry must be started through Start instead.
            if (m_server != null && m_instrumentStaticConfiguration != null)
            {
                System.Threading.Thread.Sleep(20);
                try
                {
                    // Disposal errors are swallowed so that a failing old server does not prevent
                    // the new one from being created.
                    m_server.Dispose();
                }
                catch { }
                m_server = null;
                // m_died is cleared and then taken from the new server, so Died reflects only the
                // replacement.
                m_died = false;

                m_server = new Server(this, m_settings, RegistryName, m_instrumentStaticConfiguration);
                m_died = m_server.Died;
            }
        }
        #endregion Write

        #region Read
        /// <summary>
        /// Collects the ids of matching subkeys under the shadow and main device roots. A
        /// dictionary merges them, so an id found under both roots appears once. A subkey equal to
        /// ServerDisplayName(1) maps to id 1. Any other name must be the prefix followed directly
        /// by digits, e.g. suffix "3" gives 3; a sign, space or other suffix fails TryParse and is
        /// skipped. The result is not sorted; Create sorts it.
        /// </summary>
        public static int[] EnumRegistryIds()
        {
            Dictionary<int, bool> ids = new Dictionary<int, bool>();

            RegistryKey key = null;
            // A missing root makes OpenSubKey return null, so the call on it throws and the empty
            // catch skips that root.
            foreach (string root in new string[] { Constants.ShadowDevices, Constants.XCaliburDevices })
            {
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(root);
                    string[] subKeys = key.GetSubKeyNames();
                    foreach (string subKey in subKeys)
                    {
                        if (subKey.StartsWith("Brimerel Exactive", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (string.Equals(subKey, Constants.ServerDisplayName(1), StringComparison.InvariantCultureIgnoreCase))
                            {
                                ids[1] = true;
                            }
                            else
                            {
                                int id;
                                // NumberStyles.None accepts digits only, with no sign, whitespace
                                // or separators.
                                if (int.TryParse(subKey.Substring("Brimerel Exactive".Length),
                                                System.Globalization.NumberStyles.None,
                                                System.Globalization.NumberFormatInfo.InvariantInfo,
                                                out id))
                                {
                                    ids[id] = true;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            return new List<int>(ids.Keys).ToArray();
        }
        /// <summary>
        /// Builds an entry for an existing id from its stored settings. A stored BasePort of 0 is
        /// taken as no configured instrument and yields null. With a dispatch, the settings get its
        /// callbacks and the entry gets a new subscriber; without one, neither is set. The server
        /// is not started here.
        /// </summary>
        internal static ServerEntry Lookup(Dispatch dispatch, int id, InstrumentStaticConfiguration instrumentStaticConfiguration)
        {
            ServerSettings settings = new ServerSettings();

            string logPath;
            string instrumentPath;

            FillSettingsFromKey(ref settings, id, out instrumentPath, out logPath);

            if (settings.BasePort == 0) return null;

            if (dispatch != null)
            {
                CreateCallbacks(ref settings, dispatch);
            }

            ServerEntry entry = new ServerEntry(settings, logPath, instrumentPath, instrumentStaticConfiguration);
            if (dispatch != null) entry.m_subscriber = dispatch.GetNewSubscriber();

            return entry;
        }
        #endregion Read

        #region Create
        /// <summary>
        /// Create a new server entry.
        /// </summary>
        internal static ServerEntry Create(int desiredIndex, Dispatch dispatch, IInstrumentSettings settingsSource, InstrumentStaticConfiguration instrumentStaticConfiguration)
        {
            ServerSettings settings = new ServerSettings();

            // determine server index for the new server
            // find the next available index number

            int[] registryIds = EnumRegistryIds();
            // Sorting lets the search below walk the ids in order and stop at the first gap.
            Array.Sort(registryIds);

            int idx;
            // A positive desired index is used only if no key uses it yet. Otherwise null is
            // returned before any registry change, so the existing instrument's keys are
            // untouched.
            if (desiredIndex >= 1)
            {
                if (new List<int>(registryIds).Contains(desiredIndex)) return null;
                idx = desiredIndex;
            }
            else
            {
                // Finds the lowest free id from 1 upward, skipping ids of zero or below. For ids
                // {1,2,4}, idx climbs to 3 and the loop stops at 4, giving 3. For {2,3} it stops
                // at once, giving 1. The dictionary in EnumRegistryIds rules out duplicate ids.
                idx = 1;
                int i = 0;
                for (; i < registryIds.Length && registryIds[i] <= 0; i++) { } // we skip over local id here

                for (; i < registryIds.Length; i++)
                {
                    if (registryIds[i] != idx) break; else { idx++; }
                }
            }

            ServerEntry entry = null;

            try
            {
                // create registry hives to make sure they exist
                Registry.LocalMachine.CreateSubKey(Constants.DevicePath(Constants.Path.ShadowDevices, idx)).Close();
                Registry.LocalMachine.CreateSubKey(Constants.DevicePath(Constants.Path.XCaliburDevices, idx)).Close();

                settings.BasePort = settingsSource.BasePort;

                settings.InstrumentDirectory = new DirectoryInfo(settingsSource.InstrumentPath);
                settings.LogDirectory = new DirectoryInfo(settingsSource.LogPath);
                settings.MacAddress = settingsSource.MacAddress;
                settings.RegistryId = idx;

                // A missing or None address is stored as Any, the same mapping Modify applies.
                if (settingsSource.NetworkAddress == null || settingsSource.NetworkAddress == System.Net.IPAddress.None)
                    settings.NetworkAddress = System.Net.IPAddress.Any;
                else
                    settings.NetworkAddress = settingsSource.NetworkAddress;

                settings.MaxAuditRecordLength = settingsSource.MaxAuditRecordLength;
                settings.PublicName = settingsSource.PublicName;
                settings.Properties = settingsSource.Properties;
                // A new instrument starts with an empty last-known initialization.
                settings.LastKnownInstrumentInitialization = "";

                if (dispatch != null)
                {
                    CreateCallbacks(ref settings, dispatch);
                }

                entry = new ServerEntry(settings, settingsSource.LogPath, settingsSource.InstrumentPath, instrumentStaticConfiguration);

                if (entry != null)
                {
                    // If the first save fails, entry becomes null and the finally block removes
                    // the keys created above. With a dispatch, the entry gets a subscriber, is
                    // saved again, and Restart is called. Restart acts only when a server exists,
                    // and a fresh entry has none, so the server still has to be started through
                    // Start.
                    if (!entry.Save())
                    {
                        entry = null;
                    }
                    else
                    {
                        if (dispatch != null)
                        {
                            entry.m_subscriber = dispatch.GetNewSubscriber();
                            entry.Save();
                            entry.Restart();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported as a fired message with no origin, and the method returns
                // whatever entry holds at that point.
                new TextMessage(NoOrigin.Singleton, "Cannot create instrument " + settingsSource.PublicName + ": " + ex.Message, MessageClass.Error).Fire();
            }
            finally
            {
                // Cleanup runs only when no entry resulted. For each root it opens the key
                // DevicePath gives for -1 and deletes the subtree named ServerDisplayName(idx).
                // Errors on each deletion are ignored, so a failure on one root does not skip the
                // other.
                if (entry == null)
                {
                    foreach (Constants.Path pathEntry in new Constants.Path[] { Constants.Path.XCaliburDevices, Constants.Path.ShadowDevices })
                    {
                        try
                        {
                            RegistryKey key = Registry.LocalMachine.CreateSubKey(Constants.DevicePath(pathEntry, -1));
                            key.DeleteSubKeyTree(Constants.ServerDisplayName(idx));
                            key.Close();
                        }
                        catch { }
                    }
                }
            }

            return entry;
        }
        /// <summary>
        /// Passes 0, so the lowest free id is chosen.
        /// </summary>
        internal static ServerEntry Create(Dispatch dispatch, IInstrumentSettings settingsSource, InstrumentStaticConfiguration instrumentStaticConfiguration)
        {
            return Create(0, dispatch, settingsSource, instrumentStaticConfiguration);
        }
        #endregion Create

        #region Control
        /// <summary>
        /// Start this communication server.
        /// </summary>
        internal void Start()
        {
            // Creates a server only when none exists and static configuration is present; once a
            // server is running, repeat calls do nothing.
            if (m_server == null && m_instrumentStaticConfiguration != null)
            {
                m_server = new Server(this, m_settings, RegistryName, m_instrumentStaticConfiguration);
                m_died = m_server.Died;
            }
        }

        /// <summary>
        /// Reads this entry's VirDev value. When it is the in-process or out-of-process form for
        /// this id, the matching prefix goes to Constants.SetVirDev. Any other value, a missing key
        /// or a read error changes nothing.
        /// </summary>
        internal void PropagateVirDevInterface()
        {
            RegistryKey registryKeyVirtualDevice = null;

            try
            {
                string keyPath = Constants.XCaliburDevices + @"\" + RegistryName;
                using (registryKeyVirtualDevice = Registry.LocalMachine.OpenSubKey(keyPath, false))
                {
                    if (registryKeyVirtualDevice != null)
                    {
                        string virDev = (string)registryKeyVirtualDevice.GetValue("VirDev");
                        if (virDev == "Brimerel Exactive.Xcalibur2.x_" + m_settings.RegistryId)
                            Constants.SetVirDev("Brimerel Exactive.Xcalibur2.x_");
                        if (virDev == "Brimerel Exactive.Xcalibur2.x_OP" + m_settings.RegistryId)
                            Constants.SetVirDev("Brimerel Exactive.Xcalibur2.x_OP");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Remove this communication server from the instrument list.
        /// </summary>
        internal void Delete()
        {
            RegistryKey xcalDevices = null;
            RegistryKey shadowDevices = null;

            // Deletes both registry subtrees, ignoring errors, then disposes any server and marks
            // the entry removed. From then on NeedSave and Save both return false.
            try
            {
                // If deleting the main subtree throws, the shadow subtree is not deleted, because
                // control jumps straight to the catch.
                xcalDevices = Registry.LocalMachine.CreateSubKey(Constants.XCaliburDevices);
                xcalDevices.DeleteSubKeyTree(RegistryName);

                shadowDevices = Registry.LocalMachine.CreateSubKey(Constants.ShadowDevices);
                shadowDevices.DeleteSubKeyTree(RegistryName);
            }
            catch
            {
            }
            finally
            {
                if (shadowDevices != null) shadowDevices.Close();
                if (xcalDevices != null) xcalDevices.Close();
            }

            if (m_server != null)
            {
                System.Threading.Thread.Sleep(20);
                try
                {
                    m_server.Dispose();
                }
                catch { }
                m_server = null;
                // Unlike Restart, this leaves m_died true, so Died reports the entry as gone.
                m_died = true;
            }

            m_removed = true;
        }
        #endregion Control

        #region Properties

        /// <summary>
        /// Entries built here always report themselves as initialized.
        /// </summary>
        bool IInstrumentSettings.Initialized { get { return true; } }

        /// <summary>
        /// Both ids and the name are all derived from RegistryId.
        /// </summary>
        int IIdInstrumentSettings.Id { get { return RegistryId; } }
        int IIdInstrumentSettings.ServerId { get { return RegistryId; } }
        string IIdInstrumentSettings.Name { get { return RegistryName; } }

        public int RegistryId
        {
            get { return m_settings.RegistryId; }
        }

        public string RegistryName
        {
            get { return Constants.ServerDisplayName(RegistryId); }
        }

        /// <summary>
        /// A running server supplies the name. Otherwise the name is derived from the instrument
        /// type in the stored Properties string and combined with the id through
        /// Constants.DisplayName.
        /// </summary>
        public string InstrumentName
        {
            get
            {
                if (m_server != null) return m_server.InstrumentName;

                OfflineInstrumentProperties properties = new OfflineInstrumentProperties(m_settings.Properties);
                string name = Data.SpecificInstrument.GetName(properties.InstrumentType);

                return Constants.DisplayName(name, RegistryId);
            }
        }

        internal Server Server
        {
            get { return m_server; }
        }

        public string LogPath
        {
            get { return m_logPath; }
        }

        public string InstrumentPath
        {
            get { return m_instrumentPath; }
        }

        public int BasePort
        {
            get { return m_settings.BasePort; }
        }

        public int MaxAuditRecordLength
        {
            get { return m_settings.MaxAuditRecordLength; }
        }

        public string PublicName
        {
            get { return m_settings.PublicName; }
        }

        /// <summary>
        /// The internal setters change only the in-memory settings; Save must be called to persist
        /// them.
        /// </summary>
        public long MacAddress
        {
            get { return m_settings.MacAddress; }
            internal set { m_settings.MacAddress = value; }
        }

        public System.Net.IPAddress NetworkAddress
        {
            get { return m_settings.NetworkAddress; }
            internal set { m_settings.NetworkAddress = value; }
        }

        public string Properties
        {
            get { return m_settings.Properties; }
            internal set { m_settings.Properties = value; }
        }

        public string LastKnownInstrumentInitialization
        {
            get { return m_settings.LastKnownInstrumentInitialization; }
            internal set { m_settings.LastKnownInstrumentInitialization = value; }
        }

        internal ControlSubscriber LocalSubscriber
        {
            get { return m_subscriber; }
        }

        /// <summary>
        /// Change basic instrument properties.
        /// Attempt to change network-visible characteristics will result in a forced
        /// restart of the server.
        /// </summary>
        internal void Modify(string publicName, int basePort, string logPath, string instrumentPath,
                             Int64 macAddress, IPAddress ipAddress, string properties, int maxAuditRecordLength)
        {
            // Applies the new values, saves, and then restarts only when the port, a path, the MAC
            // or the network address changed. Public name, properties and audit length take effect
            // without a restart, and the name is pushed to a running server at once.
            bool restart = false;

            if (this.Server != null)
            {
                this.Server.InstrumentPublicName = publicName;
            }

            // restart is accumulated with ||, so once it is true it stays true.
            restart = restart || m_settings.BasePort != basePort;
            m_settings.BasePort = basePort;
            // An invalid path makes DirectoryInfo throw, which leaves the old path and directory
            // in place. restart may already be true from the comparison made just before the
            // throw.
            try
            {
                restart = restart || m_logPath != logPath;
                m_settings.LogDirectory = new DirectoryInfo(logPath);
                m_logPath = logPath;
            }
            catch { }

            try
            {
                restart = restart || m_instrumentPath != instrumentPath;
                m_settings.InstrumentDirectory = new DirectoryInfo(instrumentPath);
                m_instrumentPath = instrumentPath;
            }
            catch { }

            // -1 is treated as no MAC and stored as 0, so passing -1 against a stored 0 causes no
            // restart.
            if (macAddress == -1) macAddress = 0;

            restart = restart || m_settings.MacAddress != macAddress;
            m_settings.MacAddress = macAddress;

            // Null or None becomes Any before the comparison, so either input compares equal to a
            // stored Any.
            if (ipAddress == null || ipAddress == IPAddress.None)
                ipAddress = IPAddress.Any;

            restart = restart || !(ipAddress.Equals(m_settings.NetworkAddress));
            m_settings.NetworkAddress = ipAddress;

            m_settings.PublicName = publicName;

            // A null properties argument keeps the current value.
            m_settings.Properties = properties ?? m_settings.Properties;
            m_settings.MaxAuditRecordLength = maxAuditRecordLength;

            // Save's result is ignored, so a restart still follows a failed save.
            this.Save();

            if (restart) this.Restart();
        }

        /// <summary>
        /// Once true, the value stays true until it is set again. While false, each read polls
        /// m_server.Died, so it may be read only while a server exists or after m_died is already
        /// true.
        /// </summary>
        internal bool Died
        {
            get
            {
                if (!m_died) m_died = m_server.Died;
                return m_died;
            }
            set
            {
                m_died = value;
            }
        }

        /// <summary>
        /// Grants the lock when it is free, or re-enters for the current holder and counts the
        /// nesting; any other client is refused. Grants and refusals are logged to the server
        /// queue, and re-entry is silent. Server must be non-null, because its name and queue are
        /// used.
        /// </summary>
        internal bool TryLock(ClientEntry locker)
        {
            TextMessage msg;
            if (m_lockHolder == null)
            {
                m_lockHolder = locker;
                m_lockCount = 1;
                msg = new TextMessage(this, "New lock for " + this.Server.InstrumentName + " by client " + locker.ClientId + " granted", MessageClass.Info);
                msg.CallerInfo = locker.CallerInfo;
                Server.Queue.Enqueue(msg);
                return true;
            }
            else if (m_lockHolder == locker)
            {
                // E.g. after two TryLock calls by the same client, two TryUnlock calls are needed
                // before the lock is free.
                m_lockCount++;
                return true;
            }
            msg = new TextMessage(this, "Lock for " + this.Server.InstrumentName + " by client " + locker.ClientId + " rejected", MessageClass.Warning);
            msg.CallerInfo = locker.CallerInfo;
            Server.Queue.Enqueue(msg);
            return false;
        }

        /// <summary>
        /// Only the holder can unlock. Each call drops one nesting level, and the call that reaches
        /// zero clears the holder and logs the final release.
        /// </summary>
        internal bool TryUnlock(ClientEntry locker)
        {
            if (locker == null || m_lockHolder != locker)
                return false;
            TextMessage msg;
            if (--m_lockCount == 0)
            {
                msg = new TextMessage(this, "Final release of lock for " + this.Server.InstrumentName + " by client " + locker.ClientId, MessageClass.Info);
                msg.CallerInfo = locker.CallerInfo;
                Server.Queue.Enqueue(msg);
                m_lockHolder = null;
            }
            return true;
        }

        #endregion Properties

        #region Variables
        /// <summary>
        /// Static, so the COM+ application id is looked up once and shared by every entry.
        /// </summary>
        static string m_outProcAppId = null;
        Server m_server = null;
        string m_logPath;
        string m_instrumentPath;
        bool m_died = false;
        bool m_removed = false;
        ClientEntry m_lockHolder = null;  //Lock holding client
        int m_lockCount = 0;              //Count of nested locks on the client
        ControlSubscriber m_subscriber = null;

        /// <summary>
        /// Holds port, addresses, properties, id and the dispatch callbacks. The path strings are
        /// also kept in m_logPath and m_instrumentPath, and LogPath and InstrumentPath return
        /// those.
        /// </summary>
        ServerSettings m_settings;
        /// <summary>
        /// Filled by HelpFileName on first use; a later change to Properties does not refresh it.
        /// </summary>
        string m_helpFileName;
        InstrumentStaticConfiguration m_instrumentStaticConfiguration;
        #endregion Variables

        #region Helpers
        /// <summary>
        /// Binds each ServerSettings callback to the matching Dispatch method. The settings are
        /// passed by ref, so the caller's variable receives the assignments.
        /// </summary>
        private static void CreateCallbacks(ref ServerSettings settings, Dispatch dispatch)
        {
            settings.ConnectCallback = new ConnectDelegate(dispatch.ConnectCallback);
            settings.DataCallback = new TreeDataDelegate(dispatch.TreeDataCallback);
            settings.DieCallback = new DieDelegate(dispatch.DieCallback);
            settings.LogCallback = new LogDelegate(dispatch.LogCallback);
            settings.ShowContextMenuCallback = new ContextMenuDelegate(dispatch.ContextMenuCallback);
            settings.StructureCallback = new TreeStructureDelegate(dispatch.TreeStructureCallback);
            settings.StartAcquisitionCallback = new StartAcquisitionDelegate(dispatch.StartAcquisitionCallback);
            settings.ScanCallback = new ScanDelegate(dispatch.ScanCallback);
            settings.AnalogTracesCallback = new AnalogTracesDelegate(dispatch.AnalogTracesCallback);
            settings.EndAcquisitionCallback = new EndAcquisitionDelegate(dispatch.EndAcquisitionCallback);
        }
        /// <summary>
        /// Reads settings through a RegistryInstrumentSettings bound to the given key; NeedSave
        /// uses it for both stored copies. Only a null path maps to a null directory here, while
        /// the overload below also maps an empty path to null.
        /// </summary>
        private static void FillSettingsFromKey(ref ServerSettings settings, RegistryKey key, int id)
        {
            RegistryInstrumentSettings br = new RegistryInstrumentSettings(id, key, true);

            settings.BasePort = br.BasePort;

            string instrumentPath = br.InstrumentPath;
            string logPath = br.LogPath;
            settings.MaxAuditRecordLength = br.MaxAuditRecordLength;
            settings.PublicName = br.PublicName;

            settings.Properties = br.Properties;

            settings.MacAddress = br.MacAddress;
            settings.NetworkAddress = br.NetworkAddress;

            settings.InstrumentDirectory = (instrumentPath == null) ? null : new DirectoryInfo(instrumentPath);
            settings.LogDirectory = (logPath == null) ? null : new DirectoryInfo(logPath);
            settings.RegistryId = id;
            settings.LastKnownInstrumentInitialization = br.LastKnownInstrumentInitialization;
        }

        /// <summary>
        /// Reads by id alone and returns the two path strings separately, because Lookup stores
        /// them on the entry.
        /// </summary>
        private static void FillSettingsFromKey(ref ServerSettings settings, int id, out string instrumentPath, out string logPath)
        {
            RegistryInstrumentSettings br = new RegistryInstrumentSettings(id, true);

            settings.BasePort = br.BasePort;

            instrumentPath = br.InstrumentPath;
            logPath = br.LogPath;
            settings.MaxAuditRecordLength = br.MaxAuditRecordLength;
            settings.PublicName = br.PublicName;

            settings.Properties = br.Properties;

            settings.MacAddress = br.MacAddress;
            settings.NetworkAddress = br.NetworkAddress;

            settings.InstrumentDirectory = string.IsNullOrEmpty(instrumentPath) ? null : new DirectoryInfo(instrumentPath);
            settings.LogDirectory = string.IsNullOrEmpty(logPath) ? null : new DirectoryInfo(logPath);
            settings.RegistryId = id;
            settings.LastKnownInstrumentInitialization = br.LastKnownInstrumentInitialization;
        }

        /// <summary>
        /// Only stores state; the server is created later by Start or Restart.
        /// </summary>
        private ServerEntry(ServerSettings settings, string logPath,
            string instrumentPath, InstrumentStaticConfiguration instrumentStaticConfiguration)
        {
            m_settings = settings;

            m_removed = false;
            m_died = false;

            m_logPath = logPath;
            m_instrumentPath = instrumentPath;
            m_lockHolder = null;
            m_lockCount = 0;
            m_instrumentStaticConfiguration = instrumentStaticConfiguration;
        }

        /// <summary>
        /// Joins the bin path from GlobalPath with the instrument type name plus .chm, e.g. type
        /// name N gives N.chm in that folder. Computed once per entry.
        /// </summary>
        private string HelpFileName
        {
            get
            {
                if (m_helpFileName == null)
                {
                    string path = GlobalPath.GetPath("bin");
                    OfflineInstrumentProperties properties = new OfflineInstrumentProperties(this.Properties);

                    m_helpFileName = Path.Combine(path, SpecificInstrument.GetName(properties.InstrumentType)) + ".chm";
                }
                return m_helpFileName;
            }
        }

        /// <summary>
        /// Builds the instrument type name, then the id in parentheses only when the id is above 1,
        /// then " - " and a fixed suffix. Id 1 gives "Name - …" and id 3 gives "Name (3) - …".
        /// </summary>
        private string DescriptionText
        {
            get
            {
                OfflineInstrumentProperties properties = new OfflineInstrumentProperties(m_settings.Properties);

                StringBuilder builder = new StringBuilder(80);
                builder.Append(SpecificInstrument.GetName(properties.InstrumentType));

                int serverId = m_settings.RegistryId;
                if (serverId > 1)
                {
                    builder.Append(" (");
                    builder.Append(serverId.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    builder.Append(")");
                }

                builder.Append(" - ");
                builder.Append("Orbitrap MS");

                return builder.ToString();
            }
        }

        /// <summary>
        /// Reads the ApplicationIDAttribute from the out-of-process serviced component's assembly
        /// and formats its Guid with braces ("B" format). If several attributes are present the
        /// last one wins. If none is found the field stays null, and the lookup repeats on each
        /// call.
        /// </summary>
        private string OutProcAppId
        {
            get
            {
                if (m_outProcAppId == null)
                {
                    Assembly assembly = typeof(Manager.Com.OutProc.InstrumentServicedComponent1).Assembly;
                    object[] attributes = assembly.GetCustomAttributes(typeof(System.EnterpriseServices.ApplicationIDAttribute), false);
                    foreach (object attribute in attributes)
                    {
                        System.EnterpriseServices.ApplicationIDAttribute attr = attribute as System.EnterpriseServices.ApplicationIDAttribute;
                        if (attr != null)
                        {
                            m_outProcAppId = attr.Value.ToString("B");
                        }
                    }
                }

                return m_outProcAppId;
            }
        }
        #endregion Helpers
    }
}
