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

internal static class EngineeringPasswordHasher
{
    public static string Hash(string password)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(bytes);
    }

    public static bool Verify(string password, string storedHash)
        => !string.IsNullOrEmpty(storedHash) && Hash(password) == storedHash;
}
