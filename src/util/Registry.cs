/*
 * Writes string values into subkeys of one registry root, prefixed by an optional base path. An
 * instance built non-writable ignores every write.
 */
using Microsoft.Win32;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Writes values below one registry root, optionally below a base path.
    /// </summary>
    public class Registry
    {
        private readonly RegistryKey _root;
        private readonly bool _writable;
        private readonly string _basePath;

        public Registry(RegistryKey root, bool writable, string basePath)
        {
            _root = root;
            _writable = writable;
            _basePath = basePath;
        }

        public void SetString(string path, string name, string value)
        {
            if (!_writable)
            {
                return;
            }

            // CreateSubKey opens or creates the full path, so base A and path B give A\B, while an
            // unset base leaves the path as is.
            using (var key = _root.CreateSubKey(_basePath.IsSet() ? _basePath + "\\" + path : path))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
