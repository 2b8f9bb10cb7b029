using System;
using Microsoft.Win32;

namespace EldeTia.Foundation
{
    public class RegistryHelper
    {
        private RegistryKey _baseRegistryKey;
        private string _subKey;

        public RegistryHelper()
        {
            _baseRegistryKey = Registry.CurrentUser;
            _subKey = "SOFTWARE\\EldeTia\\";
        }

        public RegistryHelper(RegistryKey baseRegistryKey, string subkey)
        {
            _baseRegistryKey = baseRegistryKey;
            _subKey = subkey;
        }

		/// <summary>
		/// Value names are upper-cased in both Write and Read, so callers' casing does not matter.
		/// This method always returns true, and registry failures surface as exceptions.
		/// </summary>
		public bool Write(string KeyName, object Value)
		{
			// Setting
            RegistryKey rk = _baseRegistryKey;
			// I have to use CreateSubKey 
			// (create or open it if already exits), 
			// 'cause OpenSubKey open a subKey as read-only
            RegistryKey subKey = rk.CreateSubKey(_subKey);
			// Save the value
            subKey.SetValue(KeyName.ToUpper(), Value);

			return true;
		}
        public string Read(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = _baseRegistryKey;
            // Open a subKey as read-only
            RegistryKey subKey = rk.OpenSubKey(_subKey);
            // If the RegistrySubKey doesn't exist -> (null)
            if (subKey == null)
            {
                // A missing subkey gives null, the same as a missing value. A value stored as a
                // non-string type throws on the cast below.
                return null;
            }
            else
            {
                // If the RegistryKey exists I get its value
                // or null is returned.
                return (string)subKey.GetValue(KeyName.ToUpper());
            }
        }
    }
}
