/*
 * Registers this machine with a panel API, waits until the panel has provisioned server profiles,
 * lists those servers, and runs an installed OpenVPN executable with the chosen profile. It also
 * checks a signed release manifest and can download, hash-check and launch a newer installer. On
 * Loaded the order is fixed: ActivateAndLoadAsync obtains or refreshes the bearer token and loads
 * servers, then the pending-update marker is reconciled, then the update check runs, so telemetry
 * already has a token. The shared HttpClient's default Authorization header, _accessToken and
 * files under DeviceDirectory hold state across these steps. The connect button toggles between
 * starting and killing the OpenVPN process, whose output and exit events are marshalled back to
 * the UI thread.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace VPNRakyat.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// An environment variable overrides the default; every panel endpoint is built by appending a
    /// path segment such as /status or /profiles to this base.
    /// </summary>
    private static readonly string ApiBase = Environment.GetEnvironmentVariable("VPNRAKYAT_API_BASE") ?? "https://panel.service.example/api/v2/app/devices";
    private const string UpdateChannel = "preview";
    /// <summary>
    /// The detached signature is fetched from this same URL with ".sig" appended, so both files
    /// must sit side by side.
    /// </summary>
    private static readonly string UpdateManifestUrl = Environment.GetEnvironmentVariable("VPNRAKYAT_UPDATE_MANIFEST_URL") ?? "https://service.example/updates/preview/latest.json";
    /// <summary>
    /// Base64 SubjectPublicKeyInfo imported into ECDsa to verify the manifest bytes before they are
    /// parsed.
    /// </summary>
    private const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfrW4E/cUNo0SkYtlDv3xB1gIMOMt2YIcG49HiQg9TM7g5KBDd2FWfUYTlK73fQoG6zTT4vor0H5GBUGb6ihu5w==";
    /// <summary>
    /// Only the numeric part before the first '-' takes part in version comparisons, so this counts
    /// as 0.4.2.
    /// </summary>
    private const string CurrentVersion = "0.4.2-preview";
    /// <summary>
    /// One client serves every request; its default Authorization header carries the device token
    /// once ActivateAndLoadAsync sets it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Replaced with a fresh GUID when activation answers 409 Conflict.
    /// </summary>
    private string _deviceId;
    /// <summary>
    /// Null or blank means not activated; ReportUpdateAsync then sends nothing and
    /// ActivateAndLoadAsync activates first.
    /// </summary>
    private string? _accessToken;
    private List<AppServer> _servers = [];
    private AppServer? _selectedServer;
    /// <summary>
    /// Non-null from a successful Start until HandleOpenVpnExit disposes it; ConnectButton_Click
    /// uses it to choose between connecting and disconnecting.
    /// </summary>
    private Process? _openVpnProcess;
    private string? _activeProfilePath;

    public MainWindow()
    {
        InitializeComponent();
        // Both values are read from disk before the Loaded handler needs them.
        _deviceId = LoadOrCreateDeviceId();
        _accessToken = LoadAccessToken();
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        Loaded += async (_, _) =>
        {
            await ActivateAndLoadAsync();
            var pending = Path.Combine(DeviceDirectory, "pending-update.txt");
            if (File.Exists(pending))
            {
                var pendingVersion = File.ReadAllText(pending).Trim();
                // The marker is written just before the installer is launched. If the running
                // build is still older than the marker, the install did not take effect: marker
                // "0.5.0" against 0.4.2 reports install_failed, marker "0.4.2" reports
                // install_succeeded.
                await ReportUpdateAsync(IsNewerVersion(pendingVersion, CurrentVersion) ? "install_failed" : "install_succeeded", pendingVersion);
                // Removed after reporting so each install outcome is reported once.
                File.Delete(pending);
            }
            await CheckForUpdatesAsync();
        };
    }

    /// <summary>
    /// installPhase and interactiveUpdate record how far the flow got, so the catch block can
    /// choose the status and error code and show a dialog only after the user accepted the update.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        string? targetVersion = null;
        var installPhase = false;
        var interactiveUpdate = false;
        try
        {
            await ReportUpdateAsync("check_started", CurrentVersion);
            // The signature is checked over these exact bytes before any JSON parsing.
            var manifestBytes = await _http.GetByteArrayAsync(UpdateManifestUrl);
            var signature = await _http.GetByteArrayAsync(UpdateManifestUrl + ".sig");
            using var verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdatePublicKey), out _);
            // Expects a DER-encoded ECDSA signature over SHA-256. A failure throws into the catch
            // while interactiveUpdate is still false, so it is reported without a dialog.
            if (!verifier.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new CryptographicException("Tanda tangan manifest pembaruan tidak valid.");
            }
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes);
            var release = manifest?.platforms?.windows_x64;
            // No windows-x64 entry, or a version that is not newer, ends the check silently.
            if (release == null || !IsNewerVersion(release.version, CurrentVersion))
            {
                return;
            }
            targetVersion = release.version;
            await ReportUpdateAsync("update_available", release.version);
            var result = MessageBox.Show(
                $"VPN Rakyat {release.version} tersedia.\n\nUnduh, verifikasi SHA-256, lalu jalankan pembaruan?",
                "Pembaruan VPN Rakyat",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            // Declining leaves only the update_available report; nothing is downloaded.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            interactiveUpdate = true;
            StatusText.Text = "MENGUNDUH PEMBARUAN";
            await ReportUpdateAsync("download_started", release.version);
            // The file goes to the temp folder with the version in its name; File.Create
            // overwrites a previous download of the same version.
            var installer = Path.Combine(Path.GetTempPath(), $"VPN-Rakyat-Setup-{release.version}.exe");
            await using (var source = await _http.GetStreamAsync(release.url))
            await using (var target = File.Create(installer))
            {
                await source.CopyToAsync(target);
            }
            await ReportUpdateAsync("download_succeeded", release.version);
            string digest;
            await using (var stream = File.OpenRead(installer))
            {
                // Lowercase hex of the file's SHA-256, compared case-insensitively with the
                // manifest value.
                digest = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            }
            if (!digest.Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            {
                await ReportUpdateAsync("verification_failed", release.version, "sha256_mismatch");
                // The mismatching file is deleted before throwing; the catch then shows the
                // message because interactiveUpdate is already true.
                File.Delete(installer);
                throw new InvalidOperationException("Checksum SHA-256 pembaruan tidak cocok.");
            }
            await ReportUpdateAsync("verification_succeeded", release.version);
            installPhase = true;
            await ReportUpdateAsync("install_started", release.version);
            // Written before launching so the next start can tell whether the installer succeeded,
            // and the app shuts down so the installer can replace its files.
            File.WriteAllText(Path.Combine(DeviceDirectory, "pending-update.txt"), release.version);
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            await ReportUpdateAsync(installPhase ? "install_failed" : "verification_failed", targetVersion, installPhase ? "installer_launch_failed" : "update_check_failed");
            if (interactiveUpdate)
            {
                MessageBox.Show($"Pembaruan gagal.\n\n{ex.Message}", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Sets the bearer header on each request instead of relying on the client defaults. The JSON
    /// field names come from the anonymous type, so they must stay snake_case. The response is
    /// disposed unread and its status is not checked.
    /// </summary>
    private async Task ReportUpdateAsync(
        string status,
        string? targetVersion,
        string? errorCode = null)
    {
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{ApiBase}/updates/report");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                _accessToken);
            request.Content = JsonContent.Create(new
            {
                status,
                channel = UpdateChannel,
                current_version = CurrentVersion,
                target_version = targetVersion,
                error_code = errorCode
            });
            using var _ = await _http.SendAsync(request);
        }
        catch
        {
            // Update telemetry must never block the desktop update flow.
        }
    }

    /// <summary>
    /// Cuts everything from the first '-', parses the rest with Version, and treats unparseable
    /// text as 0.0. "0.5.0-preview" against "0.4.2-preview" compares 0.5.0 &gt; 0.4.2 and is newer;
    /// "0.4.2" against "0.4.2-preview" is not; "abc" is never newer.
    /// </summary>
    private static bool IsNewerVersion(string candidate, string current)
    {
        Version Parse(string value) =>
            Version.TryParse(value.Split('-', 2)[0], out var version)
                ? version
                : new Version(0, 0);
        return Parse(candidate) > Parse(current);
    }

    /// <summary>
    /// Any failure, including the provisioning timeout, disables connecting and shows the panel
    /// error in a dialog.
    /// </summary>
    private async Task ActivateAndLoadAsync()
    {
        try
        {
            StatusText.Text = "MENYIAPKAN SERVER";

            if (string.IsNullOrWhiteSpace(_accessToken))
            {
                _accessToken = await ActivateDeviceAsync();
                SaveAccessToken(_accessToken);
            }

            // Must be set before the status and profile requests below, which send no header of
            // their own.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            await WaitForProvisioningAsync();

            var profileResponse = await _http.GetAsync($"{ApiBase}/profiles");
            await EnsureSuccessAsync(profileResponse, "Gagal mengambil daftar server");
            var profileJson = await profileResponse.Content.ReadAsStringAsync();
            _servers = JsonSerializer.Deserialize<ProfilesResponse>(profileJson)?.data?.servers ?? [];

            // Picks the least-loaded server; OrderBy is stable, so ties keep the panel's order. An
            // empty list yields null and leaves ServerName unchanged.
            _selectedServer = _servers.OrderBy(server => server.load_percent).FirstOrDefault();
            if (_selectedServer is not null)
            {
                ServerName.Text = ServerLabel(_selectedServer);
            }

            StatusText.Text = _servers.Count == 0 ? "BELUM ADA SERVER SIAP" : $"SIAP TERHUBUNG · {_servers.Count} SERVER";
            ConnectButton.IsEnabled = _servers.Count > 0;
            ConnectButton.Content = "HUBUNGKAN";
        }
        catch (Exception ex)
        {
            StatusText.Text = "PANEL TIDAK TERHUBUNG";
            ConnectButton.IsEnabled = false;
            MessageBox.Show($"Tidak dapat menyiapkan koneksi ke panel.\n\n{ex.Message}", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// At most two tries. A 409 on the first try saves a new GUID and retries, and a 409 on the
    /// second goes to EnsureSuccessAsync and throws. Success returns the token without saving it;
    /// callers persist it.
    /// </summary>
    private async Task<string> ActivateDeviceAsync()
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var payload = new { device_id = _deviceId, device_name = Environment.MachineName, platform = "windows" };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync($"{ApiBase}/activate", content);
            if (response.StatusCode == HttpStatusCode.Conflict && attempt == 0)
            {
                StatusText.Text = "MEMPERBARUI IDENTITAS PERANGKAT";
                _deviceId = CreateAndSaveNewDeviceId();
                continue;
            }
            await EnsureSuccessAsync(response, "Aktivasi perangkat gagal");
            var json = await response.Content.ReadAsStringAsync();
            var token = JsonSerializer.Deserialize<ActivationResponse>(json)?.data?.access_token;
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Token aktivasi tidak diterima.");
            return token;
        }

        throw new InvalidOperationException("Identitas perangkat tidak dapat diperbarui.");
    }

    /// <summary>
    /// Polls the status endpoint up to 30 times with 3 seconds between polls, about 90 seconds of
    /// waiting plus request time, before giving up with a TimeoutException.
    /// </summary>
    private async Task WaitForProvisioningAsync()
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var response = await _http.GetAsync($"{ApiBase}/status");
            // Only the first poll may reactivate on 401; a later 401 throws through
            // EnsureSuccessAsync. Reactivation uses up one of the 30 attempts.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The panel revoked or expired the stored token: activate the device again.
                _accessToken = await ActivateDeviceAsync();
                SaveAccessToken(_accessToken);
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                continue;
            }
            await EnsureSuccessAsync(response, "Gagal membaca status perangkat");
            var status = JsonSerializer.Deserialize<StatusResponse>(await response.Content.ReadAsStringAsync())?.data;
            if (status == null) throw new InvalidOperationException("Status perangkat tidak valid.");
            // Rotation runs before the pending check, so it still happens on the poll that ends
            // the wait.
            if (status.token_rotation_required)
            {
                await RotateAccessTokenAsync();
            }
            if (status.pending == 0) return;
            // Shows progress as active out of total while profiles are still pending.
            StatusText.Text = $"MENYIAPKAN SERVER · {status.active} / {status.total}";
            await Task.Delay(TimeSpan.FromSeconds(3));
        }

        throw new TimeoutException("Pembuatan profil server masih berlangsung. Buka kembali aplikasi beberapa saat lagi.");
    }

    /// <summary>
    /// Posts an empty JSON object using the current default header. The new token then replaces the
    /// old one in memory, on disk and in the header, in that order.
    /// </summary>
    private async Task RotateAccessTokenAsync()
    {
        using var content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync($"{ApiBase}/token/rotate", content);
        await EnsureSuccessAsync(response, "Gagal memperbarui token perangkat");
        var json = await response.Content.ReadAsStringAsync();
        var token = JsonSerializer.Deserialize<ActivationResponse>(json)?.data?.access_token;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Token baru tidak diterima.");
        _accessToken = token;
        SaveAccessToken(token);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// On a non-success status, reads the body's "message" field for the error text and falls back
    /// to the numeric code, for example "Gagal membaca status perangkat: HTTP 503".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string context)
    {
        if (response.IsSuccessStatusCode) return;
        var json = await response.Content.ReadAsStringAsync();
        var message = JsonSerializer.Deserialize<ServerMessage>(json)?.message;
        throw new InvalidOperationException($"{context}: {message ?? $"HTTP {(int)response.StatusCode}"}");
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // While OpenVPN is running, the same button disconnects.
        if (_openVpnProcess is { HasExited: false })
        {
            Disconnect();
            return;
        }
        if (_selectedServer is null || string.IsNullOrWhiteSpace(_selectedServer.openvpn_profile))
        {
            MessageBox.Show("Profil server belum siap. Tunggu sampai daftar server selesai dimuat.", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var openVpn = FindOpenVpnExecutable();
        if (openVpn is null)
        {
            MessageBox.Show("OpenVPN Community belum terpasang. Instal OpenVPN Windows beserta driver Wintun/DCO, lalu buka kembali aplikasi.", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            ConnectButton.IsEnabled = false;
            ConnectButton.Content = "MENGHUBUNGKAN";
            StatusText.Text = $"MENGHUBUNGKAN · {_selectedServer.name.ToUpperInvariant()}";
            var profileDirectory = Path.Combine(DeviceDirectory, "profiles");
            Directory.CreateDirectory(profileDirectory);
            // The profile file name comes from the server code with invalid file-name characters
            // replaced; UTF8Encoding(false) writes it without a byte-order mark.
            _activeProfilePath = Path.Combine(profileDirectory, SafeFileName(_selectedServer.code) + ".ovpn");
            await File.WriteAllTextAsync(_activeProfilePath, _selectedServer.openvpn_profile, new UTF8Encoding(false));

            // Output is redirected so HandleOpenVpnLog can watch for status lines, and
            // EnableRaisingEvents is required for Exited to fire.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = openVpn,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(openVpn)!
                },
                EnableRaisingEvents = true
            };
            // ArgumentList quotes each entry on its own, so spaces in the AppData path need no
            // escaping.
            process.StartInfo.ArgumentList.Add("--config");
            process.StartInfo.ArgumentList.Add(_activeProfilePath);
            process.StartInfo.ArgumentList.Add("--verb");
            process.StartInfo.ArgumentList.Add("3");
            process.OutputDataReceived += (_, args) => HandleOpenVpnLog(args.Data);
            process.ErrorDataReceived += (_, args) => HandleOpenVpnLog(args.Data);
            // Exited fires on a worker thread, so the handler is run on the UI thread through the
            // Dispatcher.
            process.Exited += (_, _) => Dispatcher.Invoke(HandleOpenVpnExit);
            if (!process.Start())
            {
                throw new InvalidOperationException("OpenVPN tidak dapat dijalankan.");
            }
            // Stored only after a successful start, so a failed start leaves no process for the
            // toggle to act on.
            _openVpnProcess = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Re-enabled so the user can cancel; the label stays "MENGHUBUNGKAN" until the log
            // reports the tunnel is up.
            ConnectButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ResetConnectionUi();
            MessageBox.Show($"Gagal memulai OpenVPN.\n\n{ex.Message}", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a fresh menu on each click. An empty server list opens an empty menu. Each lambda
    /// captures its own loop variable, so clicking selects that item's server.
    /// </summary>
    private void SelectServer_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var server in _servers)
        {
            var item = new MenuItem { Header = $"{server.name} · {server.city} · beban {server.load_percent:0}%" };
            item.Click += (_, _) => { _selectedServer = server; ServerName.Text = ServerLabel(server); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so "== true" leaves unchecked and indeterminate boxes out of the
        // count. Only the label changes here.
        var active = new[] { Malicious, Ads, Trackers, Adult }.Count(checkBox => checkBox.IsChecked == true);
        FilterStatus.Text = active == 0 ? "Tidak ada filter aktif" : $"{active} filter aktif";
    }

    /// <summary>
    /// Roaming AppData folder holding the device id, access token, pending-update marker and
    /// written profiles.
    /// </summary>
    private static string DeviceDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNRakyat");

    private static string LoadOrCreateDeviceId()
    {
        var path = Path.Combine(DeviceDirectory, "device-id.txt");
        Directory.CreateDirectory(DeviceDirectory);
        // The stored id is trimmed so a trailing newline from manual edits is dropped.
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        return CreateAndSaveNewDeviceId();
    }

    private static string CreateAndSaveNewDeviceId()
    {
        Directory.CreateDirectory(DeviceDirectory);
        var identifier = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(DeviceDirectory, "device-id.txt"), identifier);
        return identifier;
    }

    /// <summary>
    /// An empty file yields "", which callers treat the same as a missing token through
    /// IsNullOrWhiteSpace.
    /// </summary>
    private static string? LoadAccessToken()
    {
        var path = Path.Combine(DeviceDirectory, "access-token.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    private static void SaveAccessToken(string token)
    {
        Directory.CreateDirectory(DeviceDirectory);
        File.WriteAllText(Path.Combine(DeviceDirectory, "access-token.txt"), token);
    }

    private static string? FindOpenVpnExecutable()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "OpenVPN", "bin", "openvpn.exe")
        };
        // The 64-bit Program Files path is tried first; null means neither path holds openvpn.exe.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_': "id/01" becomes "id_01". An empty code
    /// gives the file name ".ovpn".
    /// </summary>
    private static string SafeFileName(string value) =>
        string.Concat(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

    private static string ServerLabel(AppServer server) => $"{server.name} · {server.city} · beban {server.load_percent:0}%";

    /// <summary>
    /// Called on background reader threads; the null Data that marks end of stream is dropped
    /// before switching to the UI thread.
    /// </summary>
    private void HandleOpenVpnLog(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        Dispatcher.Invoke(() =>
        {
            // This OpenVPN log line marks the tunnel as up, so only then does the button change to
            // disconnect.
            if (line.Contains("Initialization Sequence Completed", StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = $"TERHUBUNG · {_selectedServer?.name.ToUpperInvariant()}";
                ConnectButton.Content = "PUTUSKAN";
            }
            else if (line.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase) || line.Contains("ERROR:", StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = "KONEKSI GAGAL";
            }
        });
    }

    /// <summary>
    /// Kills OpenVPN and any child processes. The UI is reset in finally even if the kill fails;
    /// the later Exited event disposes the process and clears the field.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            if (_openVpnProcess is { HasExited: false })
            {
                _openVpnProcess.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Gagal menghentikan OpenVPN.\n\n{ex.Message}", "VPN Rakyat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ResetConnectionUi();
        }
    }

    /// <summary>
    /// Runs once per process exit, whether it was killed here or OpenVPN ended on its own.
    /// </summary>
    private void HandleOpenVpnExit()
    {
        _openVpnProcess?.Dispose();
        _openVpnProcess = null;
        // WPF can dispatch the process-exit event after application shutdown has begun.
        // Do not touch UI objects once the window has been closed or detached.
        if (!IsLoaded) return;
        ResetConnectionUi();
    }

    private void ResetConnectionUi()
    {
        ConnectButton.Content = "HUBUNGKAN";
        // Connecting is allowed again only when a server is selected.
        ConnectButton.IsEnabled = _selectedServer is not null;
        StatusText.Text = _servers.Count > 0 ? "SIAP TERHUBUNG" : "BELUM ADA SERVER SIAP";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a running OpenVPN so it does not outlive the window.
        Disconnect();
        base.OnClosed(e);
    }
}

/// <summary>
/// The DTO property names match the JSON keys exactly, because System.Text.Json compares names
/// case-sensitively by default; a missing key leaves the property null.
/// </summary>
public sealed class ActivationResponse
{
    public ActivationData? data { get; set; }
}

public sealed class ActivationData
{
    public string? access_token { get; set; }
}

public sealed class ProfilesResponse
{
    public ProfilesData? data { get; set; }
}

public sealed class ProfilesData
{
    public List<AppServer>? servers { get; set; }
}

/// <summary>
/// The string defaults keep later string use off null when the panel omits a field.
/// </summary>
public sealed class AppServer
{
    public string name { get; set; } = "";
    public string code { get; set; } = "";
    public string city { get; set; } = "";
    public double load_percent { get; set; }
    public string openvpn_profile { get; set; } = "";
}

public sealed class StatusResponse
{
    public StatusData? data { get; set; }
}

/// <summary>
/// pending counts profiles still being created; provisioning is finished when it reaches zero.
/// </summary>
public sealed class StatusData
{
    public int total { get; set; }
    public int active { get; set; }
    public int pending { get; set; }
    public bool token_rotation_required { get; set; }
}

public sealed class ServerMessage
{
    public string? message { get; set; }
}

public sealed class ReleaseManifest
{
    public ReleasePlatforms? platforms { get; set; }
}

public sealed class ReleasePlatforms
{
    /// <summary>
    /// Maps the hyphenated manifest key, which is not a valid C# identifier.
    /// </summary>
    [JsonPropertyName("windows-x64")]
    public ReleaseArtifact? windows_x64 { get; set; }
}

/// <summary>
/// sha256 is expected as hex and compared case-insensitively with the downloaded installer's hash.
/// </summary>
public sealed class ReleaseArtifact
{
    public string version { get; set; } = "";
    public string url { get; set; } = "";
    public string sha256 { get; set; } = "";
}
