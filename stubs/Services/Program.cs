// Stand-in for the web services the plug-in calls: one small local HTTP server on 127.0.0.1.
// Usage: dotnet Services.dll <port>. Each service maps its own routes (one file each).
var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
app.MapGet("/", () => "JalteRo local services");
JalteRo.Services.Portal.Map(app);
JalteRo.Services.Geocoder.Map(app);
JalteRo.Services.Tiles.Map(app);
app.Run();
