/*
 * Checks whether this PC and a FRITZ!Box are ready for FonBook and records each result as a Check.
 * Run first tests the Windows version and the .NET release in the registry. It then loads the
 * TR-064 device description and stops with one error if that fails. Otherwise the GetInfo status
 * decides login and the settings right. Only after a login are phone books, call list and dial
 * help queried, and the call monitor port is probed either way. Every result goes through Add,
 * which appends to Checks and raises OnCheck at once, while Summary and Report read Checks
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Die Prüfungen: dieser PC und die FRITZ!Box über TR-064. Liest nur, speichert nichts.
class Checker {
    public static List<string> ExtraHosts = new List<string>();
    public string Host, User, Pw, Model, Os;
    public int Port = 49000, CmPort = 1012;
    /// <summary>
    /// Called for each result as soon as it is added, so a caller can show progress before Run
    /// returns.
    /// </summary>
    public Action<Check> OnCheck;
    public List<Check> Checks = new List<Check>();

    // Hinweise nach den Schritten aus „Wie lege ich den FRITZ!Box-Benutzer an?“
    const string Step2 = "System › FRITZ!Box-Benutzer: Benutzername und Kennwort prüfen.",
        Step3 = "System › FRITZ!Box-Benutzer › Benutzer bearbeiten: Recht „{0}“ einschalten.",
        Step4 = "Heimnetz › Netzwerk › Netzwerkeinstellungen: „Zugriff für Anwendungen zulassen“ einschalten; Adresse prüfen.",
        Step5 = "Telefonie › Anrufe › Wählhilfe › „Wählhilfe verwenden“ (nur für „Anrufen per Klick“ nötig).",
        Step6 = "An einem Telefon #96*5* wählen (nur für die Live-Anzeige in FonBook Pro nötig).";

    public class FoundBox {
        public string HostPort, Model, Os;
        public override string ToString() { return Model + " · FRITZ!OS " + Os + " · " + HostPort; }
    }

    public static List<FoundBox> Discover(Action<string> progress) {
        var found = new List<FoundBox>();
        var hosts = new List<string> { "fritz.box" }; hosts.AddRange(ExtraHosts);
        foreach (string s in hosts) {
            Match m = Regex.Match(s, @"^(.*):(\d+)$");
            string h = m.Success ? m.Groups[1].Value : s, hp = m.Success ? s : s + ":49000";
            if (found.Exists(b => b.HostPort == hp)) continue;
            progress(hp + " wird gefragt …");
            // Any failure, such as a timeout, a refused connection, a missing model name or a port
            // too large for int.Parse, goes to progress and the loop moves on.
            try { string[] d = Describe(h, m.Success ? int.Parse(m.Groups[2].Value) : 49000); found.Add(new FoundBox { HostPort = hp, Model = d[0], Os = d[1] }); }
            catch (Exception ex) { progress(hp + ": keine FRITZ!Box (" + ex.Message + ")"); }
        }
        return found;
    }

    // Gerätebeschreibung: { Modell, FRITZ!OS }; "154.07.57" wird "7.57"
    static string[] Describe(string h, int p) {
        string x = Request("http://" + h + ":" + p + "/tr64desc.xml", null, null, null);
        if (Tag(x, "modelName") == "") throw new Exception("keine FRITZ!Box-Beschreibung");
        // For "154.07.57", \d+ takes 154, 0* drops the leading zero and the group keeps "7.57"; a
        // non-matching Display gives "?".
        Match v = Regex.Match(Tag(x, "Display"), @"^\d+\.0*(\d+\.\d+)");
        return new[] { Tag(x, "modelName"), v.Success ? v.Groups[1].Value : "?" };
    }

    /// <summary>
    /// With an action the body is POSTed as SOAP, otherwise a GET is sent; a non-success status
    /// makes GetResponse throw a WebException, which Soap turns into a code.
    /// </summary>
    static string Request(string url, string action, string body, ICredentials cred) {
        var rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Timeout = rq.ReadWriteTimeout = 5000; rq.Credentials = cred;
        if (action != null) {
            rq.Method = "POST"; rq.ContentType = "text/xml; charset=\"utf-8\""; rq.Headers["SOAPAction"] = action;
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (Stream s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        using (WebResponse rs = rq.GetResponse()) return new StreamReader(rs.GetResponseStream()).ReadToEnd();
    }

    static string Tag(string x, string t) {
        // Only the first element with exactly this name, without attributes or prefix, is found,
        // across line breaks; no match gives an empty string.
        Match m = Regex.Match(x, "<" + t + ">(.*?)</" + t + ">", RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
    }

    // SOAP-Aufruf mit Digest-Anmeldung; Status 200, 401, 500 (SOAP-Fehler) oder 0 (keine Antwort)
    int Soap(string path, string svc, string action, out string r) {
        string urn = "urn:dslforum-org:service:" + svc;
        try {
            r = Request("http://" + Host + ":" + Port + "/upnp/control/" + path, urn + "#" + action,
                "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:" + action +
                " xmlns:u=\"" + urn + "\"/></s:Body></s:Envelope>", new NetworkCredential(User, Pw));
            return 200;
        } catch (WebException ex) {
            var rs = ex.Response as HttpWebResponse;
            // No response at all, such as a timeout or refused connection: r holds the exception
            // message and the status is 0.
            if (rs == null) { r = ex.Message; return 0; }
            string t = new StreamReader(rs.GetResponseStream()).ReadToEnd();
            // Without UPnP error tags in the body both parts are empty; Run uses its own text for
            // 401.
            r = "Nicht erlaubt (UPnP-Fehler " + Tag(t, "errorCode") + " " + Tag(t, "errorDescription") + ")";
            return (int)rs.StatusCode;
        }
    }

    void Add(string g, string n, int st, string info, string hint, bool pro = false) {
        // States are 0 ok, 1 hint, 2 error; an ok result drops its hint so Report prints no arrow
        // line.
        var c = new Check { Group = g, Name = n, State = st, Info = info, Hint = st == 0 ? "" : hint, Pro = pro };
        Checks.Add(c);
        if (OnCheck != null) OnCheck(c);
    }

    public void Run() {
        Checks.Clear(); Model = Os = null;
        const string P = "Dieser PC", B = "FRITZ!Box";
        OperatingSystem w = Environment.OSVersion;
        Add(P, "Windows", w.Platform == PlatformID.Win32NT && w.Version >= new Version(6, 1, 7601) ? 0 : 2, w.VersionString,
            "FonBook braucht Windows 7 SP1 oder neuer (für .NET Framework 4.8).");
        int rel = 0;
        // A missing key or any read failure leaves rel at 0, shown as "nicht gefunden"; values
        // below 528040 are an error.
        try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            if (k != null) rel = Convert.ToInt32(k.GetValue("Release", 0)); } catch {}
        Add(P, ".NET Framework 4.8", rel >= 528040 ? 0 : 2, rel == 0 ? "nicht gefunden" : "Release " + rel,
            ".NET Framework 4.8 von Microsoft installieren.");

        string[] d;
        // An unreachable box ends Run with a single FRITZ!Box entry; login and call monitor are
        // not checked.
        try { d = Describe(Host, Port); }
        catch (Exception ex) { Add(B, "Erreichbar", 2, Host + ":" + Port + ": " + ex.Message, Step4); return; }
        Model = d[0]; Os = d[1];
        Add(B, "Erreichbar", 0, Model + " · FRITZ!OS " + Os + " unter " + Host + ":" + Port, "");
        // 200 means login and settings right; 500 is a SOAP fault after an accepted login and
        // counts as the missing right; 401 and 0 fail the login.
        string r; int st = Soap("deviceinfo", "DeviceInfo:1", "GetInfo", out r);
        if (st != 200 && st != 500) Add(B, "Anmeldung", 2, st == 401 ? "Benutzer oder Kennwort falsch" : r, Step2);
        else {
            Add(B, "Anmeldung", 0, "Benutzer „" + User + "“ angemeldet", "");
            Add(B, "Recht „FRITZ!Box-Einstellungen“", st == 200 ? 0 : 2, st == 200 ? "vorhanden" : r,
                string.Format(Step3, "FRITZ!Box-Einstellungen"));
            string tel = string.Format(Step3, "Sprachnachrichten, Faxnachrichten, FRITZ!App Fon und Anrufliste");
            st = Soap("x_contact", "X_AVM-DE_OnTel:1", "GetPhonebookList", out r);
            string ids = st == 200 ? Tag(r, "NewPhonebookList") : "";
            // The list is comma-separated, so "0,1" reports 2 phone books and an empty list 0.
            Add(B, "Telefonbücher", st == 200 ? 0 : 2, st == 200 ? (ids == "" ? 0 : ids.Split(',').Length) + " Telefonbuch/-bücher lesbar" : r, tel);
            st = Soap("x_contact", "X_AVM-DE_OnTel:1", "GetCallList", out r);
            bool list = st == 200 && Tag(r, "NewCallListURL") != "";
            Add(B, "Anrufliste", list ? 0 : 2, list ? "lesbar" : st == 200 ? "keine Adresse der Anrufliste" : r, tel);
            st = Soap("x_voip", "X_VoIP:1", "X_AVM-DE_DialGetConfig", out r);
            string ph = st == 200 ? Tag(r, "NewX_AVM-DE_PhoneName") : "";
            Add(B, "Anrufen per Klick (Wählhilfe)", ph != "" ? 0 : 1, ph != "" ? "an, Telefon: " + ph : st == 200 ? "Wählhilfe aus" : r, Step5);
        }
        bool cm = false;
        // Wait gives false after 3 seconds; a refused connection throws and is caught, so both
        // leave cm false.
        try { using (var t = new TcpClient()) cm = t.ConnectAsync(Host, CmPort).Wait(3000) && t.Connected; } catch {}
        Add(B, "Live-Anzeige (Anrufmonitor)", cm ? 0 : 1, "Port " + CmPort + (cm ? " offen" : " geschlossen"), Step6, true);
    }

    public string Summary() {
        // Only errors block readiness: no errors and two hints give "✓ Bereit für FonBook – 2
        // Hinweis(e) beachten.".
        int f = Checks.FindAll(c => c.State == 2).Count, h = Checks.FindAll(c => c.State == 1).Count;
        return f == 0 ? "✓ Bereit für FonBook" + (h > 0 ? " – " + h + " Hinweis(e) beachten." : ".")
                      : "✗ Noch nicht bereit: " + f + " Punkt(e) offen – bitte die Hinweise oben beachten.";
    }

    // Bericht als Text, ohne Kennwort
    public string Report() {
        var sb = new StringBuilder();
        sb.AppendLine("FonBook Systemcheck – Bericht vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        sb.AppendLine("FRITZ!Box: " + Host + ":" + Port + (Model != null ? " – " + Model + " · FRITZ!OS " + Os : ""));
        sb.AppendLine("Benutzer: " + User);
        string g = "";
        foreach (Check c in Checks) {
            // A header is written whenever Group changes, which relies on Run adding all PC checks
            // before the box checks.
            if (c.Group != g) { g = c.Group; sb.AppendLine().AppendLine(g.ToUpper()); }
            sb.AppendLine((c.State == 0 ? "  ✓  " : c.State == 1 ? "  !  " : "  ✗  ") + c.Name + (c.Pro ? "  [PRO]" : ""));
            sb.AppendLine("       " + c.Info);
            if (c.Hint != "") sb.AppendLine("       → " + c.Hint);
        }
        return sb.AppendLine().Append(Summary()).ToString();
    }
}
