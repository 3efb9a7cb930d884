namespace DeviceSync;

/// <summary>
/// The values read from one device in QueryDeviceOids, keyed by field name.
/// </summary>
internal sealed class PolledValues
{
    public Dictionary<string, string> Values = new();
}
