// Stand-in for the till's cloud service (the real one can't be had here): products, stock and the reports the till's
// screens read, worked out from what the tills sent, the stock recorded here and seed.json. What only the web would
// know (expenses, cash handovers, on-the-house approvals, portions) comes back empty or zero.
using System.Globalization;

namespace CloudServer;

public sealed class StockBody
{
    public long ProductId { get; set; }
    public string? Date { get; set; }
    public double Qty { get; set; }
    public double? Cost { get; set; }
    public string? Note { get; set; }
    public string? Reason { get; set; }
    public long? UserId { get; set; }
}

public sealed partial class Store
{
    /// <summary>A delivery or a count; Seq orders it among sales stamped in the same second.</summary>
    private sealed record Move(string Kind, long ProductId, string Date, double Qty, double? Cost, string At, long Seq);

    private readonly List<Move> _moves = [];

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Now => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static string Label(string mode) => mode switch
    {
        "cash" => "Cash", "momo" => "Mobile Money", "airtel" => "Airtel Money", "mpesa" => "M-Pesa", "card" => "Card", _ => mode,
    };

    public IResult SaveProduct(Product body)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Fail(422, "A product needs a name.");
            if (body.Price <= 0) return Fail(422, "A product needs a selling price above 0.");
            var p = body.Id == 0 ? new Product { Id = ++_nextId } : _products.FirstOrDefault(x => x.Id == body.Id);
            if (p == null) return Fail(404, "That product is not on the web any more - download staff & products again.");
            if (body.Id == 0) _products.Add(p);
            p.Name = body.Name.Trim();
            p.Type = body.Type;
            p.Category = string.IsNullOrWhiteSpace(body.Category) ? null : body.Category.Trim();
            p.BaseUnit = string.IsNullOrWhiteSpace(body.BaseUnit) ? null : body.BaseUnit.Trim();
            p.Price = body.Price;
            p.CostPrice = body.CostPrice;
            p.TrackStock = body.TrackStock;
            p.IsActive = body.IsActive;
            p.Barcode = string.IsNullOrWhiteSpace(body.Barcode) ? null : body.Barcode.Trim();
            return Ok(new { product = p });
        }
    }

    /// <summary>Stock that came in; its cost becomes the product's cost price.</summary>
    public IResult Receive(StockBody body) => Record(body, "receive", body.Qty <= 0 ? "Enter how many came in (above 0)." : null);

    /// <summary>What was on the shelf when counted; from then on the count is what's there.</summary>
    public IResult Count(StockBody body) => Record(body, "count", body.Qty < 0 ? "A count can't be below 0." : null);

    private IResult Record(StockBody body, string kind, string? invalid)
    {
        lock (_gate)
        {
            var p = _products.FirstOrDefault(x => x.Id == body.ProductId);
            if (p == null) return Fail(404, "That product is not on the web any more - download staff & products again.");
            if (invalid != null) return Fail(422, invalid);
            _moves.Add(new Move(kind, p.Id, body.Date ?? Today, body.Qty, body.Cost, Now, ++_nextId));
            if (kind == "receive" && body.Cost is > 0) p.CostPrice = body.Cost;
            return Ok(new { ok = true });
        }
    }

    public IResult Report(string kind, string? from, string? to, long staff)
    {
        from ??= Today;
        to ??= from;
        lock (_gate)
            return kind switch
            {
                "stock" => Ok(new { date = to, rows = StockRows(to) }),
                "cashier" => Ok(Cashier(from, to, staff)),
                "dashboard" => Ok(Dashboard(from, to)),
                _ => Fail(404, $"There is no \"{kind}\" report."),
            };
    }

    // ---- what the tills sold -------------------------------------------------------------

    private IEnumerable<Item> Lines => _items.Values.Where(i => !_removals.Values.Any(r => r.ItemUid == i.Uid));
    private IEnumerable<Item> LinesOf(Tab t) => Lines.Where(i => i.TabUid == t.Uid);
    private double Total(Tab t) => Math.Round(LinesOf(t).Sum(i => i.Qty * i.UnitPrice) - t.DiscountAmount, 2);
    private double Paid(Tab t) => _payments.Values.Where(p => p.TabUid == t.Uid).Sum(p => p.Amount);
    private static bool In(string? at, string from, string to) => at != null && string.CompareOrdinal(at[..10], from) >= 0 && string.CompareOrdinal(at[..10], to) <= 0;
    private string Name(long? staffId) => _staff.FirstOrDefault(s => s.Id == staffId)?.Name ?? "";
    private IEnumerable<Tab> ClosedIn(string from, string to) => _tabs.Values.Where(t => t.Status == "closed" && In(t.ClosedAt, from, to));
    private IEnumerable<Tab> OpenTabs => _tabs.Values.Where(t => t.Status == "open");
    private static double Units(Item i) => i.Qty * (i.IsBucket ? i.BucketSize ?? 1 : 1);

    private static IEnumerable<object> ItemsSold(IEnumerable<Item> lines) => lines.GroupBy(i => i.Name)
        .Select(g => new { name = g.Key, qty = g.Sum(i => i.Qty), amount = Math.Round(g.Sum(i => i.Qty * i.UnitPrice), 2) })
        .OrderByDescending(x => x.amount);

    /// <summary>One person's (or everyone's, staff 0) takings: payments they took and tabs they closed.</summary>
    private object Cashier(string from, string to, long staff)
    {
        var pays = _payments.Values.Where(p => In(p.CreatedAt, from, to) && (staff == 0 || p.UserId == staff)).ToList();
        var closed = ClosedIn(from, to).Where(t => staff == 0 || t.ClosedBy == staff).ToList();
        var open = OpenTabs.Where(t => staff == 0 || t.UserId == staff || t.WaiterId == staff).ToList();
        var cash = pays.Where(p => p.Mode == "cash").Sum(p => p.Amount);
        var discounted = closed.Where(t => t.DiscountAmount > 0).ToList();
        return new
        {
            collected = pays.Sum(p => p.Amount),
            tabs_closed = closed.Count,
            tabs_total = closed.Sum(Total),
            cash_collected = cash,
            cash_expected = cash,
            handed_over = new { banking = 0, safekeeping = 0 },
            handovers = Array.Empty<object>(),
            credit_given = closed.Sum(t => Math.Max(0, Total(t) - Paid(t))),
            discounts = new { count = discounted.Count, amount = discounted.Sum(t => t.DiscountAmount) },
            complimentary = new { count = 0, value = 0, tabs = Array.Empty<object>() },
            open_tabs = open.Count,
            open_tabs_total = open.Sum(Total),
            by_mode = pays.GroupBy(p => p.Mode).Select(g => new { mode = g.Key, label = Label(g.Key), count = g.Count(), total = g.Sum(p => p.Amount) }),
            by_staff = staff != 0 ? [] : pays.GroupBy(p => p.UserId).Select(g => (object)new
            {
                name = Name(g.Key), collected = g.Sum(p => p.Amount), cash = g.Where(p => p.Mode == "cash").Sum(p => p.Amount),
            }).ToList(),
            items = ItemsSold(closed.SelectMany(LinesOf)),
        };
    }

    private object Dashboard(string from, string to)
    {
        var start = DateTime.Parse(from, CultureInfo.InvariantCulture);
        var days = (int)(DateTime.Parse(to, CultureInfo.InvariantCulture) - start).TotalDays + 1;
        string D(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var closed = ClosedIn(from, to).ToList();
        var total = closed.Sum(Total);
        var previous = ClosedIn(D(start.AddDays(-days)), D(start.AddDays(-1))).Sum(Total);
        var lines = closed.SelectMany(LinesOf).ToList();
        var costed = lines.Select(i => (i, cost: _products.FirstOrDefault(p => p.Id == i.ProductId)?.CostPrice)).Where(x => x.cost != null).ToList();
        var costedRevenue = costed.Sum(x => x.i.Qty * x.i.UnitPrice);
        var profit = costedRevenue - costed.Sum(x => Units(x.i) * x.cost!.Value);
        var received = _moves.Where(m => m.Kind == "receive" && In(m.Date, from, to)).ToList();
        var stockBought = received.Sum(m => m.Qty * (m.Cost ?? _products.First(p => p.Id == m.ProductId).CostPrice ?? 0));
        Func<Tab, string> bucket = days == 1 ? t => t.ClosedAt![11..13] + ":00"
            : days <= 62 ? t => t.ClosedAt![8..10] + "/" + t.ClosedAt[5..7] : t => t.ClosedAt![..7];
        var credit = _tabs.Values.Where(t => t.Status == "closed" && Total(t) - Paid(t) > 0.01).OrderBy(t => t.ClosedAt).ToList();
        int Age(Tab t) => (int)(DateTime.Today - DateTime.Parse(t.ClosedAt![..10], CultureInfo.InvariantCulture)).TotalDays;
        var open = OpenTabs.ToList();
        return new
        {
            range = new
            {
                days,
                sales = new { total, previous, tabs = closed.Count, average = closed.Count == 0 ? 0 : Math.Round(total / closed.Count, 2) },
                profit = new { amount = Math.Round(profit, 2), margin = costed.Count == 0 || costedRevenue == 0 ? (double?)null : Math.Round(profit / costedRevenue * 100, 1) },
                money_out = new { total = stockBought, stock_bought = stockBought, expenses = 0, handed = 0 },
                given = new { value = 0, count = 0 },
                stock_in = new { value = stockBought, units = received.Sum(m => m.Qty), products = received.Select(m => m.ProductId).Distinct().Count() },
                chart = closed.OrderBy(t => t.ClosedAt).GroupBy(bucket).Select(g => new { label = g.Key, value = g.Sum(Total) }),
                payment_mix = _payments.Values.Where(p => In(p.CreatedAt, from, to)).GroupBy(p => p.Mode)
                    .Select(g => new { label = Label(g.Key), value = g.Sum(p => p.Amount) }).OrderByDescending(x => x.value),
                top_products = lines.GroupBy(i => i.Name).Select(g => new { name = g.Key, qty = g.Sum(i => i.Qty), revenue = g.Sum(i => i.Qty * i.UnitPrice) })
                    .OrderByDescending(x => x.revenue).Take(10),
                top_staff = closed.GroupBy(t => t.WaiterId ?? t.UserId ?? t.ClosedBy).Select(g => new { label = Name(g.Key), value = g.Sum(Total) })
                    .OrderByDescending(x => x.value).Take(5),
            },
            unpaid = new
            {
                total = credit.Sum(t => Total(t) - Paid(t)),
                overdue = credit.Count(t => Age(t) > 7),
                bills = credit.Select(t => new
                {
                    customer = t.CustomerUid is { } c ? _customers[c].Name : t.TableNumber != null ? "Table " + t.TableNumber : "Tab #" + t.Id,
                    balance = Total(t) - Paid(t), days = Age(t), overdue = Age(t) > 7, waiter = t.WaiterId is { } w ? Name(w) : null,
                }),
            },
            open_tabs = new { count = open.Count, total = open.Sum(Total) },
            stock_groups = StockRows(Today).GroupBy(r => r.Group).Select(g => new
            {
                label = g.Key, opening = g.Sum(r => r.Opening), sold = g.Sum(r => r.Sold), remaining = g.Sum(r => r.Remaining),
            }),
        };
    }

    private sealed record StockRow(long ProductId, string ProductName, string? BaseUnit, double Opening, double Added,
        double Sold, double Remaining, double? Counted, double? Variance, double PortionsPerUnit, string? PortionName)
    {
        [System.Text.Json.Serialization.JsonIgnore] public string Group { get; init; } = "";
    }

    /// <summary>
    /// Each tracked product's day, replayed from its seed stock: deliveries add, sales take away, a count sets the
    /// level and its difference from the expected level is the variance.
    /// </summary>
    private List<StockRow> StockRows(string date) => _products.Where(p => p.TrackStock).Select(p =>
    {
        var events = _moves.Where(m => m.ProductId == p.Id).Select(m => (m.Date, m.At, m.Seq, m.Kind, m.Qty))
            .Concat(Lines.Where(i => i.ProductId == p.Id).Select(i => (Date: i.CreatedAt[..10], At: i.CreatedAt, Seq: i.Id, Kind: "sale", Qty: Units(i))))
            .Where(e => string.CompareOrdinal(e.Date, date) <= 0).OrderBy(e => e.Date).ThenBy(e => e.At).ThenBy(e => e.Seq);
        double level = p.Stock, opening = p.Stock, added = 0, sold = 0;
        double? counted = null, variance = null;
        var started = false;
        foreach (var e in events)
        {
            if (e.Date == date && !started) { opening = level; started = true; }
            var today = e.Date == date;
            switch (e.Kind)
            {
                case "receive": level += e.Qty; if (today) added += e.Qty; break;
                case "sale": level -= e.Qty; if (today) sold += e.Qty; break;
                default:
                    if (today) { variance = (variance ?? 0) + e.Qty - level; counted = e.Qty; }
                    level = e.Qty;
                    break;
            }
        }
        if (!started) opening = level;
        return new StockRow(p.Id, p.Name, p.BaseUnit, opening, added, sold, level, counted, variance, 0, null)
        { Group = p.Category ?? p.Type };
    }).ToList();
}
