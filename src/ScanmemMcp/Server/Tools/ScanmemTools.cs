/*
 * Exposes a process memory scanner to MCP clients as tools that attach to a process, run a first
 * scan and narrowing scans, list matches, write values, read raw memory and reset. Each tool is a
 * thin wrapper over the static ScanmemSession, which holds the state shared across calls, so the
 * expected order is attach_process, then first_scan, then next_scan as often as needed, then
 * list_matches or set_value. Scans run on the thread pool, and request cancellation is turned into
 * a call to ScanmemSession.StopScan. Every tool catches exceptions and returns a text reply
 * instead of throwing, and the private helpers parse enum names, hex addresses and format hex
 * dumps.
 */
using System.ComponentModel;
using System.Text;

using ModelContextProtocol.Server;

using ScanmemMcp.Core;

namespace ScanmemMcp.Server.Tools;

/// <summary>
/// The attribute lets the assembly scan in Program.cs register every marked method below as a tool,
/// and the descriptions refer to those tools by snake_case names such as attach_process.
/// </summary>
[McpServerToolType]
public static class ScanmemTools
{
    [McpServerTool]
    [Description("Attaches the memory scanner to a running process. Must be called before any scan or memory operation.")]
    public static string AttachProcess(
        [Description("PID of the target process.")] int pid)
    {
        try
        {
            // A false result becomes a hint about process existence and ptrace privileges, not an
            // exception.
            return ScanmemSession.Attach(pid)
                ? $"Attached to PID {pid}."
                : $"Failed to attach to PID {pid}. Ensure the process exists and you have " +
                  "sufficient privileges (may require root or CAP_SYS_PTRACE).";
        }
        catch (Exception ex)
        {
            // The exception text goes back as an ordinary reply, so the client sees the cause
            // instead of a protocol-level error.
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Detaches from the currently attached process and releases the ptrace hold.")]
    public static string DetachProcess()
    {
        try
        {
            // Checking first lets the reply tell a no-op apart from a real detach.
            if (!ScanmemSession.IsAttached)
            {
                return "No process is currently attached.";
            }

            ScanmemSession.Detach();
            return "Detached.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Returns the current scanner state: attached process, match count, and scan progress.")]
    public static string GetStatus()
    {
        try
        {
            if (!ScanmemSession.IsAttached)
            {
                return "Not attached to any process.";
            }

            var matches = ScanmemSession.GetMatchCount();
            var progress = ScanmemSession.GetScanProgress();
            // N0 and P0 are culture-dependent, e.g. 12345 matches and 0.42 progress read "12,345"
            // and "42%" in en-US.
            return $"Attached to PID {ScanmemSession.AttachedPid}. Matches: {matches:N0}. Scan progress: {progress:P0}.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Scans all memory regions of the attached process and returns addresses matching the given condition. Use next_scan afterwards to narrow down results.")]
    public static async Task<string> FirstScan(
        [Description("Data type to scan for. One of: AnyNumber, AnyInteger, AnyFloat, Integer8, Integer16, Integer32, Integer64, Float32, Float64.")] string dataType,
        [Description("Comparison operator. One of: Any, EqualTo, NotEqualTo, GreaterThan, LessThan, Changed, NotChanged, Increased, Decreased, IncreasedBy, DecreasedBy.")] string matchType,
        [Description("Value to compare against. Omit for operators that do not require a value (Any, Changed, NotChanged, Increased, Decreased).")] string? value = null,
        CancellationToken ct = default)
    {
        try
        {
            if (!ScanmemSession.IsAttached)
            {
                return "No process is attached. Call attach_process first.";
            }

            // The parse helper's message already lists the valid names, so it is returned
            // unchanged.
            if (!TryParseEnum<ScanDataType>(dataType, out var dt, out var dtError))
            {
                return dtError;
            }

            if (!TryParseEnum<ScanMatchType>(matchType, out var mt, out var mtError))
            {
                return mtError;
            }

            // The registration calls StopScan when the client cancels, and disposing it on return
            // stops a late cancellation from reaching a later scan.
            using var _ = ct.Register(() => ScanmemSession.StopScan());

            // CancellationToken.None keeps the task from being dropped before it starts, so the
            // blocking scan always returns normally and cancellation works only through StopScan.
            var result = await Task.Run(() => ScanmemSession.FirstScan(dt, mt, value), CancellationToken.None);

            // Checked before the result, so a scan halted by the token is reported as cancelled
            // rather than failed.
            if (ct.IsCancellationRequested)
            {
                return "Scan cancelled.";
            }

            if (!result)
            {
                return "Scan failed or was interrupted.";
            }

            // Read after the scan so the count reflects the new match list.
            var count = ScanmemSession.GetMatchCount();
            return $"First scan complete. Matches found: {count:N0}.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Filters the existing match list by re-reading each candidate and applying a new comparison. Call repeatedly until the match count is small enough to inspect.")]
    public static async Task<string> NextScan(
        [Description("Data type to filter by.")] string dataType,
        [Description("Comparison operator.")] string matchType,
        [Description("Value to compare against. Omit where not required.")] string? value = null,
        CancellationToken ct = default)
    {
        try
        {
            if (!ScanmemSession.IsAttached)
            {
                return "No process is attached. Call attach_process first.";
            }

            if (!TryParseEnum<ScanDataType>(dataType, out var dt, out var dtError))
            {
                return dtError;
            }

            if (!TryParseEnum<ScanMatchType>(matchType, out var mt, out var mtError))
            {
                return mtError;
            }

            using var _ = ct.Register(() => ScanmemSession.StopScan());

            // Same pattern as FirstScan, but narrows the existing list instead of building a new
            // one.
            var result = await Task.Run(() => ScanmemSession.NextScan(dt, mt, value), CancellationToken.None);

            if (ct.IsCancellationRequested)
            {
                return "Scan cancelled.";
            }

            if (!result)
            {
                return "Scan failed or was interrupted.";
            }

            var count = ScanmemSession.GetMatchCount();
            return $"Scan complete. Matches remaining: {count:N0}.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Returns a list of current match candidate addresses and their compatible data types. Use get_status to check the total count before listing.")]
    public static string ListMatches(
        [Description("Maximum number of matches to return. Defaults to 50.")] int maxResults = 50)
    {
        try
        {
            var matches = ScanmemSession.ListMatches(maxResults);

            // An empty list returns early and skips the total count call.
            if (matches.Count == 0)
            {
                return "No matches.";
            }

            // The total can exceed the listed count, e.g. "Showing 50 of 1,234 match(es)".
            var total = ScanmemSession.GetMatchCount();
            var sb = new StringBuilder();
            sb.AppendLine($"Showing {matches.Count} of {total:N0} match(es):");

            foreach (var m in matches)
            {
                // Addresses are printed unpadded in hex, and flags use their default string form.
                sb.AppendLine($"  0x{m.Address:X}  [{m.Flags}]");
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Writes a typed value to the specified address in the attached process.")]
    public static string SetValue(
        [Description("Memory address to write to, as a hexadecimal string (e.g. '0x7fff1234abcd').")] string address,
        [Description("Data type of the value to write. One of: Integer8, Integer16, Integer32, Integer64, Float32, Float64.")] string dataType,
        [Description("Value to write, as a string (e.g. '100', '3.14').")] string value)
    {
        try
        {
            if (!TryParseAddress(address, out var addr))
            {
                return $"Invalid address: {address}.";
            }

            if (!TryParseEnum<ScanDataType>(dataType, out var dt, out var dtError))
            {
                return dtError;
            }

            // The raw value string is passed along with the parsed type, and the reply echoes
            // dataType exactly as the caller typed it.
            var result = ScanmemSession.SetValue(addr, dt, value);
            return result
                ? $"Wrote {value} ({dataType}) to 0x{addr:X}."
                : "Write failed. The address may no longer be valid or the process may have exited.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Reads a contiguous block of memory from the attached process and returns it as a hex dump. Maximum read size is 65536 bytes.")]
    public static string ReadMemory(
        [Description("Start address of the region to read, as a hexadecimal string (e.g. '0x7fff1234abcd').")] string address,
        [Description("Number of bytes to read (1–65536).")] int length)
    {
        try
        {
            if (!TryParseAddress(address, out var addr))
            {
                return $"Invalid address: {address}.";
            }

            var bytes = ScanmemSession.ReadMemory(addr, length);

            // Null is the failure signal from the session, reported as an unmapped or unreadable
            // range.
            if (bytes is null)
            {
                return "Read failed. The address range may not be mapped or readable.";
            }

            return FormatHexDump(addr, bytes);
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Clears all current match candidates so a new first_scan can be started.")]
    public static string Reset()
    {
        try
        {
            ScanmemSession.Reset();
            return "Scan state reset.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static bool TryParseEnum<T>(string value, out T result, out string error)
        where T : struct, Enum
    {
        // Matching ignores case, and Enum.TryParse also accepts numeric strings such as "2".
        if (Enum.TryParse(value, ignoreCase: true, out result))
        {
            // Callers read the error only when false is returned, so success sets it empty.
            error = string.Empty;
            return true;
        }

        result = default;
        error = $"Unknown {typeof(T).Name} value: '{value}'. Valid values: {string.Join(", ", Enum.GetNames<T>())}.";
        return false;
    }

    private static bool TryParseAddress(string address, out ulong result)
    {
        // Working on a span strips the prefix without allocating a substring.
        var span = address.AsSpan();

        // HexNumber does not accept a "0x" prefix, so it is removed first, e.g. "0x1A" becomes
        // "1A" and parses as 26.
        if (span.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            span = span[2..];
        }

        // Empty input and values longer than 16 hex digits fail to parse.
        return ulong.TryParse(span, System.Globalization.NumberStyles.HexNumber, null, out result);
    }

    private static string FormatHexDump(ulong baseAddress, byte[] data)
    {
        // This is only a starting capacity of roughly 80 chars per 16-byte row, e.g. 100 bytes
        // gives 6*80+80 = 560; the builder grows if needed.
        var sb = new StringBuilder(data.Length / 16 * 80 + 80);

        for (var i = 0; i < data.Length; i += 16)
        {
            // Each row begins with its address padded to 16 hex digits, e.g. base 0x1000 with i =
            // 32 gives 0x0000000000001020.
            sb.Append($"0x{baseAddress + (ulong)i:X16}  ");

            // Only the last row can be short, e.g. 100 bytes ends with a row at i = 96 holding 4
            // bytes.
            var chunkLen = Math.Min(16, data.Length - i);

            for (var j = 0; j < chunkLen; j++)
            {
                sb.Append($"{data[i + j]:X2} ");
            }

            if (chunkLen < 16)
            {
                // Each missing byte is padded with 3 spaces to keep the ASCII column aligned, e.g.
                // 4 bytes add 36 spaces.
                sb.Append(new string(' ', (16 - chunkLen) * 3));
            }

            sb.Append(' ');

            for (var j = 0; j < chunkLen; j++)
            {
                var c = (char)data[i + j];
                // Only printable ASCII from 0x20 to 0x7E is shown, and every other byte appears as
                // a dot.
                sb.Append(c >= 0x20 && c <= 0x7E ? c : '.');
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }
}
