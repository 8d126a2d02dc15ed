// Stands in for the tax organisation's invoice system: serves the routes under /req/api/ that
// stubs/TaxCollectData.Library calls, judges each invoice as it comes and keeps everything in memory.
// Usage: TaxServer PORT KEYS_FOLDER (KEYS_FOLDER/<memory ID>.pub: the client's PEM public key).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TaxCollectData.Library.Business;

var keys = args[1];
var tokens = new Dictionary<string, string>();                                       // token -> memory ID
var invoices = new Dictionary<string, (string Client, string Status, JsonObject Data)>(); // reference number -> verdict
var accepted = new HashSet<string>();                                                 // memory ID + " " + tax ID
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/req/api/");
listener.Start();
Console.WriteLine("TaxServer listening on 127.0.0.1:" + args[0]);
while (true)
{
    var context = listener.GetContext();
    try { Handle(context); }
    catch (Exception ex) { Reply(context, 400, new JsonObject { ["error"] = ex.Message }); }
}

void Handle(HttpListenerContext context)
{
    string route = context.Request.Url.AbsolutePath.Substring("/req/api/".Length);
    JsonNode body = context.Request.HasEntityBody ? JsonNode.Parse(context.Request.InputStream) : null;
    if (route == "server-information")
    {
        Reply(context, 200, new JsonObject { ["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        return;
    }
    if (route == "token")
    {
        string client = (string)body["clientId"];
        string pub = Path.Combine(keys, client + ".pub");
        using var rsa = RSA.Create();
        if (File.Exists(pub))
            rsa.ImportFromPem(File.ReadAllText(pub));
        if (!File.Exists(pub) || !rsa.VerifyData(Encoding.UTF8.GetBytes(client + (string)body["time"]),
                Convert.FromBase64String((string)body["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            Reply(context, 401, new JsonObject { ["error"] = "signature of " + client + " not verified" });
            return;
        }
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = client;
        Reply(context, 200, new JsonObject { ["token"] = token });
        return;
    }
    string auth = context.Request.Headers["Authorization"] ?? "";
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out string clientId))
    {
        Reply(context, 401, new JsonObject { ["error"] = "no valid token" });
        return;
    }
    var result = new JsonArray();
    if (route == "invoices")
    {
        foreach (var invoice in body.AsArray())
        {
            string reference = Guid.NewGuid().ToString();
            var errors = Judge(clientId, invoice);
            if (errors.Count == 0)
                accepted.Add(clientId + " " + (string)invoice["Header"]["Taxid"]);
            invoices[reference] = (clientId, errors.Count == 0 ? "SUCCESS" : "FAILED", new JsonObject { ["error"] = errors, ["warning"] = new JsonArray() });
            result.Add(new JsonObject { ["referenceNumber"] = reference });
        }
        Reply(context, 200, new JsonObject { ["result"] = result });
    }
    else if (route == "inquiry")
    {
        foreach (var node in body.AsArray())
        {
            string reference = (string)node;
            bool found = invoices.TryGetValue(reference, out var invoice) && invoice.Client == clientId;
            result.Add(new JsonObject
            {
                ["referenceNumber"] = reference,
                ["status"] = found ? invoice.Status : "NOT_FOUND",
                ["data"] = found ? invoice.Data.DeepClone() : null
            });
        }
        Reply(context, 200, result);
    }
    else
        Reply(context, 404, new JsonObject { ["error"] = "no route " + route });
}

JsonArray Judge(string client, JsonNode invoice)
{
    var errors = new JsonArray();
    var header = invoice["Header"];
    string taxid = (string)header["Taxid"] ?? "";
    if (taxid.Length != 22)
        errors.Add("Taxid: must have 22 characters");
    else
    {
        if (!taxid.StartsWith(client))
            errors.Add("Taxid: must start with the memory ID " + client);
        if (!CheckDigitHolds(taxid))
            errors.Add("Taxid: the check digit does not hold");
    }
    int ins = (int)header["Ins"];
    if (ins >= 2 && ins <= 4 && !accepted.Contains(client + " " + (string)header["Irtaxid"]))
        errors.Add("Irtaxid: " + (string)header["Irtaxid"] + " is no tax ID accepted for " + client);
    var items = invoice["Body"]?.AsArray() ?? new JsonArray();
    if (items.Count == 0)
        errors.Add("Body: an invoice needs at least one item");
    decimal sum = items.Sum(item => (decimal)item["Tsstam"]), tbill = (decimal)header["Tbill"];
    if (tbill != sum)
        errors.Add($"Tbill: {tbill} is not the sum of the items' Tsstam, {sum}");
    return errors;
}

static bool CheckDigitHolds(string taxid)
{
    try
    {
        var day = new DateTime(1970, 1, 1).AddDays(Convert.ToInt32(taxid.Substring(6, 5), 16));
        return new TaxIdGenerator().GenerateTaxId(taxid.Substring(0, 6), Convert.ToInt64(taxid.Substring(11, 10), 16), day) == taxid;
    }
    catch (FormatException)
    {
        return false;
    }
}

static void Reply(HttpListenerContext context, int status, JsonNode body)
{
    byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
