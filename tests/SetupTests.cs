/*
 * Runs Setup end to end against the release tree and checks each installed file byte for byte
 * against its release copy. The helpers build empty or marked target folders, run Setup until it
 * throws, and read refusal messages. The tests cover a clean install, a cancelled run that resumes
 * from its cached blocks, folders that are refused, and a corrupt cached block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Needs the stand-in mirror (stubs/mirror) served at SETUP_ORIGIN, as the README's test command does.
public class SetupTests
{
    /// <summary>
    /// Parsed once from index.json, which is embedded in Setup's assembly. The files list gives
    /// each path to compare, and each block's hash and size name its cache file.
    /// </summary>
    static readonly Index index = new JavaScriptSerializer().Deserialize<Index>(
        new StreamReader(typeof(Setup).Assembly.GetManifestResourceStream("index.json")).ReadToEnd());

    /// <summary>
    /// The compiler fills in file with this source file's path, so going up two parents climbs from
    /// tests to the folder that holds stubs. Call it without an argument.
    /// </summary>
    static string Release([CallerFilePath] string file = "") =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(file)), "stubs", "mirror", "release");

    /// <summary>
    /// Each call gives a fresh path under the temp directory that is not yet created. Its last
    /// folder name contains a space.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "oldworld-" + Guid.NewGuid().ToString("N"), "OLD WORLD");

    /// <summary>
    /// Creates the folder and writes the marker text that Setup accepts as its own, so a test
    /// starts from an install already under way.
    /// </summary>
    static string Marked()
    {
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ".oldworld-install"), "OLD WORLD installer v1");
        return folder;
    }

    // Mono has no COM, so a Run that installed everything stops at the desktop shortcut.
    static void RunToShortcut(string folder, Action<string, int> progress = null) =>
        Assert.Throws<NotImplementedException>(() =>
            new Setup(folder, Path.GetTempPath(), progress ?? delegate { }, CancellationToken.None).Run());

    static string Refusal(string folder) =>
        Assert.Throws<IOException>(() => new Setup(folder, Path.GetTempPath(), delegate { }, CancellationToken.None).Run()).Message;

    static void AssertInstalled(string folder)
    {
        // A finished run must leave the completion marker and delete its block cache.
        foreach (var entry in index.files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(Release(), entry.path)), File.ReadAllBytes(Path.Combine(folder, entry.path)));
        Assert.True(File.Exists(Path.Combine(folder, ".setup-complete")));
        Assert.False(Directory.Exists(Path.Combine(folder, ".setup-cache")));
    }

    [Fact]
    public void InstallsTheReleaseIntoANewFolder()
    {
        string folder = NewFolder();
        var reported = new List<int>();
        RunToShortcut(folder, (message, value) => reported.Add(value));
        AssertInstalled(folder);
        // OrderBy is stable, so the sorted list equals the original only when the reported values
        // never go down.
        Assert.Equal(reported.OrderBy(v => v), reported);
        Assert.True(reported.Last() > reported.First());
    }

    [Fact]
    public void PausedRunKeepsItsBlocksAndResumes()
    {
        string folder = NewFolder();
        using (var pause = new CancellationTokenSource())
        {
            int calls = 0;
            // The second progress report cancels the token, which stops the run after the first
            // block is cached and before the second one is.
            var setup = new Setup(folder, Path.GetTempPath(), delegate { if (++calls == 2) pause.Cancel(); }, pause.Token);
            Assert.ThrowsAny<OperationCanceledException>(() => setup.Run());
        }
        Assert.True(File.Exists(Path.Combine(folder, ".setup-cache", index.blocks[0].hash + ".bin")));
        Assert.False(File.Exists(Path.Combine(folder, ".setup-cache", index.blocks[1].hash + ".bin")));
        RunToShortcut(folder);
        AssertInstalled(folder);
    }

    [Fact]
    public void RefusesFoldersThatAreNotItsOwn()
    {
        string foreign = NewFolder();
        Directory.CreateDirectory(foreign);
        File.WriteAllText(Path.Combine(foreign, "notes.txt"), "x");
        Assert.Equal("Kurulum için boş bir OLD WORLD klasörü seç.", Refusal(foreign));

        string other = Marked();
        File.WriteAllText(Path.Combine(other, ".oldworld-install"), "another installer");
        Assert.Equal("Klasör bu kurulum için oluşturulmamış.", Refusal(other));

        string changed = Marked();
        Directory.CreateDirectory(Path.Combine(changed, "Launcher"));
        File.WriteAllText(Path.Combine(changed, "Launcher", "OldWorldLauncher.exe"), "changed");
        Assert.Contains("Launcher/OldWorldLauncher.exe", Refusal(changed));
    }

    [Fact]
    public void FetchesACachedBlockOfWrongBytesAgain()
    {
        string folder = Marked();
        Directory.CreateDirectory(Path.Combine(folder, ".setup-cache"));
        // This zero-filled block has the right size but the wrong bytes, so Setup has to notice
        // the mismatch and fetch the block again.
        File.WriteAllBytes(Path.Combine(folder, ".setup-cache", index.blocks[0].hash + ".bin"), new byte[index.blocks[0].size]);
        RunToShortcut(folder);
        AssertInstalled(folder);
    }
}
