using System;
using Microsoft.Win32;

namespace MelnoRix.Efb.Restart
{
    /// <summary>
    /// Reads values from the registry; HKLM is the only main key. Each call opens and closes its
    /// key, so a value written by another process in the meantime is read anew.
    /// </summary>
    public class RegistryHandler
    {
        public bool VerifyIsAvailable(RegistryMainKeys mainKey, string subKey, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key != null && key.GetValue(valueName) != null;
            }
        }

        public string GetString(RegistryMainKeys mainKey, string subKey, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key == null ? null : Convert.ToString(key.GetValue(valueName));
            }
        }
    }
}
