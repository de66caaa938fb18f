/*
 * Runs the built program as a child process and checks its exit codes and that standard output
 * stays empty: 1 for bad arguments, 2 when the player is not running, and 3 when a process with
 * the player's image name is outside a verified install.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the built program as a child process, the way its caller does, and reads its exit code
/// and standard output.
/// </summary>
public class JobTests
{
    private static int Run(string arguments, out string output)
    {
        // The assembly file itself is started as the executable.
        var start = new ProcessStartInfo(typeof(ChannelMusicCapture).Assembly.Location, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(start))
        {
            // Closing input lets a child that reads standard input see end of stream instead of
            // waiting.
            process.StandardInput.Close();
            // Error output is drained in the background so a full pipe cannot stall the child
            // while output is read.
            process.StandardError.ReadToEndAsync();
            // Reading output to the end before WaitForExit avoids a deadlock on a full output
            // pipe.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void BadArgumentsExitOneWithNoOutput()
    {
        foreach (var arguments in new[]
        {
            "",
            "capture kuwo extra",
            "record kuwo",
            "probe spotify",
            "capture Kuwo"
        })
        {
            string output;
            Assert.Equal(1, Run(arguments, out output));
            Assert.Equal("", output);
        }
    }

    [Fact]
    public void PlayerNotRunningExitsTwoAndUnverifiedPlayerExitsThree()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Process player = null;
        try
        {
            string output;
            foreach (var verb in new[] { "probe", "capture" })
            {
                // This expects that no process named KwMusic is already running.
                Assert.Equal(2, Run(verb + " kuwo", out output));
                Assert.Equal("", output);
            }

            // A process under the player's image name, outside any verified install.
            var image = Path.Combine(folder, "KwMusic");
            // The copy of /bin/sleep only supplies the image name, so this test needs a Unix
            // system.
            File.Copy("/bin/sleep", image);
            player = Process.Start(new ProcessStartInfo(image, "60") { UseShellExecute = false });
            foreach (var verb in new[] { "probe", "capture" })
            {
                Assert.Equal(3, Run(verb + " kuwo", out output));
                Assert.Equal("", output);
            }
        }
        finally
        {
            if (player != null)
            {
                // The player is killed before its folder is deleted.
                player.Kill();
                player.Dispose();
            }
            Directory.Delete(folder, true);
        }
    }
}
