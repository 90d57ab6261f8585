// Stand-in for the Quanevel Mobile server: the endpoints that the app calls, working on data held in
// memory and loaded at start from data.json beside the program.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Server;

public static class ServerProgram
{
    /// <summary>
    /// The app's base_port string.
    /// </summary>
    public const int Port = 5080;

    private static readonly string[] OpenStatuses = { "New", "New Credit" };
    private static readonly string[] DeferrableStatuses = { "New", "BroughtForward", "Unclaimed" };

    public static void Main(string[] args)
    {
        Build(args, Path.Combine(AppContext.BaseDirectory, "data.json")).Run();
    }

    public static WebApplication Build(string[] args, string dataFile)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://localhost:{Port}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile));
        builder.Services.AddSingleton(data);
        var app = builder.Build();

        app.MapGet("/Login", (string pin) =>
        {
            var staff = data.Staff.FirstOrDefault(s => s.Pin == pin);
            return staff == null ? Error(401, "Invalid PIN") : Results.Json(new { staff.Id, staff.Permissions });
        });

        app.MapGet("/StockPoints", (string stockPointType) => data.StockPoints.Where(s => s.Type == stockPointType).Select(s => new { s.Id, s.Name }));

        app.MapGet("/Drug", (string searchValue, int stockPointId) =>
            data.FindDrug(searchValue) is Drug drug ? Results.Json(data.Describe(drug, stockPointId)) : NotFound(searchValue));

        app.MapPut("/Drug", (string pharmacode, int staffId, int stockPointId, string soh) =>
        {
            var drug = data.Drugs.First(d => d.Pharmacode == pharmacode);
            // Packs and units as the app's filter lets them through, a dot with no decimals yet included.
            var match = Regex.Match(soh, @"^((?<packs>[0-9]+\.?[0-9]*)P ?)?(?<units>[0-9]*\.?[0-9]*)$");
            if (!match.Success || !soh.Any(char.IsDigit))
            {
                return Error(400, $"Unable to read stock on hand '{soh}'");
            }
            drug.StockOnHand[stockPointId] = Number(match.Groups["packs"].Value) * drug.PackSize + Number(match.Groups["units"].Value);
            drug.LastStocktake = DateTime.Now;
            return Results.Json(data.Describe(drug, stockPointId));
        });

        app.MapGet("/Product", (string searchValue, int stockPointId) =>
            data.FindProduct(searchValue) is Product product ? Results.Json(data.Describe(product, stockPointId)) : NotFound(searchValue));

        app.MapPut("/Product", (int productId, int staffId, int stockPointId, string soh) =>
        {
            var product = data.Products.First(p => p.Id == productId);
            if (!double.TryParse(soh, NumberStyles.Float, CultureInfo.InvariantCulture, out var units))
            {
                return Error(400, $"Unable to read stock on hand '{soh}'");
            }
            product.StockOnHand[stockPointId] = units;
            product.LastStocktake = DateTime.Now;
            return Results.Json(data.Describe(product, stockPointId));
        });

        app.MapGet("/DispensaryOrders", () => data.DispensaryOrders.Where(o => OpenStatuses.Contains(o.Status)).Select(data.DescribeDispensary));

        app.MapGet("/DispensaryOrderItem", (string searchValue, int orderId) =>
        {
            var order = data.DispensaryOrders.First(o => o.Id == orderId);
            if (!(data.FindDrug(searchValue) is Drug drug))
            {
                return NotFound(searchValue);
            }
            var item = data.Describe(drug, order.StockPointId);
            item["OrderQuantity"] = order.Lines.GetValueOrDefault(drug.Id);
            return Results.Json(item);
        });

        app.MapPut("/DispensaryOrders", (int orderId, int staffId, int drugId, int quantity) =>
        {
            var order = data.DispensaryOrders.First(o => o.Id == orderId);
            SetLine(order.Lines, drugId, quantity);
            return data.DescribeDispensary(order);
        });

        app.MapGet("/RetailOrders", () => data.RetailOrders.Where(o => OpenStatuses.Contains(o.Status)).Select(data.DescribeRetail));

        app.MapGet("/RetailOrderItem", (string searchValue, int orderId) =>
        {
            var order = data.RetailOrders.First(o => o.Id == orderId);
            if (!(data.FindProduct(searchValue) is Product product))
            {
                return NotFound(searchValue);
            }
            var item = data.Describe(product, order.StockPointId);
            item["OrderQuantity"] = order.Lines.GetValueOrDefault(product.Id);
            return Results.Json(item);
        });

        app.MapPut("/RetailOrders", (int orderId, int staffId, int productId, int quantity) =>
        {
            var order = data.RetailOrders.First(o => o.Id == orderId);
            SetLine(order.Lines, productId, quantity);
            return data.DescribeRetail(order);
        });

        app.MapGet("/LabelJobs", () => data.LabelJobs.Select(Describe));

