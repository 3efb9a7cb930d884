/*
 * Loads and saves the agent's JSON config and client settings under the common application-data
 * folder and handles machine-scoped protection of stored secrets. Secrets are wrapped with DPAPI
 * at LocalMachine scope and marked by a fixed prefix; UnprotectSecret peels any number of such
 * layers up to a limit. SaveAppConfigProtected rewrites the config's secrets in place before
 * writing, so the caller's object holds protected values afterward.
 */
using System.IO;
using System.Text.Json;
using App.Strings;
using DalmeBex.Agent.Models;

namespace Agent.Client;

public static class SettingsStore
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString0());
    private static readonly string ConfigPath = Path.Combine(ConfigDir, StringTable.GetString17());
    private static readonly string ClientSettingsPath = Path.Combine(ConfigDir, StringTable.GetString18());
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AppConfig LoadAppConfig()
    {
        if (!File.Exists(ConfigPath))
            return new AppConfig();
        var json = File.ReadAllText(ConfigPath);
        // A missing file or a JSON null yields defaults; malformed JSON throws from Deserialize
        // because nothing here catches it.
        return JsonSerializer.Deserialize<AppConfig>(json, JsonOpts) ?? new AppConfig();
    }

    public static void SaveAppConfig(AppConfig config)
    {
        Directory.CreateDirectory(ConfigDir);
        var json = JsonSerializer.Serialize(config, JsonOpts);
        File.WriteAllText(ConfigPath, json);
    }

    public static void SaveAppConfigProtected(AppConfig config)
    {
        Directory.CreateDirectory(ConfigDir);
        ProtectSecrets(config);
        SaveAppConfig(config);
    }

    public static void ProtectSecrets(AppConfig config)
    {
        if (!string.IsNullOrEmpty(config.ApiKey))
        {
            // The key is fully unwrapped first so the number of protection layers is known.
            var plainKey = UnprotectSecret(config.ApiKey, out int detectedLevels);
            // Only a key with exactly one layer is left alone. A plain key (zero layers) or one
            // wrapped twice is rewrapped once, so repeated saves never stack layers. If unwrapping
            // fails, the result is rejected by the empty check and the stored value is kept.
            if (!string.IsNullOrEmpty(plainKey) && detectedLevels != 1)
            {
                try { config.ApiKey = Encrypt(plainKey); }
                catch { config.ApiKey = plainKey; }
            }
        }
        // The proxy password is encrypted only when it lacks the prefix; an encryption failure
        // leaves it unchanged.
        if (!string.IsNullOrEmpty(config.ProxyPass) && !config.ProxyPass.StartsWith(StringTable.GetString15()))
        {
            try { config.ProxyPass = Encrypt(config.ProxyPass); }
            catch { }
        }
    }

    public static string UnprotectSecret(string value)
    {
        return UnprotectSecret(value, out _);
    }

    private static string UnprotectSecret(string value, out int levels)
    {
        levels = 0;
        if (string.IsNullOrEmpty(value)) return value;
        // More than eight nested layers is treated like a decryption failure.
        const int maxLevels = 8;
        while (value.StartsWith(StringTable.GetString15()))
        {
            if (levels >= maxLevels) return StringTable.GetString14();
            try
            {
                // The first six characters are dropped before Base64 decoding; a bad Base64 string
                // or failed decryption returns the failure value instead of throwing.
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(value[6..]), null,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
                value = System.Text.Encoding.UTF8.GetString(bytes);
                levels++;
            }
            catch { return StringTable.GetString14(); }
        }
        return value;
    }

    private static string Encrypt(string value)
    {
        // Output is the prefix plus Base64 of the protected bytes, which is exactly what
        // UnprotectSecret recognizes and peels.
        return StringTable.GetString15() + Convert.ToBase64String(
            System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine));
    }

    public static ClientSettings LoadClientSettings()
    {
        if (!File.Exists(ClientSettingsPath))
            return new ClientSettings();
        var json = File.ReadAllText(ClientSettingsPath);
        return JsonSerializer.Deserialize<ClientSettings>(json, JsonOpts) ?? new ClientSettings();
    }

    public static void SaveClientSettings(ClientSettings settings)
    {
        Directory.CreateDirectory(ConfigDir);
        var json = JsonSerializer.Serialize(settings, JsonOpts);
        File.WriteAllText(ClientSettingsPath, json);
    }

    /// <summary>
    /// Creates the subfolder if needed and returns it; it is the same path ServiceDiagnostics reads
    /// logs from by default.
    /// </summary>
    public static string EnsureDataDirectory()
    {
        var dir = Path.Combine(ConfigDir, StringTable.GetString16());
        Directory.CreateDirectory(dir);
        return dir;
    }
}
