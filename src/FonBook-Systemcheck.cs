/*
 * A Windows Forms tool that checks whether this PC and a router on the network are ready, before
 * any installation. The check can also run from the command line without a window. /discover only
 * lists the routers it finds. /console runs one check and prints its report. Otherwise MainForm
 * searches for routers on a pool thread once the window is shown. RunCheck builds a fresh Checker
 * from the inputs and runs it on a pool thread, passing each result to the UI thread through
 * BeginInvoke. The last Checker stays in ck so SaveReport can write its report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/*
  FonBook – Systemcheck
  Prüft VOR der Installation, ob dieser PC und Ihre FRITZ!Box für FonBook bereit sind.
  Das Programm installiert nichts, verändert nichts und speichert keine Zugangsdaten.
*/

static class Program {
    /// <summary>
    /// Port value handed to every Checker. Starts at 1012 and can be replaced with /cmport.
    /// </summary>
    public static int CmPort = 1012;
    [STAThread]
    static int Main(string[] args) {
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "/cmport" && i + 1 < args.Length) CmPort = int.Parse(args[i + 1]);
            if (args[i] == "/testhost" && i + 1 < args.Length) Checker.ExtraHosts.Add(args[i + 1]);
        }
        // Prints each progress message and each box with its HostPort, then exits with 0 without
        // opening a window.
        if (args.Length >= 1 && args[0] == "/discover") {
            foreach (var b in Checker.Discover(delegate(string m) { Console.WriteLine("… " + m); }))
                Console.WriteLine("GEFUNDEN: " + b + "   → " + b.HostPort);
            return 0;
        }
        // Needs host, user and password in args[1..3]. With fewer arguments the GUI starts
        // instead.
        if (args.Length >= 4 && args[0] == "/console") {
            string h = args[1]; int port = 49000;
            // The greedy (.*) splits at the last colon, so "fritz.box:49443" gives host
            // "fritz.box" and port 49443. Without a trailing number the port stays 49000.
            Match m = Regex.Match(h, @"^(.*):(\d+)$");
            if (m.Success) { h = m.Groups[1].Value; port = int.Parse(m.Groups[2].Value); }
            var c = new Checker { Host = h, Port = port, User = args[2], Pw = args[3], CmPort = CmPort };
            c.Run();
            // UTF-8 output lets symbols such as ✓ in the report reach the console intact.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine(c.Report());
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }
}

class MainForm : Form {
    static readonly Color Blue  = ColorTranslator.FromHtml("#2563eb");
    static readonly Color Dark  = ColorTranslator.FromHtml("#0f172a");
    static readonly Color Green = ColorTranslator.FromHtml("#16a34a");
    static readonly Color Red   = ColorTranslator.FromHtml("#dc2626");
    static readonly Color Amber = ColorTranslator.FromHtml("#b45309");
    static readonly Color Gray  = ColorTranslator.FromHtml("#64748b");

    /// <summary>
    /// DropDown style lets the user either pick a found box or type an address.
    /// </summary>
    ComboBox tHost = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Guards against overlapping searches. It is only read and written on the UI thread.
    /// </summary>
    bool searching = false;
    TextBox tUser = new TextBox(), tPw = new TextBox();
    Label lFind = new Label();
    LinkLabel lSearch = new LinkLabel();
    RichTextBox rt = new RichTextBox();
    Button bRun = new Button(), bSave = new Button(), bDl = new Button();
    Label lSum = new Label();
    /// <summary>
    /// Replaced on every RunCheck. SaveReport writes the report of the most recent run, and bSave
    /// stays disabled until a run has finished.
    /// </summary>
    Checker ck = new Checker();
    /// <summary>
    /// Name of the group whose heading was printed last. It is reset per run so the first group
    /// heading appears again.
    /// </summary>
    string lastGroup = "";

