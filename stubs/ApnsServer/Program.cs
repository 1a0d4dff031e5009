// Stand-in for Apple's push service (APNs), for running and testing the push service here.
// POST /3/device/{token} answers as APNs does for the checks below, and prints one line per
// accepted push on standard output. Start it on loopback: dotnet run -- --urls http://127.0.0.1:PORT
using System.Text;
using System.Text.RegularExpressions;

WebApplication app = WebApplication.Create(args);

app.MapPost("/3/device/{token}", async (string token, HttpContext context) =>
{
    string payload = await new StreamReader(context.Request.Body).ReadToEndAsync();
    string topic = context.Request.Headers["apns-topic"];
    string priority = context.Request.Headers["apns-priority"];
    string reason = !Regex.IsMatch(token, "^[0-9a-fA-F]{64}$") ? "BadDeviceToken"
        : string.IsNullOrEmpty(topic) ? "MissingTopic"
        : priority != null && priority != "5" && priority != "10" ? "BadPriority"
        : payload.Length == 0 ? "PayloadEmpty"
        : Encoding.UTF8.GetByteCount(payload) > 4096 ? "PayloadTooLarge"
        : null;
    if (reason != null)
    {
        return Results.Json(new { reason }, statusCode: reason == "PayloadTooLarge" ? 413 : 400);
    }
    context.Response.Headers["apns-id"] = Guid.NewGuid().ToString().ToUpperInvariant();
    Console.WriteLine($"push token={token} topic={topic} priority={priority} type={context.Request.Headers["apns-push-type"]} payload={payload}");
    return Results.Ok();
});

app.Run();
