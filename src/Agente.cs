/*
 * Runs a single-instance Windows tray program that accepts HTTP requests on the loopback port from
 * a fixed list of web origins and signs data with RSA certificates from the current user's
 * personal store. Main takes a named mutex, binds the listener, starts the accept loop on a
 * background thread and then runs the message loop that keeps the tray icon alive. Each connection
 * is parsed by Ler and checked for Host and Origin in Conexao. It is then sent to status, to
 * certificate listing (Certificados over Candidatos) or to signing (Assinar). Assinar holds a
 * shared lock and, unless the test flag is set, asks the user in a dialog before touching the
 * private key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Agente {
    /// <summary>
    /// Parsed request line and headers; header lookup ignores case, so "content-length" still
    /// matches "Content-Length".
    /// </summary>
    private class Pedido {
        public string Metodo, Caminho, Corpo;
        public Dictionary<string, string> Cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Messages of this type are sent back as a 400 with their own text; any other exception
    /// becomes a 500 with a prefix.
    /// </summary>
    private class ErroPublico : Exception { public ErroPublico(string m) : base(m) {} }

    private const string VERSAO = "1.0.0";
    private const int PORTA = 47290;

    /// <summary>
    /// Compared exactly against the Origin header, so scheme, host and port must all match; a
    /// trailing slash would not.
    /// </summary>
    private static readonly List<string> Origens = new List<string> {
        "https://app.assinador.example", "https://assinador.example",
        "http://localhost:5180", "http://127.0.0.1:5180"
    };

    private static bool semConfirmacao = false;   // só para testes automatizados
    private static NotifyIcon icone;

    [STAThread]
    static void Main(string[] args) {
        bool novo;
        // The second instance gets novo false and exits after the message; the using block holds
        // the mutex until Main returns.
        using (var trava = new Mutex(true, "RenriRo-agente", out novo)) {
            if (!novo) {
                MessageBox.Show("O FenbeRio A3 já está aberto (ícone perto do relógio).",
                    "FenbeRio A3", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With the test flag, only the two http localhost:5180 origins remain, and Assinar
            // skips the confirmation dialog.
            semConfirmacao = Array.IndexOf(args, "--teste-sem-confirmacao") >= 0;
            if (semConfirmacao)
                Origens.RemoveAll(o => o.StartsWith("https://"));

            TcpListener ouvinte;
            try {
                // Bound to loopback only; failing to bind shows the message and exits before any
                // icon is created.
                ouvinte = new TcpListener(IPAddress.Loopback, PORTA);
                ouvinte.Start();
            } catch (SocketException) {
                MessageBox.Show("A porta " + PORTA + " está ocupada por outro programa. " +
                    "Feche-o e abra o FenbeRio A3 de novo.",
                    "FenbeRio A3", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Background thread, so it does not keep the process alive once Application.Run
            // returns.
            new Thread(() => Atender(ouvinte)) { IsBackground = true }.Start();

            Application.EnableVisualStyles();
            MontarIcone();
            Application.Run();           // mantém o ícone até o utilizador sair
            // Stop makes the pending AcceptTcpClient throw, which ends the loop in Atender.
            icone.Visible = false;
            ouvinte.Stop();
        }
    }

    // ---------- ícone e inicialização com o Windows ----------
    private static void MontarIcone() {
        var menu = new ContextMenuStrip();
        var rotulo = new ToolStripMenuItem("FenbeRio A3 " + VERSAO + " — ativo") { Enabled = false };
        // Initial tick comes from the registry; CheckOnClick toggles it and CheckedChanged writes
        // the new state back.
        var inicio = new ToolStripMenuItem("Abrir junto com o Windows") { Checked = IniciaComWindows(), CheckOnClick = true };
        inicio.CheckedChanged += (s, e) => DefinirInicio(inicio.Checked);
        var sair = new ToolStripMenuItem("Sair");
        sair.Click += (s, e) => Application.Exit();
        menu.Items.Add(rotulo);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(inicio);
        menu.Items.Add(sair);

        icone = new NotifyIcon {
            Icon = SystemIcons.Shield,
            Text = "FenbeRio A3 — pronto para assinar com o token",
            ContextMenuStrip = menu,
            Visible = true
        };
        icone.ShowBalloonTip(4000, "FenbeRio A3", "Pronto. Volte ao navegador e assine com o seu token.", ToolTipIcon.Info);
    }

    private const string CHAVE_INICIO = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>
    /// True only when the Run key exists and holds the value this program writes.
    /// </summary>
    private static bool IniciaComWindows() {
        using (var k = Registry.CurrentUser.OpenSubKey(CHAVE_INICIO))
            return k != null && k.GetValue("RenriRo") != null;
    }

    private static void DefinirInicio(bool ligar) {
        using (var k = Registry.CurrentUser.CreateSubKey(CHAVE_INICIO)) {
            // The path is quoted so a path with spaces survives as a command line.
            if (ligar) k.SetValue("RenriRo", "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue("RenriRo", false);
        }
    }

    // ---------- servidor local ----------
    private static void Atender(TcpListener ouvinte) {
        while (true) {
            TcpClient c;
            // Any accept failure, including the one after Stop, ends the loop; each client runs on
            // the thread pool, its exceptions are swallowed and the socket is closed in finally.
            try { c = ouvinte.AcceptTcpClient(); } catch { break; }
            ThreadPool.QueueUserWorkItem(delegate { try { Conexao(c); } catch {} finally { c.Close(); } });
        }
    }

    private static Pedido Ler(Stream s) {
        var cab = new MemoryStream();
        int b, quebrasSeguidas = 0;
        // Counts consecutive CR/LF bytes and stops at four, the blank line ending the headers: in
        // "Host: x\r\n\r\n" the final four bytes reach 4. More than 16384 header bytes gives null;
        // if the stream ends first, whatever arrived is parsed.
        while (quebrasSeguidas < 4 && (b = s.ReadByte()) != -1) {
            cab.WriteByte((byte)b);
            quebrasSeguidas = (b == '\r' || b == '\n') ? quebrasSeguidas + 1 : 0;
            if (cab.Length > 16384) return null;
        }
        string[] linhas = Encoding.ASCII.GetString(cab.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] partes = linhas[0].Split(' ');
        if (partes.Length < 2) return null;
        // The query string is dropped, so "/status?x=1" is routed as "/status".
        var p = new Pedido { Metodo = partes[0], Caminho = partes[1].Split('?')[0] };
        for (int i = 1; i < linhas.Length; i++) {
            int doisPontos = linhas[i].IndexOf(':');
            if (doisPontos > 0) p.Cabecalhos[linhas[i].Substring(0, doisPontos).Trim()] = linhas[i].Substring(doisPontos + 1).Trim();
        }
        string tam;
        int n = 0;
        // A missing or non-numeric Content-Length leaves n at 0 and an empty body; negative or
        // over 4 MiB returns null and the connection closes unanswered.
        if (p.Cabecalhos.TryGetValue("Content-Length", out tam)) int.TryParse(tam, out n);
        if (n < 0 || n > 4 * 1024 * 1024) return null;
        var corpo = new byte[n];
        int lido = 0, t;
        while (lido < n && (t = s.Read(corpo, lido, n - lido)) > 0) lido += t;
        p.Corpo = Encoding.UTF8.GetString(corpo, 0, lido);
        return p;
    }

    private static void Responder(Stream s, int status, string origem, object corpo) {
        // A null body, as in the 204 preflight, yields an empty payload with Content-Length 0.
        byte[] payload = Encoding.UTF8.GetBytes(corpo == null ? "" : Json().Serialize(corpo));
        var cab = new StringBuilder();
        // Only 200 and 204 get their standard phrase; every other status is sent with "Erro".
        cab.Append("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 204 ? "No Content" : "Erro") + "\r\n");
        // CORS headers are added only when an accepted origin is passed; the 403 replies pass
        // null, so the browser will not expose them to the page.
        if (origem != null) {
            cab.Append("Access-Control-Allow-Origin: " + origem + "\r\n");
            cab.Append("Vary: Origin\r\n");
            cab.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            cab.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            cab.Append("Access-Control-Allow-Private-Network: true\r\n");
            cab.Append("Access-Control-Max-Age: 600\r\n");
        }
        cab.Append("Content-Type: application/json; charset=utf-8\r\n");
        cab.Append("Cache-Control: no-store\r\n");
        cab.Append("Content-Length: " + payload.Length + "\r\n");
        cab.Append("Connection: close\r\n\r\n");
        byte[] cabecalho = Encoding.ASCII.GetBytes(cab.ToString());
        s.Write(cabecalho, 0, cabecalho.Length);
        s.Write(payload, 0, payload.Length);
        s.Flush();
    }

    /// <summary>
    /// A new serializer per call, with a limit above the 4 MiB request body cap.
    /// </summary>
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }

    private static Dictionary<string, object> Erro(string msg) {
        return new Dictionary<string, object> { { "erro", msg } };
    }

    private static void Conexao(TcpClient c) {
        c.ReceiveTimeout = 15000;
        NetworkStream s = c.GetStream();
        Pedido p = Ler(s);
        if (p == null) return;

        string host;
        p.Cabecalhos.TryGetValue("Host", out host);
        if (host != ("127.0.0.1:" + PORTA) && host != ("localhost:" + PORTA)) {
            Responder(s, 403, null, Erro("Host não permitido.")); return;
        }
        string origem;
        p.Cabecalhos.TryGetValue("Origin", out origem);
        // Origin is required even for GET, so requests without it are refused.
        if (origem == null || !Origens.Contains(origem)) {
            Responder(s, 403, null, Erro("Site não autorizado a usar o FenbeRio A3.")); return;
        }
        // Any preflight is answered 204 with CORS headers, whatever the path.
        if (p.Metodo == "OPTIONS") { Responder(s, 204, origem, null); return; }

        try {
            if (p.Metodo == "GET" && p.Caminho == "/status") {
                Responder(s, 200, origem, new Dictionary<string, object> { { "app", "fenberio-a3" }, { "versao", VERSAO } });
            } else if (p.Metodo == "GET" && p.Caminho == "/certificados") {
                Responder(s, 200, origem, new Dictionary<string, object> { { "certificados", Certificados() } });
            } else if (p.Metodo == "POST" && p.Caminho == "/assinar") {
                // A null deserialization result becomes an empty dictionary, which Assinar then
                // rejects.
                var entrada = Json().Deserialize<Dictionary<string, object>>(p.Corpo) ?? new Dictionary<string, object>();
                Responder(s, 200, origem, Assinar(entrada, origem));
            } else {
                Responder(s, 404, origem, Erro("Caminho desconhecido."));
            }
        } catch (ErroPublico ex) {
            Responder(s, 400, origem, Erro(ex.Message));
        } catch (Exception ex) {
            Responder(s, 500, origem, Erro("Falha no agente: " + ex.Message));
        }
    }

    // ---------- certificados do armazenamento nativo ----------
    private const string OID_RSA = "1.2.840.113549.1.1.1";

    /// <summary>
    /// Keeps certificates with a private key and an RSA public key whose Key Usage extension, if
    /// present, allows DigitalSignature or NonRepudiation; with no such extension the certificate
    /// is kept.
    /// </summary>
    private static List<X509Certificate2> Candidatos() {
        var lista = new List<X509Certificate2>();
        var armazenamento = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        armazenamento.Open(OpenFlags.OpenExistingOnly);
        try {
            foreach (X509Certificate2 cert in armazenamento.Certificates) {
                if (!cert.HasPrivateKey) continue;
                if (cert.PublicKey.Oid.Value != OID_RSA) continue;
                bool assinatura = true;
                foreach (X509Extension ext in cert.Extensions) {
                    var ku = ext as X509KeyUsageExtension;
                    if (ku != null)
                        assinatura = (ku.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;
                }
                if (assinatura) lista.Add(cert);
            }
        } finally { armazenamento.Close(); }
        return lista;
    }

    private static List<object> Certificados() {
        var lista = new List<object>();
        foreach (X509Certificate2 cert in Candidatos()) {
            var cadeia = new List<string>();
            using (var corrente = new X509Chain()) {
                // Revocation is not checked and all verification flags are ignored, and Build's
                // result is not used, so the elements are listed even for an untrusted chain;
                // every element except the leaf is sent as base64 DER.
                corrente.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                corrente.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                corrente.Build(cert);
                foreach (X509ChainElement item in corrente.ChainElements)
                    if (item.Certificate.Thumbprint != cert.Thumbprint)
                        cadeia.Add(Convert.ToBase64String(item.Certificate.RawData));
            }
            lista.Add(new Dictionary<string, object> {
                { "id", cert.Thumbprint },
                { "titular", cert.GetNameInfo(X509NameType.SimpleName, false) },
                { "emissor", cert.GetNameInfo(X509NameType.SimpleName, true) },
                { "valido_ate", cert.NotAfter.ToUniversalTime().ToString("o") },
                { "certificado", Convert.ToBase64String(cert.RawData) },
                { "cadeia", cadeia }
            });
        }
        return lista;
    }

    private static object Assinar(Dictionary<string, object> entrada, string origem) {
        // Expects {"id": thumbprint, "dados": [base64, ...]} with 1 to 50 entries; the serializer
        // turns JSON arrays into ArrayList.
        string id = entrada.ContainsKey("id") ? entrada["id"] as string : null;
        var dados = entrada.ContainsKey("dados") ? entrada["dados"] as ArrayList : null;
        if (string.IsNullOrEmpty(id) || dados == null || dados.Count == 0 || dados.Count > 50)
            throw new ErroPublico("Pedido de assinatura inválido.");

        X509Certificate2 cert = null;
        // The store is read again per request, so a removed token ends in "não encontrado"; with
        // several matches the last one is used.
        foreach (X509Certificate2 c in Candidatos())
            if (string.Equals(c.Thumbprint, id, StringComparison.OrdinalIgnoreCase)) cert = c;
        if (cert == null) throw new ErroPublico("Certificado não encontrado. Confira se o token está conectado.");

        var cargas = new List<byte[]>();
        // Every entry must be a valid base64 string, and one bad entry rejects the whole request
        // before any dialog appears.
        foreach (object d in dados) {
            string txt = d as string;
            if (txt == null) throw new ErroPublico("Pedido de assinatura inválido.");
            try { cargas.Add(Convert.FromBase64String(txt)); }
            catch (FormatException) { throw new ErroPublico("Pedido de assinatura inválido."); }
        }

        // Shared by all connections, so only one dialog and one signing run at a time; other
        // requests wait here.
        lock (travaAssinatura) {
            if (!semConfirmacao && !Confirmar(origem, cert, cargas.Count))
                throw new ErroPublico("Assinatura cancelada no FenbeRio A3.");

            var assinaturas = new List<string>();
            try {
                // Each payload is hashed with SHA-256 and signed with PKCS#1 v1.5 padding;
                // signatures come back in the order of dados.
                using (RSA chave = cert.GetRSAPrivateKey()) {
                    if (chave == null) throw new ErroPublico("O Windows não liberou a chave deste certificado.");
                    foreach (byte[] dado in cargas)
                        assinaturas.Add(Convert.ToBase64String(chave.SignData(dado, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
                }
            } catch (CryptographicException ex) {
                // Key access or signing failures from the provider become a 400 carrying its
                // message.
                throw new ErroPublico("O token não assinou: " + ex.Message.Trim());
            }
            return new Dictionary<string, object> { { "assinaturas", assinaturas } };
        }
    }

    private static readonly object travaAssinatura = new object();

    private static bool Confirmar(string origem, X509Certificate2 cert, int qtd) {
        string texto =
            "O site " + new Uri(origem).Host + " quer assinar " + (qtd == 1 ? "1 documento" : qtd + " documentos") +
            " com o certificado:\n\n" + cert.GetNameInfo(X509NameType.SimpleName, false) +
            "\nEmitido por " + cert.GetNameInfo(X509NameType.SimpleName, true) +
            "\n\nPermitir? Em seguida, o token pode pedir o seu PIN.";
        // A transparent 1×1 topmost form owns the message box so it appears above the browser;
        // Button2 (No) is the default, so pressing Enter declines.
        using (var apoio = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen,
                                       Size = new Size(1, 1), Opacity = 0 }) {
            apoio.Show();
            apoio.Activate();   // traz a janela de confirmação para a frente
            return MessageBox.Show(apoio, texto, "FenbeRio A3 — confirmar assinatura",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
