/*
 * Stores and checks the engineering password kept in the "EngineeringPassword" section of
 * Security.json, reloading that section on every check or change. Each verification and each
 * password set is sent to the optional audit service under the current user's name, or "system"
 * when no user is known. TryChangePassword asks for the old password only once a hash is stored.
 * Hashes are salted PBKDF2-SHA256 strings, and older unsalted SHA-256 Base64 values can still be
 * verified.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Plugin.Platform.Security.Cfg;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

[Singleton]
[Singleton<IEngineeringPasswordService>]
public sealed class DefaultEngineeringPasswordService : IEngineeringPasswordService
{
    private readonly ICfgFile _cfgFile;
    private readonly ISecurityAuditService? _auditService;
    private readonly ISecurityService? _securityService;
    private readonly ILogService? _logger;

    public DefaultEngineeringPasswordService(
        ICfgFile cfgFile,
        ISecurityAuditService? auditService = null,
        ISecurityService? securityService = null,
        ILogService? logger = null)
    {
        // Only the config file is required; every use of the other collaborators goes through ?.,
        // so a missing one just skips auditing, user lookup or logging.
        _cfgFile = cfgFile ?? throw new ArgumentNullException(nameof(cfgFile));
        _auditService = auditService;
        _securityService = securityService;
        _logger = logger;
    }

    public bool IsConfigured
    {
        get
        {
            var options = _cfgFile.LoadSection<SecurityEngineeringPasswordOptions>(
                "Security.json",
                "EngineeringPassword");
            return !string.IsNullOrWhiteSpace(options.PasswordHash);
        }
    }

    public bool Verify(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            AuditVerify(false, "empty password");
            return false;
        }

        var options = _cfgFile.LoadSection<SecurityEngineeringPasswordOptions>(
            "Security.json",
            "EngineeringPassword");
        var stored = options.PasswordHash;
        // A blank stored hash means no password has been set, so verification fails instead of
        // accepting any input.
        if (string.IsNullOrWhiteSpace(stored))
        {
            AuditVerify(false, "not configured");
            return false;
        }

        var ok = EngineeringPasswordHasher.Verify(password, stored);
        AuditVerify(ok, ok ? "ok" : "mismatch");
        return ok;
    }

    public void SetPassword(string newPassword)
    {
        if (string.IsNullOrEmpty(newPassword))
            throw new ArgumentException("工程密码不能为空。", nameof(newPassword));

        var options = _cfgFile.LoadSection<SecurityEngineeringPasswordOptions>(
            "Security.json",
            "EngineeringPassword");
        // Each set draws a fresh random salt, so setting the same password twice stores different
        // strings.
        options.PasswordHash = EngineeringPasswordHasher.Hash(newPassword);
        _cfgFile.SaveSection(
            "Security.json",
            "EngineeringPassword",
            options);

        _logger?.Info("工程密码已更新。");
        _auditService?.Log(new SecurityAuditEntry
        {
            Username = _securityService?.CurrentUser?.Username ?? "system",
            Action = "EngineeringPassword.Set",
            Target = "Security",
            Result = AuditResult.Success,
            Detail = "工程密码已设置或修改"
        });
    }

    public bool TryChangePassword(string? oldPassword, string newPassword)
    {
        if (string.IsNullOrEmpty(newPassword))
            return false;

        if (IsConfigured)
        {
            // With no stored hash the old password is ignored, so the first password can be set
            // freely; a wrong old password here is also audited by Verify as a failed
            // EngineeringModeEnter.
            if (string.IsNullOrEmpty(oldPassword) || !Verify(oldPassword))
                return false;
        }

        SetPassword(newPassword);
        return true;
    }

    private void AuditVerify(bool success, string detail)
    {
        _auditService?.Log(new SecurityAuditEntry
        {
            Username = _securityService?.CurrentUser?.Username ?? "system",
            Action = "EngineeringModeEnter",
            Target = "Security",
            Result = success ? AuditResult.Success : AuditResult.Failure,
            Detail = detail
        });
    }
}

/// <summary>
/// 密码哈希：加盐 PBKDF2-SHA256，存为 "pbkdf2$迭代次数$盐$哈希"；旧文件中的无盐 SHA-256 Base64 仍可校验。
/// </summary>
internal static class EngineeringPasswordHasher
{
    /// <summary>
    /// Applies to new hashes only; verification reads the count from the stored string, so changing
    /// this leaves existing hashes valid.
    /// </summary>
    private const int Iterations = 600_000;

    public static string Hash(string password) => Hash(password, RandomNumberGenerator.GetBytes(16), Iterations);

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash))
            return false;

        var parts = storedHash.Split('$');
        // A stored value such as "pbkdf2$600000$salt$hash" splits into four parts and is re-hashed
        // with its own salt and count, reproducing the whole string on a match; any other value
        // takes the unsalted SHA-256 path.
        var candidate = parts.Length == 4 && parts[0] == "pbkdf2"
            ? Hash(password, Convert.FromBase64String(parts[2]), int.Parse(parts[1]))
            : Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        // Constant-time, so the comparison leaks nothing of how much of the hash matched.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(storedHash));
    }

    private static string Hash(string password, byte[] salt, int iterations)
    {
        // A 32-byte key: Base64 turns the 16-byte salt into 24 characters and the key into 44.
        var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(bytes)}";
    }
}
