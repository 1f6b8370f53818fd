// Stand-in for the web service the program uploads to (ApiAccess). It serves the message codes
// file beside it (codes of its own choosing), answers the connection check with 200, and prints
// each upload's path and body on one line to standard output. Listens on http://127.0.0.1:5080
// unless given --urls.
var builder = WebApplication.CreateBuilder(args.Length > 0 ? args : new[] { "--urls", "http://127.0.0.1:5080" });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapGet("/FFXIVMarketSenseMessageCodes.yml", () => Results.File(Path.Combine(AppContext.BaseDirectory, "FFXIVMarketSenseMessageCodes.yml"), "text/yaml"));
app.MapPost("/api/Identification", () => Results.Ok());
foreach (var path in new[] { "/api/scraper/Message", "/api/Scraper/CMessage", "/api/Scraper/InventoryMessageBundle" })
{
    app.MapPost(path, async (HttpRequest request) =>
    {
        using var reader = new StreamReader(request.Body);
        Console.WriteLine($"{request.Path} {await reader.ReadToEndAsync()}");
        return Results.Ok();
    });
}

app.Run();
