/*
 * Builds the security services over one fresh temp folder. Config files go under cfg and the audit
 * store under the folder's History. The user store and session sit on that config and audit, and
 * the idle monitor's background timer is off so only PollForTests drives it. StartAsync then
 * brings up the runtime participant, which the session tests rely on for the admin account.
 * Dispose stops the monitor and then deletes the whole folder.
 */
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;

namespace Plugin.Platform.Security.Tests;

/// <summary>
/// The module's services joined as SecurityModule registers them, over a temp folder (the module's
/// RegisterTypes also registers WPF views, which cannot load here).
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// The initializers of Folder, Events and Reader run before this body, so Folder already names
    /// a fresh temp directory here.
    /// </summary>
    public TestHost(SecurityPolicyOptions? policy = null)
    {
        Cfg = new JsonCfgFile(Path.Combine(Folder, "cfg"));
        // The policy is written to Security.json before any service is built, so it is on disk
        // when they read the config. A null policy writes nothing and leaves the defaults.
        if (policy != null)
            Cfg.SaveSection("Security.json", "Policy", policy, CfgScope.Engineering);
        var log = new TraceLogService();
        Audit = new SecurityOperationAuditService(log, new StoragePathService(Folder));
        Users = new MachineUserService(Cfg);
        Session = new UserSessionService(Users, Cfg, Audit, Events);
        Monitor = new UserAutoLogoutMonitor(Reader, Cfg, log, Events) { DisableBackgroundTimer = true };
        // The participant gets its own AutoLogoutWarningService, separate from any that a test
        // builds.
        Participant = new SecurityRuntimeParticipant(Session, Users, Monitor, new AutoLogoutWarningService(), Cfg, log);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("security-tests").FullName;

    public JsonCfgFile Cfg { get; }

    public EventAggregator Events { get; } = new();

    public SecurityOperationAuditService Audit { get; }

    public MachineUserService Users { get; }

    public UserSessionService Session { get; }

    public TestActivityReader Reader { get; } = new();

    public UserAutoLogoutMonitor Monitor { get; }

    public SecurityRuntimeParticipant Participant { get; }

    /// <summary>Runs the participant's start-up, which creates the users file with admin/admin.</summary>
    public static async Task<TestHost> StartAsync(SecurityPolicyOptions? policy = null)
    {
        var host = new TestHost(policy);
        await host.Participant.InitializeAsync(CancellationToken.None);
        return host;
    }

    public async Task<List<string>> AuditActionsAsync(string action)
        => (await Audit.QueryAsync(action: action)).Select(e => $"{e.Action}:{e.Username}:{e.Result}").ToList();

    public void Dispose()
    {
        // The monitor is stopped before its folder goes away.
        Monitor.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>Stands in for Windows input: the test moves both ticks.</summary>
internal sealed class TestActivityReader : WindowsUserActivityReader
{
    /// <summary>
    /// Starts at 1,000 ms with LastInput 0, so recorded input is older than any login until a test
    /// sets LastInput.
    /// </summary>
    public uint Now { get; set; } = 1_000;

    public uint LastInput { get; set; }

    /// <summary>
    /// Both ticks come only from these properties, which the tests move by hand.
    /// </summary>
    public override uint GetCurrentTick() => Now;

    public override uint GetLastInputTick() => LastInput;
}
