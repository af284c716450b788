/*
 * Updates a Portal Core site in place. It installs the .NET 9 hosting bundle if it is missing,
 * then stops the site's IIS application pool. Next it downloads and extracts the release zip for a
 * chosen channel, copies the extracted files over the site folder and runs the migration bundle
 * shipped in the release against a database whose credentials come from AWS Secrets Manager. Last,
 * it deletes the download folder and starts the pool again. Main runs these steps in order and
 * checks two results: a null path from FetchLatest restarts the pool and ends the run, and a false
 * result from DeployExtracted ends the run with the pool still stopped. Each step reports through
 * ErrorLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.Administration;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using WsmUpdate;

class Program
{
    static async Task Main(string[] args)
    {
        // These defaults are used when the matching argument is absent or blank. releaseType
        // becomes a segment of the download address, and wsmPath is the folder that files are
        // copied into and that the migration bundle runs from.
        string releaseType = "stable";
        string wsmPath = "D:\\PortalCore";

        // Parse arguments
        var parsedArgs = ParseArguments(args);
        if (parsedArgs.TryGetValue("-release", out var parsedRelease) && !string.IsNullOrWhiteSpace(parsedRelease))
            releaseType = parsedRelease;
        if (parsedArgs.TryGetValue("-path", out string parsedPath) && !string.IsNullOrWhiteSpace(parsedPath))
            wsmPath = parsedPath;

        // Install the .NET Hosting Bundle if it is missing
        InstallHostingBundle();
        
        // The pool is restarted in only two cases: when the download fails, or after migrations
        // and cleanup. After a failed copy it stays stopped.
        ShutdownAppPool("PortalCore");
        string downloadPath = await FetchLatest(releaseType);
        if (downloadPath == null)
        {
            StartAppPool("PortalCore");
            return;
        }
        // A partial copy skips migrations and leaves the pool stopped, so the site is not started
        // on a mix of old and new files. The download folder is still removed.
        if (!DeployExtracted(downloadPath, wsmPath))
        {
            ErrorLog.Log("Not all files were copied: migrations skipped and app pool left stopped");
            CleanUp(downloadPath);
            return;
        }
        // Migrations run only after the copy because they execute the efbundle.exe found in
        // wsmPath, which is the one just copied from the release.
        await RunMigrations(wsmPath);
        CleanUp(downloadPath);
        StartAppPool("PortalCore");
    }

    /// <summary>
    /// Checks the registry for a .NET 9 hosting bundle and, if none is found, downloads and runs
    /// the installer under the updater's own folder. WSMCORE_HOSTING_BUNDLE_URL overrides the
    /// download address when set. The boolean result is ignored, so the update continues either
    /// way.
    /// </summary>
    static void InstallHostingBundle()
    {
        ErrorLog.Log("checking for .net 9 hosting bundle");
        if (!HostingBundleChecker.IsDotNet9HostingBundleInstalled())
        {
            DotNetHostingInstaller.DownloadAndInstallHostingBundle(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("WSMCORE_HOSTING_BUNDLE_URL"));
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from the arguments. A dash token followed by a non-dash token
    /// takes that token as its value, and both are consumed. A dash token followed by another dash
    /// token, or found last, maps to "true". Stray non-dash tokens are dropped, and a repeated key
    /// keeps its last value. Example: -path E:\Site -verbose gives -path to E:\Site and -verbose to
    /// true.
    /// </summary>
    static Dictionary<string, string> ParseArguments(string[] args)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.StartsWith("-") && i + 1 < args.Length && !args[i + 1].StartsWith("-"))
            {
                dict[arg] = args[i + 1];
                i++;
            }
            else if (arg.StartsWith("-"))
            {
                dict[arg] = "true";
            }
        }
        return dict;
    }

    /// <summary>
    /// Looks up the named pool through ServerManager and stops it. A missing pool is skipped
    /// without a message, and any exception is logged and swallowed so the update goes on.
    /// </summary>
    static void ShutdownAppPool(string appPoolName)
    {
        try
        {
            using ServerManager serverManager = new ServerManager();
            var appPool = serverManager.ApplicationPools[appPoolName];
            if (appPool != null)
            {
                ErrorLog.Log("shutting down app pool (server manager)");
                appPool.Stop();
                ErrorLog.Log("app pool stopped");
            }
        }
        catch (Exception e)
        {
            ErrorLog.Log($"Error shutting down app pool - {e.Message}");
        }
    }
    /// <summary>
    /// Mirrors ShutdownAppPool: a missing pool is skipped, and an exception is logged rather than
    /// thrown.
    /// </summary>
    static void StartAppPool(string appPoolName)
    {
        try
        {
            using (var serverManager = new ServerManager())
            {
                var appPool = serverManager.ApplicationPools[appPoolName];
                if (appPool != null)
                {
                    ErrorLog.Log("starting app pool (sm)");
                    appPool.Start();
                    ErrorLog.Log("app pool started");
                }
            }
        }
        catch (Exception e)
        {
            ErrorLog.Log($"Error starting up app pool - {e.Message}");
        }
    }

    /// <summary>
    /// Downloads WSM.zip for the channel into a "latest" folder beside the executable and extracts
    /// it into latest\deploy. It returns the "latest" path, or null when the download or opening of
    /// the archive throws. Errors on single entries are only logged, so a non-null result does not
    /// mean that every entry was extracted.
    /// </summary>
    static async Task<string> FetchLatest(string releaseType)
    {
        try
        {
            string baseDirectory = AppContext.BaseDirectory;
            string downloadPath = Path.Combine(baseDirectory, "latest");

            if (!Directory.Exists(downloadPath))
            {
                Directory.CreateDirectory(downloadPath);
            }

            // When WSMCORE_RELEASES_URL is set to X, X replaces the base of this address. With X
            // and releaseType beta, for example, the request goes to X/latest/beta/WSM.zip.
            string latestURL = $"https://releases.example/latest/{releaseType}/WSM.zip";
            string releasesUrl = Environment.GetEnvironmentVariable("WSMCORE_RELEASES_URL");
            if (!string.IsNullOrEmpty(releasesUrl))
            {
                latestURL = latestURL.Replace("https://releases.example", releasesUrl);
            }
            string filePath = Path.Combine(downloadPath, "WSM.zip");

            using (HttpClient client = new HttpClient())
            {
                // GetAsync by default buffers the whole body before it returns, so this limit
                // covers the full download, not just the headers.
                client.Timeout = TimeSpan.FromSeconds(500);
                ErrorLog.Log("Downloading latest version");
                var response = await client.GetAsync(latestURL);

                // FileMode.Create truncates any zip left in the folder by an earlier run.
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(fs);
                }

                // Set extract zip path
                string deployPath = Path.Combine(downloadPath, "deploy");
                // The trailing separator makes the prefix test below match only paths inside the
                // folder. Without it, a sibling such as latest\deploy2\x would also start with
                // latest\deploy.
                string deployRoot = Path.GetFullPath(deployPath);
                if (!deployRoot.EndsWith(Path.DirectorySeparatorChar))
                {
                    deployRoot += Path.DirectorySeparatorChar;
                }

                // Extract zip file
                ErrorLog.Log($"Extracting zip to deploy path");
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Entry names can carry relative segments or be rooted. GetFullPath
                        // resolves them, so ..\x.dll becomes latest\x.dll, fails the prefix test
                        // and is skipped instead of being written outside deploy.
                        string entryPath = Path.Combine(deployPath, entry.FullName);

                        try
                        {
                            entryPath = Path.GetFullPath(entryPath);
                            if (!entryPath.StartsWith(deployRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                ErrorLog.Log($"Skipping entry outside the deploy path: '{entry.FullName}'");
                                continue;
                            }
                            // Ensure the directory exists
                            string directory = Path.GetDirectoryName(entryPath);
                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }

                            // Skip directories
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                continue;
                            }


                            // Overwrite is on so that files left in deploy from an earlier run are
                            // replaced.
                            entry.ExtractToFile(entryPath, true);
                        }
                        catch (IOException ioEx)
                        {
                            ErrorLog.Log($"Error extracting file '{entry.FullName}': {ioEx.Message}");
                            // Continue to the next entry
                        }
                        catch (Exception e)
                        {
                            ErrorLog.Log(e.Message);
                        }
                    }
                }
                
                // The result is the parent "latest" folder, not deploy. DeployExtracted appends
                // "deploy" itself, and CleanUp removes the whole folder.
                return downloadPath;
            }
        }
        catch (Exception e)
        {
            ErrorLog.Log($"Error updating website to latest version - {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copies latest\deploy over wsmPath, creating every subfolder first and then copying every
    /// file with overwrite. Files in wsmPath that are not in the release stay in place. Each target
    /// path comes from swapping sourcePath for wsmPath in the string, so
    /// &lt;updater&gt;\latest\deploy\bin\a.dll becomes D:\PortalCore\bin\a.dll. Returns false when
    /// any file copy throws; a failed folder creation is only logged, and files copied before a
    /// failure stay copied.
    /// </summary>
    static bool DeployExtracted(string downloadPath, string wsmPath)
    {
        bool copied = true;
        ErrorLog.Log($"Updating Portal Core files");

        // Get the source path
        string sourcePath = Path.Combine(downloadPath, "deploy");

        // Create all of the directories in recursively
        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            try
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, wsmPath));
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
            }
        }

        // Copy all files and overwrite
        foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            try
            {
                File.Copy(newPath, newPath.Replace(sourcePath, wsmPath), true);
            }
            catch (Exception e)
            {
                ErrorLog.Log(e.Message);
                copied = false;
            }
        }
        return copied;
    }

    /// <summary>
    /// Reads a JSON secret named by WSMCORE_SECRET_KEY from Secrets Manager and builds a SQL Server
    /// connection string from it. The region comes from WSMCORE_REGION when set, otherwise from the
    /// SDK's own region lookup. It then runs efbundle.exe from the site folder with that string as
    /// --connection. The exit code only decides which message is logged, and Main starts the pool
    /// either way. Exceptions are logged and swallowed.
    /// </summary>
    static async Task RunMigrations(string wsmPath)
    {
        try
        {
            ErrorLog.Log($"Running database migrations");

            string region = Environment.GetEnvironmentVariable("WSMCORE_REGION");

            string secretKey = Environment.GetEnvironmentVariable("WSMCORE_SECRET_KEY");
            string bundleExePath = Path.Combine(wsmPath, "efbundle.exe");

            AmazonSecretsManagerClient client = string.IsNullOrEmpty(region)
                ? new AmazonSecretsManagerClient()
                : new AmazonSecretsManagerClient(Amazon.RegionEndpoint.GetBySystemName(region));

            var request = new GetSecretValueRequest { SecretId = secretKey };
            var response = await client.GetSecretValueAsync(request);
            var result = response.SecretString;

            // Json.NET matches property names without regard to case, so secret keys such as
            // username and dbname fill Username and Dbname.
            ConnectionSettings connectionSettings = JsonConvert.DeserializeObject<ConnectionSettings>(result);

            // The boolean properties interpolate as True or False, which is the form written into
            // the Encrypt and TrustServerCertificate keys.
            string connectionString =
                $"Data Source={connectionSettings.Host};" +
                $"Initial Catalog={connectionSettings.Dbname};" +
                $"Persist Security Info=True;" +
                $"User ID={connectionSettings.Username};" +
                $"Password={connectionSettings.Password};" +
                $"Encrypt={connectionSettings.Encrypt};" +
                $"TrustServerCertificate={connectionSettings.TrustServerCertificate};";

            var processInfo = new ProcessStartInfo
            {
                FileName = bundleExePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = wsmPath,
            };
            // ArgumentList passes the connection string as a single argument, quoted as needed, so
            // its spaces and semicolons do not split it into several.
            processInfo.ArgumentList.Add("--connection");
            processInfo.ArgumentList.Add(connectionString);

            using (var process = new Process { StartInfo = processInfo })
            {
                process.Start();

                // Standard output is drained in the background while standard error is awaited.
                // Reading both at once keeps the child from blocking on a full pipe, which can
                // happen when one stream is read to the end before the other.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                string output = await outputTask;

                // Both streams have ended by this point. Waiting for exit makes ExitCode
                // available.
                await process.WaitForExitAsync();

                if (process.ExitCode == 0)
                {
                    ErrorLog.Log("Migration complete");
                }
                else
                {
                    // On a non-zero exit, output and error are logged together as one message.
                    ErrorLog.Log($"Migration error: {output}{error}");
                }
            }
        }
        catch (Exception e)
        {
            ErrorLog.Log($"Error running database migration: {e.Message}");
        }
    }

    /// <summary>
    /// Recursively deletes the whole "latest" folder, both the downloaded zip and the deploy tree.
    /// </summary>
    static void CleanUp(string downloadPath)
    {
        ErrorLog.Log($"Removing extracted files");
        Directory.Delete(downloadPath, true);
    }
}
