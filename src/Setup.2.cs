/*
 * Reads command-line switches into shared static fields, then computes the machine number once and
 * takes one of three paths: write it to a file and exit, install without a window, or show a
 * dialog whose install button runs the same install. Install refuses to run while CADian is open
 * or the original program is present, or when no supported settings folder exists. Otherwise it
 * copies embedded files into the target folder and writes a startup LISP file. For each settings
 * folder it then registers that file in AppHistory.xml and patches the menu files, keeping
 * .jg_backup copies. Say reports every outcome to the log, a message box, or both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

/// <summary>
/// 전개도 캐디안 전용판 설치 프로그램 (.NET Framework 4.x)
/// 설치 파일은 JEONGAEDO.lsp 를 만들어 캐디안이 시작할 때 자동으로
/// 로드하게 합니다.
/// </summary>
internal static class Setup
{
    static string Target  = @"C:\CADian\Lisp";
    static string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static bool   Silent  = false;
    static string LogFile = null;

    static readonly Font Big  = new Font("맑은 고딕", 20f, System.Drawing.FontStyle.Bold);
    static readonly Font Norm = new Font("맑은 고딕", 11f);

    [STAThread]
    static int Main(string[] args)
    {
        string machineFile = null;
        foreach (string a in args)
        {
            // Each substring length equals its prefix length, so "/target:D:\x" yields "D:\x"; a
            // repeated switch overrides the earlier one and unknown arguments are ignored.
            if (a.StartsWith("/target:"))  Target  = a.Substring(8);
            else if (a.StartsWith("/appdata:")) AppData = a.Substring(9);
            else if (a == "/silent") Silent = true;
            else if (a.StartsWith("/log:")) LogFile = a.Substring(5);
            else if (a.StartsWith("/machine:")) machineFile = a.Substring(9);
        }

        int[] mm = JgLicense.Machine();
        // This path only writes the number and exits, even when /silent is also given.
        if (machineFile != null)
        {
            File.WriteAllText(machineFile, JgLicense.MachineText(mm));
            return 0;
        }
        // Silent mode returns exit code 0 on success and 1 on failure, with no window.
        if (Silent) return Install(mm) ? 0 : 1;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(MakeForm(mm));
        return 0;
    }

    static Form MakeForm(int[] mm)
    {
        var f = new Form {
            Text = "전개도 캐디안 전용판 설치   · 판 " + SetupVer.Ver,
            ClientSize = new Size(560, 360),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            Font = Norm
        };
        var lbl = new Label { Text = "이 컴퓨터 번호", Location = new Point(30, 25), AutoSize = true };
        var num = new TextBox { Text = JgLicense.MachineText(mm), Location = new Point(30, 55),
                                Width = 300, Font = Big, ReadOnly = true,
                                TextAlign = HorizontalAlignment.Center };
        var cpy = new Button { Text = "번호 복사", Location = new Point(350, 58), Size = new Size(120, 40) };
               cpy.Click += delegate {
                    // If the clipboard throws, the fallback message is shown and the return keeps
                    // the success message from appearing as well.
                    try { Clipboard.SetText(num.Text); }
                    catch { MessageBox.Show(f, "컴퓨터 번호를 복사하지 못했습니다.\n번호를 적어 두었다가 보내 주십시오.", "전개도"); return; }
                    MessageBox.Show(f, "컴퓨터 번호를 복사했습니다.\n"
                        + "나중에 키가 필요할 때 이 번호를 만든 분께 보내 주십시오.", "전개도");
                };
        var inf = new Label {
            Text = "[설치하기] 를 누르면 바로 설치됩니다.\n"
                 + "처음 10일은 그냥 쓰실 수 있습니다.\n"
                 + "10일이 지나면 프로그램 안에서 명령 JKEY 로 사용 키를 넣습니다.\n"
                 + "(설치 전에 캐디안을 꺼 주십시오)",
            Location = new Point(30, 120), Size = new Size(500, 95)
        };
        var ok = new Button { Text = "설치하기", Location = new Point(150, 270), Size = new Size(140, 50) };
               // On failure the form stays open, so the user can close CADian and press the button
               // again.
               ok.Click += delegate { if (Install(mm)) f.Close(); };
        var no = new Button { Text = "닫기",     Location = new Point(310, 270), Size = new Size(100, 50) };
               no.Click += delegate { f.Close(); };

        f.Controls.AddRange(new Control[] { lbl, num, cpy, inf, ok, no });
        f.AcceptButton = ok;
        return f;
    }

    static void Say(string msg, bool err)
    {
        // Newlines become " / " so each message fills one log line; in silent mode with no log
        // file the message is dropped.
        if (LogFile != null) File.AppendAllText(LogFile, (err ? "ERR " : "OK ") + msg.Replace("\n", " / ") + "\r\n");
        if (!Silent)
            MessageBox.Show(msg, "전개도 설치", MessageBoxButtons.OK,
                            err ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /* ---------------- 본 설치 ---------------- */
    static bool Install(int[] mm)
    {
        // Install changes files CADian reads at startup, so any running "Icad" process stops it
        // before anything is written.
        if (Process.GetProcessesByName("Icad").Length > 0)
        {
            Say("캐디안이 켜져 있습니다.\n캐디안을 끈 뒤 다시 [설치하기] 를 눌러 주십시오.", true);
            return false;
        }
        // The presence of JG_PANTS.lsp in the target folder is taken to mean the original program
        // is installed.
        if (File.Exists(Path.Combine(Target, "JG_PANTS.lsp")))
        {
            Say("이 컴퓨터에는 전개도 원본 프로그램이 있어서 설치하지 않습니다.", true);
            return false;
        }
        List<string> supports = FindSupports();
        if (supports.Count == 0)
        {
            Say("캐디안 2025 · 2026 설정을 찾을 수 없습니다.\n"
              + "캐디안을 한 번 켜서 도면을 열었다가 끈 뒤 다시 설치해 주십시오.", true);
            return false;
        }

        try
        {
            Directory.CreateDirectory(Target);
            Assembly me = Assembly.GetExecutingAssembly();
            // Only resources whose names start with "f/" are copied; Substring(2) strips that
            // prefix to form the file name, and File.Create overwrites existing files.
            foreach (string res in me.GetManifestResourceNames().Where(n => n.StartsWith("f/")))
            {
                using (Stream src = me.GetManifestResourceStream(res))
                using (FileStream dst = File.Create(Path.Combine(Target, res.Substring(2))))
                    src.CopyTo(dst);
            }

            // 시작 파일: 백슬래시는 AutoLISP 에서 탈출 문자라 슬래시로 바꿉니다
            string dir = Target.Replace('\\', '/');
            // For example C:\CADian\Lisp becomes C:/CADian/Lisp/, so appending JG_MAIN.elf gives a
            // full path.
            if (!dir.EndsWith("/")) dir += "/";
            string lsp = ";;; 전개도 캐디안 전용판 - 시작 (본체 JG_MAIN.elf)\r\n"
                       + "(setq jg:dir \"" + dir + "\")\r\n"
                       + "(load \"" + dir + "JG_MAIN.elf\")\r\n"
                       + "(princ)\r\n";
            File.WriteAllText(Path.Combine(Target, "JEONGAEDO.lsp"), lsp, new UTF8Encoding(true));

            // An exception in one settings folder ends the loop; folders handled before it stay
            // modified.
            foreach (string s in supports)
            {
                AddStartup(s);
                AddMenu(s);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // This handler comes before the general one, so permission failures get the
            // run-as-administrator advice.
            Say("파일을 쓸 권한이 없습니다.\n"
              + "설치 파일을 마우스 오른쪽 단추로 누르고 [관리자 권한으로 실행] 해 주십시오.", true);
            return false;
        }
        catch (Exception ex)
        {
            Say("설치 중 문제가 생겼습니다.\n" + ex.Message, true);
            return false;
        }

        Say("설치가 끝났습니다.\n\n"
          + "캐디안을 켜고 도면을 열면 메뉴줄에 [전개도] 가 생깁니다.\n"
          + "처음 10일은 그냥 쓰실 수 있습니다.", false);
        return true;
    }

    /* 캐디안 2025(13.x)와 2026(14.x)의 Support 폴더를 모두 찾습니다 */
    static List<string> FindSupports()
    {
        var outList = new List<string>();
        // Returns an empty list when the ITCKR folder is missing; otherwise the 13.* matches come
        // before the 14.* matches, and only those that contain a Support subfolder are kept.
        string ver = Path.Combine(AppData, "ITCKR");
        if (!Directory.Exists(ver)) return outList;
        foreach (string pat in new[] { "CADian 13.*", "CADian 14.*" })
        foreach (string d in Directory.GetDirectories(ver, pat))
        {
            string s = Path.Combine(d, "Support");
            if (Directory.Exists(s)) outList.Add(s);
        }
        return outList;
    }

    /* AppHistory.xml 안의 Suite 목록에 JEONGAEDO.lsp 를 적어 줍니다. */
    static void AddStartup(string supp)
    {
        string ah = Path.Combine(supp, "AppHistory.xml");
        string mine = Path.Combine(Target, "JEONGAEDO.lsp");

        XDocument doc;
        if (File.Exists(ah))
        {
            // The backup is overwritten on every run, so after a second run it holds the
            // already-modified file.
            File.Copy(ah, ah + ".jg_backup", true);
            doc = XDocument.Load(ah);
        }
        else
        {
            // A missing file is replaced by a minimal document with an empty History element, so
            // the Suite handling below works the same in both cases.
            doc = new XDocument(
                new XDeclaration("1.0", "UTF-8", "no"),
                new XElement("HistoryAndStartups", new XElement("History")));
        }

        XElement root = doc.Root;
        XElement suite = root.Element("Suite");
        if (suite == null)
        {
            suite = new XElement("Suite");
            root.Add(suite);
        }
        // Names are compared case-insensitively, so running the installer again does not add a
        // second entry.
        bool have = suite.Elements("Path").Any(
            p => string.Equals((string)p.Attribute("Name"), mine, StringComparison.OrdinalIgnoreCase));
        if (!have) suite.Add(new XElement("Path", new XAttribute("Name", mine)));

        // Saved through a writer whose encoding has no byte-order mark.
        using (var wr = new StreamWriter(ah, false, new UTF8Encoding(false))) doc.Save(wr);
    }

    /* CUI 에 메뉴를 끼워 넣습니다. 원본은 .jg_backup 으로 남겨 둡니다. */
    static void AddMenu(string supp)
    {
        string partial = Path.Combine(Target, "JEONGAEDO.mnu");
        // Searches the whole Support tree, so every CUI file found gets the same patch.
        string[] files = Directory.GetFiles(supp, "*.CUI", SearchOption.AllDirectories);
        foreach (string path in files)
        {
            string txt = File.ReadAllText(path, Encoding.UTF8);
            // A file that already holds both the popup entry and the partial menu reference is
            // left untouched and gets no backup.
            if (txt.Contains("JEONGAEDO-POP1") && txt.Contains("PartialMenuFile Name=\"JEONGAEDO\"")) continue;

            File.Copy(path, path + ".jg_backup", true);
            var outLines = new List<string>();
            // Lines are split on "\n" alone; the join below restores "\r\n" if the original text
            // had any.
            string[] lines = txt.Replace("\r\n", "\n").Split(new[] { '\n' });
            bool inRoot = false, done = false;
            foreach (string line in lines)
            {
                string t = line.Trim();
                // inRoot marks a WSPopRoot block; done is reset per block so each block receives
                // at most one popup entry.
                if (t.StartsWith("<WSPopRoot")) { inRoot = true; done = false; }
                if (inRoot && t.Contains("JEONGAEDO-POP1")) done = true;
                // If the block closes without an entry, one is inserted before the closing tag,
                // indented two spaces deeper.
                if (inRoot && t.StartsWith("</WSPopRoot") && !done)
                {
                    // The indentation is the line's leading whitespace, found by comparing its
                    // length with the trimmed length.
                    string indR = line.Substring(0, line.Length - line.TrimStart().Length);
                    outLines.Add(indR + "  <WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>");
                    done = true;
                }
                if (t.StartsWith("</WSPopRoot")) inRoot = false;

                // The check uses the original text, so the reference is added whenever the file
                // did not have it, before each </CommonItems>.
                if (t.StartsWith("</CommonItems>") && !txt.Contains("PartialMenuFile Name=\"JEONGAEDO\""))
                {
                    string indP = line.Substring(0, line.Length - line.TrimStart().Length);
                    outLines.Add(indP + "  <PartialMenuFile Name=\"JEONGAEDO\" Path=\"" + partial + "\"/>");
                }

                outLines.Add(line);

                // The entry goes right after the CADIANUTIL-POP1 line at the same indentation, and
                // done stops the closing tag from adding another.
                if (inRoot && !done && t.Contains("pUID=\"CADIANUTIL-POP1\""))
                {
                    string indM = line.Substring(0, line.Length - line.TrimStart().Length);
                    outLines.Add(indM + "<WSPop Display=\"1\" pUID=\"JEONGAEDO-POP1\"/>");
                    done = true;
                }
            }
            File.WriteAllText(path, string.Join(txt.Contains("\r\n") ? "\r\n" : "\n", outLines),
                              new UTF8Encoding(false));
        }
    }
}
