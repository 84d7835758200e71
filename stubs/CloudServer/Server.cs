// Stand-in for the till's cloud service (the real one can't be had here): the same routes, answered from what the
// tills sent and seed.json. Start it with: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
namespace CloudServer;

public static class Server
{
    /// <summary>The service, ready to run; tests start it on a free loopback port.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = Store.Json.PropertyNamingPolicy);
        var app = builder.Build();
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        app.MapPost("/api/pos/pair", (PairBody body) => store.Pair(body));

        // Everything else needs the secret that pairing handed out, for this business.
        var pos = app.MapGroup("/api/pos").AddEndpointFilter(async (context, next) =>
            store.Authorised(context.HttpContext.Request) ? await next(context)
                : Store.Fail(401, "This till is not paired with the business any more - pair it again."));
        pos.MapGet("/reference", () => store.Reference());
        pos.MapPost("/push", (PushBody body) => store.Push(body));
        pos.MapGet("/reports/{kind}", (string kind, string? from, string? to, long? staff) => store.Report(kind, from, to, staff ?? 0));
        pos.MapPost("/products", (Product body) => store.SaveProduct(body));
        pos.MapPost("/stock/receive", (StockBody body) => store.Receive(body));
        pos.MapPost("/stock/count", (StockBody body) => store.Count(body));
        pos.MapGet("/licence", () => store.Licence());
        var updates = new Updates(app.Configuration["Updates"]);
        pos.MapGet("/update", (HttpRequest request) => updates.Newest(request));
        pos.MapGet("/update/package/{name}", (string name) => updates.Package(name));
        return app;
    }
}
