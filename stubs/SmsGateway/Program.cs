// Stand-in for the SMS providers that LorlaZa sends through, on 127.0.0.1:8080:
// ARMANKAVOSH's HTTP API (/Messages/Send, /Messages/GetCredit, /VASMessages/Send, Basic authorization) and
// IPPanel's (/v1/api/send and /v1/api/payment/credit/mine with the API key; the old /services.jspd, reached through http_proxy).
// It checks the account given on its command line, counts its credit down for each message that it accepts,
// prints each accepted message and lists them all at GET /outbox.
// Usage: SmsGateway --Serial=<user> --Password=<password> --ApiKey=<key> --Uname=<user> --Pass=<password> [--Credit=1000]
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:8080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var account = app.Configuration;
var startCredit = decimal.Parse(account["Credit"] ?? "1000");
var credit = startCredit;
var outbox = new List<Dictionary<string, object>>();
var reasons = new Dictionary<int, string>
{
    [0] = "sent", [3] = "invalid account", [5] = "empty receiver list", [7] = "invalid input",
    [9] = "invalid receiver numbers", [11] = "invalid receiver number",
};

// Accepts a message for its receivers: status 0 with its outbox id, else the status that says why not.
(int Status, int Id) Accept(string provider, string sender, string[] receivers, string text)
{
    receivers = receivers.Select(r => r.Trim()).Where(r => r != "").ToArray();
    if (receivers.Length == 0) return (5, 0);
    if (string.IsNullOrEmpty(text)) return (7, 0);
    if (receivers.Any(r => !Regex.IsMatch(r, @"^(\+?98|0)9\d{9}$"))) return (receivers.Length == 1 ? 11 : 9, 0);
    lock (outbox)
    {
        credit -= receivers.Length;
        var id = outbox.Count + 1;
        outbox.Add(new() { ["Id"] = id, ["Provider"] = provider, ["Sender"] = sender, ["Receivers"] = receivers, ["Text"] = text });
        Console.WriteLine($"outbox {id}: {provider} from {sender} to {string.Join(",", receivers)}: {text}");
        return (0, id);
    }
}

bool BasicAccount(HttpRequest request) =>
    request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account["Serial"] + ":" + account["Password"]));

// ARMANKAVOSH answers in JSON when the request accepts it, else in XML.
IResult Answer(HttpRequest request, int status, decimal? credit = null)
{
    var answer = new Dictionary<string, object>
    {
        ["IsSuccessful"] = status == 0, ["StatusCode"] = status, ["Message"] = reasons[status],
        ["BatchId"] = status == 0 ? Guid.NewGuid() : Guid.Empty,
    };
    if (credit != null) answer["Credit"] = credit;
    if (request.Headers.Accept.ToString().Contains("json")) return Results.Json(answer);
    var xml = new XElement("ResponseMessage", answer.Select(a => new XElement(a.Key, a.Value is bool b ? (b ? "true" : "false") : a.Value)));
    return Results.Text(xml.ToString(), "text/xml");
}

app.MapPost("/Messages/Send", async (HttpRequest request) =>
{
    if (!BasicAccount(request)) return Answer(request, 3);
    string text, receivers, sender = "";
    if (request.HasFormContentType)
    {
        var form = await request.ReadFormAsync();
        (text, receivers) = (form["smstext"], form["Receivers"]);
    }
    else
    {
        try
        {
            var json = await JsonDocument.ParseAsync(request.Body);
            text = json.RootElement.GetProperty("SmsText").GetString();
            receivers = json.RootElement.GetProperty("Receivers").GetString();
            sender = json.RootElement.GetProperty("SenderId").GetString();
        }
        catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException) { return Answer(request, 7); }
    }
    return Answer(request, Accept("ARMANKAVOSH", sender, (receivers ?? "").Split(','), text).Status);
});

app.MapPost("/Messages/GetCredit", (HttpRequest request) => BasicAccount(request) ? Answer(request, 0, credit) : Answer(request, 3));

app.MapPost("/VASMessages/Send", async (HttpRequest request) =>
{
    if (!BasicAccount(request)) return Answer(request, 3);
    var vas = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    return Answer(request, Accept("ARMANKAVOSH VAS " + vas.Element("ServiceId")?.Value, "", new[] { vas.Element("Receiver")?.Value ?? "" }, vas.Element("SmsText")?.Value).Status);
});

IResult IpPanel(int status, object data) => Results.Json(new
{
    data = status == 0 ? data : null,
    meta = new { status = status == 0, message = reasons[status], message_code = status.ToString() },
});

app.MapPost("/v1/api/send", async (HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != account["ApiKey"]) return IpPanel(3, null);
    var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
    var sender = body.GetProperty("sender").GetString();
    var type = body.GetProperty("type").GetString();
    var recipient = body.GetProperty("recipient");
    var (status, id) = type == "pattern"
        ? Accept("IPPanel pattern", sender, recipient.EnumerateArray().Select(r => r.GetString()).ToArray(),
            body.GetProperty("pattern_code").GetString() is { Length: > 0 } code ? code + " " + body.GetProperty("values").GetRawText() : "")
        : Accept("IPPanel", sender, recipient.GetProperty("recipients").EnumerateArray().Select(r => r.GetString()).ToArray(), body.GetProperty("message").GetString());
    return IpPanel(status, new { message_outbox_ids = new[] { id } });
});

app.MapGet("/v1/api/payment/credit/mine", (HttpRequest request) =>
    IpPanel(request.Headers.Authorization.ToString() == account["ApiKey"] ? 0 : 3, new { credit, yesterday_credit = startCredit }));

app.MapPost("/services.jspd", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var (status, id) = form["op"] != "send" ? (7, 0)
        : form["uname"] != account["Uname"] || form["pass"] != account["Pass"] ? (3, 0)
        : Accept("IPPanel services.jspd", form["from"], form["to"].ToString().Split(','), form["message"]);
    return Results.Json(new[] { status.ToString(), status == 0 ? id.ToString() : reasons[status] });
});

app.MapGet("/outbox", () => { lock (outbox) return Results.Json(outbox.ToList(), new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }); });

app.Run();
