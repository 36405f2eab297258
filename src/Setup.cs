// 전개도 캐디안 전용판 — 설치 프로그램
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Globalization;

/// <summary>창·보고에 넣는 짧은 판 글.</summary>
internal static class SetupVer
{
    public const string Major = "1";
    public const string Ver   = "2026.12.10-1";
}

static class Setup
{
    /// <summary>
    /// Install folder. /target: replaces it, and the resource copies, the stub and the menu path
    /// are all built from it.
    /// </summary>
    static string Target = @"C:\CADian\Lisp";
    static string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// Silent skips the window and every message box, so results reach only the exit code and the
    /// log.
    /// </summary>
    static bool Silent = false;
    /// <summary>
    /// Null means no log. /log: names a file that each Say call appends to.
    /// </summary>
    static string LogFile = null;
    /// <summary>
    /// Starts from the UI language. /ui:en and /ui:ko override it, and T reads it for every text.
    /// </summary>
    static bool Ko = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko";
    static Font Big, Norm;

    // 윈도우 글자 코드 — 한국이면 949.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint GetACP();
    static string T(string ko, string en) { return Ko ? ko : en; }

    /// <summary>
    /// Returns null for Korean so no language is forced. For Chinese it gives TW when the name
    /// holds Hant or ends in TW, HK or MO, so zh-Hant-TW gives TW and zh-CN gives ZH. Any other
    /// language gives EN.
    /// </summary>
    static string LispLang()
    {
        CultureInfo u = CultureInfo.CurrentUICulture;
        string l = u.TwoLetterISOLanguageName;
        if (l == "ko") return null;
        if (l == "ja") return "JA";
        if (l == "zh")
        {
            string n = u.Name;
            return (n.Contains("Hant") || n.EndsWith("TW") || n.EndsWith("HK") || n.EndsWith("MO")) ? "TW" : "ZH";
        }
        return "EN";
    }
    /// <summary>
    /// Builds the LISP line that seeds JG_LANG in the stub. Off code page 949 it also replaces an
    /// empty or "KO" value, and uses EN even for a Korean UI. On 949 it sets the value only when
    /// unset, and writes nothing for Korean.
    /// </summary>
    static string StubLang()
    {
        string lang = LispLang();
        if (GetACP() != 949) return "(if (member (getenv \"JG_LANG\") '(nil \"\" \"KO\")) (setenv \"JG_LANG\" \"" + (lang ?? "EN") + "\"))   ; 2026-12-10 한국 글자 코드가 아닌 윈도우 = 한국어 메뉴가 깨지므로 늘 " + (lang ?? "EN") + "\r\n";
        return lang == null ? "" : "(if (not (getenv \"JG_LANG\")) (setenv \"JG_LANG\" \"" + lang
            + "\"))   ; 2026-12-09 처음 켤 때 윈도우 언어\r\n";
    }

