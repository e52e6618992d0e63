// Stand-in for NortaVan's backend and the outside services the app calls: one in-memory
// ASP.NET Core app, seeded at start from seed.json. See README.
using NortaVan.Server;

var app = ServerApp.Build(args);
app.Run();
