// Stand-in for IIS's Microsoft.Web.Administration, compiled in where IIS is absent.
// An app pool is a file named after it in the folder STUB_APPPOOLS_DIR, holding Started or Stopped.
using System;
using System.IO;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public void Dispose()
        {
        }
    }

    public sealed class ApplicationPoolCollection
    {
        public ApplicationPool this[string name]
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("STUB_APPPOOLS_DIR");
                string file = folder == null ? null : Path.Combine(folder, name);
                return File.Exists(file) ? new ApplicationPool(file) : null;
            }
        }
    }

    public sealed class ApplicationPool
    {
        private readonly string file;

        internal ApplicationPool(string file)
        {
            this.file = file;
        }

        public void Stop()
        {
            File.WriteAllText(file, "Stopped");
        }

        public void Start()
        {
            File.WriteAllText(file, "Started");
        }
    }
}
