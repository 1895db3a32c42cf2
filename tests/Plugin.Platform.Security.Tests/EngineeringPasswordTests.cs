/*
 * Drives DefaultEngineeringPasswordService over TestHost's config and audit through a first setup,
 * verification and a change. It then reads the stored hash back from Security.json and counts the
 * EngineeringModeEnter audit rows that the calls leave.
 */
using System.Security.Cryptography;
using System.Text;
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Services;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class EngineeringPasswordTests
{
    [Fact]
    public async Task Password_IsSetVerifiedChangedWithTheOldOneAndAudited()
    {
        using var host = new TestHost();
        var service = new DefaultEngineeringPasswordService(host.Cfg, host.Audit, host.Session);

        // With no hash stored, nothing verifies, and the first password can be set with a null old
        // password.
        Assert.False(service.IsConfigured);
        Assert.False(service.Verify("anything"));
        Assert.True(service.TryChangePassword(null, "eng-1"));
        Assert.True(service.Verify("eng-1"));
        Assert.False(service.Verify("eng-2"));

        // After the first setup, a change needs the current password.
        Assert.False(service.TryChangePassword("wrong", "eng-2"));
        Assert.True(service.TryChangePassword("eng-1", "eng-2"));
        Assert.True(service.Verify("eng-2"));
        Assert.False(service.Verify("eng-1"));

        // Reads the hash that the service wrote to the EngineeringPassword section of
        // Security.json.
        var stored = host.Cfg.LoadSection<SecurityEngineeringPasswordOptions>("Security.json", "EngineeringPassword").PasswordHash;
        // Salted: the same password never hashes to the same text, and no plain SHA-256 is stored,
        // though a plain SHA-256 hash from an older file still verifies.
        var plainSha256 = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("eng-2")));
        // A fresh Hash of the same password differs from the stored text.
        Assert.NotEqual(EngineeringPasswordHasher.Hash("eng-2"), stored);
        Assert.NotEqual(plainSha256, stored);
        Assert.True(EngineeringPasswordHasher.Verify("eng-2", plainSha256));
        // The expected counts follow from the calls above. There are four failures: "anything",
        // "eng-2" before the change, the wrong old password and "eng-1" after it. There are three
        // successes: "eng-1", the correct old password and "eng-2". So old-password checks in
        // TryChangePassword are audited like Verify, while the first set with null adds no row.
        var verifies = (await host.Audit.QueryAsync(action: "EngineeringModeEnter")).Select(e => e.Result.ToString());
        Assert.Equal(4, verifies.Count(r => r == "Failure"));
        Assert.Equal(3, verifies.Count(r => r == "Success"));
    }
}
