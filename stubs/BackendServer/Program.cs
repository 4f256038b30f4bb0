// Stand-in for EmojiTyping's backend (service.example, license-server.example, pricing.example and
// app-backend.example), which can't be had here. It serves, on this machine only, the paths and fields
// that src/ uses, under the paths those addresses have:
// - trial and licence (/api/trial/check, /sync, /license/sync, /license/restore, /activate): always refuse;
// - billing (/api/payment/create-order, /api/payment/query-status): every order stays pending, unless a
//   test has set it paid with POST /test/paid/{orderId};
// - prices (/api/trial/prices/current): the "Prices" section of appsettings.json;
// - feedback (/api/trial/feedback/submit): kept in memory, listed by GET /test/feedback;
// - the version file (/version.json, and its backup /api/version.json): version.json in this folder.
// Start: dotnet run --project stubs/BackendServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var refused = new { success = false, message = "Refused by the stand-in" };
var paid = new ConcurrentDictionary<string, string>();
var feedback = new ConcurrentQueue<Feedback>();

// No trial start; CloudTrialResponse reads this name as written.
app.MapGet("/api/trial/check", () => Results.Text("""{"TrialStartTime":null}""", "application/json"));
app.MapPost("/api/trial/sync", () => Results.Json(refused, statusCode: 403));
app.MapPost("/api/trial/license/sync", () => Results.Json(refused, statusCode: 403));
app.MapGet("/api/trial/license/restore", () => Results.Json(new { success = true, data = new { found = false } }));
app.MapPost("/api/trial/activate", () => Results.Json(refused));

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
app.MapGet("/version.json", () => Results.File(versionFile, "application/json"));
app.MapGet("/api/version.json", () => Results.File(versionFile, "application/json"));

app.Run();

record OrderRequest(string ProductType, decimal Price, string? DeviceFingerprint);
record StatusRequest(string OrderId);
record Prices(decimal OriginalPrice, decimal CurrentPrice, string Currency, int DiscountPercentage, bool IsOnSale, string SaleEndDate, string Description);
record Feedback(string Id, string Type, string? Content, string? Contact, string? DeviceFingerprint, string AppVersion, bool IsActivated, string SubmitTime);
