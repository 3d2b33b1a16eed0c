/*
 * Exercises each tool end to end through the static scanner session over the real libscanmem,
 * against a freshly started Target program. xUnit builds a new instance, and so a new target
 * process, for each test. The assertions compare the tools' exact reply strings, so changing a
 * message's wording breaks these tests.
 */
using ScanmemMcp.Server.Tools;

// The scanner's session is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanmemMcp.Tests;

/// <summary>
/// Drives the tools as the server joins them, over the real libscanmem, against the tests' own
/// target program.
/// </summary>
public sealed class ScanmemToolsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own target, whose int still holds the value the program starts with.
    /// </summary>
    private readonly Target target = new();

    public void Dispose()
    {
        // Detaching before the target ends means the next test does not inherit this test's target
        // or matches.
        ScanmemTools.DetachProcess();
        target.Dispose();
    }

    [Fact]
    public void AttachReportsThePidAndDetachEndsIt()
    {
        Assert.Equal($"Attached to PID {target.Pid}.", ScanmemTools.AttachProcess(target.Pid));
        // A fresh attach holds no matches yet, so the status reads 0.
        Assert.StartsWith($"Attached to PID {target.Pid}. Matches: 0.", ScanmemTools.GetStatus());
        Assert.Equal("Detached.", ScanmemTools.DetachProcess());
        Assert.Equal("Not attached to any process.", ScanmemTools.GetStatus());
    }

    [Fact]
    public async Task ScansNarrowToTheProgramsIntAndResetDropsThem()
    {
        ScanmemTools.AttachProcess(target.Pid);
        // Other places in the target may also hold 1234567, so only the start of the reply is
        // checked, not the count.
        Assert.StartsWith("First scan complete.", await ScanmemTools.FirstScan("Integer32", "EqualTo", "1234567"));

        // Changing the program's int means the next scan for 7654321 keeps just its address; the
        // lowercase names show type and match names are accepted in any case.
        target.Send("7654321");
        Assert.Equal("Scan complete. Matches remaining: 1.", await ScanmemTools.NextScan("integer32", "equalto", "7654321"));
        // 7654321 fits both unsigned and signed 32 bits, so the match keeps the U32 and S32 flags;
        // the address is printed in uppercase hex.
        Assert.Equal($"Showing 1 of 1 match(es):\n  0x{target.Address:X}  [U32, S32]\n", ScanmemTools.ListMatches());
        Assert.Contains("Matches: 1.", ScanmemTools.GetStatus());

        Assert.Equal("Scan state reset.", ScanmemTools.Reset());
        Assert.Equal("No matches.", ScanmemTools.ListMatches());
    }

    [Fact]
    public void SetValueChangesTheProgramsIntAndReadMemoryShowsIt()
    {
        ScanmemTools.AttachProcess(target.Pid);
        var address = $"0x{target.Address:x}";

        // The write goes into the program's own int, which the program prints back when sent p.
        Assert.Equal($"Wrote 42 (Integer32) to 0x{target.Address:X}.", ScanmemTools.SetValue(address, "Integer32", "42"));
        Assert.Equal("42", target.Send("p"));
        // 42 is 0x2A, stored lowest byte first, so the four bytes read back as 2A 00 00 00 after
        // the 16-digit address.
        Assert.StartsWith($"0x{target.Address:X16}  2A 00 00 00 ", ScanmemTools.ReadMemory(address, 4));
    }

    [Fact]
    public async Task CancelledScanAnswersScanCancelled()
    {
        ScanmemTools.AttachProcess(target.Pid);
        // A token that is already cancelled makes the first scan answer with the cancelled
        // message.
        Assert.Equal("Scan cancelled.", await ScanmemTools.FirstScan("AnyNumber", "Any", null, new CancellationToken(true)));
    }

    [Fact]
    public async Task WithoutAProcessToolsSaySo()
    {
        // int.MaxValue is above any PID Linux hands out, so the attach fails and every tool below
        // finds no target.
        Assert.StartsWith("Failed to attach to PID 2147483647.", ScanmemTools.AttachProcess(int.MaxValue));
        Assert.Equal("Not attached to any process.", ScanmemTools.GetStatus());
        Assert.Equal("No process is currently attached.", ScanmemTools.DetachProcess());
        Assert.Equal("No process is attached. Call attach_process first.", await ScanmemTools.FirstScan("Integer32", "Any"));
        Assert.Equal("No process is attached. Call attach_process first.", await ScanmemTools.NextScan("Integer32", "Any"));
        // The target is still running, but with nothing attached the read of its int fails.
        Assert.StartsWith("Read failed.", ScanmemTools.ReadMemory($"0x{target.Address:x}", 4));
    }

    [Fact]
    public async Task BadArgumentsAreRefused()
    {
        ScanmemTools.AttachProcess(target.Pid);
        var address = $"0x{target.Address:x}";

        Assert.StartsWith("Unknown ScanDataType value: 'Int99'.", await ScanmemTools.FirstScan("Int99", "EqualTo", "1"));
        Assert.StartsWith("Unknown ScanMatchType value: 'Equals'.", await ScanmemTools.NextScan("Integer32", "Equals", "1"));
        Assert.Equal("Error: EqualTo needs a value.", await ScanmemTools.FirstScan("Integer32", "EqualTo"));

        // Sent with its value, Changed would become NotEqualTo, which a first scan allows.
        Assert.Equal("Scan failed or was interrupted.", await ScanmemTools.FirstScan("Integer32", "Changed", "5"));

        Assert.Equal("Invalid address: 0xZZ.", ScanmemTools.SetValue("0xZZ", "Integer32", "1"));
        // The address is valid, but writing with an Any type is refused.
        Assert.StartsWith("Write failed.", ScanmemTools.SetValue(address, "AnyNumber", "1"));
        Assert.Equal("Invalid address: .", ScanmemTools.ReadMemory("", 4));
        // 65537 is one past the 65536-byte limit, so the length is refused.
        Assert.StartsWith("Error: Length must be from 1 to 65536.", ScanmemTools.ReadMemory(address, 65537));
    }
}
