namespace PrileVio.AuditModules.IdentityInformation;

public sealed partial class OnnxEntityRecognitionService : IEntityRecognitionService, IAsyncDisposable
{
    /// <summary>
    /// Nothing to release yet, so disposal completes synchronously without awaiting.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
