// Stand-in for the vendor's HTTP server, so AiTrader's account, sync, market-data, news, copy-trading
// and AI jobs run on this machine:
//   dotnet run --project stubs/AiTraderServer -- --urls http://127.0.0.1:5080
// appsettings.json's Auth.BaseUrl then points at http://127.0.0.1:5080. SMS codes are written here.
await AiTraderServer.AiTraderServerHost.Build(args).RunAsync();
