using System.Reflection;
using Agent.Client;
using App.Strings;
using DalmeBex.Agent.Models;
using Xunit;

namespace AgentClient.Tests;

/// <summary>The rules the jobs rest on, against the stand-ins.</summary>
[Collection("stand-ins")]
public class RuleTests
{
    /// <summary>
    /// One fixture instance serves the whole collection, so its state directory still holds what
    /// earlier tests wrote.
    /// </summary>
    private readonly StandIns _s;
    public RuleTests(StandIns s) => _s = s;
    private const string Url = "https://api.devicesync.example";

    [Fact]
    public async Task DevicePoller_ScansAndPollsThePrinter()
    {
        var found = await DevicePoller.ScanRangeAsync(StandIns.Printer, "127.0.0.13", null, default, true);
        var d = Assert.Single(found);
        Assert.Equal(("Color MFP C4500", "C4500SN0001", "Online", 2), (d.Model, d.SerialNumber, d.Status, d.SnmpVersion));
        // Without allowNonPrivate a loopback start is refused, as is a malformed address.
        await Assert.ThrowsAsync<ArgumentException>(() => DevicePoller.ScanRangeAsync(StandIns.Printer, "127.0.0.13"));
        // "printer" is not an address, so this call fails on the malformed start.
        await Assert.ThrowsAsync<ArgumentException>(() => DevicePoller.ScanRangeAsync("printer", "10.1.1.9"));

        // With no counter rows in the catalog the counts come from the standard OIDs; the last
        // reading the device carries must not keep the total from being read again.
        _s.WriteState("catalog.json", "[{\"oid\":\"1.1\",\"field\":\"f\",\"manufacturer\":\"generic\"}]");
        // The refresh must succeed so that this one-row catalog, whose only row is a generic one
        // for field "f", replaces any earlier catalog.
        Assert.True(await DriverCatalog.RefreshCatalogAsync(Url, StandIns.Key));
        // PageCountTotal = 1 stands for an earlier reading; the poll must still return the
        // printer's 15000 instead of keeping it.
        var polled = DevicePoller.PollDevice(new Device { IpAddress = StandIns.Printer, Model = d.Model, PageCountTotal = 1 });
        Assert.Equal((15000, 75, 60, 45, 30, "OK", "Online"),
            (polled.PageCountTotal, polled.TonerBlack, polled.TonerCyan, polled.TonerMagenta, polled.TonerYellow, polled.WasteToner, polled.Status));
        var silent = DevicePoller.PollDevice(new Device { IpAddress = "127.0.0.14" });
        Assert.Equal("Offline", silent.Status);

        // SetOid is called after construction; PollOids also returns tonerLevelBlack and
        // deviceStatus, which the assert reads even though only "total" was mapped.
        var mapping = new DevicePoller.OidMapping { Label = "total" };
        mapping.SetOid("1.3.6.1.2.1.43.10.2.1.4.1.1");
        var values = DevicePoller.PollOids(new Device { IpAddress = StandIns.Printer }, new List<DevicePoller.OidMapping> { mapping });
        Assert.Equal(("15000", "75", "Online"), (values["total"], values["tonerLevelBlack"], values["deviceStatus"]));
    }

    [Fact]
    public async Task AgentApiClient_AnswersAndErrorMessages()
    {
        // ConnectAsync returns (ok, tenant, message), and on success the message is a table text
        // followed by the tenant name from keys.json.
        Assert.Equal((true, "Test Tenant", StringTable.GetString289() + "Test Tenant"), await AgentApiClient.ConnectAsync(Url, StandIns.Key));
        // "ak_1" is not in keys.json, while DisabledKey below is present but marked disabled; each
        // gets its own message.
        Assert.Equal(StringTable.GetString290(), (await AgentApiClient.ConnectAsync(Url, "ak_1")).Item3);
        Assert.Equal(StringTable.GetString291(), (await AgentApiClient.ConnectAsync(Url, StandIns.DisabledKey)).Item3);
        // Only "TEST-0001" is in invites.json, so the server's error text comes back after a table
        // prefix, with an empty key.
        Assert.Equal((false, "", StringTable.GetString246() + "Unknown invite code."), await AgentApiClient.RedeemInviteAsync(Url, "NONE-0000"));
        // "CUST-1" is the one customer listed in customers.json, so registration succeeds and
        // returns a new key.
        var (ok, key, message) = await AgentApiClient.RegisterAgentAsync(Url, "CUST-1", "New Tenant");
        Assert.True(ok);
        Assert.Matches(StringTable.GetString432(), key);
        Assert.Equal(StringTable.GetString244() + "New Tenant" + StringTable.GetString245(), message);
        // Nothing listens on port 1 of the loopback, so only the connection-failure prefix is
        // checked.
        Assert.StartsWith(StringTable.GetString247(), (await AgentApiClient.ConnectAsync("https://127.0.0.1:1", StandIns.Key)).Item3);

        // Maps model M1 to one sysDescr row; the second device below has no model and adds no
        // entry.
        _s.WriteState("oids.json", "{\"M1\":[{\"oid\":\"1.3.6.1.2.1.1.1.0\",\"field\":\"sysDescr\"}]}");
        _s.WriteState("operations.json", "{\"discoveryEnabled\":true,\"scanRanges\":\"10.199.0.1-10.199.0.9\",\"diagnoseIp\":\"127.0.0.12\"," +
            "\"managedDevices\":[{\"ip\":\"127.0.0.12\",\"serial\":\"S1\",\"managed\":false}]}");
        using var api = new AgentApiClient(Url, StandIns.Key);
        var devices = new List<Device> { new() { IpAddress = "127.0.0.12", Model = "M1", SerialNumber = "S1" }, new() { IpAddress = "127.0.0.15" } };
        var states = await api.FetchOidMappingsAsync(devices);
        Assert.Equal("1.3.6.1.2.1.1.1.0", Assert.Single(states!["M1"]).GetOid());
        // A user change marks the device managed, which the sync must report as a managedChanges
        // entry.
        devices[0].SetManagedByUser(true);
        // The same list is passed again as the last argument, which makes the request carry the
        // pending managed change.
        var result = await api.SyncDevicesAsync(devices, null, null, null, null, devices);
        Assert.True(result.GetSuccess());
        // "2" is the count of the two devices sent, followed by a table suffix.
        Assert.Equal("2" + StringTable.GetString278(), result.GetMessage());
        Assert.Equal((true, "10.199.0.1-10.199.0.9", "127.0.0.12"), (result.GetDiscoveryEnabled(), result.ScanRanges, result.DiagnoseIp));
        // The server still answers managed false, and after the successful sync the pending change
        // time on the local device is cleared.
        Assert.False(Assert.Single(result.GetManagedDevices()).GetManaged());
        Assert.Null(devices[0].ManagedChangedAt);
        // The last logged request on the sync route must carry the change with managed true.
        Assert.Contains("\"managedChanges\":[{\"ip\":\"127.0.0.12\",\"serial\":\"S1\",\"managed\":true", _s.Requests("/api/agent/sync").Last());
        using var refused = new AgentApiClient(Url, "ak_2");
        Assert.StartsWith(StringTable.GetString285() + "Unauthorized", (await refused.SyncDevicesAsync(devices)).GetMessage());
    }

