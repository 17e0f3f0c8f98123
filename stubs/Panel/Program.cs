// Stand-in for the VPN Rakyat panel (/api/v2/app/devices) and update host (/updates/{channel}/{file}).
// It keeps its state in memory and answers what src/VPNRakyat/Windows/MainWindow.xaml.cs calls.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

// Activation registers each new device id once and returns a random 64-character hex token. Every
// other route passes through a filter that finds the device whose current token matches the Bearer
// header and stores it in HttpContext.Items for the handler. Profiles unlock one per
// ProfileDelaySeconds since activation, capped at the servers.json count, so with the default 4
// seconds a device sees 3 after 12 seconds. Status flags rotation once the token outlives
// TokenLifetimeSeconds, and rotation swaps the token and resets that clock.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var profileDelay = TimeSpan.FromSeconds(app.Configuration.GetValue("ProfileDelaySeconds", 4.0));
var tokenLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("TokenLifetimeSeconds", 600.0));
var servers = JsonSerializer.Deserialize<List<PanelServer>>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "servers.json")))!;
var devices = new Dictionary<string, Device>();

IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
int ActiveProfiles(Device device) => (int)Math.Min(servers.Count, (DateTimeOffset.UtcNow - device.ActivatedAt) / profileDelay);

var api = app.MapGroup("/api/v2/app/devices");
api.MapPost("/activate", (ActivationRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.device_id)) return Message(400, "ID perangkat wajib diisi.");
    lock (devices)
    {
        if (devices.ContainsKey(request.device_id)) return Message(409, "Perangkat sudah terdaftar.");
        var device = new Device(request.device_id, request.device_name ?? "", DateTimeOffset.UtcNow) { Token = NewToken() };
        devices[device.Id] = device;
        return Results.Ok(new { data = new { access_token = device.Token } });
    }
});

var authorized = api.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    lock (devices)
    {
        var device = devices.Values.FirstOrDefault(candidate => token.Length > 0 && candidate.Token == token);
        if (device is null) return Message(401, "Token perangkat tidak valid atau sudah kedaluwarsa.");
        context.HttpContext.Items[nameof(Device)] = device;
    }
    return await next(context);
});
Device Caller(HttpContext context) => (Device)context.Items[nameof(Device)]!;

authorized.MapGet("/status", (HttpContext context) =>
{
    var device = Caller(context);
    var active = ActiveProfiles(device);
    return Results.Ok(new { data = new { total = servers.Count, active, pending = servers.Count - active, token_rotation_required = DateTimeOffset.UtcNow - device.TokenIssuedAt > tokenLifetime } });
});

authorized.MapPost("/token/rotate", (HttpContext context) =>
{
    var device = Caller(context);
    lock (devices)
    {
        device.Token = NewToken();
        device.TokenIssuedAt = DateTimeOffset.UtcNow;
    }
    return Results.Ok(new { data = new { access_token = device.Token } });
});

authorized.MapGet("/profiles", (HttpContext context) =>
{
    var device = Caller(context);
    return Results.Ok(new
    {
        data = new
        {
            servers = servers.Take(ActiveProfiles(device)).Select(server => new
            {
                server.name,
                server.code,
                server.city,
                server.load_percent,
                openvpn_profile = $"# VPN Rakyat · {server.name} · {device.Name} ({device.Id})\nclient\ndev tun\nproto udp\nremote {server.host} {server.port}\nnobind\npersist-key\npersist-tun\nremote-cert-tls server\n"
            })
        }
    });
});

authorized.MapPost("/updates/report", (HttpContext context, UpdateReport report) =>
{
    var device = Caller(context);
    Console.WriteLine($"update report · device {device.Id} · status {report.status} · channel {report.channel} · current {report.current_version} · target {report.target_version} · error {report.error_code}");
    return Results.NoContent();
});

// The maker's signed latest.json, latest.json.sig and installer go in updates/{channel}/ beside this file.
var releases = Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "updates")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(releases), RequestPath = "/updates", ServeUnknownFileTypes = true });

app.Run();

public sealed class PanelServer
{
    public string name { get; set; } = "";
    public string code { get; set; } = "";
    public string city { get; set; } = "";
    public double load_percent { get; set; }
    public string host { get; set; } = "";
    public int port { get; set; }
}

public sealed class ActivationRequest
{
    public string? device_id { get; set; }
    public string? device_name { get; set; }
}

public sealed class UpdateReport
{
    public string? status { get; set; }
    public string? channel { get; set; }
    public string? current_version { get; set; }
    public string? target_version { get; set; }
    public string? error_code { get; set; }
}

public sealed class Device(string id, string name, DateTimeOffset activatedAt)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public DateTimeOffset ActivatedAt { get; } = activatedAt;
    public string Token { get; set; } = "";
    public DateTimeOffset TokenIssuedAt { get; set; } = activatedAt;
}
