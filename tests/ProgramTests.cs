using System.Diagnostics;
using Xunit;

namespace SpotifyUpdater.Tests;

// Runs the built SpotifyUpdater.exe under mono as a user does on this machine: a temporary profile as HOME,
// a temporary folder standing in for drive C: as the working folder, MONO_IOMAP=all, and no terminal.
public class ProgramTests : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Repo, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/SpotifyUpdater.exe");

    readonly string root = Directory.CreateTempSubdirectory("updater").FullName;
    string Home => Path.Combine(root, "home");
    string Drive => Path.Combine(root, "c");
    string Installed => Path.Combine(Drive, "C:", "Spotify");
    string Update => Path.Combine(Home, "AppData", "Local", "Spotify", "Update");

    public ProgramTests()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Installed);
        File.CreateSymbolicLink(Path.Combine(Drive, "C:\\Spotify"), "C:/Spotify");
    }

    public void Dispose()
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(root)) process.Kill();
            }
            catch (IOException) { }
        }
        // A stand-in Spotify whose parent has gone lingers until the system reaps it, and mono still lists it.
        for (int i = 0; i < 100 && Process.GetProcessesByName("Spotify").Length > 0; i++) Thread.Sleep(100);
        Directory.Delete(root, true);
    }

    (int Code, string Output) Run()
    {
        var info = new ProcessStartInfo("mono", Exe) { WorkingDirectory = Drive, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["HOME"] = Home;
        info.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(info);
        process.StandardInput.Close();
        // The output ends when every process holding it has ended, the installer and Spotify it started included.
        var output = process.StandardOutput.ReadToEndAsync();
        bool exited = process.WaitForExit(30000);
        if (!exited) process.Kill(true);
        Assert.True(exited && output.Wait(30000), "the program or a process it started did not end");
        return (process.ExitCode, output.Result);
    }

    void LayUpdate(string from, string to)
    {
        var installer = Path.Combine(Update, "SpotifyUpdate.exe");
        Directory.CreateDirectory(Path.Combine(Update, "new"));
        File.Copy(Path.Combine(Repo, "stubs/SpotifyUpdate.exe"), installer);
        File.WriteAllText(Path.Combine(Update, "update.json"),
            $"{{\"version_from\":\"{from}\",\"version_to\":\"{to}\",\"update_path\":\"{installer}\"}}");
    }

    [Fact]
    public void WithoutUpdateFolderSaysNoUpdateIsWaiting()
    {
        var (code, output) = Run();

        Assert.Equal(0, code);
        Assert.Contains("It seems you have no new updates waiting...", output);
    }

    [Fact]
    public void SameVersionLeavesUpdateAndInstallAlone()
    {
        LayUpdate("1.2.0", "1.2.0");

        var (code, output) = Run();

        Assert.Equal(0, code);
        Assert.Contains("Current version is 1.2.0, new version is 1.2.0", output);
        Assert.Equal(3, Directory.GetFileSystemEntries(Update).Length);
        Assert.Empty(Directory.GetFileSystemEntries(Installed));
    }

    [Fact]
    public void WhileSpotifyRunsDoesNothing()
    {
        LayUpdate("1.1.0", "1.2.0");
        var spotify = Path.Combine(root, "Spotify");
        File.Copy("/bin/sleep", spotify);
        using var running = Process.Start(spotify, "60");
        try
        {
            var (code, output) = Run();

            Assert.Equal(0, code);
            Assert.Equal("", output);
            Assert.True(File.Exists(Path.Combine(Update, "update.json")));
        }
        finally
        {
            running.Kill();
            running.WaitForExit();
        }
    }

    [Fact]
    public void AppliesRecentChangesToTheInstallFolderAndDropsTheUpdate()
    {
        LayUpdate("1.1.0", "1.2.0");
        Directory.CreateDirectory(Path.Combine(Update, "new", "Apps"));
        File.WriteAllText(Path.Combine(Update, "new", "Spotify.dll"), "new dll");
        File.WriteAllText(Path.Combine(Update, "new", "Apps", "zlink.spa"), "new spa");
        var old = Path.Combine(Home, "AppData", "Roaming", "Spotify", "old.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        File.WriteAllText(old, "old");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
        Directory.CreateDirectory(Path.Combine(Installed, "Apps"));
        File.WriteAllText(Path.Combine(Installed, "Apps", "zlink.spa"), "old spa");

        var (code, output) = Run();

        Assert.Equal(0, code);
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(Installed, "Spotify.dll")));
        Assert.Equal("new spa", File.ReadAllText(Path.Combine(Installed, "Apps", "zlink.spa")));
        Assert.False(File.Exists(Path.Combine(Installed, "old.txt")));
        Assert.False(Directory.Exists(Update));
        Assert.EndsWith("All done!! Press any key to exit", output.TrimEnd());
    }
}
