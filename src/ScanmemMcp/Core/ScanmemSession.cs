using System.Runtime.InteropServices;

namespace ScanmemMcp.Core;

/// <summary>
/// The scanner of this process: libscanmem itself (Debian package scanmem), called through
/// P/Invoke, which keeps the target and the matches in its globals. Commands go through
/// sm_execcommand. scanmem's own list, dump and help commands print to stdout, which is the
/// JSON-RPC stream, so they are never sent: the matches are read from sm_globals instead.
/// </summary>
public static class ScanmemSession
{
    private const string Library = "/usr/lib/scanmem/libscanmem.so.1";

    // Offsets into globals_t on 64-bit Linux.
    private const int TargetOffset = 4;
    private const int MatchesOffset = 8;
    private const int DebugOffset = 74;

    private const int MaxReadLength = 65536;

    // One command at a time: a scan reallocates the matches that ListMatches walks. StopScan and
    // the counters stay outside, so they answer while a scan runs.
    private static readonly object Gate = new();

    private static readonly IntPtr Globals;

    static ScanmemSession()
    {
        Globals = NativeLibrary.GetExport(NativeLibrary.Load(Library), "sm_globals");
        sm_set_backend();

        // With options.debug set, sm_init installs no signal handlers of its own, so .NET still
        // turns a null dereference into an exception instead of scanmem ending the process.
        Marshal.WriteInt16(Globals, DebugOffset, 1);
        var initialised = sm_init();
        Marshal.WriteInt16(Globals, DebugOffset, 0);

        if (!initialised)
        {
            throw new InvalidOperationException("libscanmem could not be initialised.");
        }
    }

    // libscanmem clears its target when the process's maps can no longer be read.
    public static int AttachedPid => Marshal.ReadInt32(Globals, TargetOffset);

    public static bool IsAttached => AttachedPid != 0;

    public static bool Attach(int pid) => Execute($"pid {pid}");

    public static void Detach()
    {
        lock (Gate)
        {
            // Without a target, reset only drops the matches and the regions.
            Marshal.WriteInt32(Globals, TargetOffset, 0);
            Execute("reset");
        }
    }

    public static ulong GetMatchCount() => sm_get_num_matches();

    public static double GetScanProgress() => sm_get_scan_progress();

    // A scan clears the flag when it starts, so a late stop does not reach the next scan.
    public static void StopScan() => sm_set_stop_flag(true);

    public static bool FirstScan(ScanDataType type, ScanMatchType match, string? value)
    {
        lock (Gate)
        {
            return Execute("reset") && Scan(type, match, value, "snapshot");
        }
    }

    public static bool NextScan(ScanDataType type, ScanMatchType match, string? value) =>
        Scan(type, match, value, "update");

    public static List<ScanMatch> ListMatches(int max)
    {
        var matches = new List<ScanMatch>();

        lock (Gate)
        {
            var array = Marshal.ReadIntPtr(Globals, MatchesOffset);

            if (array == IntPtr.Zero)
            {
                return matches;
            }

            // Two size_t, then swaths of {first byte's address, byte count, 4 bytes a byte}, up to
            // one whose address is null. A byte is a match when its match_info is not 0.
            var swath = array + 16;

            while (matches.Count < max)
            {
                var first = (ulong)Marshal.ReadInt64(swath);

                if (first == 0)
                {
                    break;
                }

                var count = Marshal.ReadInt64(swath, 8);

                for (long i = 0; i < count && matches.Count < max; i++)
                {
                    var info = (ushort)Marshal.ReadInt16(swath + (nint)(16 + i * 4 + 2));

                    if (info != 0)
                    {
                        matches.Add(new ScanMatch(first + (ulong)i, (MatchFlags)info));
                    }
                }

                swath += (nint)(16 + count * 4);
            }
        }

        return matches;
    }

    // scanmem's write refuses the Any types.
    public static bool SetValue(ulong address, ScanDataType type, string value) =>
        Execute($"write {type} {address:x} {value}");

    public static byte[]? ReadMemory(ulong address, int length)
    {
        if (length is < 1 or > MaxReadLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Length must be from 1 to {MaxReadLength}.");
        }

        var buffer = new byte[length];

        lock (Gate)
        {
            return sm_read_array(AttachedPid, address, buffer, (nuint)length) ? buffer : null;
        }
    }

    public static void Reset() => Execute("reset");

    private static bool Scan(ScanDataType type, ScanMatchType match, string? value, string any)
    {
        // Each operator without a value is another comparison, so one that needs a value is never
        // sent bare, and a value given to one that takes none is left out.
        var command = match switch
        {
            ScanMatchType.Any => any,
            ScanMatchType.NotChanged => "=",
            ScanMatchType.Changed => "!=",
            ScanMatchType.Increased => "+",
            ScanMatchType.Decreased => "-",
            _ when string.IsNullOrWhiteSpace(value) => throw new ArgumentException($"{match} needs a value."),
            ScanMatchType.EqualTo => $"= {value}",
            ScanMatchType.NotEqualTo => $"!= {value}",
            ScanMatchType.GreaterThan => $"> {value}",
            ScanMatchType.LessThan => $"< {value}",
            ScanMatchType.IncreasedBy => $"+ {value}",
            ScanMatchType.DecreasedBy => $"- {value}",
            _ => throw new ArgumentOutOfRangeException(nameof(match), match, null),
        };

        lock (Gate)
        {
            return Execute($"option scan_data_type {type}") && Execute(command);
        }
    }

    private static bool Execute(string command)
    {
        lock (Gate)
        {
            return sm_execcommand(Globals, command);
        }
    }

    [DllImport(Library)]
    private static extern void sm_set_backend();

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool sm_init();

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool sm_execcommand(IntPtr vars, [MarshalAs(UnmanagedType.LPUTF8Str)] string commandline);

    [DllImport(Library)]
    private static extern ulong sm_get_num_matches();

    [DllImport(Library)]
    private static extern double sm_get_scan_progress();

    [DllImport(Library)]
    private static extern void sm_set_stop_flag([MarshalAs(UnmanagedType.U1)] bool stopFlag);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool sm_read_array(int target, ulong address, byte[] buffer, nuint length);
}
