// Stand-in for the MetaTrader 5 terminal's MCP server, so AiTrader's MT5 code runs without MT5:
//   dotnet run --project stubs/Mt5McpServer -- --urls http://127.0.0.1:22346 --key <key> [--data-folder <dir>]
// The program's mcp.json then points at endpoint http://127.0.0.1:22346/mcp with the same key.
await Mt5McpServer.Mt5McpServerHost.Build(args).RunAsync();