    public MainForm() {
        Text = "FonBook Systemcheck"; ClientSize = new Size(720, 760);
        MinimumSize = new Size(600, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        // If the icon cannot be extracted, the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        // Kopf
        var head = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Dark };
        head.Controls.Add(new Label { Text = "FonBook Systemcheck", ForeColor = Color.White,
            Font = new Font("Segoe UI", 17, FontStyle.Bold), Left = 20, Top = 12, AutoSize = true });
        head.Controls.Add(new Label {
            Text = "Prüft vor der Installation, ob dieser PC und Ihre FRITZ!Box für FonBook bereit sind.\n" +
                   "Es wird nichts installiert, nichts verändert und kein Kennwort gespeichert.",
            ForeColor = ColorTranslator.FromHtml("#cbd5e1"), Left = 22, Top = 50, Width = 680, Height = 40 });

        // Zugangsdaten
        var panel = new Panel { Dock = DockStyle.Top, Height = 168, Padding = new Padding(20, 10, 20, 0) };
        // Running top offset for the rows of the input panel.
        int yy = 14;
        panel.Controls.Add(new Label { Text = "FRITZ!Box", Left = 20, Top = yy + 3, Width = 140 });
        tHost.SetBounds(165, yy, 420, 24); panel.Controls.Add(tHost);
        lSearch.Text = "Neu suchen"; lSearch.SetBounds(595, yy + 3, 100, 20);
        lSearch.LinkClicked += (s, e) => StartSearch();
        panel.Controls.Add(lSearch);
        lFind.SetBounds(165, yy + 26, 530, 18); lFind.ForeColor = Gray; lFind.Font = new Font("Segoe UI", 8.5f);
        panel.Controls.Add(lFind);
        yy += 52;
        // Lays out the user and password rows 34 px apart, each with a label at the left.
        var fields = new[] { Tuple.Create("FRITZ!Box-Benutzer", tUser), Tuple.Create("Kennwort", tPw) };
        foreach (var f in fields) {
            panel.Controls.Add(new Label { Text = f.Item1, Left = 20, Top = yy + 3, Width = 140 });
            f.Item2.SetBounds(165, yy, 250, 24);
            panel.Controls.Add(f.Item2);
            yy += 34;
        }
        tPw.UseSystemPasswordChar = true;
        var hint = new LinkLabel { Text = "Wie lege ich den FRITZ!Box-Benutzer an?", Left = 430, Top = 70, Width = 270 };
        hint.LinkClicked += (s, e) => MessageBox.Show(
            "1. FRITZ!Box-Oberfläche öffnen: http://fritz.box\n\n" +
            "2. System › FRITZ!Box-Benutzer › Benutzer hinzufügen, z. B. „fonbook“, eigenes Kennwort vergeben.\n\n" +
            "3. Rechte einschalten: „FRITZ!Box-Einstellungen“ und „Sprachnachrichten, Faxnachrichten, " +
                "FRITZ!App Fon und Anrufliste“. „Zugang aus dem Internet“ ausgeschaltet lassen.\n\n" +
            "4. Heimnetz › Netzwerk › Netzwerkeinstellungen: „Zugriff für Anwendungen zulassen“ einschalten.\n\n" +
            "5. Für „Anrufen per Klick“: Telefonie › Anrufe › Wählhilfe › „Wählhilfe verwenden“.\n\n" +
            "6. Für FonBook Pro (Live-Anzeige): an einem Telefon #96*5* wählen.",
            "FRITZ!Box vorbereiten", MessageBoxButtons.OK, MessageBoxIcon.Information);
        panel.Controls.Add(hint);
        bRun.Text = "Jetzt prüfen"; bRun.SetBounds(430, 98, 160, 34);
        bRun.BackColor = Blue; bRun.ForeColor = Color.White; bRun.FlatStyle = FlatStyle.Flat;
        bRun.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        bRun.Click += (s, e) => RunCheck();
        panel.Controls.Add(bRun);

        // Fuß mit Buttons + Ergebnis
        lSum.Dock = DockStyle.Bottom; lSum.Height = 48; lSum.Padding = new Padding(20, 6, 20, 0);
        lSum.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = ColorTranslator.FromHtml("#f1f5f9") };
        bSave.Text = "Bericht speichern …"; bSave.SetBounds(20, 10, 160, 32); bSave.Enabled = false;
        bSave.Click += (s, e) => SaveReport();
        bDl.Text = "FonBook herunterladen"; bDl.SetBounds(190, 10, 180, 32);
        bDl.Click += (s, e) => { try { Process.Start("https://www.daldetia.example/fonbook/"); } catch {} };
        // Left is computed from the panel's initial width. The Resize handler below keeps the
        // button 130 px from the right edge.
        var bClose = new Button { Text = "Schließen", Width = 110, Height = 32, Top = 10,
            Anchor = AnchorStyles.Top | AnchorStyles.Right }; bClose.Left = foot.Width - 130;
        bClose.Click += (s, e) => Close();
        var bInfo = new Button { Text = "Info", Width = 70, Height = 32, Top = 10, Left = 380 };
        bInfo.Click += (s, e) => MessageBox.Show(
            "FonBook Systemcheck " + Application.ProductVersion + "\n\n" +
            "DaldeTia – Michael Jalnoza\n" +
                "Inhaber · Fachinformatiker für Systemintegration & Fotograf\n" +
                "Musterweg 1 · 12345 Musterstadt\n" +
                "Tel. 01234 567 89 00 · kontakt@daldetia.example\n" +
                "www.daldetia.example\n\n" +
            "Das Programm installiert nichts, verändert nichts und speichert keine Zugangsdaten.\n\n" +
            "FonBook ist kein Produkt der AVM GmbH. FRITZ! und FRITZ!Box sind Marken der AVM GmbH.",
            "Info – FonBook Systemcheck", MessageBoxButtons.OK, MessageBoxIcon.Information);
        foot.Controls.Add(bSave); foot.Controls.Add(bDl); foot.Controls.Add(bInfo); foot.Controls.Add(bClose);
        foot.Resize += delegate { bClose.Left = foot.Width - 130; };

