using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The tests that use the service of the test process (<see cref="DispatchTests.Service"/>). That service saves
    /// the instruments configured on the machine again, with the locations of the test's assemblies, so the
    /// collection ends by stopping it and putting the registry back as it found it.
    /// </summary>
    [CollectionDefinition("Remoting")]
    public class RemotingCollection : ICollectionFixture<RemotingCollection.MachineRegistry>
    {
        /// <summary>
        /// The product key and Xcalibur's device list (HKLM\SOFTWARE\Brimerel) as the tests found them.
        /// </summary>
        public sealed class MachineRegistry : IDisposable
        {
            public MachineRegistry()
            {
                // Reads the whole tree, each key before its subkeys, so a restore recreates
                // parents first and brings back empty keys too.
                Read(Root);
            }

            public void Dispose()
            {
                // The service is stopped first so that it cannot save its instruments again after
                // the restore.
                DispatchTests.Stop();
                // False: no throw if the tree is absent. If it was absent at the start, nothing is
                // restored and it stays deleted.
                Registry.LocalMachine.DeleteSubKeyTree(Root, false);
                foreach (KeyValuePair<string, List<Tuple<string, object, RegistryValueKind>>> key in m_keys)
                {
                    using (RegistryKey restored = Registry.LocalMachine.CreateSubKey(key.Key))
                    {
                        foreach (Tuple<string, object, RegistryValueKind> value in key.Value)
                        {
                            restored.SetValue(value.Item1, value.Item2, value.Item3);
                        }
                    }
                }
            }

            private void Read(string path)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key == null)
                    {
                        return;
                    }
                    List<Tuple<string, object, RegistryValueKind>> values = new List<Tuple<string, object, RegistryValueKind>>();
                    foreach (string name in key.GetValueNames())
                    {
                        // DoNotExpandEnvironmentNames keeps expandable strings unexpanded, so they
                        // are written back as read, with their kind.
                        values.Add(Tuple.Create(name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)));
                    }
                    m_keys.Add(new KeyValuePair<string, List<Tuple<string, object, RegistryValueKind>>>(path, values));
                    foreach (string subKey in key.GetSubKeyNames())
                    {
                        Read(path + "\\" + subKey);
                    }
                }
            }

            private const string Root = @"SOFTWARE\Brimerel";
            private readonly List<KeyValuePair<string, List<Tuple<string, object, RegistryValueKind>>>> m_keys =
                new List<KeyValuePair<string, List<Tuple<string, object, RegistryValueKind>>>>();
        }
    }
}
