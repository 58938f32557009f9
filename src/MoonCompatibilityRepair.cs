/*
 * Finds Windows compatibility-layer registry values for a chosen game folder's executables and
 * removes only the WIN7RTM and WIN8RTM version-mode tokens from them, keeping every other flag.
 * Main asks for the folder and collects candidate executable paths. ReadRows looks for matching
 * values under current-user and local-machine Layers keys, in both registry views. Main writes a
 * before.json snapshot, asks for confirmation, and then calls Apply. Apply writes a row only if
 * the value still equals what was read, and on any failure it calls Restore to roll back.
 * QueryErrors is static state that ReadRows fills and that Main checks before any write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// One registry value as read. Hive and View hold enum names, Path is the value name, and Kind is
/// the value-kind name. After is Before without version modes, and a null After means the value is
/// deleted. Apply sets Changed after a write, and Restore clears it.
/// </summary>
public class LayerRow
{
    public string Hive, View, Path, Before, After, Kind;
    public bool Changed;
}

public static class Repair
{
    private const string Key = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    /// <summary>
    /// Serialize throws if a snapshot exceeds 2,097,152 characters of JSON.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
    /// <summary>
    /// The lookarounds require whitespace or a string edge on both sides, so "WIN8RTM_EXTRA" stays,
    /// while "~ win8rtm X" matches regardless of case.
    /// </summary>
    private static readonly Regex VersionMode = new Regex("(?<!\\S)(?:WIN7RTM|WIN8RTM)(?!\\S)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Holds read failures from every ReadRows call and is never cleared. Main only checks it after
    /// the first read, before anything is written.
    /// </summary>
    private static readonly List<string> QueryErrors = new List<string>();
    private static readonly HashSet<string> LauncherHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "5E996D93FB5EE10F1E0C2BD9E7F4894D593099409359DAAEAB784190CC82D16E",
        "79B23899F42E0BEE1CC03A7D86A17D93612730B183AD4E97B1014870D14D0326"
    };

    /// <summary>
    /// Returns the SHA-256 of the file as 64 uppercase hex characters with the dashes stripped,
    /// which is the form compared against LauncherHashes.
    /// </summary>
    private static string Hash(string p)
    {
        using (FileStream f = File.OpenRead(p))
        using (SHA256 s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
    }
    /// <summary>
    /// CreateNew throws if the file already exists, so an earlier snapshot is never overwritten.
    /// Output is UTF-8 without a byte-order mark.
    /// </summary>
    private static void Save(string p, object value)
    {
        using (FileStream f = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        using (StreamWriter w = new StreamWriter(f, new UTF8Encoding(false)))
            w.Write(Json.Serialize(value));
    }
    /// <summary>
    /// Only whole tokens are removed and Trim touches only the ends, so "~ WIN8RTM RUNASADMIN"
    /// becomes "~  RUNASADMIN" with two inner spaces. Without a token, the input comes back
    /// unchanged, so Before equals After.
    /// </summary>
    public static string WithoutVersionMode(string value)
    {
        if (!VersionMode.IsMatch(value)) return value;
        string v = VersionMode.Replace(value, "").Trim();
        // When only tildes or whitespace remain, as with "~ WIN8RTM" becoming "~", null tells Set
        // to delete the value.
        return Regex.IsMatch(v, @"^[~\s]*$") ? null : v;
    }
    /// <summary>
    /// Parses back the enum names that ReadRows stored with ToString, so a row reopens the same
    /// hive and view it was read from.
    /// </summary>
    private static RegistryKey OpenBase(LayerRow r)
    {
        return RegistryKey.OpenBaseKey(
            (RegistryHive)Enum.Parse(typeof(RegistryHive), r.Hive),
            (RegistryView)Enum.Parse(typeof(RegistryView), r.View));
    }
    /// <summary>
    /// The registry text is returned as stored, with environment variables unexpanded, so it
    /// compares directly against Before and After. A missing key or a non-string value gives null.
    /// </summary>
    private static string ReadValue(RegistryKey key, string path)
    {
        return key == null ? null : (key.GetValue(path, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
    }
    /// <summary>
    /// Checks four hive/view combinations and adds one row for each place a value exists, so a
    /// single path can produce several rows.
    /// </summary>
    public static List<LayerRow> ReadRows(IEnumerable<string> paths)
    {
        List<LayerRow> rows = new List<LayerRow>();
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey k = b.OpenSubKey(Key, false))
                    {
                        // A missing Layers key is not an error; that combination just adds no
                        // rows.
                        if (k == null) continue;
                        foreach (string p in paths)
                        {
                            object raw = k.GetValue(p, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            if (raw == null) continue;
                            // A non-string value becomes an error instead of a row, which makes
                            // Main refuse to change anything.
                            if (!(raw is string))
                            {
                                QueryErrors.Add(hive + "/" + view + " unsupported value: " + p);
                                continue;
                            }
                            string value = (string)raw;
                            // Kind is recorded so that Set later writes the value back with the
                            // same kind it had.
                            rows.Add(new LayerRow
                            {
                                Hive = hive.ToString(), View = view.ToString(), Path = p,
                                Before = value, After = WithoutVersionMode(value), Kind = k.GetValueKind(p).ToString()
                            });
                        }
                    }
                }
                catch (Exception e) { QueryErrors.Add(hive + "/" + view + ": " + e.Message); }
            }
        return rows;
    }
    /// <summary>
    /// A null value deletes the entry and does not throw if it is already gone. Otherwise the value
    /// is written with the row's recorded kind.
    /// </summary>
    private static void Set(RegistryKey k, LayerRow r, string value)
    {
        if (value == null) k.DeleteValue(r.Path, false);
        else k.SetValue(r.Path, value, (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), r.Kind));
    }
    /// <summary>
    /// Aborts if the value's kind no longer matches what was read. It skips the check when the
    /// current value is null, meaning absent.
    /// </summary>
    private static void CheckKind(RegistryKey k, LayerRow r, string value)
    {
        if (value != null && k.GetValueKind(r.Path).ToString() != r.Kind)
            throw new IOException("설정 형식이 바뀌어 중단했습니다: " + r.Path);
    }
    /// <summary>
    /// Rolls back only rows marked Changed, newest first. A value already back at Before just
    /// clears the flag. A value that matches neither Before nor After was changed by someone else
    /// and is left alone. Each row's error is collected and the loop continues.
    /// </summary>
    public static List<string> Restore(IEnumerable<LayerRow> rows)
    {
        List<string> errors = new List<string>();
        foreach (LayerRow r in rows.Reverse().Where(x => x.Changed))
            try
            {
                using (RegistryKey b = OpenBase(r))
                using (RegistryKey k = b.OpenSubKey(Key, true))
                {
                    if (k == null) throw new IOException("설정 경로가 없어 복구하지 못했습니다.");
                    string now = ReadValue(k, r.Path);
                    if (now == r.Before) { r.Changed = false; continue; }
                    // A null After, meaning deleted, matches an absent value here, so a deleted
                    // entry can be recreated.
                    if (now != r.After) throw new IOException("다른 변경을 덮어쓰지 않았습니다: " + r.Path);
                    CheckKind(k, r, now);
                    Set(k, r, r.Before);
                    // Reads the value back so a write that did not take is reported and not marked
                    // restored.
                    if (ReadValue(k, r.Path) != r.Before) throw new IOException("복구 확인 실패");
                    r.Changed = false;
                }
            }
            catch (Exception e) { errors.Add(e.Message); }
        return errors;
    }
    /// <summary>
    /// Processes only rows whose text actually changes and returns the number of writes. Any
    /// exception, including a failed read-back or the simulated failure, restores all rows. It then
    /// throws one IOException whose message also reports the rollback result.
    /// </summary>
    public static int Apply(List<LayerRow> rows, bool simulateFailure)
    {
        int changed = 0;
        try
        {
            foreach (LayerRow r in rows.Where(x => x.Before != x.After))
                using (RegistryKey b = OpenBase(r))
                using (RegistryKey k = b.OpenSubKey(Key, true))
                {
                    if (k == null) throw new IOException("설정 경로가 바뀌어 중단했습니다.");
                    string now = ReadValue(k, r.Path);
                    // A row already at After is skipped without being counted, for example when
                    // another row has already written the same value.
                    if (now == r.After) continue;
                    if (now != r.Before) throw new IOException("확인 후 설정이 바뀌어 중단했습니다: " + r.Path);
                    CheckKind(k, r, now);
                    Set(k, r, r.After);
                    // The flag is set before the read-back check, so a write that fails
                    // verification is still rolled back.
                    r.Changed = true;
                    changed++;
                    if (ReadValue(k, r.Path) != r.After) throw new IOException("설정 저장 확인 실패");
                    // Fails after the first real write so the self-test can confirm rollback.
                    if (simulateFailure) throw new IOException("OWNED_TEST_FAILURE");
                }
        }
        catch (Exception e)
        {
            List<string> restoreErrors = Restore(rows);
            throw new IOException(e.Message + (restoreErrors.Count == 0 ? "\n이번 변경은 원래대로 복구했습니다." : "\n복구 확인 필요: " + string.Join("; ", restoreErrors)), e);
        }
        return changed;
    }
    /// <summary>
    /// Captures the compatibility-layer environment variable at process, user and machine scope,
    /// for the snapshot only.
    /// </summary>
    private static object EnvironmentReport()
    {
        return new
        {
            process = Environment.GetEnvironmentVariable("__COMPAT_LAYER"),
            user = Environment.GetEnvironmentVariable("__COMPAT_LAYER", EnvironmentVariableTarget.User),
            machine = Environment.GetEnvironmentVariable("__COMPAT_LAYER", EnvironmentVariableTarget.Machine)
        };
    }
    /// <summary>
    /// Accepts a running process only if both its file name and its hash match. Any exception while
    /// reading the module or hashing the file gives null.
    /// </summary>
    private static string KnownLauncherPath(Process p)
    {
        try
        {
            string path = p.MainModule.FileName;
            return Path.GetFileName(path).Equals("MoonLauncher.exe", StringComparison.OrdinalIgnoreCase) && LauncherHashes.Contains(Hash(path)) ? path : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Combines fixed candidate locations with verified running launcher paths, removes
    /// case-insensitive duplicates, keeps only files that exist, and returns full paths.
    /// </summary>
    private static IEnumerable<string> Targets(string root)
    {
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(root, @"bin64\aion.bin"),
            Path.Combine(root, "MoonLauncher.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\DorvoTix\MoonLauncher.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MoonLauncher.exe")
        };
        foreach (Process p in Process.GetProcessesByName("MoonLauncher"))
            using (p)
            {
                string path = KnownLauncherPath(p);
                if (path != null) set.Add(path);
            }
        return set.Where(File.Exists).Select(Path.GetFullPath).ToArray();
    }
    private static string Tail(string root)
    {
        string p = Path.Combine(root, @"bin64\MoonWin11Startup64.log");
        if (!File.Exists(p)) return null;
        // The sharing flags allow reading while another process still writes to or deletes the
        // log.
        using (FileStream f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // A 10,000-byte log is read whole. A 50,000-byte log is read from offset 33,616, which
            // is its last 16,384 bytes.
            f.Seek(Math.Max(0, f.Length - 16384), SeekOrigin.Begin);
            using (StreamReader r = new StreamReader(f, Encoding.UTF8)) return r.ReadToEnd();
        }
    }
    /// <summary>
    /// Exit codes: 0 means changes were applied, 1 an error, 2 cancelled at the folder or
    /// confirmation dialog, 3 nothing to change. The self-test returns its own result.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest.Run();
        Application.EnableVisualStyles();
        try
        {
            string root = null;
            const string defaultRoot = @"C:\Users\Player\Downloads\DorvoTix_20261014_1.3.116 (2)";
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "게임 폴더를 선택해 주세요. bin64 폴더가 들어 있는 위치입니다.",
                SelectedPath = Directory.Exists(defaultRoot) ? defaultRoot : "",
                ShowNewFolderButton = false
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return 2;
                root = Path.GetFullPath(dialog.SelectedPath);
            }
            // The folder must contain bin64\aion.bin before any registry access takes place.
            if (!File.Exists(Path.Combine(root, @"bin64\aion.bin")))
                throw new IOException("bin64\\aion.bin 파일이 없습니다. 게임 폴더를 선택해 주세요.");
            string[] paths = Targets(root).ToArray();
            List<LayerRow> rows = ReadRows(paths);
            List<LayerRow> matches = rows.Where(r => r.Before != r.After).ToList();
            // A timestamp plus six GUID hex characters keeps two runs in the same second from
            // sharing a folder.
            string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvoTix", "StartupRepair", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(backupDir);
            // The snapshot is written before any change, with every row's Changed flag still
            // false.
            Save(Path.Combine(backupDir, "before.json"), new { tool = "MoonCompatibilityRepair-r2", created = DateTimeOffset.Now, root, checkedPaths = paths, rows, queryErrors = QueryErrors, environment = EnvironmentReport(), tail = Tail(root), key = Key, gameStarted = false });
            // If any value could not be read, the tool stops without changing anything, since the
            // picture may be incomplete.
            if (QueryErrors.Count > 0) throw new IOException("일부 호환성 설정을 읽지 못해 변경하지 않았습니다.\n" + string.Join("\n", QueryErrors) + "\n\n기록: " + backupDir);
            if (matches.Count == 0)
            {
                MessageBox.Show("확인한 게임·런처 경로에는 Windows 7/8 호환 모드가 없습니다. 설정을 바꾸지 않았습니다.\n\n다른 실행 경로나 상속된 설정 확인이 필요합니다. 아래 before.json을 운영자에게 전달해 주세요.\n\n" + backupDir, "확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 3;
            }
            // Groups rows by path, ignoring case, and lists each distinct original value once,
            // because one path can appear in several hive/view rows.
            string summary = string.Join("\n\n", matches.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.Key + "\n" + string.Join(" / ", g.Select(r => r.Before).Distinct())));
            DialogResult answer = MessageBox.Show("Windows 7/8 호환 모드가 확인됐습니다. 이 설정만 해제할까요?\n관리자 실행·화면 설정 등 다른 옵션과 게임 파일은 유지합니다.\n\n" + summary + "\n\n기존 설정 백업: " + Path.Combine(backupDir, "before.json"), "DorvoTix 시작 호환성 복구", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return 2;
            int count = Apply(matches, false);
            // If after.json cannot be written, the applied changes are rolled back and the error
            // reports what Restore could not undo.
            try { Save(Path.Combine(backupDir, "after.json"), new { verified = DateTimeOffset.Now, changed = count, rows = ReadRows(paths), backup = Path.Combine(backupDir, "before.json"), launcherStarted = false, gameStarted = false, securityChanged = false }); }
            catch { List<string> restoreErrors = Restore(matches); throw new IOException("결과를 저장하지 못해 복구를 시도했습니다. " + string.Join("; ", restoreErrors)); }
            MessageBox.Show("Windows 7/8 호환 모드를 해제했습니다.\n\n열려 있는 런처와 게임을 완전히 닫은 뒤, 평소 사용하던 런처를 다시 열어 게임 시작을 눌러 주세요.\n실제 실행 성공 여부는 재확인이 필요합니다.\n\n백업 및 결과: " + backupDir, "설정 복구 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception e) { MessageBox.Show("복구를 완료하지 못했습니다.\n\n" + e.Message, "확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
    }
}

/// <summary>
/// Runs the repair logic against a throwaway value in the current user's Layers key and checks the
/// results step by step.
/// </summary>
public static class SelfTest
{
    public static int Run()
    {
        string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        // Runs only when the executable is located under a fixed work directory prefix.
        if (!baseDir.StartsWith(@"D:\DorvoTix_Work\tasks\launcher_compat_repair_20261027\", StringComparison.OrdinalIgnoreCase)) throw new Exception("Not owned fixture");
        // The GUID-based name is used only as a registry value name; no file is created.
        string fixture = Path.Combine(baseDir, "compat-fixture-" + Guid.NewGuid().ToString("N") + ".exe");
        int checks = 0;
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (RegistryKey p = b.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
        {
            // Stops if a value under that name already exists, so no existing entry is touched.
            if (p.GetValue(fixture) != null) throw new Exception("Existing fixture");
            // The finally block deletes the fixture value whether the checks pass or throw.
            try
            {
                // Each passing check increments the counter, and a failure names the index of the
                // check that failed.
                Action<bool> check = ok => { if (!ok) throw new Exception("Failed check " + checks); checks++; };
                check(Repair.WithoutVersionMode("~ WIN8RTM RUNASADMIN HIGHDPIAWARE") == "~  RUNASADMIN HIGHDPIAWARE");
                check(Repair.WithoutVersionMode("WIN8RTM") == null);
                check(Repair.WithoutVersionMode("~ WIN8RTM") == null);
                check(Repair.WithoutVersionMode("WIN8RTM_EXTRA") == "WIN8RTM_EXTRA");
                check(Repair.WithoutVersionMode("WINXPSP3 RUNASADMIN") == "WINXPSP3 RUNASADMIN");
                check(Repair.WithoutVersionMode("~ win8rtm RUNASADMIN") == "~  RUNASADMIN");
                p.SetValue(fixture, "~ WIN8RTM RUNASADMIN", RegistryValueKind.String);
                List<LayerRow> rows = Repair.ReadRows(new[] { fixture });
                // At least one row is expected, because the value may be visible through more than
                // one view.
                check(rows.Count >= 1); Repair.Apply(rows, false);
                check((string)p.GetValue(fixture) == "~  RUNASADMIN"); check(Repair.Restore(rows).Count == 0);
                check((string)p.GetValue(fixture) == "~ WIN8RTM RUNASADMIN");
                rows = Repair.ReadRows(new[] { fixture });
                bool failed = false; try { Repair.Apply(rows, true); } catch (IOException) { failed = true; }
                check(failed); check((string)p.GetValue(fixture) == "~ WIN8RTM RUNASADMIN");
                rows = Repair.ReadRows(new[] { fixture });
                // The value is changed after reading, so Apply finds neither Before nor After,
                // aborts, and must leave the new text untouched.
                p.SetValue(fixture, "~ WIN8RTM RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE");
                failed = false; try { Repair.Apply(rows, false); } catch (IOException) { failed = true; }
                check(failed); check((string)p.GetValue(fixture) == "~ WIN8RTM RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE");
                p.SetValue(fixture, "~ WIN8RTM");
                rows = Repair.ReadRows(new[] { fixture });
                // "~ WIN8RTM" reduces to null, so Apply deletes the value and Restore has to
                // recreate it.
                Repair.Apply(rows, false); check(p.GetValue(fixture) == null); check(Repair.Restore(rows).Count == 0); check((string)p.GetValue(fixture) == "~ WIN8RTM");
                p.SetValue(fixture, "~ RUNASADMIN"); rows = Repair.ReadRows(new[] { fixture });
                // With no version token, Before equals After and Apply writes nothing.
                check(Repair.Apply(rows, false) == 0); check((string)p.GetValue(fixture) == "~ RUNASADMIN");
                check(Repair.WithoutVersionMode("~ RUNASADMIN WIN7RTM") == "~ RUNASADMIN");
                check(Repair.WithoutVersionMode("~ win7rtm HIGHDPIAWARE") == "~  HIGHDPIAWARE");
                check(Repair.WithoutVersionMode("WIN7RTM_EXTRA") == "WIN7RTM_EXTRA");
                p.SetValue(fixture, "~ RUNASADMIN WIN7RTM", RegistryValueKind.String);
                rows = Repair.ReadRows(new[] { fixture });
                // Exactly one write is expected. A second row for the same value would find After
                // already in place and would not be counted.
                check(Repair.Apply(rows, false) == 1); check((string)p.GetValue(fixture) == "~ RUNASADMIN");
                check(p.GetValueKind(fixture) == RegistryValueKind.String);
                check(Repair.Restore(rows).Count == 0); check((string)p.GetValue(fixture) == "~ RUNASADMIN WIN7RTM");
                rows = Repair.ReadRows(new[] { fixture });
                failed = false; try { Repair.Apply(rows, true); } catch (IOException) { failed = true; }
                check(failed); check((string)p.GetValue(fixture) == "~ RUNASADMIN WIN7RTM");
                // The pass marker records how many checks ran.
                File.WriteAllText(Path.Combine(baseDir, "SELFTEST.json"), "{\"passed\":true,\"checks\":" + checks + ",\"actualOwnedRegistryValue\":true,\"gameProcessesStarted\":false,\"securitySettingsChanged\":false}");
                return 0;
            }
            finally { p.DeleteValue(fixture, false); }
        }
    }
}
