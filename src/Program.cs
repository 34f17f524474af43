using DefaultNamespace;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddMcpServer().WithStdioServerTransport().WithTools<SpreadsheetTools>()
    // The SDK hides the message of any exception but McpException: pass the spreadsheet library's on to the client.
    .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, token) =>
    {
        try { return await next(context, token); }
        catch (Exception e) when (e is not McpException and not OperationCanceledException)
        {
            throw new McpException(e.Message, e);
        }
    }));
await builder.Build().RunAsync();
