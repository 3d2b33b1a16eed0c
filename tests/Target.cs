using System.Diagnostics;
using System.Globalization;

namespace ScanmemMcp.Tests;

/// <summary>
/// The tests' scan target, target.c, compiled once with cc and started for each test.
/// </summary>
internal sealed class Target : IDisposable
{
    private static readonly Lazy<string> Executable = new(Compile);

    private readonly Process process;

    public Target()
    {
        process = Process.Start(new ProcessStartInfo(Executable.Value)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;

        var fields = process.StandardOutput.ReadLine()!.Split(' ');
        Pid = int.Parse(fields[0]);
        Address = ulong.Parse(fields[1], NumberStyles.HexNumber);
    }

    public int Pid { get; }

    // The address of the program's int.
    public ulong Address { get; }

    // Sends a line ("p" or a new value) and returns the int's value that the program prints.
    public string Send(string line)
    {
        process.StandardInput.WriteLine(line);
        return process.StandardOutput.ReadLine()!;
    }

    // The end of its input ends the program.
    public void Dispose() => process.Dispose();

    private static string Compile()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "target");
        using var cc = Process.Start("cc", ["-o", output, Path.Combine(AppContext.BaseDirectory, "target.c")]);
        cc.WaitForExit();
        Assert.Equal(0, cc.ExitCode);
        return output;
    }
}
