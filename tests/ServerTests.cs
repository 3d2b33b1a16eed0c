/*
 * Runs the built server as a child process and talks JSON-RPC to it one line at a time over stdin
 * and stdout. After initialising, it checks the sorted tool names, then attaches to a Target and
 * runs a first scan through tools/call.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ScanmemMcp.Tests;

public class ServerTests
{
    [Fact]
    public void ServerListsItsNineToolsAndWritesOnlyJsonRpcToStdout()
    {
        using var target = new Target();
        using var server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ScanmemMcp.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;

        // Each line that the server writes must parse as JSON.
        JsonElement Request(string request)
        {
            server.StandardInput.WriteLine(request);
            return JsonDocument.Parse(server.StandardOutput.ReadLine()!).RootElement.GetProperty("result");
        }

        Request("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"tests","version":"1"}}}""");
        // The initialized notification has no id and gets no reply, so no line is read for it;
        // reading one would block.
        server.StandardInput.WriteLine("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");

        var tools = Request("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""").GetProperty("tools")
            .EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order();
        Assert.Equal(["attach_process", "detach_process", "first_scan", "get_status", "list_matches", "next_scan", "read_memory", "reset", "set_value"], tools);

        Request("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"attach_process","arguments":{"pid":""" + target.Pid + "}}}");
        var scan = Request("""{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"first_scan","arguments":{"dataType":"Integer32","matchType":"EqualTo","value":"1234567"}}}""");
        Assert.StartsWith("First scan complete.", scan.GetProperty("content")[0].GetProperty("text").GetString());

        server.StandardInput.Close();
        // Closing stdin ends the server, and an empty remainder shows it wrote nothing to stdout
        // besides its replies.
        Assert.Equal("", server.StandardOutput.ReadToEnd());
        server.WaitForExit();
    }
}
