// Stand-in for EmojiTyping's backend (service.example, license-server.example, pricing.example and
// app-backend.example), which can't be had here. It serves, on this machine only, the paths and fields
// that src/ uses, under the paths those addresses have:
// - the trial start (/api/trial/check, /sync): kept in memory per device fingerprint, the earliest synced wins;
//   the licence calls (/api/trial/activate, /license/sync, /license/restore) keep their built-in addresses,
//   so no licence is ever confirmed here;
// - billing (/api/payment/create-order, /api/payment/query-status): every order stays pending, unless a
//   test has set it paid with POST /test/paid/{orderId};
// - prices (/api/trial/prices/current): the "Prices" section of appsettings.json;
// - feedback (/api/trial/feedback/submit): kept in memory, listed by GET /test/feedback;
// - the version file (/version.json, and its backup /api/version.json): version.json in this folder, with a
//   downloadUrl on this stand-in, where a small text file stands in for the release (/download/...).
// Start: dotnet run --project stubs/BackendServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var trialStarts = new ConcurrentDictionary<string, DateTimeOffset>();
var paid = new ConcurrentDictionary<string, string>();
var feedback = new ConcurrentQueue<Feedback>();

// CloudTrialResponse reads the name as written, so no camel case here.
app.MapGet("/api/trial/check", (string deviceFingerprint) => Results.Json(new
{
    TrialStartTime = trialStarts.TryGetValue(deviceFingerprint, out var start) ? start.UtcDateTime.ToString("O") : null
}, new JsonSerializerOptions()));
app.MapPost("/api/trial/sync", (TrialSync sync) =>
{
    trialStarts.AddOrUpdate(sync.DeviceFingerprint, sync.TrialStartTime, (_, stored) => stored < sync.TrialStartTime ? stored : sync.TrialStartTime);
    return Results.Json(new { success = true });
});

app.MapPost("/api/payment/create-order", (OrderRequest order) =>
{
    var orderId = "SO" + Guid.NewGuid().ToString("N")[..16];
    var qrCodeUrl = $"stand-in-pay://{order.ProductType}?orderId={orderId}&amount={order.Price}&device={order.DeviceFingerprint}";
    return Results.Json(new { success = true, data = new { orderId, qrCodeUrl, amount = order.Price, expiresAt = DateTime.Now.AddMinutes(10).ToString("O") } });
});
app.MapPost("/api/payment/query-status", (StatusRequest query) => paid.TryGetValue(query.OrderId, out var code)
    ? Results.Json(new { success = true, data = new { status = "paid", activationCode = code } })
    : Results.Json(new { success = true, data = new { status = "pending" } }));
app.MapPost("/test/paid/{orderId}", (string orderId) => paid[orderId] = "STAND-IN-" + orderId);

app.MapGet("/api/trial/prices/current", (IConfiguration config) => Results.Json(new { success = true, data = config.GetSection("Prices").Get<Prices>() }));

app.MapPost("/api/trial/feedback/submit", (Feedback item) =>
{
    if (string.IsNullOrWhiteSpace(item.Content)) return Results.Json(new { success = false, message = "No content" }, statusCode: 400);
    feedback.Enqueue(item);
    return Results.Json(new { success = true });
});
app.MapGet("/test/feedback", () => feedback);

var versionFile = Path.Combine(AppContext.BaseDirectory, "version.json");
IResult VersionFile(HttpRequest request)
{
    var version = JsonNode.Parse(File.ReadAllText(versionFile))!;
    version["downloadUrl"] = $"{request.Scheme}://{request.Host}/download/EmojiTyping_{version["version"]}_stand-in.txt";
    return Results.Text(version.ToJsonString(), "application/json");
}
app.MapGet("/version.json", VersionFile);
app.MapGet("/api/version.json", VersionFile);
app.MapGet("/download/{fileName}", (string fileName) =>
    Results.Bytes(System.Text.Encoding.UTF8.GetBytes($"{fileName}: a stand-in release from stubs/BackendServer, not an installer.\n"), "text/plain"));

app.Run();

record TrialSync(string DeviceFingerprint, DateTimeOffset TrialStartTime);
record OrderRequest(string ProductType, decimal Price, string? DeviceFingerprint);
record StatusRequest(string OrderId);
record Prices(decimal OriginalPrice, decimal CurrentPrice, string Currency, int DiscountPercentage, bool IsOnSale, string SaleEndDate, string Description);
record Feedback(string Id, string Type, string? Content, string? Contact, string? DeviceFingerprint, string AppVersion, bool IsActivated, string SubmitTime);
