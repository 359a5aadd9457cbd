/*
 * Holds the process-wide selected input file path and keeps stored audit results tied to it.
 * Selecting a new file, or clearing a selected one, resets AuditResultStore and raises
 * SelectedFileChanged with a null sender. Paths are normalised to full paths and compared
 * case-insensitively, so selecting the same file again resets results only when invalidation is
 * requested.
 */
using System;
using System.IO;

namespace ZenviRix.AuditSystem.Services;

public static class DocumentImportStore
{
    private static string _selectedFilePath = string.Empty;

    public static event EventHandler? SelectedFileChanged;

    public static string SelectedFilePath => _selectedFilePath;

    /// <summary>
    /// Checks the disk on every read, so this turns false if the file is deleted after it was
    /// selected.
    /// </summary>
    public static bool HasSelectedFile =>
        !string.IsNullOrWhiteSpace(_selectedFilePath) && File.Exists(_selectedFilePath);

    public static void SetSelectedFile(string? filePath, bool invalidateExistingResult = true)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            Clear();
            return;
        }

        var normalizedPath = Path.GetFullPath(filePath);
        if (string.Equals(_selectedFilePath, normalizedPath, StringComparison.OrdinalIgnoreCase))
        {
            if (invalidateExistingResult)
            {
                AuditResultStore.Clear();
                SelectedFileChanged?.Invoke(null, EventArgs.Empty);
            }

            return;
        }

        _selectedFilePath = normalizedPath;
        AuditResultStore.Clear();
        SelectedFileChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void Clear()
    {
        // Clearing an already empty selection raises no event and leaves results untouched.
        if (string.IsNullOrWhiteSpace(_selectedFilePath))
        {
            return;
        }

        _selectedFilePath = string.Empty;
        AuditResultStore.Clear();
        SelectedFileChanged?.Invoke(null, EventArgs.Empty);
    }
}