        // Ergebnis
        rt.Dock = DockStyle.Fill; rt.ReadOnly = true; rt.BorderStyle = BorderStyle.None;
        rt.BackColor = Color.White; rt.Font = new Font("Segoe UI", 10f);
        var rtHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 6, 16, 0) };
        rtHost.Controls.Add(rt);

        // The Fill panel is added first so it takes only the space left over. Head is added last
        // so it docks above the input panel, and the footer sits below the summary label.
        Controls.Add(rtHost); Controls.Add(lSum); Controls.Add(foot); Controls.Add(panel); Controls.Add(head);
        // Enter in any field starts the check.
        AcceptButton = bRun;
        Write("Bitte FRITZ!Box-Benutzer und Kennwort eintragen und auf „Jetzt prüfen“ klicken.\n\n", Gray, false);
        Write("Tipp: Am besten den Benutzer verwenden, den FonBook später nutzen soll.\n", Gray, false);
        // The search starts only once the window is shown, so the form has a handle for the
        // BeginInvoke calls made from the worker thread.
        Shown += delegate { StartSearch(); };
        // Handlers run in the order added. The search callback later moves focus to the user field
        // or the host field.
        Shown += delegate { tUser.Focus(); };
    }

    /// <summary>
    /// Clears the list and disables search and check until discovery returns, so a check cannot
    /// start with a half-filled host list.
    /// </summary>
    void StartSearch() {
        if (searching) return;
        searching = true;
        lSearch.Enabled = false; bRun.Enabled = false;
        tHost.Items.Clear(); tHost.Text = "";
        lFind.ForeColor = Gray; lFind.Text = "Suche FRITZ!Box im Netzwerk …";
        // Discovery runs off the UI thread. Every progress message is marshalled to lFind through
        // BeginInvoke.
        ThreadPool.QueueUserWorkItem(delegate(object _) {
            List<Checker.FoundBox> found;
            try {
                found = Checker.Discover(delegate(string m) {
                    BeginInvoke(new Action(delegate { lFind.Text = m; }));
                });
            } catch { found = new List<Checker.FoundBox>(); }
            // Final UI update. It clears the busy flag first so "Neu suchen" works again.
            BeginInvoke(new Action(delegate {
                searching = false;
                lSearch.Enabled = true; bRun.Enabled = true;
                foreach (var b in found) tHost.Items.Add(b);
                if (found.Count > 0) {
                    // Selecting the first box sets the text to its ToString, which RunCheck
                    // compares to decide whether to use HostPort.
                    tHost.SelectedIndex = 0;
                    lFind.ForeColor = Green;
                    lFind.Text = found.Count == 1 ? "✓ 1 FRITZ!Box gefunden."
                                                  : "✓ " + found.Count + " FRITZ!Boxen gefunden – meist ist der " +
                                                    "Internet-Router richtig (dort sind die Telefone angemeldet).";
                } else {
                    lFind.ForeColor = Amber;
                    lFind.Text = "Keine FRITZ!Box gefunden – bitte die IP-Adresse eintragen (z. B. 192.168.178.1).";
                    tHost.Focus();
                }
                if (found.Count > 0) tUser.Focus();
            }));
        });
    }

    /// <summary>
    /// Moves the caret to the end and sets colour and font there, so only the appended text takes
    /// this formatting.
    /// </summary>
    void Write(string text, Color c, bool bold, float size = 10f) {
        rt.SelectionStart = rt.TextLength; rt.SelectionLength = 0; rt.SelectionColor = c;
        rt.SelectionFont = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        rt.AppendText(text);
    }

    /// <summary>
    /// Maps State 0 to green ✓, 1 to amber ! and any other value to red ✗. A new uppercase group
    /// heading is printed whenever Group changes, with a blank line before it unless the box is
    /// empty.
    /// </summary>
    void Show(Check c) {
        if (c.Group != lastGroup) { lastGroup = c.Group; Write((rt.TextLength > 0 ? "\n" : "") + c.Group.ToUpper() + "\n", Gray, true, 8.5f); }
        Color col = c.State == 0 ? Green : (c.State == 1 ? Amber : Red);
        Write(c.State == 0 ? "  ✓  " : (c.State == 1 ? "  !  " : "  ✗  "), col, true, 11f);
        Write(c.Name + (c.Pro ? "  [PRO]" : "") + "\n", Dark, true, 10f);
        Write("       " + c.Info + "\n", Gray, false, 9f);
        // An empty Hint means there is no advice line.
        if (c.Hint != "") Write("       → " + c.Hint + "\n", Amber, false, 9f);
    }

    void RunCheck() {
        var picked = tHost.SelectedItem as Checker.FoundBox;
        // HostPort of the picked box is used only while the text still matches it. Once the user
        // edits the field, the typed text wins.
        string h = (picked != null && tHost.Text == picked.ToString()) ? picked.HostPort : tHost.Text.Trim();
        if (h == "") { MessageBox.Show("Bitte eine FRITZ!Box auswählen oder ihre IP-Adresse eintragen.", "FonBook Systemcheck"); tHost.Focus(); return; }
        h = Regex.Replace(h, @"^https?://", "").TrimEnd('/');
        int port = 49000;
        Match m = Regex.Match(h, @"^(.*):(\d+)$");
        if (m.Success) { h = m.Groups[1].Value; port = int.Parse(m.Groups[2].Value); }
        // Only the user name is required. The password may be empty and is passed untrimmed.
        if (tUser.Text.Trim() == "") { MessageBox.Show("Bitte den FRITZ!Box-Benutzer eintragen.", "FonBook Systemcheck"); tUser.Focus(); return; }
        ck = new Checker { Host = h, Port = port, User = tUser.Text.Trim(), Pw = tPw.Text, CmPort = Program.CmPort };
        rt.Clear(); lastGroup = ""; lSum.Text = "Prüfe …"; lSum.ForeColor = Gray;
        bRun.Enabled = false; bSave.Enabled = false;
        // OnCheck is called on the worker thread. BeginInvoke queues each Show call, so results
        // appear in the order they were reported.
        ck.OnCheck = delegate(Check c) { BeginInvoke(new Action(delegate { Show(c); })); };
        ThreadPool.QueueUserWorkItem(delegate(object _) {
            // An exception is shown in the result box, and the summary block below still runs so
            // the buttons come back.
            try { ck.Run(); }
            catch (Exception ex) { BeginInvoke(new Action(delegate { Write("Unerwarteter Fehler: " + ex.Message + "\n", Red, false, 10f); })); }
            BeginInvoke(new Action(delegate {
                string s = ck.Summary();
                // Green only when the summary starts with ✓, red otherwise.
                lSum.Text = s; lSum.ForeColor = s.StartsWith("✓") ? Green : Red;
                // The title shows model and OS only when a model was detected.
                if (!string.IsNullOrEmpty(ck.Model)) Text = "FonBook Systemcheck – " + ck.Model + " · FRITZ!OS " + ck.Os;
                bRun.Enabled = true; bRun.Text = "Erneut prüfen"; bSave.Enabled = true;
            }));
        });
    }

    void SaveReport() {
        // Suggests a dated file name on the desktop.
        using (var fd = new SaveFileDialog {
            Filter = "Textdatei (*.txt)|*.txt",
            FileName = "FonBook-Systemcheck_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        }) {
            if (fd.ShowDialog() != DialogResult.OK) return;
            // UTF8Encoding(true) writes a byte order mark so text editors recognise the umlauts
            // and symbols.
            System.IO.File.WriteAllText(fd.FileName, ck.Report(), new UTF8Encoding(true));
            MessageBox.Show("Bericht gespeichert:\n" + fd.FileName + "\n\nSie können ihn z. B. per E-Mail an DaldeTia schicken.",
                "FonBook Systemcheck");
        }
    }
}
