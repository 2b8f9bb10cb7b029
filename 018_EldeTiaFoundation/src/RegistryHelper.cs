using System;
using Microsoft.Win32;

namespace EldeTia.Foundation
{
    public class RegistryHelper
    {
        private RegistryKey __baseRegistryKey;
        private string __subKey;

        public RegistryHelper()
        {
            __baseRegistryKey = Registry.CurrentUser;
            __subKey = "SOFTWARE\\EldeTia\\";
        }

        public RegistryHelper(RegistryKey baseRegistryKey, string subkey)
        {
            __baseRegistryKey = baseRegistryKey;
            __subKey = subkey;
        }

		/// <summary>
		/// Value names are upper-cased in both Write and Read, so callers' casing does not matter.
		/// This method always returns true, and registry failures surface as exceptions.
		/// </summary>
		public bool Write(string KeyName, object Value)
		{
			// Setting
            RegistryKey rk = __baseRegistryKey;
			// I have to use CreateSubKey 
			// (create or open it if already exits), 
			// 'cause OpenSubKey open a subKey as read-only
            RegistryKey sk1 = rk.CreateSubKey(__subKey);
			// Save the value
            sk1.SetValue(KeyName.ToUpper(), Value);

			return true;
		}
        public string Read(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = __baseRegistryKey;
            // Open a subKey as read-only
            RegistryKey sk1 = rk.OpenSubKey(__subKey);
            // If the RegistrySubKey doesn't exist -> (null)
            if (sk1 == null)
            {
                // A missing subkey gives null, the same as a missing value. A value stored as a
                // non-string type throws on the cast below.
                return null;
            }
            else
            {
                // If the RegistryKey exists I get its value
                // or null is returned.
                return (string)sk1.GetValue(KeyName.ToUpper());
            }
        }
    }
}
