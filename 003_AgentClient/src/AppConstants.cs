namespace Agent.Client;

public static class AppConstants
{
    /// <summary>The assembly's version in three parts, e.g. 1.0.0.</summary>
    public static string AgentVersion { get; } = typeof(AppConstants).Assembly.GetName().Version!.ToString(3);
}
