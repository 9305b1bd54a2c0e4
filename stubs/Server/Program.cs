// Stands in for the TELRONEX web API: starts the in-memory server where --urls says (optional --seed file.json).
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5123 [--seed data.json]
// Test-only paths (never called by the client): POST /__test/plan {email, plan} sets an account's plan,
// POST /__test/paid {order} marks a checkout order paid, POST /__test/down {on} drops every other call while on (the
// server unreachable). Sign-up codes and WhatsApp QR addresses are printed on the console.
using Telronex.Server;

var seed = args.SkipWhile(a => a != "--seed").Skip(1).FirstOrDefault();
var builder = WebApplication.CreateBuilder(args.Where((a, i) => a != "--seed" && (i == 0 || args[i - 1] != "--seed")).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64 * 1024 * 1024);
var app = builder.Build();
app.UseWebSockets();
app.Use(async (http, next) => { if (Store.Down && !http.Request.Path.StartsWithSegments("/__test")) http.Abort(); else await next(); });

if (seed is not null) Store.Seed(seed);
Auth.Map();
AccountRoutes.Map();
Chat.Map();
Panel.Map();
Crm.Map();
Connectors.Map();
Billing.Map();
Meetings.Map();
Misc.Map();
Brain.Map();

app.MapPost("/assistant/chat/stream", Chat.StreamAsync);
app.Map("/ws/voice/{token}", Live.VoiceAsync);
app.Map("/ws/screen/{token}", Live.ScreenAsync);
app.Map("/{**path}", Routes.Dispatch);
app.Run();
