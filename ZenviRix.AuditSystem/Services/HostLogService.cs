namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Log of the console verifier host. AppLogService writes each entry straight to its file, so
/// only the console streams the verifier reports through are left to flush.
/// </summary>
public static class HostLogService
{
    public static void Close()
    {
        Console.Out.Flush();
        Console.Error.Flush();
    }
}
