// Stands in for the MetaTrader 5 terminal's MCP server: an ASP.NET Core host serving MCP over
// Streamable HTTP at /mcp (ModelContextProtocol.AspNetCore), with sessions (Mcp-Session-Id) and a
// bearer key, answering the tools in Mt5Tools from one simulated account (Mt5Terminal).
using ModelContextProtocol.Protocol;

namespace Mt5McpServer;

public static class Mt5McpServerHost
{
    /// <summary>The address the program's MCP settings use by default.</summary>
    public const string DefaultUrls = "http://127.0.0.1:22346";

    /// <summary>Builds the server for tests and other in-process use; urls such as
    /// "http://127.0.0.1:0" pick a free port (read it from <c>app.Urls</c> after start).</summary>
    public static WebApplication Build(string urls, string key, string? dataFolder = null) =>
        Build(dataFolder is null
            ? ["--urls", urls, "--key", key]
            : ["--urls", urls, "--key", key, "--data-folder", dataFolder]);

    /// <summary>Builds the server from command-line arguments: --urls, --key (required) and
    /// --data-folder (the terminal data folder whose MQL5 folder it names).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrls);
        var key = builder.Configuration["key"];
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("the MCP key is required: --key <key>");
        var dataFolder = builder.Configuration["data-folder"] is { Length: > 0 } folder
            ? folder
            : Path.Combine(AppContext.BaseDirectory, "terminal");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var tools = new Mt5Tools(new Mt5Terminal(dataFolder));
        builder.Services.AddMcpServer(options =>
                options.ServerInfo = new Implementation { Name = "MT5 terminal stand-in", Version = "1.0" })
            .WithHttpTransport(options => options.Stateless = false)
            .WithListToolsHandler((_, _) => ValueTask.FromResult(tools.List()))
            .WithCallToolHandler((context, _) => ValueTask.FromResult(tools.Call(context.Params)));

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // Every request must carry the key as a bearer token.
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + key)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        app.MapMcp("/mcp");
        return app;
    }
}
