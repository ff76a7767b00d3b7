namespace ServiceLib.Handler;

/// <summary>
/// Starts the app with the user's logon.
/// </summary>
public static partial class AutoStartupHandler
{
    public static Task<bool> UpdateTask(Config config)
        => throw new NotImplementedException("pending: base services issue");

    public static void AutoStartTaskService(string taskName, string fileName, string description, string arguments)
        => throw new NotImplementedException("pending: base services issue");

    public static string AutostartCommand(string exe)
        => throw new NotImplementedException("pending: base services issue");
}
