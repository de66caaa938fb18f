/*
 * Tests the private install-folder rules of ChannelMusicCapture by calling its non-public static
 * methods through reflection and comparing their results with expected paths built by Rooted. The
 * tests cover walking up from an image path, reading a folder from a command line, comparing
 * directories, and deciding whether a player image sits in a verified install. The IsInstallPath
 * test writes a per-user uninstall registry entry under a random name and removes it in a finally
 * block.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The install-folder rules that decide a verified player, called through reflection since they
/// are private.
/// </summary>
public class InstallRuleTests
{
    /// <summary>
    /// The trailing backslash lets a key name be appended directly to form the subkey path.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// Finds the static method by name and invokes it with no target, so a renamed or overloaded
    /// method fails here.
    /// </summary>
    private static object Call(string name, params object[] arguments)
    {
        return typeof(ChannelMusicCapture)
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, arguments);
    }

    /// <summary>
    /// Joins the names into a rooted path with this machine's separator.
    /// </summary>
    private static string Rooted(params string[] names)
    {
        var separator = Path.DirectorySeparatorChar.ToString();
        // For example, Rooted("Apps", "P") gives "\Apps\P" on Windows and "/Apps/P" elsewhere.
        return separator + string.Join(separator, names);
    }

    private static string[] InstallDirectories(string image)
    {
        // Casting through the non-generic IEnumerable keeps the test independent of the concrete
        // collection type returned.
        return ((IEnumerable)Call("GetInstallDirectories", image)).Cast<string>().ToArray();
    }

    [Fact]
    public void InstallDirectoriesWalkUpPastBinAndVersionFolders()
    {
        // A bin folder and then a version folder are each climbed past, so three entries end at
        // the product folder.
        Assert.Equal(
            new[]
            {
                Rooted("Apps", "P", "2.1.0", "bin"),
                Rooted("Apps", "P", "2.1.0"),
                Rooted("Apps", "P")
            },
            InstallDirectories(Rooted("Apps", "P", "2.1.0", "bin", "p.exe")));
        // A version with a suffix such as "_x64" still counts as a version folder.
        Assert.Equal(
            new[] { Rooted("Apps", "P", "2.1.0_x64"), Rooted("Apps", "P") },
            InstallDirectories(Rooted("Apps", "P", "2.1.0_x64", "p.exe")));
        // A folder that is neither bin nor a version yields only itself.
        Assert.Equal(
            new[] { Rooted("Apps", "P", "tools") },
            InstallDirectories(Rooted("Apps", "P", "tools", "p.exe")));
        // This walk ends at the version folder "1.0" and does not include its parent.
        Assert.Equal(
            new[]
            {
                Rooted("Apps", "1.0", "bin", "bin"),
                Rooted("Apps", "1.0", "bin"),
                Rooted("Apps", "1.0")
            },
            InstallDirectories(Rooted("Apps", "1.0", "bin", "bin", "p.exe")));
    }

    [Fact]
    public void ExecutableDirectoryIsTheFolderOfTheExe()
    {
        var folder = Rooted("Apps", "P");
        var exe = Path.Combine(folder, "uninst.exe");
        // The quoted exe path is read from a command line and its arguments are dropped.
        Assert.Equal(folder, Call("GetExecutableDirectory", "\"" + exe + "\" /S /x=1"));
        // An icon index suffix such as ",0" is removed.
        Assert.Equal(folder, Call("GetExecutableDirectory", exe + ",0"));
        // The variable is set for the whole test process and is not cleared afterwards.
        Environment.SetEnvironmentVariable("CHANNEL_MUSIC_CAPTURE_TEST_ROOT", Rooted("Apps"));
        Assert.Equal(
            folder,
            Call(
                "GetExecutableDirectory",
                Path.Combine("%CHANNEL_MUSIC_CAPTURE_TEST_ROOT%", "P", "p.exe")));
        Assert.Null(Call("GetExecutableDirectory", Path.Combine(folder, "readme.txt")));
        // The null is wrapped in an array, because Call(name, null) would pass a null argument
        // array instead.
        Assert.Null(Call("GetExecutableDirectory", new object[] { null }));
        Assert.Null(Call("GetExecutableDirectory", ""));
    }

    [Fact]
    public void LocationMatchesOnlyAnEqualDirectory()
    {
        var directories = new[] { Rooted("Apps", "P", "bin"), Rooted("Apps", "P") };
        var separator = Path.DirectorySeparatorChar.ToString();
        // Case, surrounding spaces, quotes and doubled trailing separators are all expected to be
        // ignored.
        Assert.True((bool)Call(
            "MatchesDirectory",
            directories,
            " \"" + Rooted("APPS", "p") + separator + separator + "\" "));
        // Neither a parent nor a child of a listed directory counts as a match.
        Assert.False((bool)Call("MatchesDirectory", directories, Rooted("Apps")));
        Assert.False((bool)Call("MatchesDirectory", directories, Rooted("Apps", "P", "bin", "x")));
        Assert.False((bool)Call("MatchesDirectory", directories, null));
        Assert.False((bool)Call("MatchesDirectory", directories, "  "));
    }

    [Fact]
    public void InstallPathIsTheDefaultFolderOrAMatchingUninstallEntry()
    {
        // Players is read as an IDictionary and the "qq" entry is passed through unchanged as the
        // player argument.
        var players = (IDictionary)typeof(ChannelMusicCapture)
            .GetField("Players", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null);
        var player = players["qq"];
        Assert.True((bool)Call(
            "IsInstallPath",
            Rooted("Program Files", "QQMusic", "QQMusic.exe"),
            player));

        // The random name keeps the registry key and folder unique, and the folder never needs to
        // exist on disk.
        var name = "ChannelMusicCaptureTest" + Guid.NewGuid().ToString("N");
        var folder = Rooted("Apps", name);
        var image = Path.Combine(folder, "QQMusic.exe");
        Assert.False((bool)Call("IsInstallPath", image, player));
        try
        {
            using (var entry = Registry.CurrentUser.CreateSubKey(Uninstall + name))
            {
                entry.SetValue("DisplayName", "Other Player");
                entry.SetValue("InstallLocation", folder);
                // A matching location alone is rejected when the display name does not match the
                // player.
                Assert.False((bool)Call("IsInstallPath", image, player));

                entry.SetValue("DisplayName", "qq music 20.1");
                Assert.True((bool)Call("IsInstallPath", image, player));

                // With InstallLocation removed, the folder must come from UninstallString and then
                // from DisplayIcon.
                entry.DeleteValue("InstallLocation");
                entry.SetValue(
                    "UninstallString",
                    "\"" + Path.Combine(folder, "uninst.exe") + "\" /S");
                Assert.True((bool)Call("IsInstallPath", image, player));

                entry.DeleteValue("UninstallString");
                entry.SetValue("DisplayIcon", image + ",0");
                Assert.True((bool)Call("IsInstallPath", image, player));
            }
        }
        finally
        {
            // Passing false means no exception if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + name, false);
        }
    }
}
