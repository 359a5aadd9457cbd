/*
 * Checks a signed license.json against the current computer without any network access.
 * GetMachineCode hashes the Windows machine GUID into a short grouped code. ValidateCurrentLicense
 * reads the license and compares its machine code and expiry. It then verifies an RSA signature
 * over the string that BuildCanonicalPayload produces. Each failure, including an unreadable file,
 * becomes an Invalid result with a message and not an exception.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenviRix.AuditSystem.Services;

public static class OfflineLicenseService
{
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxrw8BuEsynyz27hbiEhn\nCbW73UCXH6LegVKBA6/txmUwLIbRIE5CRqmsZLclSGynE9X0zwBYUtilkohVTJ85\nYV/radFmI5v/lNU7HpMa53aIOBBGVntUVcB+SYTwFgUW2Z4Nd0/st16kwc1SBzcS\nHguhZ4ESOCaI19swJ5nwqR3mX049n7PBF6OwuxMvup08OB3e93vQzqlOjmgI6rma\nofedTBebOJyKgzemJjWo5TxgE3aQdhC9balHjocT4TUc7MWdD8NunugRu1+g3dvM\n7JAyYFBwsFSGvknqaPaNqQnY3zDIep/61vZZrALjBKaJz5b6gjZpetxs9ZJ7vott\nVQIDAQAB\n-----END PUBLIC KEY-----";

    public static string LocalLicenseFilePath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZenviRix", "AuditSystem", "license.json");

    public static string PortableLicenseFilePath => System.IO.Path.Combine(System.AppContext.BaseDirectory, "license.json");

    public static string GetMachineCode()
    {
        string source = ReadWindowsMachineGuid();
        if (string.IsNullOrWhiteSpace(source))
        {
            // Fallback source when the registry value is missing or unreadable: machine name,
            // processor architecture and system directory joined by '|'.
            source = $"{System.Environment.MachineName}|{System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}|{System.Environment.SystemDirectory}";
        }

        // Trimming and upper-casing make the hash ignore case and surrounding spaces. The 64 hex
        // characters of the SHA-256 are cut into 16 groups of 4, and the first 8 are kept, giving
        // 32 hex digits joined by 7 hyphens.
        string hex = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.Trim().ToUpperInvariant())));
        return string.Join("-", EnumerableChunks(hex, 4).Take(8));
    }

    public static LicenseValidationResult ValidateCurrentLicense()
    {
        // A license next to the executable takes precedence over the one under local application
        // data; when neither exists, the local path is reported.
        string path = System.IO.File.Exists(PortableLicenseFilePath)
            ? PortableLicenseFilePath
            : LocalLicenseFilePath;
        if (!System.IO.File.Exists(path))
        {
            return LicenseValidationResult.Invalid("未找到授权文件license.json。", GetMachineCode(), path);
        }

        try
        {
            var document = JsonSerializer.Deserialize<LicenseDocument>(System.IO.File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (document is null || string.IsNullOrWhiteSpace(document.Signature))
            {
                return LicenseValidationResult.Invalid("授权文件内容不完整。", GetMachineCode(), path);
            }

            string machineCode = GetMachineCode();
            if (!string.Equals(NormalizeMachineCode(document.MachineCode), NormalizeMachineCode(machineCode), System.StringComparison.OrdinalIgnoreCase))
            {
                return LicenseValidationResult.Invalid("授权文件与当前电脑机器码不一致。", machineCode, path);
            }

            // Machine code and expiry are checked before the signature, so these messages can
            // appear for a file whose signature would also fail.
            if (document.ExpiresAt is not null && document.ExpiresAt.Value < System.DateTimeOffset.Now)
            {
                return LicenseValidationResult.Invalid($"授权已于{document.ExpiresAt.Value:yyyy-MM-dd}到期。", machineCode, path);
            }

            byte[] signature = System.Convert.FromBase64String(document.Signature);
            byte[] payload = Encoding.UTF8.GetBytes(BuildCanonicalPayload(document));
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // Verification uses SHA-256 with PKCS#1 v1.5 padding over the canonical payload. A
            // Signature that is not valid Base64 throws FormatException and lands in the catch
            // below.
            bool valid = rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid
                ? LicenseValidationResult.Valid(document.Customer, document.Edition, document.ExpiresAt, machineCode, path)
                : LicenseValidationResult.Invalid("授权签名校验失败。", machineCode, path);
        }
        catch (System.Exception exception)
        {
            // Malformed JSON, bad Base64 and key import errors all end here; the machine code is
            // computed again because the earlier local may not have been assigned yet.
            AppLogService.WriteError("授权文件校验失败。", exception);
            return LicenseValidationResult.Invalid("授权文件无法读取或签名格式无效。", GetMachineCode(), path);
        }
    }

    public static string BuildCanonicalPayload(LicenseDocument license)
    {
        // Five fields are joined by newlines in a fixed order: trimmed customer, normalized
        // machine code, issue time, expiry or empty, and trimmed edition; Signature is excluded.
        // Times are converted to UTC and cut to whole seconds, so 08:00:00 at offset +08:00
        // becomes 00:00:00Z. Changing any of this makes previously signed files fail verification.
        const string separator = "\n";
        return string.Join(
            separator,
            license.Customer?.Trim() ?? string.Empty,
            NormalizeMachineCode(license.MachineCode),
            license.IssuedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            license.ExpiresAt?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") ?? string.Empty,
            license.Edition?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Null becomes empty, hyphens and spaces are removed and letters are upper-cased, so
    /// 'ab12-cd34' becomes 'AB12CD34'.
    /// </summary>
    private static string NormalizeMachineCode(string? value) => (value ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();

    private static string ReadWindowsMachineGuid()
    {
        try
        {
            // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
            // same MachineGuid. Any exception returns empty, which selects the fallback source.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static System.Collections.Generic.IEnumerable<string> EnumerableChunks(string value, int size)
    {
        for (int index = 0; index < value.Length; index += size)
        {
            // The last chunk may be shorter than size; for the 64-character hash every chunk is
            // exactly 4.
            yield return value.Substring(index, System.Math.Min(size, value.Length - index));
        }
    }
}

public sealed class LicenseDocument
{
    public string Customer { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public System.DateTimeOffset IssuedAt { get; set; }
    public System.DateTimeOffset? ExpiresAt { get; set; }
    public string Edition { get; set; } = "正式版";
    public string Signature { get; set; } = string.Empty;
}

public sealed class LicenseValidationResult
{
    /// <summary>
    /// Because the setters are private init, only the Valid and Invalid factories can set these
    /// values. Invalid leaves Customer and Edition empty and ExpiresAt null.
    /// </summary>
    public bool IsValid { get; private init; }
    public string Message { get; private init; } = string.Empty;
    public string Customer { get; private init; } = string.Empty;
    public string Edition { get; private init; } = string.Empty;
    public System.DateTimeOffset? ExpiresAt { get; private init; }
    public string MachineCode { get; private init; } = string.Empty;
    public string LicenseFilePath { get; private init; } = string.Empty;

    public static LicenseValidationResult Valid(string customer, string edition, System.DateTimeOffset? expiresAt, string machineCode, string path) => new()
    {
        IsValid = true,
        Message = "授权有效。",
        Customer = customer,
        Edition = edition,
        ExpiresAt = expiresAt,
        MachineCode = machineCode,
        LicenseFilePath = path
    };

    public static LicenseValidationResult Invalid(string message, string machineCode, string path) => new()
    {
        IsValid = false,
        Message = message,
        MachineCode = machineCode,
        LicenseFilePath = path
    };
}
