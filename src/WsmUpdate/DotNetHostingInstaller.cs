/*
 * Downloads the .NET 9 hosting bundle installer into an install folder under a given root and runs
 * it silently, reporting the outcome as a bool. DownloadAndInstallHostingBundle fetches the file
 * only when it is not already there, then passes its path to InstallHostingBundle, which runs the
 * installer and waits for its exit code. Any exception in either step is logged and turned into
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace WsmUpdate
{
    public class DotNetHostingInstaller
    {
        private const string DefaultDownloadUrl = "https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/9.0.4/dotnet-hosting-9.0.4-win.exe";

        /// <summary>
        /// Downloads the .NET 9 Hosting Bundle to the specified folder, then installs it silently.
        /// Returns true if installation succeeds.
        /// </summary>
        public static bool DownloadAndInstallHostingBundle(string updaterRootPath, string? customUrl = null)
        {
            string installFolder = Path.Combine(updaterRootPath, "install");
            string installerPath = Path.Combine(installFolder, "dotnet-hosting-9.0.4-win.exe");

            try
            {
                // Ensure install directory exists
                Directory.CreateDirectory(installFolder);

                // Download the installer if it doesn't already exist
                if (!File.Exists(installerPath))
                {
                    // customUrl replaces the default only when it is non-null.
                    string downloadUrl = customUrl ?? DefaultDownloadUrl;

                    ErrorLog.Log("Downloading .NET 9 Hosting Bundle...");
                    using (var client = new WebClient())
                    {
                        // The file is downloaded under a .part name and then moved, so the
                        // installer path exists only after a complete download. A download cut off
                        // midway leaves no installer at that path, so the next run fetches it
                        // again instead of running a partial file.
                        client.DownloadFile(downloadUrl, installerPath + ".part");
                        File.Move(installerPath + ".part", installerPath, true);
                    }
                    ErrorLog.Log("Download complete.");
                }

                // Install the downloaded bundle
                return InstallHostingBundle(installerPath);
            }
            catch (Exception ex)
            {
                ErrorLog.Log($"Download or install failed: {ex.Message}");
                return false;
            }
        }

        private static bool InstallHostingBundle(string installerPath)
        {
            if (!File.Exists(installerPath))
            {
                ErrorLog.Log($"Installer not found at: {installerPath}");
                return false;
            }

            // These switches run the bundle with no user interface and without restarting the
            // machine.
            string args = "/install /quiet /norestart";

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas"
                };

                using (var process = Process.Start(startInfo))
                {
                    // Blocks until the installer exits. An exit code of 0 is the only success.
                    process!.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        ErrorLog.Log(".NET 9 Hosting Bundle installed successfully.");
                        return true;
                    }
                    else
                    {
                        // This failure is written only to the console, not to the log file.
                        Console.WriteLine($"Installer exited with code {process.ExitCode}.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log($"Installation failed: {ex.Message}");
                return false;
            }
        }
    }
}
