using Microsoft.Win32;

namespace FirebaseMessagingHelper {
    internal static class RegistryHelper {
        // The value sName of the key sPath under root (a null name reads the key's default value),
        // or sDefault when there is none.
        public static string GetString(RegistryKey root, string sPath, string sDefault, string sName) {
            using(RegistryKey key = root.OpenSubKey(sPath)) {
                string sValue = (key != null) ? key.GetValue(sName) as string : null;
                return sValue ?? sDefault;
            }
        }
    }
}