    [STAThread]
    static int Main(string[] args)
    {
        string machineTo = null;
        // Each switch is matched by prefix and the text after it is kept, so /target:D:\X gives
        // D:\X. A repeated switch keeps its last value.
        foreach (string a in args)
        {
            if (a.StartsWith("/target:")) Target = a.Substring(8);
            else if (a.StartsWith("/appdata:")) AppData = a.Substring(9);
            else if (a == "/silent") Silent = true;
            else if (a.StartsWith("/log:")) LogFile = a.Substring(5);
            else if (a.StartsWith("/machine:")) machineTo = a.Substring(9);
            else if (a == "/ui:en") Ko = false;
            else if (a == "/ui:ko") Ko = true;
        }
        // Fonts are made after the arguments are read, so /ui: also chooses the font face.
        Big  = new Font(T("맑은 고딕", "Segoe UI"), 20, FontStyle.Bold);
        Norm = new Font(T("맑은 고딕", "Segoe UI"), 11);
        int[] mm = JgLicense.Machine();

        // 대리 발급용 — 설치 파일이 /machine:파일 로 고객 pc에서 돌아 번호를 적어 준다
        if (machineTo != null) { File.WriteAllText(machineTo, JgLicense.MachineText(mm)); return 0; }
        // The exit code is 0 on success and 1 on any failed check or error.
        if (Silent) return Install(mm) ? 0 : 1;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(MakeForm(mm));
        return 0;
    }
    static Form MakeForm(int[] mm)
    {
        Form f = new Form();
        f.Text = T("전개도 캐디안 전용판 설치   · CADian Folder " + SetupVer.Major + " · 판 " + SetupVer.Ver, "CADian Folder " + SetupVer.Major + " Setup   · build " + SetupVer.Ver);
        f.ClientSize = new Size(560, 360); f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.StartPosition = FormStartPosition.CenterScreen; f.Font = Norm;

        Label lm = new Label(); lm.Text = T("이 컴퓨터 번호", "Computer number"); lm.Location = new Point(30, 25); lm.AutoSize = true; f.Controls.Add(lm);
        TextBox tm = new TextBox(); tm.Text = JgLicense.MachineText(mm); tm.Location = new Point(30, 55); tm.Width = 300; tm.Font = Big; tm.ReadOnly = true; tm.TextAlign = HorizontalAlignment.Center; f.Controls.Add(tm);
        Button bc = new Button(); bc.Text = T("번호 복사", "Copy"); bc.Location = new Point(350, 58); bc.Size = new Size(120, 40);
        // If the clipboard call throws, only the failure message is shown and the success message
        // is skipped.
        bc.Click += delegate { try { Clipboard.SetText(tm.Text); } catch { MessageBox.Show(f, T("컴퓨터 번호를 복사하지 못했습니다.\n번호를 적어 두었다가 보내 주십시오.", "The computer number could not be copied.\nWrite it down and send it."), T("전개도", "CADian Folder")); return; } MessageBox.Show(f, T("컴퓨터 번호를 복사했습니다.\n나중에 키가 필요할 때 이 번호를 만든 분께 보내 주십시오.", "The computer number has been copied.\nSend this number when you request a licence key."), T("전개도", "CADian Folder")); };
        f.Controls.Add(bc);
        Label info = new Label(); info.Text = T("[설치하기] 를 누르면 바로 설치됩니다.\n처음 10일은 그냥 쓰실 수 있습니다.\n10일이 지나면 메뉴 [전개도]-[사용 키 넣기] 에서 사용 키를 넣습니다.\n(설치 전에 캐디안을 꺼 주십시오)", "Press [Install] to install. Free for the first 10 days.\nAfter that, enter a license key from menu [Flat Pattern]-[Enter license key].\nThe menu [Flat Pattern] appears in CADian.\n(Please close CADian before installing.)"); info.Location = new Point(30, 120); info.Size = new Size(500, 95); f.Controls.Add(info);
        Button go = new Button(); go.Text = T("설치하기", "Install"); go.Location = new Point(150, 270); go.Size = new Size(140, 50);
        // The window stays open after a failed install, so the user can fix the cause and press
        // again.
        go.Click += delegate { if (Install(mm)) f.Close(); };
        f.Controls.Add(go);
        Button bx = new Button(); bx.Text = T("닫기", "Close"); bx.Location = new Point(310, 270); bx.Size = new Size(100, 50);
        bx.Click += delegate { f.Close(); }; f.Controls.Add(bx);
        f.AcceptButton = go;
        return f;
    }

