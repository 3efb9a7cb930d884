namespace DeviceSync;

/// <summary>
/// The values read from one device in QueryDeviceOids, keyed by field name.
/// </summary>
internal sealed class HeaderBag
{
    public Dictionary<string, string> Headers = new();
}
