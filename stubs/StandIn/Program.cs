// Stand-in for the company's API and update host (HTTPS on 127.0.0.1:443) and for an EPSON
// (127.0.0.5:80) and a CUSTOM (127.0.0.6:80) fiscal printer. Started by stubs/run.
// Answers come from the files under STUB_DATA; each request is appended as one line
// "METHOD path?query body" to STUB_RECEIVED. Posted logs must be JSON, as their content type says.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string data = Environment.GetEnvironmentVariable("STUB_DATA") + "/";
string received = Environment.GetEnvironmentVariable("STUB_RECEIVED");
var certificate = X509Certificate2.CreateFromPemFile(Environment.GetEnvironmentVariable("STUB_CERT"), Environment.GetEnvironmentVariable("STUB_KEY"));
var epson = IPAddress.Parse("127.0.0.5");
var custom = IPAddress.Parse("127.0.0.6");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
    options.Listen(epson, 80);
    options.Listen(custom, 80);
});
var app = builder.Build();
var writeLock = new object();

app.Run(async context =>
{
    var request = context.Request;
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    string path = request.Path.Value;
    lock (writeLock)
    {
        File.AppendAllText(received, request.Method + " " + path + request.QueryString + " " + body.Replace("\n", "\\n") + "\n");
    }

    var local = context.Connection.LocalIpAddress;
    string answer = null;
    if (local.Equals(epson))
    {
        if (path == "/www/json_files")
            answer = "";
        else if (path == "/www/json_files/rec.json")
            answer = File.ReadAllText(data + "epson/rec.json");
        else if (path == "/cgi-bin/fpmate.cgi")
            answer = "<response success='true'><responseData>" + File.ReadAllText(data + "epson/serial.txt").Trim() + "</responseData></response>";
    }
    else if (local.Equals(custom))
    {
        string serial = File.ReadAllText(data + "custom/serial.txt").Trim();
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(serial + ":" + serial));
        if (path == "/xml/printer.htm" && request.Headers.Authorization != expected)
        {
            context.Response.StatusCode = 401;
            return;
        }
        if (path == "/xml/printer.htm" && request.Method == "GET")
            answer = "<html></html>";
        else if (path == "/xml/printer.htm" && body.Contains("<getInfo>"))
            answer = "<response><infoResp>" + serial + "</infoResp></response>";
        else if (path == "/xml/printer.htm" && body.Contains("command='1017'"))
            answer = "<response><responseBuf>" + File.ReadAllText(data + "custom/invoice.txt").Trim() + "</responseBuf></response>";
    }
    else if (request.Method == "POST")
    {
        string authorization = request.Headers.Authorization.ToString();
        context.Response.StatusCode = authorization.StartsWith("Basic ") && authorization.Length > 6 ? 200 : 401;
        try
        {
            if (path.EndsWith("/sagaModules/logs"))
                System.Text.Json.JsonDocument.Parse(body).Dispose();
        }
        catch (System.Text.Json.JsonException)
        {
            context.Response.StatusCode = 400;
        }
        return;
    }
    else if (path == "/saga_services/saga-services-update.zip")
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using var writer = new StreamWriter(archive.CreateEntry("saga-services/bin/Debug/net5.0/saga-services").Open());
            writer.Write("#!/bin/sh\necho saga-services update\n");
        }
        context.Response.ContentType = "application/zip";
        await context.Response.Body.WriteAsync(zip.ToArray());
        return;
    }
    else
    {
        string file = Path.GetFullPath(data + "api" + (path.EndsWith("/") ? path + "index.json" : path));
        if (file.StartsWith(data + "api/") && File.Exists(file))
            answer = File.ReadAllText(file);
        else if (path.StartsWith("/service/devices/internal/devices/"))
            answer = "{\"code\":404,\"message\":\"unknown uuid\"}";
    }

    if (answer == null)
    {
        context.Response.StatusCode = 404;
        return;
    }
    await context.Response.WriteAsync(answer);
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("stand-in ready"));
app.Run();