    static void Say(string msg, bool err)
    {
        // Newlines become " / " so each message stays on one log line, prefixed OK or ERR.
        if (LogFile != null) File.AppendAllText(LogFile, (err ? "ERR " : "OK ") + msg.Replace("\n", " / ") + "\r\n");
        if (!Silent) MessageBox.Show(msg, T("전개도 설치", "CADian Folder Setup"), MessageBoxButtons.OK, err ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Refuses, in this order, if a process named Icad runs, if JG_PANTS.lsp is in the target, or
    /// if no settings folder is found. It then copies the files, writes the stub, copies the
    /// licence and registers each settings folder. It returns true only when all of that finished.
    /// </summary>
    static bool Install(int[] mm)
    {
        // 캐디안이 켜져 있으면 설치 못 한다
        if (Process.GetProcessesByName("Icad").Length > 0)
        { Say(T("캐디안이 켜져 있습니다.\n캐디안을 끈 뒤 다시 [설치하기] 를 눌러 주십시오.", "CADian is running.\nPlease close CADian and press [Install] again."), true); return false; }
        if (File.Exists(Path.Combine(Target, "JG_PANTS.lsp")))
        { Say(T("이 컴퓨터에는 전개도 원본 프로그램이 있어서 설치하지 않습니다.", "The original program is on this computer, so it will not be installed."), true); return false; }

        List<string> supports = FindSupports();
        if (supports.Count == 0)
        { Say(T("캐디안 2025 · 2026 · 2027 설정을 찾을 수 없습니다.\n캐디안을 한 번 켜서 도면을 열었다가 끈 뒤 다시 설치해 주십시오.", "CADian 2025 · 2026 · 2027 settings were not found.\nStart CADian once, open a drawing, close CADian, then install again."), true); return false; }

        try
        {
            Directory.CreateDirectory(Target);
            // 속의 파일 전부 Lisp 폴더에
            Assembly asm = Assembly.GetExecutingAssembly();
            // Only resources named with the "f/" prefix are copied. The prefix is cut off to form
            // the file name, and existing files are overwritten.
            foreach (string res in asm.GetManifestResourceNames().Where(delegate (string n) { return n.StartsWith("f/"); }))
                using (Stream s = asm.GetManifestResourceStream(res)) using (FileStream o = File.Create(Path.Combine(Target, res.Substring(2)))) s.CopyTo(o);

            // LISP strings take forward slashes and the stub appends file names, so C:\CADian\Lisp
            // becomes C:/CADian/Lisp/.
            string dir = Target.Replace('\\', '/'); if (!dir.EndsWith("/")) dir += "/";
            string stub = ";;; 전개도 캐디안 전용판 - 시작 (본체 JG_MAIN.elf)\r\n"
                + "(setq jg:dir \"" + dir + "\")\r\n"
                + StubLang()
                + "(load \"" + dir + "JG_MAIN.elf\")\r\n(princ)\r\n";
            // The stub sets jg:dir, possibly JG_LANG, then loads JG_MAIN.elf from the same folder.
            // It is saved as UTF-8 with a byte order mark.
            File.WriteAllText(Path.Combine(Target, "JEONGAEDO.lsp"), stub, new UTF8Encoding(true));

            // 사용 키 — 설치 파일 옆에 같이 와 있으면 바로 들어간다
            string licSrc = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)), "JG_SITE.lic");
            // The licence is looked for beside the running installer, not in the current folder,
            // and it overwrites any licence already in the target.
            if (File.Exists(licSrc)) File.Copy(licSrc, Path.Combine(Target, "JG_SITE.lic"), true);

            // 시작 LISP 과 메뉴 — 캐디안이 아는 설정 폴더마다 다
            foreach (string supp in supports) { AddStartup(supp); AddMenu(supp); }
        }
        catch (UnauthorizedAccessException)
        { Say(T("파일을 쓸 권한이 없습니다.\n설치 파일을 마우스 오른쪽 단추로 누르고 [관리자 권한으로 실행] 해 주십시오.", "No permission to write the files.\nRight-click the installer and choose [Run as administrator]."), true); return false; }
        catch (Exception e)
        { Say(T("설치 중 문제가 생겼습니다.\n", "A problem occurred during installation.\n") + e.Message, true); return false; }

