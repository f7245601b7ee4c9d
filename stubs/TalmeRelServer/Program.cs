// STAND-IN for the TalmeRel web server (talmerel.example), which can't be had here.
// Serves the three endpoints that Form1 calls, on loopback (--urls http://127.0.0.1:PORT),
// from the pilots and assignments in data.json beside it, kept in memory while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var pilots = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!["pilots"]!.AsArray();
var sessions = new ConcurrentDictionary<string, JsonNode>();
var app = WebApplication.CreateBuilder(args).Build();

JsonNode? SessionPilot(HttpRequest request)
{
    string authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && sessions.TryGetValue(authorization.Substring(7), out var pilot) ? pilot : null;
}

IResult Error(string message, int statusCode) => Results.Json(new { error = message }, statusCode: statusCode);

app.MapPost("/api/login.php", async (HttpRequest request) =>
{
    var login = await JsonNode.ParseAsync(request.Body);
    var pilot = pilots.FirstOrDefault(p => (string?)p!["email"] == (string?)login?["email"]
                                           && (string?)p!["password"] == (string?)login?["password"]);
    if (pilot == null)
        return Error("E-Mail oder Passwort ist falsch.", 401);

    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = pilot;
    return Results.Json(new { token, user = new { username = (string?)pilot["username"] } });
});

app.MapGet("/api/my-flights.php", (HttpRequest request) =>
{
    var pilot = SessionPilot(request);
    if (pilot == null)
        return Error("Nicht angemeldet.", 401);

    lock (pilots)
        return Results.Json(new { flights = pilot["flights"]!.DeepClone() });
});

app.MapPost("/api/submit-flight.php", async (HttpRequest request) =>
{
    var pilot = SessionPilot(request);
    if (pilot == null)
        return Error("Nicht angemeldet.", 401);

    var report = (await JsonNode.ParseAsync(request.Body))!;
    lock (pilots)
    {
        var flight = pilot["flights"]!.AsArray()
            .FirstOrDefault(f => (long?)f!["assignment_id"] == (long?)report["assignment_id"]);
        if (flight == null)
            return Error("Auftrag nicht gefunden.", 404);
        if ((string?)flight["status"] != "ACCEPTED")
            return Error("Auftrag ist nicht mehr angenommen (Status " + flight["status"] + ").", 409);

        flight["status"] = "SUBMITTED";
        flight["report"] = report;
        Console.WriteLine("Flugbericht eingereicht: " + report.ToJsonString());
        return Results.Json(new { status = "SUBMITTED" });
    }
});

app.Run();
