/*
 * Settings object: update manifest location plus flags enabling update and license checks.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class ApplicationOptions
{
    public string UpdateManifestLocation { get; set; } = string.Empty;

    public bool EnableUpdateCheck { get; set; }

    public bool EnableLicenseCheck { get; set; }
}