        Say(T("설치가 끝났습니다.\n\n캐디안을 켜고 도면을 열면 메뉴줄에 [전개도] 가 생깁니다.\n처음 10일은 그냥 쓰실 수 있습니다.",
              "Installation finished.\n\nStart CADian and open a drawing: the menu [Flat Pattern] appears on the menu bar.\nFree for the first 10 days. The language can be changed in the box at the bottom right of each window."), false);
        return true;
    }

    /// <summary>캐디안 설정 폴더 — 찾은 것 전부.</summary>
    static List<string> FindSupports()
    {
        // Collects every Support folder under AppData\ITCKR\CADian 13.*, 14.* and 15.*. A missing
        // ITCKR or Support folder just yields fewer entries, possibly none.
        List<string> found = new List<string>();
        string root = Path.Combine(AppData, "ITCKR");
        if (!Directory.Exists(root)) return found;
        foreach (string pat in new string[] { "CADian 13.*", "CADian 14.*", "CADian 15.*" })
            foreach (string d in Directory.GetDirectories(root, pat))
            {
                string supp = Path.Combine(d, "Support");
                if (Directory.Exists(supp)) found.Add(supp);
            }
        return found;
    }
    /// <summary>AppHistory.xml 의 Suite 에 JEONGAEDO.lsp 를 넣는다.</summary>
    static void AddStartup(string supp)
    {
        // Registers the stub in the startup Suite of AppHistory.xml, building the file from a
        // minimal document when it is absent.
        string xml = Path.Combine(supp, "AppHistory.xml"); string lsp = Path.Combine(Target, "JEONGAEDO.lsp");
        // The backup is overwritten on each run.
        if (File.Exists(xml)) { File.Copy(xml, xml + ".jg_backup", true); }
        const string def = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\r\n<HistoryAndStartups><History/></HistoryAndStartups>";
        XDocument doc = File.Exists(xml) ? XDocument.Load(xml) : XDocument.Parse(def);
        XElement root = doc.Root;
        XElement suite = root.Element("Suite");
        if (suite == null) { suite = new XElement("Suite"); root.Add(suite); }
        // Path names are compared ignoring case, so reinstalling adds no duplicate entry.
        if (!suite.Elements("Path").Any(delegate (XElement p) { return string.Equals((string)p.Attribute("Name"), lsp, StringComparison.OrdinalIgnoreCase); }))
            suite.Add(new XElement("Path", new XAttribute("Name", lsp)));
        // The document is written through the writer's encoding, which has no byte order mark.
        using (StreamWriter w = new StreamWriter(xml, false, new UTF8Encoding(false))) doc.Save(w);
    }

    /// <summary>CUI 에 전개도 부분 메뉴(PartialMenuFile)를 두고,
    /// 그 CUI 가 보여 주는 메뉴줄 팝업(WSPopRoot)에도 "전개도"(pUID=JEONGAEDO-POP1) 를 넣는다.</summary>
    static void AddMenu(string supp)
    {
        // Patches each CUI file under the folder line by line as text, keeping every untouched
        // line as it was.
        string mnu = Path.Combine(Target, "JEONGAEDO.mnu");
        foreach (string cui in Directory.GetFiles(supp, "*.CUI", SearchOption.AllDirectories))
        {
            string text = File.ReadAllText(cui, Encoding.UTF8);
            // 이미 둘 다 들어 있으면 건너뛴다
            if (text.Contains("JEONGAEDO-POP1") && text.Contains("PartialMenuFile Name=\"JEONGAEDO\"")) continue;
            File.Copy(cui, cui + ".jg_backup", true);
            List<string> outL = new List<string>(); string[] lines = text.Replace("\r\n", "\n").Split('\n');
            // inPop tracks being inside a WSPopRoot block. added is reset per block, so each block
            // gets at most one popup entry.
            bool inPop = false, added = false;
            foreach (string raw in lines)
            {
                string t = raw.Trim();
                if (t.StartsWith("<WSPopRoot")) { inPop = true; added = false; }
                // An entry already present in the block counts as added, so reinstalling doesn't
                // duplicate it.
                if (inPop && t.Contains("JEONGAEDO-POP1")) added = true;   // 이미 넣은 것(재설치)
                // When no CADIANUTIL-POP1 line was met, the entry goes before the closing tag,
                // indented two spaces deeper, so "    </WSPopRoot>" is preceded by "      <WSPop
                // .../>".
                if (inPop && t.StartsWith("</WSPopRoot") && !added)
                {
                    string ind = raw.Substring(0, raw.Length - raw.TrimStart().Length);
                    outL.Add(ind + "  <WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>"); added = true;
                }
                if (t.StartsWith("</WSPopRoot")) inPop = false;
                // The check reads the original text, so when the partial menu was absent its line
                // goes before every </CommonItems> line.
                if (t.StartsWith("</CommonItems>") && !text.Contains("PartialMenuFile Name=\"JEONGAEDO\""))
                {
                    string ind = raw.Substring(0, raw.Length - raw.TrimStart().Length);
                    outL.Add(ind + "  <PartialMenuFile Name=\"JEONGAEDO\" Path=\"" + mnu + "\"/>");
                }
                outL.Add(raw);
                // The preferred spot is right after the CADIANUTIL-POP1 line, with the same
                // indentation.
                if (inPop && !added && t.Contains("pUID=\"CADIANUTIL-POP1\""))
                {
                    string ind = raw.Substring(0, raw.Length - raw.TrimStart().Length);
                    outL.Add(ind + "<WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>"); added = true;
                }
            }
            // Keeps CRLF if the file had any, otherwise LF.
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            File.WriteAllText(cui, string.Join(nl, outL), new UTF8Encoding(false));
        }
    }
}
