/*
 * Tests for Repair's handling of compatibility-layer values. Each registry test writes one value,
 * has Repair.ReadRows build rows from it, and checks what Apply and Restore leave behind: the
 * stripped text, the value kind, deletion and restoration. Other tests cover rollback when a write
 * fails, refusal when the value changed after reading, and skipping non-string values. Two more
 * check WithoutVersionMode directly and check that the self-test mode refuses to run.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Runs against the real HKCU Layers key (Mono's file-backed registry here). Each test owns one
// value name and deletes it at the end. A fresh key is opened for every read and write, since
// Mono reads a key held open across Repair's own calls as deleted.
public class RepairTests
{
    private const string Key = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own unique value name under
    /// a fake path.
    /// </summary>
    private readonly string name = @"C:\RepairTests\" + Guid.NewGuid().ToString("N") + ".exe";

    /// <summary>
    /// Opens the 64-bit HKCU view and creates the Layers key if it is missing. Both handles are
    /// disposed after f returns.
    /// </summary>
    private static T WithKey<T>(Func<RegistryKey, T> f)
    {
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (RegistryKey k = b.CreateSubKey(Key)) return f(k);
    }
    private void Put(string value, RegistryValueKind kind = RegistryValueKind.String) { WithKey(k => { k.SetValue(name, value, kind); return 0; }); }
    /// <summary>
    /// DoNotExpandEnvironmentNames keeps %GAME% literal. The result is null when the value is
    /// absent or is not a string.
    /// </summary>
    private string Get() { return WithKey(k => k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string); }
    /// <summary>
    /// The cleanup runs even when the test throws. Passing false to DeleteValue avoids an error if
    /// Apply already deleted the value.
    /// </summary>
    private void Owned(Action test)
    {
        try { test(); }
        finally { WithKey(k => { k.DeleteValue(name, false); return 0; }); }
    }

    [Fact]
    public void ApplyClearsOnlyTheFlagKeepsKindAndRestoreUndoesIt() => Owned(() =>
    {
        // ExpandString is used so the test can check that Apply keeps the original value kind.
        Put("~ WIN8RTM RUNASADMIN %GAME%", RegistryValueKind.ExpandString);
        var rows = Repair.ReadRows(new[] { name });
        Assert.NotEmpty(rows);
        // Only the token is removed; the space on each side remains, which gives a double space.
        Assert.All(rows, r => Assert.Equal("~  RUNASADMIN %GAME%", r.After));
        Assert.Equal(1, Repair.Apply(rows, false));
        Assert.Equal("~  RUNASADMIN %GAME%", Get());
        Assert.Equal(RegistryValueKind.ExpandString, WithKey(k => k.GetValueKind(name)));
        Assert.Empty(Repair.Restore(rows));
        Assert.Equal("~ WIN8RTM RUNASADMIN %GAME%", Get());
    });

    [Fact]
    public void ValueWithNoLayerLeftIsDeletedAndRestored() => Owned(() =>
    {
        Put("~ WIN7RTM");
        var rows = Repair.ReadRows(new[] { name });
        Assert.Equal(1, Repair.Apply(rows, false));
        Assert.Null(Get());
        Assert.Empty(Repair.Restore(rows));
        Assert.Equal("~ WIN7RTM", Get());
    });

    [Fact]
    public void FailedWriteIsRolledBack() => Owned(() =>
    {
        Put("~ WIN8RTM RUNASADMIN");
        var rows = Repair.ReadRows(new[] { name });
        // With true, Apply throws IOException, and the stored text must be unchanged afterward.
        Assert.Throws<IOException>(() => Repair.Apply(rows, true));
        Assert.Equal("~ WIN8RTM RUNASADMIN", Get());
    });

    [Fact]
    public void ApplyRefusesValueChangedAfterReading() => Owned(() =>
    {
        Put("~ WIN8RTM RUNASADMIN");
        var rows = Repair.ReadRows(new[] { name });
        // Changing the value after reading makes the rows stale.
        Put("~ WIN8RTM HIGHDPIAWARE");
        Assert.Throws<IOException>(() => Repair.Apply(rows, false));
        Assert.Equal("~ WIN8RTM HIGHDPIAWARE", Get());
    });

    [Fact]
    public void NonStringValueGivesNoRow() => Owned(() =>
    {
        WithKey(k => { k.SetValue(name, 1, RegistryValueKind.DWord); return 0; });
        Assert.Empty(Repair.ReadRows(new[] { name }));
    });

    [Fact]
    public void WithoutVersionModeRules()
    {
        // Matching ignores case.
        Assert.Equal("~  RUNASADMIN", Repair.WithoutVersionMode("~ win8rtm RUNASADMIN"));
        // Removing a trailing token also drops the space before it.
        Assert.Equal("~ RUNASADMIN", Repair.WithoutVersionMode("~ RUNASADMIN WIN7RTM"));
        Assert.Equal("WIN8RTM_EXTRA", Repair.WithoutVersionMode("WIN8RTM_EXTRA"));
        // The result is null when no layer would remain.
        Assert.Null(Repair.WithoutVersionMode("~ WIN8RTM WIN7RTM"));
        string unflagged = "~ WINXPSP3 RUNASADMIN";
        // Input with nothing to strip comes back as the same instance.
        Assert.Same(unflagged, Repair.WithoutVersionMode(unflagged));
    }

    [Fact]
    public void SelfTestRefusesOutsideItsOwnedFolder()
    {
        // The value count is compared before and after to prove the self-test wrote nothing.
        int before = WithKey(k => k.ValueCount);
        Exception e = Assert.Throws<Exception>(() => Repair.Main(new[] { "--self-test" }));
        Assert.Equal("Not owned fixture", e.Message);
        Assert.Equal(before, WithKey(k => k.ValueCount));
    }
}
