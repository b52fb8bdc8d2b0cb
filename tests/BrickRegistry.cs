using System;
using Microsoft.Win32;

namespace JaldeMex.SesuBrick.DAD.Tests
{
    /// <summary>
    /// Sets the brick's registry values for one test; disposing deletes the key again.
    /// </summary>
    internal sealed class BrickRegistry : IDisposable
    {
        private readonly RegistryKey _hive;

        private BrickRegistry(RegistryHive hive, string valueName, string value)
        {
            _hive = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            using (var key = _hive.CreateSubKey(Constants.DADUrlRegistryKeyName))
            {
                if (value != null)
                {
                    key.SetValue(valueName, value);
                }
            }
        }

        /// <summary>
        /// HKLM key with ServerURL set to the word (the key alone when null).
        /// </summary>
        public static BrickRegistry SetMachineServer(string word)
        {
            return new BrickRegistry(RegistryHive.LocalMachine, Constants.DADUrlRegistryValueName, word);
        }

        /// <summary>
        /// HKCU key with the keep-files value.
        /// </summary>
        public static BrickRegistry KeepFilesWithBadSignature(string value)
        {
            return new BrickRegistry(RegistryHive.CurrentUser, "KeepFilesWithBadSignature", value);
        }

        /// <summary>
        /// HKCU key with the population group of the visibility rollout.
        /// </summary>
        public static BrickRegistry PopulationGroup(string value)
        {
            return new BrickRegistry(RegistryHive.CurrentUser, MultiPlatformUpdate.VisibilityRegistryEntryName, value);
        }

        public void Dispose()
        {
            _hive.DeleteSubKeyTree(Constants.DADUrlRegistryKeyName, false);
            _hive.Dispose();
        }
    }
}
