// 전개도 캐디안 전용판 — 설치 프로그램 시험: 만든 Setup.exe 를 mono 로 돌린다
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Each test runs in its own temporary folder. xUnit builds a new instance per test: the
/// constructor copies the stub settings tree into that folder's appdata, and Dispose deletes the
/// whole folder, so installs and logs never leak between tests.
/// </summary>
public class SetupTests : IDisposable
{
    /// <summary>
    /// Root is found by walking up from the test binaries to the first folder holding Setup.csproj.
    /// Exe points at the Debug net48 build under it, so Setup.exe must be built before these tests
    /// run.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Exe = Path.Combine(Root, "bin", "Debug", "net48", "Setup.exe");
    readonly string dir = Directory.CreateTempSubdirectory("jg").FullName;
    string AppData { get { return Path.Combine(dir, "appdata"); } }
    /// <summary>
    /// Supp is the Support folder of the single 14.0 version folder in the copied stub tree;
    /// several tests edit or delete it directly.
    /// </summary>
    string Supp { get { return Path.Combine(AppData, "ITCKR", "CADian 14.0", "Support"); } }
    string Target { get { return Path.Combine(dir, "Lisp"); } }
    string Log { get { return Path.Combine(dir, "log.txt"); } }

    public SetupTests() { CopyTree(Path.Combine(Root, "stubs", "ITCKR"), Path.Combine(AppData, "ITCKR")); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// If no ancestor holds Setup.csproj, d becomes null past the filesystem root and Path.Combine
    /// throws, which fails the static initialisation of the class.
    /// </summary>
    static string FindRoot(string d) { while (!File.Exists(Path.Combine(d, "Setup.csproj"))) d = Path.GetDirectoryName(d); return d; }
    static void CopyTree(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps subfolders intact. File.Copy without overwrite throws if a
            // file of the same name already exists at the destination.
            string t = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t);
        }
    }
    // 폴더 속 파일 이름과 내용 전부
    static string Snap(string d)
    {
        // A missing folder snapshots as an empty string, so a folder that is never created still
        // compares equal before and after a run.
        if (!Directory.Exists(d)) return "";
        string s = "";
        // Paths are sorted so two snapshots of the same content always produce the same string.
        foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories).OrderBy(delegate (string n) { return n; })) s += f + "=" + File.ReadAllText(f) + "\n";
        return s;
    }

    // mono exe args, with the GetACP stand-in; env is "NAME=value", or a bare NAME to remove it.
    static Process Start(string exe, string[] env, params string[] args)
    {
        ProcessStartInfo si = new ProcessStartInfo("mono"); si.UseShellExecute = false;
        si.ArgumentList.Add(exe); foreach (string a in args) si.ArgumentList.Add(a);
        // Locale and machine variables are removed so the child sees only what the test sets; the
        // machine-number test depends on controlling the last three.
        foreach (string k in new[] { "LC_ALL", "LC_CTYPE", "COMPUTERNAME", "PROCESSOR_IDENTIFIER", "NUMBER_OF_PROCESSORS" }) si.Environment.Remove(k);
        si.Environment["LANG"] = "en_US.UTF-8";
        // LD_PRELOAD makes the child mono process load the library from stubs before its other
        // libraries.
        si.Environment["LD_PRELOAD"] = Path.Combine(Root, "stubs", "libgetacp.so");
        // The env entries are applied last, so they can override LANG or remove DISPLAY.
        // "LANG=ko_KR.UTF-8" replaces the value, a bare "DISPLAY" deletes it, and Split with a
        // count of 2 keeps any later '=' inside the value.
        foreach (string e in env) { string[] kv = e.Split('=', 2); if (kv.Length == 1) si.Environment.Remove(e); else si.Environment[kv[0]] = kv[1]; }
        return Process.Start(si);
    }
    static int Run(string exe, string[] env, params string[] args)
    {
        // After 60 seconds the whole process tree is killed and -1 is returned, so a hung window
        // surfaces as a wrong exit code rather than a stuck test.
        using (Process p = Start(exe, env, args)) { if (!p.WaitForExit(60000)) { p.Kill(true); return -1; } return p.ExitCode; }
    }
    int Install(params string[] env) { return Run(Exe, env, "/silent", "/log:" + Log, "/target:" + Target, "/appdata:" + AppData); }
    string OneLogLine(string start)
    {
        // The log is deleted after reading, so a later run in the same test starts from an empty
        // log; exactly one line is required.
        string[] log = File.ReadAllLines(Log); File.Delete(Log);
        Assert.Single(log); Assert.StartsWith(start, log[0]); return log[0];
    }
    static string Xdo(params string[] args)
    {
        ProcessStartInfo si = new ProcessStartInfo("xdotool"); si.RedirectStandardOutput = true;
        foreach (string a in args) si.ArgumentList.Add(a);
        // When a search matches nothing, the output is empty, Split yields a single "", and the
        // caller sees an empty string.
        using (Process p = Process.Start(si)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Split('\n')[0]; }
    }
    static string WaitWindow(string name)
    {
        // Polls 300 times at 100 ms, roughly 30 seconds, and returns the first matching window id.
        for (int i = 0; i < 300; i++) { string w = Xdo("search", "--name", name); if (w != "") return w; Thread.Sleep(100); }
        throw new TimeoutException("no window " + name);
    }

    [Fact]
    public void MachineNumberIsWrittenWithoutWindowOrInstall()
    {
        // The snapshot taken first proves that computing the number writes nothing into appdata
        // and creates no target folder.
        string f = Path.Combine(dir, "m.txt"), before = Snap(AppData);
        Func<string, string, string> number = delegate (string name, string cpu)
        {
            // no DISPLAY: a window would fail the run
            Assert.Equal(0, Run(Exe, new[] { "DISPLAY", "COMPUTERNAME=" + name, "PROCESSOR_IDENTIFIER=" + cpu, "NUMBER_OF_PROCESSORS=8" }, "/machine:" + f, "/target:" + Target, "/appdata:" + AppData));
            return File.ReadAllText(f);
        };
        // The result has the form digits-dash-digits.
        string a = number("Office-PC", "Intel64 Family 6 Model 158");
        Assert.Matches("^[0-9]+-[0-9]+$", a);
        // Changing case and removing spaces gives the same number, while a different name or CPU
        // model gives a different one.
        Assert.Equal(a, number("office-pc", "INTEL64FAMILY6MODEL158"));
        Assert.NotEqual(a, number("Office-PC2", "Intel64 Family 6 Model 158"));
        Assert.NotEqual(a, number("Office-PC", "Intel64 Family 6 Model 159"));
        Assert.False(Directory.Exists(Target)); Assert.Equal(before, Snap(AppData));
    }

    [Fact]
    public void WindowShowsNumberAndInstallsOnEnter()
    {
        // The version is read from the Ver constant in src/Setup.cs, so the expected window title
        // follows the source.
        string ver = Regex.Match(File.ReadAllText(Path.Combine(Root, "src", "Setup.cs")), "Ver\\s*=\\s*\"([^\"]+)\"").Groups[1].Value;
        string f = Path.Combine(dir, "m.txt");
        // The machine number is first written to m.txt without any window; the test then expects a
        // window titled exactly that number.
        Assert.Equal(0, Run(Exe, new string[0], "/machine:" + f));
        using (Process p = Start(Exe, new string[0], "/ui:en", "/log:" + Log, "/target:" + Target, "/appdata:" + AppData))
            try
            {
                // Regex.Escape keeps the dots in the version literal, and the trailing $ anchors
                // the title end.
                string w = WaitWindow("· build " + Regex.Escape(ver) + "$");
                Assert.NotEqual("", Xdo("search", "--name", "^" + File.ReadAllText(f) + "$"));
                // Return on the main window, then Return on the folder-setup dialog; this needs an
                // X display and xdotool.
                Xdo("windowfocus", w); Xdo("key", "Return");
                WaitWindow("^CADian Folder Setup$"); Xdo("key", "Return");
                Assert.True(p.WaitForExit(30000)); Assert.Equal(0, p.ExitCode);
            }
            finally { if (!p.HasExited) p.Kill(true); }
        OneLogLine("OK Installation finished.");
        Assert.True(File.Exists(Path.Combine(Target, "JEONGAEDO.lsp")));
    }

    [Fact]
    public void SilentInstallCopiesFilesAndRegistersMenu()
    {
        // the licence file beside Setup.exe goes along; a backslash in the target becomes a slash for LISP
        string exe = Path.Combine(dir, "Setup.exe"), target = Path.Combine(dir, "CADian\\Lisp");
        // Setup.exe is copied beside JG_SITE.lic so the licence file is picked up from the exe's
        // own folder.
        File.Copy(Exe, exe); File.WriteAllText(Path.Combine(dir, "JG_SITE.lic"), "site");
        Assert.Equal(0, Run(exe, new string[0], "/silent", "/log:" + Log, "/target:" + target, "/appdata:" + AppData));
        OneLogLine("OK ");
        string[] lsp = File.ReadAllLines(Path.Combine(target, "JEONGAEDO.lsp"));
        // The second line sets jg:dir with forward slashes and a trailing slash; the last line but
        // one loads JG_MAIN.elf from the same folder.
        Assert.Equal("(setq jg:dir \"" + dir + "/CADian/Lisp/\")", lsp[1]);
        Assert.Equal("(load \"" + dir + "/CADian/Lisp/JG_MAIN.elf\")", lsp[lsp.Length - 2]);
        // Every file under f must arrive byte for byte.
        foreach (string f in Directory.GetFiles(Path.Combine(Root, "f")))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(target, Path.GetFileName(f))));
        Assert.Equal("site", File.ReadAllText(Path.Combine(target, "JG_SITE.lic")));
        XElement suite = XDocument.Load(Path.Combine(Supp, "AppHistory.xml")).Root.Element("Suite");
        // The registered path keeps the target exactly as given, backslash included; only the LISP
        // lines use slashes.
        Assert.Equal(Path.Combine(target, "JEONGAEDO.lsp"), (string)suite.Element("Path").Attribute("Name"));
        string cui = File.ReadAllText(Path.Combine(Supp, "Menu.CUI"));
        Assert.Contains("<PartialMenuFile Name=\"JEONGAEDO\" Path=\"" + Path.Combine(target, "JEONGAEDO.mnu") + "\"/>", cui);
        Assert.Contains("<WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>", cui);
    }

    [Fact]
    public void RefusalsWriteNothing()
    {
        // A refusal must exit with 1, log a single ERR line naming the reason, and leave appdata
        // and target unchanged.
        Action<string> refused = delegate (string why)
        {
            string before = Snap(AppData) + Snap(Target);
            Assert.Equal(1, Install()); Assert.Contains(why, OneLogLine("ERR "));
            Assert.Equal(before, Snap(AppData) + Snap(Target));
        };
        // the CAD program running: a process named Icad
        string icad = Path.Combine(dir, "Icad"); File.Copy("/bin/sleep", icad);
        using (Process p = Process.Start(icad, "60")) try { refused("CADian is running"); } finally { p.Kill(); }
        Assert.False(Directory.Exists(Target));
        // the original program in the target folder
        Directory.CreateDirectory(Target); File.WriteAllText(Path.Combine(Target, "JG_PANTS.lsp"), "");
        refused("original program");
        File.Delete(Path.Combine(Target, "JG_PANTS.lsp"));
        // a version folder without Support
        Directory.Delete(Supp, true);
        refused("settings were not found");
    }

    [Fact]
    public void LangLineFollowsUiLanguageAndCodePage()
    {
        // The first prefix sets JG_LANG only when it is unset; the second also overwrites nil, ""
        // or KO.
        string unset = "(if (not (getenv \"JG_LANG\")) (setenv \"JG_LANG\" \"", always = "(if (member (getenv \"JG_LANG\") '(nil \"\" \"KO\")) (setenv \"JG_LANG\" \"";
        Func<string, string> line = delegate (string env)
        {
            Assert.Equal(0, Install(env));
            return File.ReadAllLines(Path.Combine(Target, "JEONGAEDO.lsp")).FirstOrDefault(delegate (string l) { return l.Contains("JG_LANG"); });
        };
        // LANG=ko_KR.EUC-KR gives no JG_LANG line, while LC_CTYPE=ko_KR.EUC-KR alongside the fixed
        // LANG=en_US.UTF-8 gives the unset form with EN; UTF-8 locales give the overwriting form.
        Assert.Null(line("LANG=ko_KR.EUC-KR"));
        Assert.StartsWith(unset + "EN\"))", line("LC_CTYPE=ko_KR.EUC-KR"));
        Assert.StartsWith(always + "EN\"))", line("LANG=ko_KR.UTF-8"));
        Assert.StartsWith(always + "JA\"))", line("LANG=ja_JP.UTF-8"));
        Assert.StartsWith(always + "TW\"))", line("LANG=zh_TW.UTF-8"));
        Assert.StartsWith(always + "ZH\"))", line("LANG=zh_CN.UTF-8"));
    }

    [Fact]
    public void UiSwitchChoosesMessageLanguage()
    {
        // appdata points at dir, which holds no version folders, so both runs fail; /ui alone
        // decides the message language even when LANG is Korean.
        Assert.Equal(1, Run(Exe, new[] { "LANG=ko_KR.UTF-8" }, "/silent", "/ui:en", "/log:" + Log, "/appdata:" + dir));
        OneLogLine("ERR CADian 2025");
        Assert.Equal(1, Run(Exe, new string[0], "/silent", "/ui:ko", "/log:" + Log, "/appdata:" + dir));
        OneLogLine("ERR 캐디안 2025");
    }

    [Fact]
    public void AppHistoryIsCreatedBackedUpAndNotRepeated()
    {
        // The original text is kept to check that the first install backs it up unchanged.
        string xml = Path.Combine(Supp, "AppHistory.xml"), orig = File.ReadAllText(xml);
        Assert.Equal(0, Install());
        Assert.Equal(orig, File.ReadAllText(xml + ".jg_backup"));
        // the same path in other letters: no second entry
        Assert.Equal(0, Run(Exe, new string[0], "/silent", "/target:" + Path.Combine(dir, "LISP"), "/appdata:" + AppData));
        Assert.Single(XDocument.Load(xml).Root.Element("Suite").Elements("Path"));
        // With no AppHistory.xml there is nothing to back up; the installer creates a
        // HistoryAndStartups root with a History element.
        File.Delete(xml); File.Delete(xml + ".jg_backup");
        Assert.Equal(0, Install());
        Assert.False(File.Exists(xml + ".jg_backup"));
        XElement root = XDocument.Load(xml).Root;
        Assert.Equal("HistoryAndStartups", root.Name.LocalName); Assert.NotNull(root.Element("History"));
        Assert.Equal(Path.Combine(Target, "JEONGAEDO.lsp"), (string)root.Element("Suite").Element("Path").Attribute("Name"));
    }

    [Fact]
    public void CuiGetsMenuOncePerPopRootKeepingLineEnds()
    {
        // With Menu.CUI gone, A.CUI (CRLF) and sub/B.CUI (LF) show that every .CUI file under
        // Support, in subfolders too, is edited in its own line-end style.
        File.Delete(Path.Combine(Supp, "Menu.CUI"));
        string crlf = Path.Combine(Supp, "A.CUI"), lf = Path.Combine(Supp, "sub", "B.CUI");
        string body = "<CustomizationSection>\n  <CommonItems>\n  </CommonItems>\n  <WSPopRoot>\n    <WSPop Display=\"1\" pUID=\"CADIANUTIL-POP1\"/>\n    <WSPop Display=\"1\" pUID=\"OTHER\"/>\n  </WSPopRoot>\n  <WSPopRoot>\n  </WSPopRoot>\n</CustomizationSection>\n";
        string pop = "    <WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>\n";
        // PartialMenuFile goes at the end of CommonItems. The pop entry goes after CADIANUTIL-POP1
        // in the first root and at the end of the empty second root.
        string want = "<CustomizationSection>\n  <CommonItems>\n    <PartialMenuFile Name=\"JEONGAEDO\" Path=\"" + Path.Combine(Target, "JEONGAEDO.mnu") + "\"/>\n  </CommonItems>\n  <WSPopRoot>\n    <WSPop Display=\"1\" pUID=\"CADIANUTIL-POP1\"/>\n"
            + pop + "    <WSPop Display=\"1\" pUID=\"OTHER\"/>\n  </WSPopRoot>\n  <WSPopRoot>\n" + pop + "  </WSPopRoot>\n</CustomizationSection>\n";
        Directory.CreateDirectory(Path.GetDirectoryName(lf));
        File.WriteAllText(crlf, body.Replace("\n", "\r\n")); File.WriteAllText(lf, body);
        Assert.Equal(0, Install());
        Assert.Equal(want.Replace("\n", "\r\n"), File.ReadAllText(crlf)); Assert.Equal(want, File.ReadAllText(lf));
        // holding both already: untouched, no new backup
        File.Delete(lf + ".jg_backup");
        Assert.Equal(0, Install());
        Assert.Equal(want, File.ReadAllText(lf)); Assert.False(File.Exists(lf + ".jg_backup"));
    }

    [Fact]
    public void OnlyVersion13To15FoldersWithSupportCount()
    {
        string itckr = Path.Combine(AppData, "ITCKR");
        // 12.0, 13.1 and 15.0 get full copies, while 14.9 gets no Support folder.
        foreach (string v in new[] { "12.0", "13.1", "15.0" }) CopyTree(Path.Combine(itckr, "CADian 14.0"), Path.Combine(itckr, "CADian " + v));
        Directory.CreateDirectory(Path.Combine(itckr, "CADian 14.9"));
        Assert.Equal(0, Install());
        // Only 13.x to 15.x folders with Support are registered; 12.0 is skipped, and no Support
        // is created for 14.9.
        foreach (string v in new[] { "13.1", "14.0", "15.0" }) Assert.Contains("JEONGAEDO.lsp", File.ReadAllText(Path.Combine(itckr, "CADian " + v, "Support", "AppHistory.xml")));
        Assert.DoesNotContain("JEONGAEDO", File.ReadAllText(Path.Combine(itckr, "CADian 12.0", "Support", "AppHistory.xml")));
        Assert.False(Directory.Exists(Path.Combine(itckr, "CADian 14.9", "Support")));
    }
}
