/*
 * Declares an asynchronously disposable recognizer that takes a model directory and returns entity
 * recognition results for one text segment under the given options.
 */
namespace PrileVio.AuditModules.IdentityInformation;

public interface IEntityRecognitionService : IAsyncDisposable
{
    Task InitializeAsync(
        string modelDirectory,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<EntityRecognitionResult>> RecognizeAsync(
        EntityTextSegment segment,
        EntityRecognitionOptions options,
        CancellationToken cancellationToken);
}
