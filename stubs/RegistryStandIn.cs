// Stand-in for the Windows registry (Microsoft.Win32), compiled in where it is absent.
// A key is a folder under STUB_REGISTRY_DIR at <hive>/<view>/<key path, each \ a folder>;
// a value is a file in it named after the value, holding its text.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        LocalMachine
    }

    public enum RegistryView
    {
        Registry64,
        Registry32
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string folder;

        private RegistryKey(string folder)
        {
            this.folder = folder;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            string root = Environment.GetEnvironmentVariable("STUB_REGISTRY_DIR");
            return new RegistryKey(string.IsNullOrEmpty(root) ? null : Path.Combine(root, hKey.ToString(), view.ToString()));
        }

        public RegistryKey OpenSubKey(string name)
        {
            string subKey = folder == null ? null : Path.Combine(folder, Path.Combine(name.Split('\\')));
            return Directory.Exists(subKey) ? new RegistryKey(subKey) : null;
        }

        public string[] GetSubKeyNames()
        {
            return Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray();
        }

        public object GetValue(string name)
        {
            string file = Path.Combine(folder, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public void Dispose()
        {
        }
    }
}
