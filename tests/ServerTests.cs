/*
 * Starts the built server as a child process over stdio, lists its tools, then calls one with a
 * format it cannot save, checking that the tool's own error text reaches the client.
 */
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace SpreadsheetMcp.Tests;

// The server as a client starts it, over stdio.
public class ServerTests
{
    [Fact]
    public async Task Server_ListsTheToolsAndPassesAToolsErrorOn()
    {
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = new[] { Path.Combine(AppContext.BaseDirectory, "SpreadsheetMcp.dll") }
        }));

        var tools = await client.ListToolsAsync();
        // Program's call-tool filter turns the failure into an McpException, so the client sees
        // the message from GetSaveFormat rather than a generic one.
        var result = await client.CallToolAsync("convert_spreadsheet_file", new Dictionary<string, object>
            { ["inputPaths"] = new[] { "a.xlsx" }, ["outputPath"] = Path.GetTempPath(), ["outputFormat"] = "pdf" });

        Assert.Equal(16, tools.Count);
        Assert.Contains(tools, t => t.Name == "watermark_spreadsheet_file");
        Assert.True(result.IsError);
        Assert.Contains("Cannot save in the format 'pdf'", ((TextContentBlock)result.Content[0]).Text);
    }
}
