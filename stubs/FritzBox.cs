// Stand-in für eine FRITZ!Box (ein Gerät, hier nicht nachgebaut): spricht auf 127.0.0.1 nur die Teile von TR-064,
// die FonBook Systemcheck nutzt – Gerätebeschreibung, SOAP mit Digest-Anmeldung und Rechten, Anrufmonitor-Port.
// Start: mono FritzBox.exe /port 49000 /user fonbook:geheim:einstellungen,telefonie [/phone NAME] [/cmport 1012]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class FritzBox {
    public int Port, CmPort; // CmPort 0: Anrufmonitor aus
    public string Phone = ""; // Wählhilfe: Name des Telefons, leer = aus
    public Dictionary<string, string> Users = new Dictionary<string, string>(); // Name → "Kennwort:Rechte"
    const string Realm = "F!Box SOAP-Auth";
    readonly string nonce = Guid.NewGuid().ToString("N");
    HttpListener http = new HttpListener();
    TcpListener cm;

    public static int FreePort() {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    public void Start() {
        http.Prefixes.Add("http://127.0.0.1:" + Port + "/"); http.Start();
        new Thread(() => { try { while (true) Answer(http.GetContext()); } catch {} }) { IsBackground = true }.Start();
        if (CmPort == 0) return;
        cm = new TcpListener(IPAddress.Loopback, CmPort); cm.Start();
        // Connections are closed at once and nothing is sent, unlike a real FRITZ!Box call
        // monitor, which keeps them open and writes call events.
        new Thread(() => { try { while (true) cm.AcceptTcpClient().Close(); } catch {} }) { IsBackground = true }.Start();
    }

    public void Stop() { http.Close(); if (cm != null) cm.Stop(); }

    static string Md5(string s) {
        using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
    }

    // Rechte des Benutzers bei gültiger Digest-Anmeldung (MD5, qop auth), sonst null
    string Rights(HttpListenerRequest rq) {
        var a = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(rq.Headers["Authorization"] ?? "", @"(\w+)=(?:""([^""]*)""|([^,\s]+))"))
            a[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        try {
            string[] pw = Users[a["username"]].Split(new[] { ':' }, 2);
            string ha1 = Md5(a["username"] + ":" + Realm + ":" + pw[0]), ha2 = Md5(rq.HttpMethod + ":" + a["uri"]);
            bool ok = a["nonce"] == nonce && a["response"] == Md5(ha1 + ":" + nonce + ":" + a["nc"] + ":" + a["cnonce"] + ":auth:" + ha2);
            return ok ? (pw.Length > 1 ? pw[1] : "") : null;
        } catch (KeyNotFoundException) { return null; } // Angabe fehlt oder Benutzer unbekannt
    }

    void Answer(HttpListenerContext ctx) {
        HttpListenerRequest rq = ctx.Request; HttpListenerResponse rs = ctx.Response;
        string body, path = rq.Url.AbsolutePath;
        // Model and version are fixed here whatever is configured; a real box reports its own
        // model and FRITZ!OS.
        if (rq.HttpMethod == "GET" && path == "/tr64desc.xml")
            body = "<?xml version=\"1.0\"?><root xmlns=\"urn:dslforum-org:device-1-0\"><systemVersion><Display>154.07.57</Display></systemVersion>" +
                "<device><deviceType>urn:dslforum-org:device:InternetGatewayDevice:1</deviceType><modelName>FRITZ!Box 7590</modelName></device></root>";
        else if (rq.HttpMethod != "POST" || !Regex.IsMatch(path, "^/upnp/control/(deviceinfo|x_contact|x_voip)$")) { rs.StatusCode = 404; body = ""; }
        else {
            new StreamReader(rq.InputStream).ReadToEnd();
            Match sa = Regex.Match(rq.Headers["SOAPAction"] ?? "", "([^\"#]*)#([^\"]*)");
            string rights = Rights(rq), svc = sa.Groups[1].Value, action = sa.Groups[2].Value;
            string result = action == "GetInfo" ? "<NewModelName>FRITZ!Box 7590</NewModelName><NewSoftwareVersion>154.07.57</NewSoftwareVersion>"
                : action == "GetPhonebookList" ? "<NewPhonebookList>0,1</NewPhonebookList>"
                : action == "GetCallList" ? "<NewCallListURL>http://" + rq.Url.Authority + "/calllist.lua?sid=" + nonce + "</NewCallListURL>"
                : action == "X_AVM-DE_DialGetConfig" ? "<NewX_AVM-DE_PhoneName>" + WebUtility.HtmlEncode(Phone) + "</NewX_AVM-DE_PhoneName>" : null;
            string code = result == null ? "401" : (rights ?? "").Contains(action == "GetInfo" ? "einstellungen" : "telefonie") ? null : "606";
            if (rights == null) {
                rs.StatusCode = 401; body = "<html><body>401 Unauthorized</body></html>";
                rs.AddHeader("WWW-Authenticate", "Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\", algorithm=MD5, qop=\"auth\"");
            } else {
                if (code != null) rs.StatusCode = 500;
                body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (code == null
                    ? "<u:" + action + "Response xmlns:u=\"" + svc + "\">" + result + "</u:" + action + "Response>"
                    : "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:dslforum-org:control-1-0\">" +
                      "<errorCode>" + code + "</errorCode><errorDescription>" + (code == "606" ? "Action Not Authorized" : "Invalid Action") +
                      "</errorDescription></UPnPError></detail></s:Fault>") + "</s:Body></s:Envelope>";
            }
        }
        rs.ContentType = "text/xml; charset=\"utf-8\"";
        byte[] b = Encoding.UTF8.GetBytes(body);
        rs.ContentLength64 = b.Length; rs.OutputStream.Write(b, 0, b.Length); rs.Close();
    }

    static void Main(string[] args) {
        var box = new FritzBox { Port = 49000 };
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "/port") box.Port = int.Parse(args[i + 1]);
            if (args[i] == "/cmport") box.CmPort = int.Parse(args[i + 1]);
            if (args[i] == "/phone") box.Phone = args[i + 1];
            if (args[i] == "/user") { string[] u = args[i + 1].Split(new[] { ':' }, 2); box.Users[u[0]] = u.Length > 1 ? u[1] : ""; }
        }
        box.Start();
        Console.WriteLine("FRITZ!Box-Stand-in auf http://127.0.0.1:" + box.Port + "/tr64desc.xml" +
            (box.CmPort > 0 ? ", Anrufmonitor auf Port " + box.CmPort : "") + " – Strg+C beendet.");
        Thread.Sleep(Timeout.Infinite);
    }
}
