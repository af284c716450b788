using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

// Each test runs the built updater as a process in its own copy of the program's folder, against the
// stand-ins that stubs/standins.sh starts, with its own existing site folder, app pool and registry folders.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Read once for all tests. Installer files and channel folders are found under this folder.
    /// </summary>
    private static readonly string Releases = Environment.GetEnvironmentVariable("STUB_RELEASES_DIR");
    private const string Installer = "dotnet-hosting-9.0.4-win.exe";
    private readonly string work = Directory.CreateTempSubdirectory("wsmupdate-").FullName;
    private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

    private string App => Path.Combine(work, "app");
    private string Site => Path.Combine(work, "site");
    private string Pool => Path.Combine(work, "apppools", "PortalCore");
    private string Channel => Path.GetFileName(work);
    private string ChannelFolder => Path.Combine(Releases, "latest", Channel);

    public UpdaterTests()
    {
        char s = Path.DirectorySeparatorChar;
        // Maps this test assembly's output folder to the updater's output folder. It relies on the
        // tests and src projects building to matching bin subpaths. Only top-level files are
        // copied.
        string built = AppContext.BaseDirectory.Replace($"{s}tests{s}bin{s}", $"{s}src{s}bin{s}");
        Directory.CreateDirectory(App);
        foreach (string file in Directory.GetFiles(built))
        {
            File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
        }
        Directory.CreateDirectory(Site);
        environment["STUB_REGISTRY_DIR"] = Directory.CreateDirectory(Path.Combine(work, "registry")).FullName;
        environment["STUB_APPPOOLS_DIR"] = Directory.CreateDirectory(Path.GetDirectoryName(Pool)).FullName;
        // The pool begins Started, so a later Stopped or Started value shows what the updater did
        // to it.
        File.WriteAllText(Pool, "Started");
    }

    public void Dispose()
    {
        Directory.Delete(work, true);
        // The channel folder lives under the shared releases folder rather than under work, so
        // deleting work does not remove it.
        if (Directory.Exists(ChannelFolder))
        {
            Directory.Delete(ChannelFolder, true);
        }
    }

    // Runs the updater on the site folder and returns what this run added to Logs/UpdateLog.txt.
    private string Run(params string[] args)
    {
        string log = Path.Combine(App, "Logs", "UpdateLog.txt");
        // The log keeps growing across runs in the same work folder. Remembering its length lets
        // Substring at the end return just this run's lines.
        int before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(App, "WsmUpdate.dll"));
        // The site folder is always passed last, after any arguments the test gives.
        foreach (string arg in new List<string>(args) { "-path", Site })
        {
            info.ArgumentList.Add(arg);
        }
        foreach (var setting in environment)
        {
            info.Environment[setting.Key] = setting.Value;
        }
        using (var process = Process.Start(info))
        {
            // Drains redirected standard output in the background so the child never blocks on a
            // full pipe. The text itself is not used.
            process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                // Kill(true) also ends any processes the updater started, such as a migration
                // script.
                process.Kill(true);
                Assert.Fail("The updater did not finish");
            }
        }
        return File.ReadAllText(log).Substring(before);
    }

    // Serves a release of this test's own channel; efbundle.exe gets its run bit.
    private void Release(params (string Name, string Text)[] entries)
    {
        Directory.CreateDirectory(ChannelFolder);
        using ZipArchive zip = ZipFile.Open(Path.Combine(ChannelFolder, "WSM.zip"), ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            // The upper 16 bits of ExternalAttributes hold a Unix mode, parsed here as octal.
            // 100755 is 33261, a regular file with execute bits. 100644 is 33188, a regular file
            // without them.
            entry.ExternalAttributes = Convert.ToInt32(name.EndsWith("efbundle.exe") ? "100755" : "100644", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
    }

    [Fact]
    public void UpdateDeploysTheChosenChannelOverTheSiteFolder()
    {
        Release(("version.txt", "new"), ("wwwroot/app.js", "app"));
        // This stale file must be overwritten by the release's copy.
        File.WriteAllText(Path.Combine(Site, "version.txt"), "old");

        Run("-release", Channel);

        Assert.Equal("new", File.ReadAllText(Path.Combine(Site, "version.txt")));
        Assert.Equal("app", File.ReadAllText(Path.Combine(Site, "wwwroot", "app.js")));
        Assert.False(Directory.Exists(Path.Combine(App, "latest")));
    }

    [Fact]
    public void ChannelTheServerLacksDeploysNothingAndStartsThePool()
    {
        // Release is never called, so the channel folder does not exist on the server.
        string log = Run("-release", Channel);

        Assert.Contains("Error updating website to latest version", log);
        Assert.DoesNotContain("Updating Portal Core files", log);
        Assert.Empty(Directory.GetFileSystemEntries(Site));
        Assert.Contains("app pool started", log);
        Assert.Equal("Started", File.ReadAllText(Pool));
    }

    [Fact]
    public void EntryThatClimbsOutOfTheDeployFolderIsSkipped()
    {
        // The sibling entry checks that skipping one bad entry does not stop the rest of the
        // extraction.
        Release(("../../escaped.txt", "out"), ("kept.txt", "in"));

        string log = Run("-release", Channel);

        Assert.Contains("Skipping entry outside the deploy path: '../../escaped.txt'", log);
        Assert.False(File.Exists(Path.Combine(App, "escaped.txt")));
        Assert.Equal("in", File.ReadAllText(Path.Combine(Site, "kept.txt")));
    }

    [Fact]
    public void AppPoolIsStoppedDuringTheUpdateAndStartedAfter()
    {
        // The script records the pool file's content at the moment it runs. The assertion below
        // expects pool.txt in the site folder.
        Release(("efbundle.exe", "#!/bin/sh\ncat \"$STUB_APPPOOLS_DIR/PortalCore\" > pool.txt\n"));

        string log = Run("-release", Channel);

        Assert.Equal("Stopped", File.ReadAllText(Path.Combine(Site, "pool.txt")));
        Assert.Equal("Started", File.ReadAllText(Pool));
        Assert.True(log.IndexOf("app pool stopped") < log.IndexOf("app pool started"));
    }

    [Fact]
    public void HostingBundleInstallerInInstallFolderRunsOnceThenTheBundleIsFound()
    {
        Directory.CreateDirectory(Path.Combine(App, "install"));
        File.Copy(Path.Combine(Releases, Installer), Path.Combine(App, "install", Installer));

        // Both runs share one work folder and its registry folder, so the second run sees the
        // state the first one left.
        string first = Run();
        string second = Run();

        Assert.DoesNotContain("Downloading .NET 9 Hosting Bundle", first);
        Assert.Contains(".NET 9 Hosting Bundle installed successfully.", first);
        Assert.DoesNotContain("Hosting Bundle", second);
    }

    [Fact]
    public void MissingHostingBundleInstallerIsDownloadedIntoInstallFolder()
    {
        // The install folder is empty here, so the updater must fetch the installer, which is then
        // compared byte for byte with the server's copy.
        string log = Run();

        Assert.Contains("Download complete.", log);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Releases, Installer)), File.ReadAllBytes(Path.Combine(App, "install", Installer)));
    }

    [Fact]
    public void MigrationGetsTheConnectionStringBuiltFromTheSecret()
    {
        // No release is given, so efbundle-args.txt comes from whatever bundle runs by default. It
        // must hold the connection string built from the secret.
        string log = Run();

        Assert.Contains("Migration complete", log);
        Assert.Equal(new[]
        {
            "--connection",
            "Data Source=127.0.0.1;Initial Catalog=PortalCore;Persist Security Info=True;User ID=wsm_app;Password=stub-Passw0rd;Encrypt=True;TrustServerCertificate=True;"
        }, File.ReadAllLines(Path.Combine(Site, "efbundle-args.txt")));
    }

    [Fact]
    public void FailingMigrationIsLoggedAndTheRunStillCleansUpAndStartsThePool()
    {
        // Exits with code 3 after printing to standard output. The updater's log must carry that
        // text.
        Release(("efbundle.exe", "#!/bin/sh\necho cannot reach the database\nexit 3\n"));

        string log = Run("-release", Channel);

        Assert.Contains("Migration error: cannot reach the database", log);
        Assert.False(Directory.Exists(Path.Combine(App, "latest")));
        Assert.Equal("Started", File.ReadAllText(Pool));
    }

    [Fact]
    public void MigrationThatWritesMuchToStandardErrorFinishes()
    {
        // 200000 bytes is more than a typical pipe buffer holds, so the run only finishes if the
        // updater reads standard error while the bundle runs.
        Release(("efbundle.exe", "#!/bin/sh\nhead -c 200000 /dev/zero >&2\n"));

        string log = Run("-release", Channel);

        Assert.Contains("Migration complete", log);
        Assert.Equal("Started", File.ReadAllText(Pool));
    }

    [Fact]
    public void FileThatCannotBeCopiedStopsTheUpdateBeforeMigrationsAndLeavesThePoolStopped()
    {
        Release(("version.txt", "new"), ("efbundle.exe", "#!/bin/sh\ntouch migrated\n"));
        // A folder named version.txt blocks the copy of the release file with that name.
        Directory.CreateDirectory(Path.Combine(Site, "version.txt"));

        string log = Run("-release", Channel);

        Assert.DoesNotContain("Running database migrations", log);
        Assert.False(File.Exists(Path.Combine(Site, "migrated")));
        Assert.False(Directory.Exists(Path.Combine(App, "latest")));
        Assert.Equal("Stopped", File.ReadAllText(Pool));
    }

    [Fact]
    public void SecretThatSecretsManagerLacksIsLoggedAndTheRunGoesOn()
    {
        // The environment dictionary is applied to the child in Run, so this overrides the secret
        // name for this test only.
        environment["WSMCORE_SECRET_KEY"] = "no-such-secret";

        string log = Run();

        Assert.Contains("Error running database migration:", log);
        Assert.False(File.Exists(Path.Combine(Site, "efbundle-args.txt")));
        Assert.False(Directory.Exists(Path.Combine(App, "latest")));
        Assert.Contains("app pool started", log);
    }
}
