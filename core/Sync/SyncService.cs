using System.Net.Http.Json;
using System.Text.Json;
using Obremex.Core.Data;

namespace Obremex.Core.Sync;

/// <summary>
/// Talks to the cloud service: pairing, the reference download (business, staff, products, licence, online tabs),
/// and sending what the till wrote. Sales never wait for it; the screens nudge it and it runs in the background.
/// </summary>
public static class SyncService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>One exchange with the server at a time, so a row is never sent by two runs at once.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly TimeSpan PushEvery = TimeSpan.FromSeconds(5), PullEvery = TimeSpan.FromMinutes(10);
    private const string Offline = "Can't reach the server - check the internet connection.";
    private static CancellationTokenSource? _background;

    /// <summary>When the server last took a sync from this till.</summary>
    public static DateTime? LastSuccess { get; private set; }

    /// <summary>Why the last sync failed, for Settings > Sync; null after a good one.</summary>
    public static string? LastError { get; private set; }

    /// <summary>A failure with the text to show the cashier.</summary>
    internal sealed class SyncFailure(string message) : Exception(message);

    /// <summary>Trades the 5-digit pairing code for this till's secret.</summary>
    public static async Task<(bool ok, string? secret, string? message)> PairAsync(string url, string slug, string code)
    {
        try
        {
            var answer = await SendAsync(HttpMethod.Post, "/api/pos/pair", new { slug, code }, url);
            var secret = J.Str(answer, "secret");
            return secret == null ? (false, null, "The server did not hand over a key - try again.") : (true, secret, null);
        }
        catch (SyncFailure e)
        {
            Log.Write("pairing failed: " + e.Message);
            return (false, null, e.Message);
        }
    }

    /// <summary>Downloads staff, products, the licence date and the web's online tabs. False when it failed.</summary>
    public static async Task<bool> PullReferenceAsync()
    {
        await Gate.WaitAsync();
        try
        {
            await PullAsync();
            Succeeded();
            return true;
        }
        catch (Exception e) { Failed(e); return false; }
        finally { Gate.Release(); }
    }

    /// <summary>Sends everything waiting (and downloads the reference when asked). Returns what to tell the cashier.</summary>
    public static async Task<string> RunAsync(bool pullReference)
    {
        await Gate.WaitAsync();
        try
        {
            var (sent, refused) = await PushAsync();
            if (pullReference) await PullAsync();
            Succeeded();
            return refused > 0 ? $"{refused} change(s) refused by the server - see Settings > Sync."
                : sent > 0 ? $"Sent {sent} change(s)." : "Everything is up to date.";
        }
        catch (Exception e) { return Failed(e); }
        finally { Gate.Release(); }
    }

    /// <summary>Sends what is waiting now, without holding up the screen.</summary>
    public static void Nudge()
    {
        if (AppSettings.Current.SetupComplete && AppSettings.Current.AutoSync) _ = RunAsync(pullReference: false);
    }

    /// <summary>While AutoSync is on: sends the backlog every few seconds and downloads the reference now and then.</summary>
    public static void StartBackground()
    {
        if (_background != null) return;
        var stop = _background = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var nextPull = DateTime.MinValue;
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var s = AppSettings.Current;
                    var pull = DateTime.Now >= nextPull;
                    if (s.SetupComplete && s.AutoSync && (pull || Repo.SyncBacklog() != (0, 0)))
                    {
                        await RunAsync(pull);
                        if (pull && LastError == null) nextPull = DateTime.Now + PullEvery;
                    }
                    await Task.Delay(PushEvery, stop.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log.Write("background sync: " + e.Message); }
            }
        });
    }

    public static void StopBackground()
    {
        _background?.Cancel();
        _background = null;
    }

    /// <summary>
    /// A report from the cloud ("stock", "cashier", "dashboard") for a day or a from-to range; staff 0 is everyone.
    /// Null data comes with the reason, and the screens fall back to this till's own figures.
    /// </summary>
    public static async Task<(JsonElement? data, string? error)> ReportAsync(string kind, string? from = null, string? to = null, long staffUserId = 0)
    {
        from ??= Repo.BusinessToday();
        to ??= from;
        try
        {
            return (await SendAsync(HttpMethod.Get, $"/api/pos/reports/{Uri.EscapeDataString(kind)}?from={Uri.EscapeDataString(from)}"
                + $"&to={Uri.EscapeDataString(to)}&staff={staffUserId}"), null);
        }
        catch (SyncFailure e) { return (null, e.Message); }
    }

    /// <summary>Adds (id 0) or edits a product on the cloud, then stores it here at once. Returns the error, or null.</summary>
    public static async Task<string?> SaveProductAsync(long id, long userId, string name, string type, string category, string unit,
        double price, double? cost, bool trackStock, bool active, string barcode)
    {
        try
        {
            var answer = await SendAsync(HttpMethod.Post, "/api/pos/products", new
            {
                id, userId, name, type, category, baseUnit = unit, price, costPrice = cost, trackStock, isActive = active, barcode,
            });
            var product = J.Get(answer, "product") ?? throw new SyncFailure("The server didn't send the product back - download staff & products again.");
            using (var c = Db.Open()) SyncStore.SaveProduct(c, product);
            Repo.Raise();
            Log.Write((id == 0 ? "product added: " : "product saved: ") + name);
            return null;
        }
        catch (SyncFailure e) { return e.Message; }
    }

    /// <summary>Records stock that came in for the day. Returns the error, or null.</summary>
    public static Task<string?> ReceiveStockAsync(long productId, string date, double qty, double? cost, string? note, long userId)
        => PostAsync("/api/pos/stock/receive", new { productId, date, qty, cost, note, userId });

    /// <summary>Records a shelf count for the day, with the reason for any difference. Returns the error, or null.</summary>
    public static Task<string?> SaveStockCountAsync(long productId, string date, double qty, string? reason, long userId)
        => PostAsync("/api/pos/stock/count", new { productId, date, qty, reason, userId });

    /// <summary>Asks the cloud for the licence's paid-until date and stores it. Returns the error, or null.</summary>
    public static async Task<string?> RefreshLicenseAsync()
    {
        try
        {
            var answer = await SendAsync(HttpMethod.Get, "/api/pos/licence");
            Db.Run("UPDATE business SET paid_until = @p", ("@p", J.Str(answer, "paid_until")));
            Repo.Raise();
            return null;
        }
        catch (SyncFailure e) { return e.Message; }
    }

    private static async Task<string?> PostAsync(string path, object body)
    {
        try
        {
            await SendAsync(HttpMethod.Post, path, body);
            return null;
        }
        catch (SyncFailure e) { return e.Message; }
    }

    private static void Succeeded()
    {
        LastSuccess = DateTime.Now;
        LastError = null;
    }

    private static string Failed(Exception e)
    {
        var error = e is SyncFailure ? e.Message : "Sync failed: " + e.Message;
        // Offline, the background tries every few seconds: the log gets each new reason once.
        if (error != LastError) Log.Write("sync: " + error);
        return LastError = error;
    }

    private static async Task<(int sent, int refused)> PushAsync()
    {
        var outbox = SyncStore.TakeOutbox();
        JsonElement answer;
        try { answer = await SendAsync(HttpMethod.Post, "/api/pos/push", outbox); }
        catch
        {
            SyncStore.ReleaseOutbox();
            throw;
        }
        return SyncStore.ApplyPushAnswer(answer);
    }

    private static async Task PullAsync()
    {
        var reference = await SendAsync(HttpMethod.Get, "/api/pos/reference");
        SyncStore.SaveReference(reference);
        AppSettings.Current.PendingOnlineOrders = (int)(J.Lng(reference, "pending_online_orders") ?? 0);
        AppSettings.Current.Save();
        Repo.Raise();
    }

    /// <summary>A request carrying this till's secret and business, as every call after pairing does.</summary>
    internal static HttpRequestMessage Signed(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new("Bearer", AppSettings.Current.Secret);
        request.Headers.Add("X-Tenant", AppSettings.Current.TenantSlug);
        return request;
    }

    /// <summary>
    /// One request to the service: signed with this till's secret and business once paired (pairing passes the
    /// address itself). A refusal throws with the server's own message.
    /// </summary>
    internal static async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, string? pairingUrl = null)
    {
        var s = AppSettings.Current;
        var baseUrl = pairingUrl ?? s.CloudUrl ?? throw new SyncFailure("This till is not connected yet - finish the setup first.");
        HttpResponseMessage response;
        try
        {
            using var request = pairingUrl == null ? Signed(method, baseUrl.TrimEnd('/') + path)
                : new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
            if (body != null) request.Content = JsonContent.Create(body, options: Json);
            response = await Http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new SyncFailure(Offline);
        }
        catch (Exception e) when (e is UriFormatException or InvalidOperationException)
        {
            throw new SyncFailure("The server address \"" + baseUrl + "\" doesn't look right.");
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonElement json = default;
            try
            {
                if (text.Length > 0) { using var doc = JsonDocument.Parse(text); json = doc.RootElement.Clone(); }
            }
            catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                throw new SyncFailure(J.Str(json, "message") ?? $"The server answered {(int)response.StatusCode} - try again in a moment.");
            return json;
        }
    }
}
