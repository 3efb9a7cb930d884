/*
 * Handles three exchanges between the worker and its server. FetchOidListsAsync posts the device
 * list and turns the JSON reply into per-device OID query lists. SendQueuedSnapshotsAsync drains
 * the payload directory one file at a time through TrySyncAsync and stops at the first problem.
 * InstallUpdateAsync moves a newer agent package through a fixed chain of checks: version,
 * per-version retry marker, download, SHA-256, signature and signer name. It then launches the
 * installer. Every failed step logs, records the outcome through SaveState and removes the
 * downloaded package before returning.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using DalmeBex.Service;

namespace DeviceSync;

public partial class DeviceSyncWorker : BackgroundService
{
    /// <summary>
    /// Returns a map from each member name of the reply's devices object to its list of OID items.
    /// It returns null when the status is not a success, when the top-level property is missing, or
    /// when any exception is caught and logged. If the reply repeats a device name, the later entry
    /// overwrites the earlier one.
    /// </summary>
    private async Task<Dictionary<string, List<OidQueryItem>>?> FetchOidListsAsync(
        string baseUrl,
        string apiKey,
        List<DeviceDto> devices
    )
    {
        try
        {
            // Each device is shaped by DeviceFilters.Instance.BuildQueryParameters, and the
            // results are sent together as one array under a single body property.
            var body = new Dictionary<string, object?> { [StringTable.GetText288()] = devices.Select(DeviceFilters.Instance.BuildQueryParameters).ToArray() };
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + StringTable.GetText289()) { Headers = { { StringTable.GetText290(), apiKey } }, Content = JsonContent.Create(body) };
            var response = await SharedHttpClient.SendAsync(request);
#pragma warning disable CS8604
            if (response.IsSuccessStatusCode)
            {
                var root = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (root.TryGetProperty(StringTable.GetText291(), out var devicesElement))
                {
                    var result = new Dictionary<string, List<OidQueryItem>>();
                    foreach (var device in devicesElement.EnumerateObject())
                    {
                        var items = new List<OidQueryItem>();
                        var devProps = device.Value;
                        // A device entry without the OID array still gets an entry, mapped to an
                        // empty list.
                        if (devProps.TryGetProperty(StringTable.GetText201(), out var oidsArr))
                        {
                            foreach (var item in oidsArr.EnumerateArray())
                            {
                                // An item without the OID property makes GetProperty throw, which
                                // makes the whole call return null. The field name is optional and
                                // stays null when absent.
                                items.Add(new OidQueryItem
                                {
                                    Oid = item.GetProperty(StringTable.GetText292()).GetString() ?? StringTable.GetText16(),
                                    FieldName = item.TryGetProperty(StringTable.GetText293(), out var fieldElement) ? fieldElement.GetString() : null
                                });
                            }
                        }
                        result[device.Name] = items;
                    }
                    return result;
                }
            }
#pragma warning restore CS8604
        }
        catch (Exception ex) { WriteLogLine(StringTable.GetText294() + ex.Message); }
        return null;
    }

    /// <summary>
    /// Files are sorted by path and sent oldest name first. A file is deleted only after
    /// TrySyncAsync reports success, so anything unsent stays on disk for the next call.
    /// </summary>
    private async Task SendQueuedSnapshotsAsync(
        string serverUrl,
        string apiKey,
        bool verbose
    )
    {
        if (!Directory.Exists(PayloadDirectory)) return;
        // The sort uses the default string comparer on full paths.
        string[] files = Directory.GetFiles(PayloadDirectory, StringTable.GetText13()).OrderBy(f => f).ToArray();
        if (files.Length == 0) return;
        logger.LogInformation(StringTable.GetText295(), files.Length);

        int sentCount = 0;
        foreach (string currentFile in files)
        {
            try
            {
                string json = System.IO.File.ReadAllText(currentFile);
                var payload = JsonSerializer.Deserialize<SyncPayload>(json);
                if (payload != null)
                {
                    bool success = await TrySyncAsync(apiKey, serverUrl, payload, verbose);
                    if (success)
                    {
                        System.IO.File.Delete(currentFile);
                        sentCount++;
                    }
                    else
                    {
                        // Stopping rather than skipping keeps later snapshots from being sent
                        // ahead of the one that failed.
                        break;
                    }
                }
                else
                {
                    // A file whose JSON deserializes to null also halts the queue instead of being
                    // deleted.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Read, parse and sync errors are all logged with the file name, and each one ends
                // the pass.
                WriteLogLine(StringTable.GetText296() + Path.GetFileName(currentFile) + StringTable.GetText44() + ex.Message);
                break;
            }
        }

        // With verbose set the summary is logged even when nothing was sent, e.g. "0 of 5".
        if (sentCount > 0 || verbose)
        {
            WriteLogLine(StringTable.GetText297() + sentCount + StringTable.GetText298() + files.Length + StringTable.GetText299());
        }
    }

    /// <summary>
    /// Both the version and the hash must be present, the version must parse, and it must be
    /// strictly newer than AgentVersion. Otherwise the method returns without any logging or state
    /// change.
    /// </summary>
    private async Task InstallUpdateAsync(
        ServiceConfig config,
        JsonElement updateElement
    )
    {
        string latestVersion = updateElement.TryGetProperty(StringTable.GetText300(), out var versionElement) ? versionElement.GetString() ?? StringTable.GetText16() : StringTable.GetText16();
        string expectedHash = updateElement.TryGetProperty(StringTable.GetText301(), out var hashElement) ? hashElement.GetString() ?? StringTable.GetText16() : StringTable.GetText16();
        if (string.IsNullOrEmpty(latestVersion) || string.IsNullOrEmpty(expectedHash)) return;

        // For example, 2.1.0 against a current 2.0.5 proceeds, while 2.0.5 against 2.0.5 returns.
        // If either string fails Version.TryParse, nothing is installed.
        if (Version.TryParse(latestVersion, out var parsedLatest) &&
            Version.TryParse(AgentVersion, out var currentVersion))
        {
            if (parsedLatest <= currentVersion) return;
        }
        else
        {
            return;
        }

        string installDir = Path.Combine(dataDirectory, StringTable.GetText87());
        Directory.CreateDirectory(installDir);
        string markerPath = Path.Combine(installDir, StringTable.GetText302() + latestVersion + StringTable.GetText303());
        // The marker is written before the download, so a failed attempt also blocks retries of
        // the same version. A second call five hours later returns here; one after more than six
        // hours proceeds and rewrites the marker.
        if (System.IO.File.Exists(markerPath) && (DateTime.Now - System.IO.File.GetLastWriteTime(markerPath) < TimeSpan.FromHours(6))) return;

        System.IO.File.WriteAllText(markerPath, DateTime.Now.ToString(StringTable.GetText89()));

        WriteLogLine(StringTable.GetText304() + latestVersion + StringTable.GetText305() + AgentVersion + StringTable.GetText306());

        string packagePath = Path.Combine(installDir, StringTable.GetText114() + latestVersion + StringTable.GetText307());

        // The package is fetched through its own handler, not SharedHttpClient, so that it can
        // carry the certificate callback and the configured proxy. The proxy password is first
        // passed through UnprotectSecret.
        var handler = new HttpClientHandler();
        handler.ServerCertificateCustomValidationCallback = DeviceFilters.Instance.IsCertificateValid;
        if (!string.IsNullOrWhiteSpace(config.ProxyServer))
        {
            var proxy = new WebProxy(config.ProxyServer);
            if (!string.IsNullOrWhiteSpace(config.ProxyUser))
                proxy.Credentials = new NetworkCredential(config.ProxyUser, UnprotectSecret(config.ProxyPass ?? StringTable.GetText16()));
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }

        try
        {
            // The long timeout allows for large packages. ResponseHeadersRead streams the body
            // into the file instead of buffering all of it in memory.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            client.DefaultRequestHeaders.Add(StringTable.GetText290(), UnprotectSecret(config.ApiKey));
            client.DefaultRequestHeaders.Add(StringTable.GetText308(), Uri.EscapeDataString(HostNameProvider()));
            using var response = await client.GetAsync(config.ServerUrl.TrimEnd('/') + StringTable.GetText309(), HttpCompletionOption.ResponseHeadersRead);
            // On a non-success status, the numeric status code is recorded in the saved state and
            // no package file is created.
            if (response.IsSuccessStatusCode)
            {
                await using (var fileStream = System.IO.File.Create(packagePath))
                    await response.Content.CopyToAsync(fileStream);
            }
            else { WriteLogLine(StringTable.GetText310() + response.StatusCode + StringTable.GetText311()); SaveState(latestVersion, StringTable.GetText312(), StringTable.GetText313() + ((int)response.StatusCode)); return; }
        }
        catch (Exception e)
        {
            // A failure midway can leave a partial file, so it is deleted. Errors from the delete
            // itself are ignored.
            WriteLogLine(StringTable.GetText314() + e.Message);
            SaveState(latestVersion, StringTable.GetText312(), StringTable.GetText315() + e.Message);
            try { System.IO.File.Delete(packagePath); } catch { }
            return;
        }

        string actualHash;
        // The hash is computed from the file as written to disk. Convert.ToHexString yields
        // uppercase, and the case-insensitive compare accepts a lowercase server hash.
        using (var sha = SHA256.Create())
        await using (var fileStream = System.IO.File.OpenRead(packagePath))
        {
            var hashBytes = await sha.ComputeHashAsync(fileStream);
            actualHash = Convert.ToHexString(hashBytes);
        }
        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            WriteLogLine(StringTable.GetText316());
            // actualHash always has 64 hex characters, so taking 12 stays in range. expectedHash
            // comes from the reply and is clamped with Math.Min.
            SaveState(latestVersion, StringTable.GetText317(), StringTable.GetText318() + expectedHash.Substring(0, Math.Min(12, expectedHash.Length)) + StringTable.GetText319() + actualHash.Substring(0, 12) + StringTable.GetText320());
            try { System.IO.File.Delete(packagePath); } catch { }
            return;
        }

        // The hash proves the file matches what the server described; VerifySignature is checked
        // as a separate gate before anything runs.
        if (!VerifySignature(packagePath))
        {
            WriteLogLine(StringTable.GetText321());
            SaveState(latestVersion, StringTable.GetText322(), StringTable.GetText323());
            try { System.IO.File.Delete(packagePath); } catch { }
            return;
        }

        string signerName = StringTable.GetText16();
        try
        {
            // The signer's simple name is read from the file's embedded certificate. Any failure
            // keeps the fallback name, which must then pass the check below like any other name.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(packagePath));
            signerName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? StringTable.GetText16();
        }
        catch { }

        // This is a case-insensitive substring match against the expected signer text, so a name
        // that merely contains it passes.
        if (!signerName.Contains(StringTable.GetText324(), StringComparison.OrdinalIgnoreCase))
        {
            WriteLogLine(StringTable.GetText325() + signerName + StringTable.GetText326());
            SaveState(latestVersion, StringTable.GetText327(), StringTable.GetText328() + signerName + StringTable.GetText329());
            try { System.IO.File.Delete(packagePath); } catch { }
            return;
        }

        WriteLogLine(StringTable.GetText330() + signerName + StringTable.GetText331() + latestVersion + StringTable.GetText332());

        // Each version gets its own installer log beside the package in the install directory.
        string logPath = Path.Combine(installDir, StringTable.GetText93() + latestVersion + StringTable.GetText8());
        var psi = new ProcessStartInfo
        {
            FileName = StringTable.GetText333(),
            Arguments = StringTable.GetText334() + packagePath + StringTable.GetText335() + logPath + StringTable.GetText336(),
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // The pending state is saved before launch, so it is already on record if the installer
        // replaces or stops this process.
        SaveState(latestVersion, StringTable.GetText92(), StringTable.GetText337());

        // Process.Start may return null, in which case nothing is watched.
        // WaitForInstallerExitAsync is not awaited, so this method returns while the installer is
        // still running.
        var proc = Process.Start(psi);
        if (proc != null)
            _ = WaitForInstallerExitAsync(proc);
    }
}
