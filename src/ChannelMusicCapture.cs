/*
 * Finds a running music-player process in the caller's session, verifies its executable, and then
 * either reports success or streams that process's audio to standard output. Main reads the mode
 * and player key. FindPlayer picks the earliest-started candidate that passes IsAllowedPlayer,
 * which checks the file name, install location, Authenticode signature and signer name. Capture
 * gets a per-process loopback audio client from Activate and copies 16-bit stereo PCM packets to
 * stdout until a byte or end of stream arrives on stdin, the player exits, or a call fails. The
 * exit code tells the caller which of these outcomes happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public static partial class ChannelMusicCapture
{
    /// <summary>
    /// Describes one supported player: the process name to search for, display-name prefixes for
    /// uninstall registry entries, install-folder tails, and signer names in normalized form.
    /// </summary>
    private sealed class Player
    {
        /// <summary>
        /// Given without ".exe": GetProcessesByName takes it as is, and IsAllowedPlayer appends
        /// ".exe" when comparing the image file name.
        /// </summary>
        public readonly string ProcessName;
        /// <summary>
        /// Matched as case-insensitive prefixes of an uninstall entry's DisplayName, so "Name" also
        /// accepts "Name 2".
        /// </summary>
        public readonly string[] DisplayNames;
        /// <summary>
        /// Relative folder tails; a candidate directory must end with a separator followed by one
        /// of these, so "C:\\Program Files\\A\\B" matches the tail "A\\B".
        /// </summary>
        public readonly string[] DefaultInstallFolders;
        /// <summary>
        /// Compared ordinally after the certificate name has been stripped to letters and digits
        /// and lowercased, so entries must already be in that form.
        /// </summary>
        public readonly string[] Publishers;

        public Player(
            string processName,
            string[] displayNames,
            string[] defaultInstallFolders,
            string[] publishers)
        {
            ProcessName = processName;
            DisplayNames = displayNames;
            DefaultInstallFolders = defaultInstallFolders;
            Publishers = publishers;
        }
    }

    /// <summary>
    /// Together with FrameBytes this gives ByteRate 48000 * 4 = 192000 bytes per second.
    /// </summary>
    private const int SampleRate = 48000;
    /// <summary>
    /// One frame holds two 16-bit samples, 2 * 2 = 4 bytes; used to turn frame counts into byte
    /// counts.
    /// </summary>
    private const int FrameBytes = 4;
    /// <summary>
    /// Returned by Capture when Activate yields null because activation reported NotImplemented or
    /// NotSupported.
    /// </summary>
    private const int UnsupportedExitCode = 4;
    /// <summary>
    /// Activate treats both of these HRESULTs as "capture unavailable" and returns null instead of
    /// throwing.
    /// </summary>
    private const int NotImplemented = unchecked((int)0x80004001);
    private const int NotSupported = unchecked((int)0x80070032);
    private const uint CaptureFlags = 0x80060000;
    /// <summary>
    /// Access right used by OpenProcess; it is enough for QueryFullProcessImageName.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x00001000;
    /// <summary>
    /// Both IDs come from the interfaces' Guid attributes, so activation and GetService request
    /// exactly the interfaces the later casts expect.
    /// </summary>
    private static readonly Guid AudioClientId = typeof(IAudioClient).GUID;
    private static readonly Guid CaptureClientId = typeof(IAudioCaptureClient).GUID;
    /// <summary>
    /// Keyed by the optional second command-line argument; the comparer is ordinal, so keys are
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Player> Players =
        new Dictionary<string, Player>(StringComparer.Ordinal)
        {
            {
                "netease",
                new Player(
                    "cloudmusic",
                    new string[] { "网易云音乐", "NetEase Cloud Music" },
                    new string[] { @"NetEase\CloudMusic" },
                    new string[]
                    {
                        "neteasehangzhounetworkcoltd",
                        "hangzhouneteasecloudmusictechnologycoltd"
                    })
            },
            {
                "qq",
                new Player(
                    "QQMusic",
                    new string[]
                    {
                        "QQ音乐",
                        "QQ 音乐",
                        "QQMusic",
                        "QQ Music"
                    },
                    new string[] { "QQMusic" },
                    new string[]
                    {
                        "tencenttechnologyshenzhencompanylimited",
                        "tencenttechnologyshenzhencoltd"
                    })
            },
            {
                "kugou",
                new Player(
                    "KuGou",
                    new string[] { "酷狗音乐", "KuGou" },
                    new string[] { "KuGou", "KGMusic", @"KuGou\KuGouMusic" },
                    new string[]
                    {
                        "guangzhoukugoutechnologycoltd",
                        "guangzhoukugoucomputertechnologycoltd"
                    })
            },
            {
                "kuwo",
                new Player(
                    "KwMusic",
                    new string[] { "酷我音乐", "Kuwo Music", "KuwoMusic" },
                    new string[] { "KuwoMusic" },
                    new string[] { "beijingkuwotechnologycoltd", "北京酷我科技有限公司" })
            }
        };

    /// <summary>
    /// Wrapping the result in SafeProcessHandle closes the handle on Dispose; callers detect
    /// failure through IsInvalid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "OpenProcess")]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    /// <summary>
    /// length is in/out: the buffer capacity on input and the number of characters written on
    /// output.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageName")]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process,
        int flags,
        StringBuilder file,
        ref int length);

    /// <summary>
    /// File-info block that WinVerifyTrust reads through TrustData.File; Path is marshaled as a
    /// Unicode string that StructureToPtr allocates natively.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        public string Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Field order must follow the native structure; VerifyAuthenticode sets only some fields and
    /// leaves the rest zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyData;
        public IntPtr SipData;
        public uint Ui;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr Url;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// VerifyAuthenticode treats only a zero return as a valid signature.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// The process runs in a multithreaded apartment, so the activation callback can arrive on
    /// another thread while Activate blocks in WaitOne.
    /// </summary>
    [MTAThread]
    private static int Main(string[] args)
    {
        // Valid forms are "probe" or "capture" with an optional player key; anything else returns
        // 1.
        if (args.Length < 1 ||
            args.Length > 2 ||
            (args[0] != "probe" && args[0] != "capture"))
        {
            return 1;
        }

        Player source;
        // With no key given, the "netease" entry is used.
        var playerKey = args.Length == 2 ? args[1] : "netease";
        if (!Players.TryGetValue(playerKey, out source))
        {
            return 1;
        }

        // Exit codes: 0 means probe success or capture stopped from stdin, 1 bad arguments, 2 no
        // process or the player exited, 3 rejected candidates or any exception, 4 capture
        // unsupported.
        try {
            bool found;
            SafeProcessHandle handle;
            // The process and its selected handle stay open for the whole capture; using accepts
            // null, so both are safe to dispose when no player was chosen.
            using (var player = FindPlayer(source, out found, out handle))
            using (handle) {
                if (player == null) {
                    // found separates "no process with that name in this session" (2) from
                    // "present but every candidate failed verification" (3).
                    return found ? 3 : 2;
                }
                // Probe stops after selection; capture returns its own exit code.
                return args[0] == "probe" ? 0 : Capture(player);
            }
        }
        catch (Exception error)
        {
            // Prints the HRESULT as eight hex digits; for example, a NotImplemented failure prints
            // 80004001.
            Console.Error.WriteLine(error.HResult.ToString("X8"));
            return 3;
        }
    }

    /// <summary>
    /// Scans the processes with the player's name and skips other sessions. It keeps the earliest
    /// start time and opens and verifies only candidates that would beat the current best. found
    /// becomes true for any same-session match, even one that fails verification. The caller owns
    /// the returned Process and selectedHandle.
    /// </summary>
    private static Process FindPlayer(
        Player source,
        out bool found,
        out SafeProcessHandle selectedHandle)
    {
        found = false;
        selectedHandle = null;
        var candidates = Process.GetProcessesByName(source.ProcessName);
        int sessionId;
        // Candidates are compared with this process's session, so players in other logon sessions
        // are ignored.
        using (var current = Process.GetCurrentProcess()) { sessionId = current.SessionId; }
        Process selected = null;
        // MaxValue makes the first same-session candidate always count as earlier.
        var selectedStart = DateTime.MaxValue;
        try {
            foreach (var candidate in candidates)
            {
                SafeProcessHandle handle = null;
                // A SystemException from an exited or inaccessible process, or from verification
                // (for example a CryptographicException), skips only that candidate.
                try {
                    if (candidate.SessionId != sessionId) { continue; }
                    found = true;
                    var processStart = candidate.StartTime;
                    // On equal start times the earlier-enumerated process is kept.
                    if (processStart >= selectedStart) { continue; }
                    handle = OpenProcess(ProcessQueryLimitedInformation, false, candidate.Id);
                    // A rejected candidate's handle is disposed by the finally block below.
                    if (handle.IsInvalid || !IsAllowedPlayer(handle, source)) { continue; }
                    // A better candidate replaces the previous best, so that best's handle is
                    // released here.
                    if (selectedHandle != null) {
                        selectedHandle.Dispose();
                    }
                    selectedHandle = handle;
                    // Clearing the local keeps the finally block from disposing the handle that
                    // selectedHandle now owns.
                    handle = null;
                    selected = candidate;
                    selectedStart = processStart;
                } catch (SystemException) {
                } finally {
                    if (handle != null) {
                        handle.Dispose();
                    }
                }
            }
            return selected;
        } finally {
            // Every Process object except the returned one is disposed, including candidates that
            // threw.
            foreach (var candidate in candidates)
            {
                if (!ReferenceEquals(candidate, selected)) {
                    candidate.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Checks run in order from cheapest to costliest: file name, install location, signature,
    /// signer name. Any failure returns false.
    /// </summary>
    private static bool IsAllowedPlayer(SafeProcessHandle handle, Player source)
    {
        // 32768 characters leaves room for long extended-length paths.
        var image = new StringBuilder(32768);
        var length = image.Capacity;
        if (!QueryFullProcessImageName(handle, 0, image, ref length))
        {
            return false;
        }
        var imagePath = image.ToString();
        if (!string.Equals(
            Path.GetFileName(imagePath),
            source.ProcessName + ".exe",
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!IsInstallPath(imagePath, source)) {
            return false;
        }
        if (!VerifyAuthenticode(imagePath))
        {
            return false;
        }
        // The signer certificate is read only after VerifyAuthenticode succeeds, so the name comes
        // from a verified signature.
        using (var file = X509Certificate.CreateFromSignedFile(imagePath))
        using (var certificate = new X509Certificate2(file))
        {
            // Keeps letters and digits, then lowercases; for example, "Example Co., Ltd." becomes
            // "examplecoltd".
            var publisher = new string(
                certificate.GetNameInfo(X509NameType.SimpleName, false)
                    .Where(char.IsLetterOrDigit)
                    .ToArray())
                .ToLowerInvariant();
            return source.Publishers.Contains(publisher, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Accepts the image when its directory, or a bin or version parent, ends with a default folder
    /// tail. Otherwise it searches the uninstall entries in both hives and both registry views. A
    /// match needs a DisplayName prefix and a directory equal to one of the candidates.
    /// </summary>
    private static bool IsInstallPath(string image, Player source)
    {
        // Materialized because the list is enumerated again for each registry entry.
        var directories = GetInstallDirectories(image).ToArray();
        // For "C:\\P\\App\\bin\\app.exe" the candidates are "C:\\P\\App\\bin" and "C:\\P\\App",
        // and a tail "App" matches the second.
        if (directories.Any(directory =>
            source.DefaultInstallFolders.Any(folder =>
                directory.EndsWith(
                    Path.DirectorySeparatorChar + folder,
                    StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }

        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var uninstall = root.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A hive or view without the uninstall key is skipped.
                if (uninstall == null) { continue; }
                foreach (var productName in uninstall.GetSubKeyNames())
                using (var product = uninstall.OpenSubKey(productName))
                {
                    if (product == null) { continue; }

                    // A missing or non-string DisplayName becomes empty, which fails every
                    // non-empty prefix.
                    var displayName = product.GetValue("DisplayName") as string ?? "";
                    if (!source.DisplayNames.Any(namePrefix =>
                        displayName.StartsWith(
                            namePrefix,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    var installLocation = product.GetValue("InstallLocation") as string;
                    // InstallLocation is compared directly; the two command-style values below
                    // need the executable path extracted first.
                    if (MatchesDirectory(directories, installLocation))
                    {
                        return true;
                    }

                    // UninstallString often quotes the executable and adds arguments, so only the
                    // directory of the executable part is used.
                    var uninstallLocation = GetExecutableDirectory(
                        product.GetValue("UninstallString") as string);
                    // DisplayIcon can carry a trailing resource index after the exe.
                    var iconLocation = GetExecutableDirectory(
                        product.GetValue("DisplayIcon") as string);
                    if (MatchesDirectory(directories, uninstallLocation) ||
                        MatchesDirectory(directories, iconLocation))
                    {
                        return true;
                    }
                }
            }
        }
        // No directory tail and no registry entry matched.
        return false;
    }

    /// <summary>
    /// Lazily yields the executable's directory, then climbs while the current folder is "bin" or a
    /// version name, returning at most three directories.
    /// </summary>
    private static IEnumerable<string> GetInstallDirectories(string image)
    {
        var directory = Path.GetDirectoryName(image);
        // For "C:\\A\\3.1.2_x\\bin\\p.exe" this yields "...\\bin", then "C:\\A\\3.1.2_x", then
        // "C:\\A", and the depth limit ends the loop.
        for (var depth = 0; depth <= 2 && !string.IsNullOrEmpty(directory); depth++)
        {
            yield return directory;
            var name = Path.GetFileName(directory);
            // The version pattern needs at least two dot-separated numbers plus an optional
            // underscore suffix: "2.10.5" and "1.0_x64" match, "1" does not.
            if (!string.Equals(name, "bin", StringComparison.OrdinalIgnoreCase)
                && !Regex.IsMatch(name, @"^\d+(?:\.\d+)+(?:_[a-zA-Z0-9]+)?$"))
            {
                break;
            }
            directory = Path.GetDirectoryName(directory);
        }
    }

    /// <summary>
    /// Returns the directory of the first ".exe" path in a registry command string, or null when
    /// the string is empty or has no ".exe".
    /// </summary>
    private static string GetExecutableDirectory(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }
        // Uninstall and DisplayIcon strings may append resource/argument tails.
        var value = Environment.ExpandEnvironmentVariables(input);
        var extension = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (extension < 0)
        {
            return null;
        }
        return Path.GetDirectoryName(value.Substring(0, extension + 4).Trim().Trim('"'));
    }

    /// <summary>
    /// Expands variables, trims whitespace, quotes and trailing slashes, then requires a
    /// case-insensitive exact match with a candidate directory, so "C:\\App\\" matches "C:\\App".
    /// </summary>
    private static bool MatchesDirectory(string[] directories, string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }
        var value = Environment.ExpandEnvironmentVariables(location).Trim().Trim('"');
        var comparable = value.TrimEnd('\\', '/');
        return directories.Contains(comparable, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the file-info block to unmanaged memory, runs a verify pass and always a close pass,
    /// then frees the block.
    /// </summary>
    private static bool VerifyAuthenticode(string image)
    {
        var fileData = new TrustFile
        {
            Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
            Path = image
        };
        var filePointer = Marshal.AllocHGlobal(checked((int)fileData.Size));
        // fDeleteOld is false because the block is freshly allocated and holds nothing to free.
        Marshal.StructureToPtr(fileData, filePointer, false);
        try
        {
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)),
                Ui = 2,                    // WTD_UI_NONE
                UnionChoice = 1,           // WTD_CHOICE_FILE
                File = filePointer,
                StateAction = 1,           // WTD_STATEACTION_VERIFY
                ProviderFlags = 0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            // Any nonzero status, including an unsigned file, counts as failure.
            try { return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0; }
            finally
            {
                // The close pass releases the state the verify pass created and runs even if
                // verification failed.
                data.StateAction = 2;      // WTD_STATEACTION_CLOSE
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
        }
        finally
        {
            // DestroyStructure frees the native copy of Path before the block itself is released.
            Marshal.DestroyStructure(filePointer, typeof(TrustFile));
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>
    /// Starts a stdin watcher, activates loopback capture for the player's process ID, and writes
    /// each packet's bytes to stdout. Returns 4 if unsupported, 2 if the player exited, and 0 if
    /// stopped from stdin.
    /// </summary>
    private static int Capture(Process player)
    {
        // The raw stream bypasses Console text encoding, so the audio bytes go out unchanged.
        var stdout = Console.OpenStandardOutput();

        using (var stop = new ManualResetEvent(false))
        using (var ready = new AutoResetEvent(false))
        {
            // Any byte or end of stream on stdin sets stop; the thread may outlive the using
            // block, hence the ObjectDisposedException guard.
            var control = new Thread(() => {
                try { Console.OpenStandardInput().ReadByte(); } catch (IOException) { }
                try { stop.Set(); } catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            // Starting before activation means an early stop request is remembered by the
            // manual-reset event and ends the loop at once.
            control.Start();

            var audioClient = Activate(player.Id);
            if (audioClient == null)
            {
                return UnsupportedExitCode;
            }
            IAudioCaptureClient capture = null;
            try
            {
                // Tag 1 is PCM; 2 channels * 16 bits gives BlockAlign 4 and ByteRate 192000;
                // ExtraSize stays 0.
                var format = new WaveFormat {
                    Tag = 1,
                    Channels = 2,
                    Rate = SampleRate,
                    ByteRate = SampleRate * FrameBytes,
                    BlockAlign = FrameBytes,
                    Bits = 16
                };
                // A failure here throws through Check; the finally blocks below still release the
                // COM objects, and Main maps the exception to 3.
                Check(audioClient.Initialize(
                    0,
                    CaptureFlags,
                    0,
                    0,
                    ref format,
                    IntPtr.Zero));
                var serviceId = CaptureClientId;
                object service;
                Check(audioClient.GetService(ref serviceId, out service));
                capture = (IAudioCaptureClient)service;
                // The audio engine signals ready when data arrives; the auto-reset event rearms
                // after each wait.
                Check(audioClient.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle()));
                Check(audioClient.Start());
                try
                {
                    // The marker goes to stderr so stdout carries only audio bytes.
                    Console.Error.WriteLine("READY");
                    // WaitAny returns the lowest signaled index, so stop takes priority over
                    // ready.
                    var signals = new WaitHandle[] { stop, ready };
                    // The buffer grows on demand and is reused between packets.
                    var packet = new byte[0];
                    // The 250 ms wait timeout bounds how long it takes to notice that the player
                    // exited.
                    while (!player.HasExited)
                    {
                        var signal = WaitHandle.WaitAny(signals, 250);
                        if (signal == WaitHandle.WaitTimeout)
                        {
                            continue;
                        }
                        if (signal == 0)
                        {
                            break;
                        }

                        uint frames;
                        Check(capture.GetNextPacketSize(out frames));
                        // Drains every queued packet per signal, rechecking stop between packets.
                        while (frames != 0 && !stop.WaitOne(0))
                        {
                            IntPtr buffer;
                            uint flags;
                            ulong position;
                            ulong time;
                            Check(capture.GetBuffer(
                                out buffer,
                                out frames,
                                out flags,
                                out position,
                                out time));
                            // Checked arithmetic; for example, 480 frames become 1920 bytes.
                            var bytes = checked((int)frames * FrameBytes);
                            try
                            {
                                if (packet.Length < bytes)
                                {
                                    packet = new byte[bytes];
                                }
                                // When this flag bit is set, the packet is written as zeros
                                // instead of being read from the buffer.
                                if ((flags & 0x00000002) != 0)
                                {
                                    Array.Clear(packet, 0, bytes);
                                }
                                else
                                {
                                    Marshal.Copy(buffer, packet, 0, bytes);
                                }
                            }
                            finally
                            {
                                // Releasing in finally returns the buffer even if the copy throws,
                                // using the frame count GetBuffer reported.
                                Check(capture.ReleaseBuffer(frames));
                            }
                            // Data is copied first, so the buffer is released before a possibly
                            // blocking stdout write.
                            stdout.Write(packet, 0, bytes);
                            Check(capture.GetNextPacketSize(out frames));
                        }
                    }
                }
                finally
                {
                    // The stream is stopped even when the loop throws.
                    audioClient.Stop();
                }
                return player.HasExited ? 2 : 0;
            }
            finally
            {
                // The capture client is released before the audio client that created it.
                if (capture != null)
                {
                    Marshal.ReleaseComObject(capture);
                }
                Marshal.ReleaseComObject(audioClient);
            }
        }
    }

    /// <summary>
    /// Native PROPVARIANT holding a blob: the type at offset 0, the byte count at 8 and the data
    /// pointer at 16, 24 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct ActivationBlob
    {
        [FieldOffset(0)] public ushort VariantType;
        [FieldOffset(8)] public uint Size;
        [FieldOffset(16)] public IntPtr Data;
    }

    [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        string device,
        ref Guid iid,
        ref ActivationBlob activation,
        IActivationHandler handler,
        out IActivationOperation operation);

    /// <summary>
    /// Pack = 2 gives the 18-byte layout WAVEFORMATEX uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort Tag;
        public ushort Channels;
        public uint Rate;
        public uint ByteRate;
        public ushort BlockAlign;
        public ushort Bits;
        public ushort ExtraSize;
    }

    /// <summary>
    /// Callback object for activation; IAgileObject allows it to be called from any thread. It
    /// stores the outcome and client, then sets Completed.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class ActivationHandler : IActivationHandler, IAgileObject
    {
        public readonly ManualResetEvent Completed = new ManualResetEvent(false);
        public int Result;
        public object AudioClient;

        public int ActivateCompleted(object operation)
        {
            try
            {
                // The call's own status and the activation HRESULT are separate; a failing call
                // status overrides Result.
                var status = ((IActivationOperation)operation).GetActivateResult(
                    out Result,
                    out AudioClient);
                if (status < 0)
                {
                    Result = status;
                }
            }
            catch (Exception error)
            {
                // An exception is turned into its HRESULT so Activate can report it through Check.
                Result = error.HResult;
            }
            finally
            {
                // Always signaled, so Activate's untimed WaitOne cannot hang on a failed callback.
                Completed.Set();
            }
            // Returns success to the caller regardless; the outcome travels through Result.
            return 0;
        }
    }

    [ComVisible(true)]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivationHandler
    {
        [PreserveSig]
        int ActivateCompleted(
            [MarshalAs(UnmanagedType.IUnknown)] object operation);
    }

    /// <summary>
    /// Marker interface with no methods.
    /// </summary>
    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgileObject
    {
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivationOperation
    {
        [PreserveSig]
        int GetActivateResult(
            out int result,
            [MarshalAs(UnmanagedType.IUnknown)] out object client);
    }

    /// <summary>
    /// Method order mirrors the native vtable, so members Capture never calls must still stay in
    /// place.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig]
        int Initialize(
            int mode,
            uint flags,
            long duration,
            long periodicity,
            ref WaveFormat format,
            IntPtr session);

        [PreserveSig]
        int GetBufferSize(out uint frames);

        [PreserveSig]
        int GetStreamLatency(out long latency);

        [PreserveSig]
        int GetCurrentPadding(out uint frames);

        [PreserveSig]
        int IsFormatSupported(int mode, IntPtr format, IntPtr closest);

        [PreserveSig]
        int GetMixFormat(out IntPtr format);

        [PreserveSig]
        int GetDevicePeriod(out long defaultPeriod, out long minimum);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(IntPtr signal);

        [PreserveSig]
        int GetService(
            ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    /// <summary>
    /// Same rule: methods must keep their native vtable order.
    /// </summary>
    [ComImport]
    [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig]
        int GetBuffer(
            out IntPtr buffer,
            out uint frames,
            out uint flags,
            out ulong position,
            out ulong time);

        [PreserveSig]
        int ReleaseBuffer(uint frames);

        [PreserveSig]
        int GetNextPacketSize(out uint frames);
    }

    /// <summary>
    /// Builds the 12-byte loopback parameter block, starts asynchronous activation, waits for the
    /// handler, and returns the client or null if the feature is unavailable.
    /// </summary>
    private static IAudioClient Activate(int processId)
    {
        var handler = new ActivationHandler();
        var parameters = Marshal.AllocHGlobal(12);
        try
        {
            const uint ActivationTypeProcessLoopback = 1;
            // The block holds the activation type, the target process ID, and a third field
            // written as 0.
            Marshal.WriteInt32(parameters, 0, (int)ActivationTypeProcessLoopback);
            Marshal.WriteInt32(parameters, 4, processId);
            Marshal.WriteInt32(parameters, 8, 0);
            var activation = new ActivationBlob
            {
                VariantType = 65, // VT_BLOB
                Size = 12,
                Data = parameters
            };
            var iid = AudioClientId;
            IActivationOperation operation;
            var activationResult = ActivateAudioInterfaceAsync(
                "VAD\\Process_Loopback",
                ref iid,
                ref activation,
                handler,
                out operation);
            // An unsupported result, either immediate or delivered later to the handler, becomes
            // null and then exit code 4.
            if (activationResult == NotImplemented || activationResult == NotSupported)
            {
                return null;
            }
            Check(activationResult);
            try
            {
                // Waits without a timeout; the handler's finally always sets the event.
                handler.Completed.WaitOne();
                if (handler.Result == NotImplemented || handler.Result == NotSupported)
                {
                    return null;
                }
                Check(handler.Result);
                return (IAudioClient)handler.AudioClient;
            }
            finally
            {
                // The operation object is released once its result has been taken.
                Marshal.ReleaseComObject(operation);
            }
        }
        finally
        {
            // Disposed only after the wait, so the callback has already set the event; the
            // parameter block is freed after activation finishes.
            handler.Completed.Dispose();
            Marshal.FreeHGlobal(parameters);
        }
    }

    /// <summary>
    /// Only negative HRESULTs throw; zero and positive success codes pass.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }
}
