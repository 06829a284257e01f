// Stand-in for the KeyHole server: start it with --urls http://127.0.0.1:8088 and the accounts
// (--accounts accounts.json, or --Accounts:0:Email ... --Accounts:0:Username ... --Accounts:0:Password ...).
KeyHoleServer.ServerApp.Create(args).Run();