        app.MapGet("/LabelJobItem", (string searchValue, int jobId) =>
        {
            var job = data.LabelJobs.First(j => j.Id == jobId);
            if (!(data.FindProduct(searchValue) is Product product))
            {
                return NotFound(searchValue);
            }
            var item = data.Describe(product, null);
            item["LabelQuantity"] = job.Lines.GetValueOrDefault(product.Id);
            return Results.Json(item);
        });

        app.MapPut("/LabelJobs", (int jobId, int staffId, int productId, int quantity) =>
        {
            var job = data.LabelJobs.First(j => j.Id == jobId);
            SetLine(job.Lines, productId, quantity);
            return Describe(job);
        });

        // A patient's NHI takes all their claims, a script number only its own; deferrable claims
        // go to Defer and every other claim stays as it is.
        app.MapPut("/DeferScripts", (string searchValue) =>
        {
            var patient = data.Patients.FirstOrDefault(p => string.Equals(p.Nhi, searchValue, StringComparison.OrdinalIgnoreCase));
            var claims = patient?.Claims;
            if (patient == null)
            {
                patient = data.Patients.FirstOrDefault(p => p.Claims.Any(c => c.ScriptNumber == searchValue));
                claims = patient?.Claims.Where(c => c.ScriptNumber == searchValue).ToList();
            }
            if (patient == null)
            {
                return Error(404, $"No patient or script found for {searchValue}");
            }
            return Results.Json(Change(patient, claims, c => DeferrableStatuses.Contains(c.Status) ? "Defer" : c.Status));
        });

        // Each entry is a deferred script number, optionally with ";" and the status to go back to,
        // else New.
        app.MapPut("/UndeferScripts", (string scriptNumbers) =>
        {
            var statuses = scriptNumbers.Split(',').Select(s => s.Split(';')).ToDictionary(s => s[0], s => s.Length > 1 ? s[1] : "New");
            var patient = data.Patients.First(p => p.Claims.Any(c => statuses.ContainsKey(c.ScriptNumber)));
            var claims = patient.Claims.Where(c => statuses.ContainsKey(c.ScriptNumber)).ToList();
            return Change(patient, claims, c => statuses[c.ScriptNumber]);
        });

        app.MapPost("/ClientException", (string errorMessage) =>
        {
            Console.WriteLine("Client exception: " + errorMessage);
            data.ClientExceptions.Add(errorMessage);
        });

        return app;
    }

    private static object Change(Patient patient, List<Claim> claims, Func<Claim, string> newStatus)
    {
        var items = claims.Select(c =>
        {
            var previousStatus = c.Status;
            c.Status = newStatus(c);
            return new { c.ScriptNumber, c.Status, PreviousStatus = previousStatus };
        }).ToList();
        return new { PatientName = patient.Name, ClaimItems = items };
    }

    private static void SetLine(Dictionary<int, int> lines, int id, int quantity)
    {
        if (quantity == 0)
        {
            lines.Remove(id);
        }
        else
        {
            lines[id] = quantity;
        }
    }

    private static object Describe(LabelJob job)
    {
        return new { job.Id, job.Shelf, job.JobName, LabelCount = job.Lines.Count };
    }

    private static double Number(string text)
    {
        return text.Trim('.').Length == 0 ? 0 : double.Parse(text, CultureInfo.InvariantCulture);
    }

    private static IResult NotFound(string searchValue)
    {
        return Error(404, $"Nothing found for {searchValue}");
    }

    private static IResult Error(int statusCode, string message)
    {
        return Results.Json(new { ErrorMessage = message }, statusCode: statusCode);
    }
}

public class Data
{
    public List<Staff> Staff { get; set; }
    public List<StockPoint> StockPoints { get; set; }
    public List<Drug> Drugs { get; set; }
    public List<Product> Products { get; set; }
    public List<Order> DispensaryOrders { get; set; }
    public List<Order> RetailOrders { get; set; }
    public List<LabelJob> LabelJobs { get; set; }
    public List<Patient> Patients { get; set; }
    public List<string> ClientExceptions { get; } = new();

    public Drug FindDrug(string code)
    {
        return Drugs.FirstOrDefault(d => d.Pharmacode == code || d.Barcode == code);
    }

    public Product FindProduct(string code)
    {
        return Products.FirstOrDefault(p => p.Barcode == code || p.Pharmacode == code || (p.PluCode > 0 && p.PluCode.ToString() == code));
    }

    /// <summary>
    /// Stock on order counts the lines of every order but credits.
    /// </summary>
    private static int OnOrder(IEnumerable<Order> orders, int id, int? stockPointId)
    {
        return orders.Where(o => o.Status != "New Credit" && (stockPointId == null || o.StockPointId == stockPointId)).Sum(o => o.Lines.GetValueOrDefault(id));
    }

