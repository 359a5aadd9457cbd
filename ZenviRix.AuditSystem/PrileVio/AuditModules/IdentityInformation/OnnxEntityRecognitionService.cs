namespace PrileVio.AuditModules.IdentityInformation;

public sealed partial class OnnxEntityRecognitionService : IEntityRecognitionService, IAsyncDisposable
{
    /// <summary>
    /// Releases the ONNX session; disposal completes synchronously without awaiting.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _session?.Dispose();
        _session = null;
        return ValueTask.CompletedTask;
    }
}
