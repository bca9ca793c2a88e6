// The example host: plays iikoFront's part for the ZenreTec plugin on the in-memory host; the cashier's acts come from standard input.
using System.Xml.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;

const string Usage = "acts: reserves | orders | open <table number> [reserve id] | bill <order id> | close <order id>"
                     + " | arrive <reserve id> | print-bill <order id> | print-cash <order id> | quit";

// Arguments: [data file] [--configs DIR]
var arguments = args.ToList();
var configs = "configs";
var at = arguments.IndexOf("--configs");
if (at >= 0 && at + 1 < arguments.Count)
{
    configs = arguments[at + 1];
    arguments.RemoveRange(at, 2);
}

var front = FrontHost.Load(arguments.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "front-data.json"), configs);
var plugin = new ZenreTec.Plugin.ZenreTecPlugin();
Console.WriteLine(Usage);

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        Guid Id() => Guid.Parse(words[1]);
        switch (words[0])
        {
            case "reserves":
                foreach (var r in front.GetReserves())
                    Console.WriteLine($"reserve {r.Id} {r.Status}{(r.IsBanquet ? " banquet" : "")} tables {Tables(r.Tables)}"
                        + $" start {r.EstimatedStartTime:dd.MM HH:mm} for {r.Duration.TotalMinutes}min guests {r.GuestsCount}"
                        + $" came {Time(r.GuestsComingTime)} client {r.Client?.Name} {r.Client?.Surname} {r.Client?.Phones.FirstOrDefault()?.Value}"
                        + $" order {r.Order?.Id.ToString() ?? "-"} external {r.ExternalId} revision {r.Revision}");
                break;
            case "orders":
                foreach (var o in front.GetOrders(true, true))
                    Console.WriteLine($"order {o.Id} {o.Status}{(o.IsBanquetOrder ? " banquet" : "")} tables {Tables(o.Tables)}"
                        + $" opened {o.OpenTime:HH:mm} bill {Time(o.BillTime)} closed {Time(o.CloseTime)} guests {o.EstimatedGuestsCount}"
                        + $" sum {o.ResultSum} paid {o.Payments.Where(p => p.Status != PaymentStatus.Deleted).Sum(p => p.Sum)}"
                        + $" reserve {o.Reserve?.Id.ToString() ?? "-"} revision {o.Revision}");
                break;
            case "open":
                Console.WriteLine($"opened order {front.OpenOrder(int.Parse(words[1]), words.Length > 2 ? Guid.Parse(words[2]) : null).Id}");
                break;
            case "bill":
                front.Bill(Id());
                break;
            case "close":
                front.Close(Id());
                break;
            case "arrive":
                front.Arrive(Id());
                break;
            case "print-bill":
                Print(front.PrintBill(Id()));
                break;
            case "print-cash":
                Print(front.PrintCash(Id()));
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
    {
        Console.WriteLine(Usage);
    }
    catch (Exception e)
    {
        Console.WriteLine($"failed: {e.Message}");
    }
}

plugin.Dispose();
return;

static string Tables(IEnumerable<Resto.Front.Api.Data.Organization.Sections.ITable> tables) => string.Join(",", tables.Select(t => t.Number));

static string Time(DateTime? time) => time?.ToString("HH:mm") ?? "-";

static void Print(IReadOnlyList<XElement> parts) =>
    Console.WriteLine(parts.Count == 0 ? "(empty)" : string.Join(Environment.NewLine, parts));