    public Dictionary<string, object> Describe(Drug drug, int stockPointId)
    {
        return WithoutMissing(new Dictionary<string, object>
        {
            ["DrugId"] = drug.Id, ["Pharmacode"] = drug.Pharmacode, ["Name"] = drug.Name, ["PackSize"] = drug.PackSize,
            ["StockOnHand"] = drug.StockOnHand.GetValueOrDefault(stockPointId), ["StockOnHandAllStockPoints"] = drug.StockOnHand.Values.Sum(),
            ["StockOnOrder"] = OnOrder(DispensaryOrders, drug.Id, stockPointId), ["StockOnOrderAllDispensaryStockPoints"] = OnOrder(DispensaryOrders, drug.Id, null),
            ["LastDispensed"] = drug.LastDispensed, ["LastReceived"] = drug.LastReceived, ["LastStocktake"] = drug.LastStocktake, ["Photo"] = drug.Photo
        });
    }

    /// <summary>
    /// Without a stock point, stock on hand is over all of them.
    /// </summary>
    public Dictionary<string, object> Describe(Product product, int? stockPointId)
    {
        return WithoutMissing(new Dictionary<string, object>
        {
            ["Id"] = product.Id, ["PluCode"] = product.PluCode, ["CorporateId"] = product.CorporateId, ["Description"] = product.Description,
            ["SalePrice"] = product.SalePrice, ["StockOnHandAllStockPoints"] = product.StockOnHand.Values.Sum(),
            ["StockOnHand"] = stockPointId == null ? product.StockOnHand.Values.Sum() : product.StockOnHand.GetValueOrDefault(stockPointId.Value),
            ["StockOnOrder"] = OnOrder(RetailOrders, product.Id, stockPointId), ["StockOnOrderAllRetailStockPoints"] = OnOrder(RetailOrders, product.Id, null),
            ["LastReceived"] = product.LastReceived, ["LastSold"] = product.LastSold, ["LastStocktake"] = product.LastStocktake,
            ["ShelfLabelTypeId"] = product.ShelfLabelTypeId, ["PriceLabelTypeId"] = product.PriceLabelTypeId, ["ShelfLabelCount"] = product.ShelfLabelCount
        });
    }

    /// <summary>
    /// A missing date or photo is left out, as the app expects.
    /// </summary>
    private static Dictionary<string, object> WithoutMissing(Dictionary<string, object> fields)
    {
        return fields.Where(f => f.Value != null).ToDictionary(f => f.Key, f => f.Value);
    }

    public object DescribeDispensary(Order order)
    {
        return Describe(order, order.Lines.Sum(l => l.Value * Drugs.First(d => d.Id == l.Key).PackCost));
    }

    public object DescribeRetail(Order order)
    {
        return Describe(order, order.Lines.Sum(l => l.Value * Products.First(p => p.Id == l.Key).Cost));
    }

    private object Describe(Order order, int cost)
    {
        return new
        {
            order.Id, order.Name, order.Supplier, order.CreationDate, Count = order.Lines.Count, order.Status,
            StockPointName = StockPoints.First(s => s.Id == order.StockPointId).Name, Cost = cost
        };
    }
}

public class Staff
{
    public int Id { get; set; }
    public string Pin { get; set; }
    public string[] Permissions { get; set; }
}

public class StockPoint
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
}

public class Drug
{
    public int Id { get; set; }
    public string Pharmacode { get; set; }
    public string Barcode { get; set; }
    public string Name { get; set; }
    public float PackSize { get; set; }
    public int PackCost { get; set; }
    public Dictionary<int, double> StockOnHand { get; set; }
    public DateTime? LastDispensed { get; set; }
    public DateTime? LastReceived { get; set; }
    public DateTime? LastStocktake { get; set; }
    public string Photo { get; set; }
}

public class Product
{
    public int Id { get; set; }
    public int PluCode { get; set; }
    public string Pharmacode { get; set; }
    public string Barcode { get; set; }
    public int CorporateId { get; set; }
    public string Description { get; set; }
    public int SalePrice { get; set; }
    public int Cost { get; set; }
    public Dictionary<int, double> StockOnHand { get; set; }
    public int ShelfLabelTypeId { get; set; }
    public int PriceLabelTypeId { get; set; }
    public int ShelfLabelCount { get; set; }
    public DateTime? LastReceived { get; set; }
    public DateTime? LastSold { get; set; }
    public DateTime? LastStocktake { get; set; }
}

public class Order
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Supplier { get; set; }
    public DateTime CreationDate { get; set; }
    public string Status { get; set; }
    public int StockPointId { get; set; }
    public Dictionary<int, int> Lines { get; set; }
}

public class LabelJob
{
    public int Id { get; set; }
    public string JobName { get; set; }
    public bool Shelf { get; set; }
    public Dictionary<int, int> Lines { get; set; }
}

public class Patient
{
    public string Nhi { get; set; }
    public string Name { get; set; }
    public List<Claim> Claims { get; set; }
}

public class Claim
{
    public string ScriptNumber { get; set; }
    public string Status { get; set; }
}
