/*
 * Reads and writes one named value under a full registry key path through Registry.GetValue and
 * SetValue, typed as a flag, an unsigned 32-bit number or a string. The flag and number are stored
 * as DWORDs; a missing key path reads as false, 0 or null, and writing a null string deletes the
 * value instead.
 */
using Microsoft.Win32;
using System;
using System.Linq;
namespace PelvaDor
{
    public class RegistryValue
    {
        public string KeyRoot { get; set; }
        public string KeyValue { get; set; }

        public bool BooleanValue
        {
            get
            {
                // GetValue returns null only when the key path is missing; a missing value name in
                // an existing key returns the default 0, which also reads as false.
                Object keyValueObj = Registry.GetValue(this.KeyRoot, this.KeyValue, 0);
                // key doesn't exist, means false
                if (keyValueObj == null)
                {
                    return false;
                }
				int keyValue = (int) keyValueObj;
                
                // any non-zero value is true
                return keyValue != 0;
            }

            set
            {
                // set the registry
                Registry.SetValue(this.KeyRoot, this.KeyValue, (value) ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        public uint DWORDValue
        {
            get
            {
                Object keyValueObj = Registry.GetValue(this.KeyRoot, this.KeyValue, 0);
                // key doesn't exist, means 0
                if (keyValueObj == null)
                {
                    return 0;
                }
                // Reinterprets the DWORD bits: a stored 0xFFFFFFFF arrives as int -1 and becomes
                // 4294967295.
                return unchecked((uint)(int)keyValueObj);
            }

            set
            {
                // set the registry; the bits go in as a signed int, so large values are kept
                Registry.SetValue(this.KeyRoot, this.KeyValue, unchecked((int)value), RegistryValueKind.DWord);
            }
        }

        public string StringValue
        {
            get
            {
                Object keyValueObj = Registry.GetValue(this.KeyRoot, this.KeyValue, null);
                // key doesn't exist
                if (keyValueObj == null)
                {
                    return null;
                }
                return keyValueObj.ToString();
            }

            set
            {
                if (value != null)
                {
                    // set the registry
                    Registry.SetValue(this.KeyRoot, this.KeyValue, value, RegistryValueKind.String);
                }
                else
                {
                    this.DeleteValue();
                }
            }
        }

        private void DeleteValue()
        {
            // For "HKEY_CURRENT_USER\Software\App" the root is "HKEY_CURRENT_USER" and key is
            // "Software\App".
            String root = this.KeyRoot.Split('\\').First();
            String key = this.KeyRoot.Substring(this.KeyRoot.IndexOf('\\') + 1);
            RegistryKey regKey = null;
            switch (root)
            {
                case "HKEY_LOCAL_MACHINE":
                    regKey = Registry.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    regKey = Registry.CurrentUser;
                    break;
                case "HKEY_USERS":
                    regKey = Registry.Users;
                    break;
                // Other hive names, which GetValue and SetValue accept, leave the value in place.
                default:
                    return;
            }
            try
            {
                // CreateSubKey opens the key for writing, creating it if absent; any failure, such
                // as a missing value name or denied access, is swallowed.
                using (RegistryKey subKey = regKey.CreateSubKey(key))
                {
                    subKey.DeleteValue(this.KeyValue);
                }
            }
            catch (Exception) { }
        }
    }
}
