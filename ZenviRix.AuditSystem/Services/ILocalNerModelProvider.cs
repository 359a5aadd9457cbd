/*
 * Contract that reports model information for entity rule settings and asynchronously returns the
 * entities detected in a character scan result under those settings.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public interface ILocalNerModelProvider
{
    EntityModelInfo GetModelInfo(EntityRuleSettings settings);

    Task<IReadOnlyList<DetectedEntity>> DetectAsync(
        CharacterScanResult scan,
        EntityRuleSettings settings,
        CancellationToken cancellationToken);
}