    [Fact]
    public void SettingsStore_ProtectsASecretWithExactlyOneLayer()
    {
        var plain = new AppConfig { ApiKey = StandIns.Key, ProxyPass = "pw" };
        SettingsStore.ProtectSecrets(plain);
        // A protected value starts with the table prefix, and one UnprotectSecret call returns the
        // plain text.
        Assert.StartsWith(StringTable.GetString15(), plain.ApiKey);
        Assert.Equal(StandIns.Key, SettingsStore.UnprotectSecret(plain.ApiKey));
        Assert.Equal("pw", SettingsStore.UnprotectSecret(plain.ProxyPass!));
        // A key stored with two layers is rewrapped to one; one layer is left as it is.
        var once = plain.ApiKey;
        var twice = new AppConfig { ApiKey = once };
        SettingsStore.ProtectSecrets(twice);
        // A value with one layer is left exactly as stored.
        Assert.Equal(once, twice.ApiKey);
        var nested = new AppConfig { ApiKey = StandIns.Key };
        SettingsStore.ProtectSecrets(nested);
        // The private Encrypt is reached by reflection to wrap the already protected key a second
        // time.
        nested.ApiKey = (string)typeof(SettingsStore).GetMethod("Encrypt", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { nested.ApiKey })!;
        SettingsStore.ProtectSecrets(nested);
        // After the second ProtectSecrets, one unprotect gives the plain key and no prefix is left
        // in it.
        Assert.Equal(StandIns.Key, SettingsStore.UnprotectSecret(nested.ApiKey));
        Assert.DoesNotContain(StringTable.GetString15(), SettingsStore.UnprotectSecret(nested.ApiKey));
        // A layer that does not decode gives the blank string.
        Assert.Equal("", SettingsStore.UnprotectSecret(StringTable.GetString15() + "bm12NPZke5UdG0ZrJX=="));
    }

    [Fact]
    public async Task DriverCatalog_OrdersRowsAndNormalisesModels()
    {
        // The seven rows test the filters: 1.6 has field "g", 1.7 belongs to canon and 1.5 names
        // model MP 2000, and none of these three appears in the result.
        _s.WriteState("catalog.json", "[" +
            "{\"oid\":\"1.1\",\"field\":\"f\",\"manufacturer\":\"generic\",\"priority\":1}," +
            "{\"oid\":\"1.2\",\"field\":\"f\",\"manufacturer\":\"savin\",\"model\":\"\",\"priority\":5}," +
            "{\"oid\":\"1.3\",\"field\":\"f\",\"manufacturer\":\"ricoh\",\"priority\":9}," +
            "{\"oid\":\"1.4\",\"field\":\"f\",\"manufacturer\":\"ricoh\",\"model\":\"IM C3000\",\"priority\":20}," +
            "{\"oid\":\"1.5\",\"field\":\"f\",\"manufacturer\":\"ricoh\",\"model\":\"MP 2000\"}," +
            "{\"oid\":\"1.6\",\"field\":\"g\",\"manufacturer\":\"ricoh\"}," +
            "{\"oid\":\"1.7\",\"field\":\"f\",\"manufacturer\":\"canon\"}]");
        Assert.True(await DriverCatalog.RefreshCatalogAsync(Url, StandIns.Key));
        // The model text carries the vendor word with a driver and version suffix; ClassifyModel
        // still maps it to "ricoh".
        var model = "RICOH IM C3000 PCL6 1.02";
        var vendor = DriverCatalog.ClassifyModel(model);
        Assert.Equal("ricoh", vendor);
        // Exact model first, then the vendor's model-generic rows, then the rest, each by priority.
        Assert.Equal(new[] { "1.4", "1.3", "1.1", "1.2" }, DriverCatalog.FindDriversByVendor("f", vendor, model).Select(e => e.Oid));
        // A model with no vendor word falls back to "generic".
        Assert.Equal("generic", DriverCatalog.ClassifyModel("Color MFP C4500"));
    }
}
