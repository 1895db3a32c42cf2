/*
 * Checks the audit trail kept by SecurityOperationAuditService: filtered queries, detection of a
 * row edited in the database, and the import of old CSV files from History/SecurityAudit. The
 * first two tests use TestHost's service. The import tests build the service themselves in their
 * own temp folder, so the CSV files exist before the service first touches its store. The chain
 * test opens the SQLite file directly and changes a row without going through the service.
 */
using System.Data.SQLite;
using Plugin.Platform.Security.Services;
using SDM.Core.Abstractions;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class AuditTrailTests
{
    /// <summary>
    /// Target and Detail are fixed, so each test varies only the time, the user and the action of
    /// an entry.
    /// </summary>
    private static SecurityAuditEntry Entry(DateTime time, string user, string action)
        => new() { Timestamp = time, Username = user, Action = action, Target = "Session", Detail = "d" };

    [Fact]
    public async Task Query_ReturnsNewestFirstFilteredByUserActionRangeAndCount()
    {
        using var host = new TestHost();
        // Times are relative to now. The three entries sit at -3 h, -2 h and -1 h, so the range
        // query below can bracket exactly one of them.
        var now = DateTime.Now;
        host.Audit.Log(Entry(now.AddHours(-3), "Alice", "User.Login"));
        host.Audit.Log(Entry(now.AddHours(-2), "bob", "User.Logout"));
        host.Audit.Log(Entry(now.AddHours(-1), "alice", "EngineeringModeEnter"));

        // With no filter, rows come back newest first, so the -1 h entry leads.
        Assert.Equal(["EngineeringModeEnter", "User.Logout", "User.Login"], (await host.Audit.QueryAsync()).Select(e => e.Action));
        // The username filter ignores case: "ALICE" matches both "Alice" and "alice", giving the
        // -1 h and -3 h rows.
        Assert.Equal(["EngineeringModeEnter", "User.Login"], (await host.Audit.QueryAsync(username: "ALICE")).Select(e => e.Action));
        // The action filter matches part of the name. "Log" hits User.Logout and User.Login but
        // not EngineeringModeEnter.
        Assert.Equal(["User.Logout", "User.Login"], (await host.Audit.QueryAsync(action: "Log")).Select(e => e.Action));
        // The window from -2.5 h to -1.5 h holds only the -2 h entry, which is bob's.
        Assert.Equal("bob", Assert.Single(await host.Audit.QueryAsync(now.AddHours(-2.5), now.AddHours(-1.5))).Username);
        // maxCount keeps the newest rows, so one row gives alice's -1 h entry.
        Assert.Equal("alice", Assert.Single(await host.Audit.QueryAsync(maxCount: 1)).Username);
    }

    [Fact]
    public void VerifyChain_ReportsTheFirstChangedRow()
    {
        using var host = new TestHost();
        // Three rows are written, so seq 2 is a middle row with a row after it.
        for (var i = 0; i < 3; i++)
            host.Audit.Log(Entry(DateTime.Now, "admin", $"Action{i}"));
        // An untouched chain is valid and reports no row.
        Assert.Equal((true, null), host.Audit.VerifyChain());

        // The service's database lies at History/history.db under the host folder.
        using (var conn = new SQLiteConnection($"Data Source={Path.Combine(host.Folder, "History", "history.db")}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only the detail column changes, so the check has to cover each entry's content and
            // not just its sequence.
            cmd.CommandText = "UPDATE security_audit SET detail = 'forged' WHERE seq = 2";
            cmd.ExecuteNonQuery();
        }

        // The first changed row is reported by its seq as a long, here 2.
        Assert.Equal((false, 2L), host.Audit.VerifyChain());
    }

    [Fact]
    public async Task LegacyCsvFiles_AreImportedIntoTheChainAndRenamed()
    {
        // A private temp folder is used instead of TestHost, so the legacy file is in place before
        // the service is constructed.
        var folder = Directory.CreateTempSubdirectory("security-tests").FullName;
        var legacy = Path.Combine(folder, "History", "SecurityAudit");
        Directory.CreateDirectory(legacy);
        // Yesterday, in the date form the CSV timestamps use.
        var day = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        // The header is followed by two rows. The first has a quoted comma inside Detail and empty
        // Context, Justification and Approver. The second has a quoted Justification with doubled
        // quotes and an approver.
        File.WriteAllLines(Path.Combine(legacy, "audit_1.csv"),
        [
            "Timestamp,Username,Action,Target,Result,Detail,Context,Justification,Approver",
            $"{day} 08:00:00,op1,User.Login,Session,Failure,\"bad, password\",,,",
            $"{day} 09:00:00,op1,Door.Unlock,Door,Success,ok,,\"needed \"\"now\"\"\",lead1"
        ]);

        var audit = new SecurityOperationAuditService(new TraceLogService(), new StoragePathService(folder));

        var rows = await audit.QueryAsync();
        // Newest first: the 09:00 unlock comes before the 08:00 login.
        Assert.Equal(["Door.Unlock", "User.Login"], rows.Select(e => e.Action));
        // Doubled quotes inside a quoted field come back as single quotes, and the Approver column
        // fills ApproverUsername.
        Assert.Equal(("needed \"now\"", "lead1"), (rows[0].Justification, rows[0].ApproverUsername));
        // The Result text parses to the enum, and the quoted comma stays inside Detail.
        Assert.Equal((AuditResult.Failure, "bad, password"), (rows[1].Result, rows[1].Detail));
        // The imported rows join the chain, and the chain still verifies.
        Assert.True(audit.VerifyChain().IsValid);
        // An imported file is kept under the .imported suffix instead of being deleted.
        Assert.True(File.Exists(Path.Combine(legacy, "audit_1.csv.imported")));
        Assert.False(File.Exists(Path.Combine(legacy, "audit_1.csv")));
    }

    [Fact]
    public void FailedLegacyImport_KeepsTheFilesAndLeavesTheChainValid()
    {
        var folder = Directory.CreateTempSubdirectory("security-tests").FullName;
        var legacy = Path.Combine(folder, "History", "SecurityAudit");
        Directory.CreateDirectory(legacy);
        File.WriteAllLines(Path.Combine(legacy, "audit_1.csv"), ["header", "2024-01-01 08:00:00,op1,User.Login,Session,Success,ok"]);
        // An unreadable second file makes the import roll back after the first file's rows.
        File.CreateSymbolicLink(Path.Combine(legacy, "audit_2.csv"), Path.Combine(legacy, "missing.csv"));

        // Construction must survive the failed import.
        var audit = new SecurityOperationAuditService(new TraceLogService(), new StoragePathService(folder));
        // A new row is written after the rolled-back import, so it must chain onto a valid state.
        audit.Log(Entry(DateTime.Now, "admin", "User.Login"));

        Assert.Equal((true, null), audit.VerifyChain());
        // The failed import leaves the first file under its own name.
        Assert.True(File.Exists(Path.Combine(legacy, "audit_1.csv")));
    }
}
