/*
 * Exercises Checker against a FritzBox listener on free loopback ports, with three users holding
 * different rights. The checks are run directly, through the program's console mode in a child
 * process, and through MainForm driven by reflection. Dispose stops the listener and clears the
 * static ExtraHosts so hosts added by one test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Die Jobs gegen den FRITZ!Box-Stand-in auf 127.0.0.1
public class CheckerTests : IDisposable {
    /// <summary>
    /// The phone name makes the dial help check succeed unless a test clears it.
    /// </summary>
    FritzBox box = new FritzBox { Port = FritzBox.FreePort(), CmPort = FritzBox.FreePort(), Phone = "ISDN-Telefon" };

    public CheckerTests() {
        // One user with both rights and two users each lacking one, for the rights theory.
        box.Users["fonbook"] = "geheim:einstellungen,telefonie";
        box.Users["ohnetel"] = "pw:einstellungen";
        box.Users["ohneein"] = "pw:telefonie";
        box.Start();
    }
    public void Dispose() { box.Stop(); Checker.ExtraHosts.Clear(); }

    // startet das Programm wie auf der Konsole (Main setzt Console.OutputEncoding, das Console.SetOut aufhebt)
    static string Main(params string[] args) {
        // Under Mono the assembly is started through "mono", otherwise the exe directly; output is
        // read as UTF-8 so the check marks compare correctly.
        string exe = typeof(Program).Assembly.Location, mono = Type.GetType("Mono.Runtime") != null ? "mono" : null;
        var p = Process.Start(new ProcessStartInfo(mono ?? exe, (mono != null ? "\"" + exe + "\" " : "") + string.Join(" ", args)) {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return o;
    }

    // wie MainForm.RunCheck: jede Prüfung kommt sofort über OnCheck
    Checker Run(string user, string pw, int port = 0, int cm = 0) {
        var seen = new List<Check>();
        // Port or cm of 0 means the listener's own port.
        var c = new Checker { Host = "127.0.0.1", Port = port == 0 ? box.Port : port, User = user, Pw = pw, CmPort = cm == 0 ? box.CmPort : cm };
        c.OnCheck = seen.Add;
        c.Run();
        // OnCheck must have seen exactly the same results in the same order as Checks.
        Assert.Equal(c.Checks, seen);
        return c;
    }
    static Check Get(Checker c, string name) { return c.Checks.Find(x => x.Name.StartsWith(name)); }
    static List<string> BoxChecks(Checker c) { return c.Checks.FindAll(x => x.Group == "FRITZ!Box").ConvertAll(x => x.Name); }

    [Fact]
    public void Console_PrintsReport() {
        string r = Main("/console", "127.0.0.1:" + box.Port, "fonbook", "geheim", "/cmport", box.CmPort.ToString());
        Assert.Contains("FRITZ!Box: 127.0.0.1:" + box.Port + " – FRITZ!Box 7590 · FRITZ!OS 7.57", r);
        Assert.Contains("  ✓  Live-Anzeige (Anrufmonitor)  [PRO]", r);
        Assert.Contains("Benutzer: fonbook", r);
        // The password must never show up in the printed report.
        Assert.DoesNotContain("geheim", r);
    }

    [Fact]
    public void Console_Discover_FindsBox_LeavesOutSilentHost() {
        int dead = FritzBox.FreePort();
        // The second port has nothing listening, so that host must be asked but not reported as
        // found.
        string r = Main("/discover", "/testhost", "127.0.0.1:" + box.Port, "/testhost", "127.0.0.1:" + dead);
        Assert.Contains("GEFUNDEN: FRITZ!Box 7590 · FRITZ!OS 7.57 · 127.0.0.1:" + box.Port + "   → 127.0.0.1:" + box.Port, r);
        Assert.Contains("… 127.0.0.1:" + dead + " wird gefragt", r);
        Assert.Single(r.Split('\n'), l => l.StartsWith("GEFUNDEN"));
    }

    [Fact]
    public void Check_AllRights_AllOkInOrder() {
        Checker c = Run("fonbook", "geheim");
        Assert.Equal(new[] { "Erreichbar", "Anmeldung", "Recht „FRITZ!Box-Einstellungen“", "Telefonbücher", "Anrufliste",
            "Anrufen per Klick (Wählhilfe)", "Live-Anzeige (Anrufmonitor)" }, BoxChecks(c));
        Assert.All(c.Checks.FindAll(x => x.Group == "FRITZ!Box"), x => Assert.Equal(0, x.State));
        Assert.Contains("ISDN-Telefon", Get(c, "Anrufen").Info);
    }

    [Fact]
    public void Check_WrongPassword_StopsAfterLogin() {
        Checker c = Run("fonbook", "falsch");
        Check a = Get(c, "Anmeldung");
        Assert.Equal(2, a.State); Assert.Equal("Benutzer oder Kennwort falsch", a.Info); Assert.Contains("FRITZ!Box-Benutzer", a.Hint);
        // After a failed login only the call monitor is still checked.
        Assert.Equal(new[] { "Erreichbar", "Anmeldung", "Live-Anzeige (Anrufmonitor)" }, BoxChecks(c));
        Assert.StartsWith("✗", c.Summary());
    }

    [Theory]
    [InlineData("ohnetel", 0, 2)]
    [InlineData("ohneein", 2, 0)]
    public void Check_MissingRight_FailsItsChecks(string user, int settings, int phone) {
        Checker c = Run(user, "pw");
        Assert.Equal(new[] { settings, phone, phone }, new[] { Get(c, "Recht").State, Get(c, "Telefonbücher").State, Get(c, "Anrufliste").State });
    }

    [Fact]
    public void Check_DialHelpOff_MonitorClosed_AreHints() {
        // An empty phone name turns dial help off, and a fresh free port leaves the monitor
        // closed; both must be hints, not errors.
        box.Phone = "";
        Checker c = Run("fonbook", "geheim", cm: FritzBox.FreePort());
        Check m = Get(c, "Live-Anzeige");
        Assert.Equal(1, Get(c, "Anrufen").State);
        Assert.Equal(1, m.State); Assert.True(m.Pro); Assert.Contains("#96*5*", m.Hint);
    }

    [Fact]
    public void Check_NothingListening_OnlyReachableFails() {
        // A fresh free port has no listener, so Describe fails and Run stops after Erreichbar.
        Checker c = Run("fonbook", "geheim", port: FritzBox.FreePort());
        Assert.Equal(new[] { "Erreichbar" }, BoxChecks(c));
        Assert.Equal(2, Get(c, "Erreichbar").State);
    }

    [Fact]
    public void Summary_OkOnlyWithoutError() {
        var c = new Checker();
        c.Checks.Add(new Check { State = 0 }); c.Checks.Add(new Check { State = 1 });
        Assert.StartsWith("✓", c.Summary());
        c.Checks.Add(new Check { State = 2 });
        Assert.StartsWith("✗", c.Summary());
    }

    static T F<T>(MainForm f, string n) { return (T)typeof(MainForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
    /// <summary>
    /// Pumps window messages for up to 500 rounds of 20 ms, about 10 seconds, until the condition
    /// holds.
    /// </summary>
    static void Wait(Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); } }
    /// <summary>
    /// Searches the control tree for the text; buttons are clicked directly, link labels through
    /// their non-public OnLinkClicked with the first link.
    /// </summary>
    static void Click(Control p, string text) {
        foreach (Control c in p.Controls) {
            if (c.Text != text) { Click(c, text); continue; }
            var l = c as LinkLabel;
            if (l == null) ((Button)c).PerformClick();
            else typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
            return;
        }
    }

    // das Fenster wie ein Benutzer: Suche beim Öffnen und auf „Neu suchen“, Fehler im Formular, Prüfung, Info, Hilfe, Schließen
    [Fact]
    public void Window_SearchesChecksAndCloses() {
        Checker.ExtraHosts.Add("127.0.0.1:" + box.Port);
        var dialogs = new List<string>();
        var f = new MainForm();
        // Every other open form, such as a message box or dialog, has its title recorded and is
        // closed, so modal dialogs cannot block the test.
        var t = new System.Windows.Forms.Timer { Interval = 100 }; // schließt jede Meldung
        t.Tick += delegate { foreach (Form o in new List<Form>(System.Linq.Enumerable.OfType<Form>(Application.OpenForms))) if (o != f) { dialogs.Add(o.Text); o.Close(); } };
        t.Start(); f.Show();
        Button run = F<Button>(f, "bRun");
        ComboBox host = F<ComboBox>(f, "tHost");
        // The enabled run button marks the end of the search started when the window opens.
        Wait(() => run.Enabled);
        host.Text = "";
        run.PerformClick();
        Click(f, "Neu suchen");
        Wait(() => run.Enabled);
        Assert.Equal("FRITZ!Box 7590 · FRITZ!OS 7.57 · 127.0.0.1:" + box.Port, host.Text);
        run.PerformClick();
        F<TextBox>(f, "tUser").Text = "fonbook"; F<TextBox>(f, "tPw").Text = "geheim";
        run.PerformClick();
        // The enabled save button marks a finished check.
        Wait(() => F<Button>(f, "bSave").Enabled);
        Assert.Equal("FonBook Systemcheck – FRITZ!Box 7590 · FRITZ!OS 7.57", f.Text);
        Assert.Contains("✓  Anrufliste", F<RichTextBox>(f, "rt").Text);
        Assert.StartsWith("✗", F<Label>(f, "lSum").Text);
        Click(f, "Info"); Click(f, "Wie lege ich den FRITZ!Box-Benutzer an?"); Click(f, "Schließen");
        Wait(() => f.IsDisposed);
        Assert.True(f.IsDisposed);
        Assert.Equal(new[] { "FonBook Systemcheck", "FonBook Systemcheck", "Info – FonBook Systemcheck", "FRITZ!Box vorbereiten" }, dialogs);
    }
}
