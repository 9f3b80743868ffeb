/*
 * Launches the agent executable under Mono with a fresh temporary HOME and waits until its status
 * endpoint answers. It also gives the tests helpers that share that HOME: running command-line
 * tools, generating RSA certificates, importing them through certmgr into the per-user store, and
 * sending HTTP requests with a chosen Origin, Host and body to the agent's fixed local port. A
 * test creates one instance, then stores certificates and sends requests. Disposal kills the agent
 * and deletes the HOME, so each test starts with an empty certificate store and registry.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

// A porta 47290 é fixa: os testes não correm em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// O agente real sob Mono, com um HOME novo (onde o Mono guarda o armazenamento de certificados e o registro).
internal sealed class AgenteEmExecucao : IDisposable {
    public const string Origem = "http://localhost:5180";
    /// <summary>
    /// Raiz climbs up from the test output folder, so this path only exists once the agent has been
    /// built in Debug for net48.
    /// </summary>
    public static readonly string Exe = Path.Combine(Raiz(), "src", "bin", "Debug", "net48", "Agente.exe");
    /// <summary>
    /// One client for every instance, pointed at the agent's fixed port.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:47290") };

    /// <summary>
    /// Created per instance, so certmgr and the agent see only what this test stored.
    /// </summary>
    public readonly string Home = Directory.CreateTempSubdirectory("agente-").FullName;
    public readonly Process Processo;

    public AgenteEmExecucao(bool semConfirmacao = true) {
        // By default the agent gets its test flag, which skips confirmation; passing false leaves
        // an empty command line so the confirmation dialog appears.
        Processo = Iniciar(semConfirmacao ? "--teste-sem-confirmacao" : "");
        // While the agent is still starting, a refused connection surfaces as HttpRequestException
        // and counts as not ready. Non-success statuses also keep polling, up to Esperar's 30 s
        // default.
        Esperar(() => { try { return Pedir(HttpMethod.Get, "/status").IsSuccessStatusCode; } catch (HttpRequestException) { return false; } });
    }

    public Process Iniciar(string argumentos) {
        // The executable path is quoted so it stays one argument, while argumentos is appended as
        // given.
        var inicio = new ProcessStartInfo("mono", $"\"{Exe}\" {argumentos}");
        inicio.Environment["HOME"] = Home;
        return Process.Start(inicio)!;
    }

    public string Rodar(string programa, params string[] argumentos) {
        // Only stdout is redirected. ArgumentList passes each argument separately, with no quoting
        // needed.
        var inicio = new ProcessStartInfo(programa) { RedirectStandardOutput = true };
        foreach (var a in argumentos) inicio.ArgumentList.Add(a);
        inicio.Environment["HOME"] = Home;
        using var p = Process.Start(inicio)!;
        // Reading everything before WaitForExit keeps a full output pipe from blocking the child.
        string saida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Any nonzero exit fails the test, and the message shows the command that failed.
        Assert.True(p.ExitCode == 0, $"{programa} {string.Join(' ', argumentos)} saiu com {p.ExitCode}");
        return saida.Trim();
    }

    // A primeira janela que o xdotool encontra, esperando por ela até 20 s.
    public string Janela(params string[] criterios) => Rodar("timeout", ["20", "xdotool", "search", "--sync", .. criterios]).Split('\n')[0];

    // Põe o certificado no armazenamento do utilizador e, se pedido, a sua chave privada.
    public void Guardar(X509Certificate2 cert, string loja = "My", bool comChave = true) {
        // The files are named by thumbprint inside HOME, so Dispose removes them with it.
        string arquivo = Path.Combine(Home, cert.Thumbprint);
        File.WriteAllBytes(arquivo + ".cer", cert.RawData);
        Rodar("certmgr", "-add", "-c", loja, arquivo + ".cer");
        if (!comChave) return;
        // The password here must match the one given to certmgr with -p on the next call.
        File.WriteAllBytes(arquivo + ".pfx", cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "senha"));
        Rodar("certmgr", "-importKey", "-c", "-p", "senha", loja, arquivo + ".pfx");
    }

    public static X509Certificate2 Certificado(string nome, X509KeyUsageFlags uso, X509Certificate2? emissor = null) {
        // O armazenamento do Mono perde a chave cujo expoente privado tem um byte a menos que o módulo.
        var chave = RSA.Create(2048);
        while (chave.ExportParameters(true).D![0] == 0) chave = RSA.Create(2048);
        // SHA-256 with PKCS#1 v1.5, the same algorithms the signing test verifies with.
        var pedido = new CertificateRequest("CN=" + nome, chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        pedido.CertificateExtensions.Add(new X509KeyUsageExtension(uso, true));
        // The CA basic constraint is added only for certificate-signing usage, so a leaf never
        // claims to be an authority.
        if (uso.HasFlag(X509KeyUsageFlags.KeyCertSign)) pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Backdated by one day, so the certificate is already valid when the agent reads it.
        var inicio = DateTimeOffset.UtcNow.AddDays(-1);
        if (emissor == null) return pedido.CreateSelfSigned(inicio, inicio.AddYears(1));
        // The issued certificate expires together with its issuer, and its serial is 8 random
        // bytes. The result has no private key, hence the copy below.
        using var cert = pedido.Create(emissor, inicio, emissor.NotAfter, RandomNumberGenerator.GetBytes(8));
        return cert.CopyWithPrivateKey(chave);
    }

    /// <summary>
    /// Origin defaults to the allowed origin, passing null omits the header, and host overrides the
    /// Host header.
    /// </summary>
    public static HttpResponseMessage Pedir(HttpMethod metodo, string caminho, string? origem = Origem, string? corpo = null, string? host = null) {
        var pedido = new HttpRequestMessage(metodo, caminho);
        if (origem != null) pedido.Headers.Add("Origin", origem);
        if (host != null) pedido.Headers.Host = host;
        if (corpo != null) pedido.Content = new StringContent(corpo);
        // Synchronous send; callers that must act while waiting wrap it in Task.Run.
        return http.Send(pedido);
    }

    /// <summary>
    /// Example: Assinatura("AB", "AAAA") gives {"id":"AB","dados":["AAAA"]}.
    /// </summary>
    public static string Assinatura(string id, params string[] dados) => JsonSerializer.Serialize(new { id, dados });

    public static JsonElement Json(HttpResponseMessage resposta) =>
        JsonDocument.Parse(resposta.Content.ReadAsStream()).RootElement;

    /// <summary>
    /// Polls every 200 ms and fails the test with "prazo esgotado" once the deadline passes.
    /// </summary>
    public static void Esperar(Func<bool> condicao, int segundos = 30) {
        var prazo = DateTime.UtcNow.AddSeconds(segundos);
        while (!condicao()) {
            Assert.True(DateTime.UtcNow < prazo, "prazo esgotado");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Walks up parent folders until it finds the one holding src/Agente.csproj.
    /// </summary>
    private static string Raiz() {
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(pasta.FullName, "src", "Agente.csproj"))) pasta = pasta.Parent!;
        return pasta.FullName;
    }

    /// <summary>
    /// The process is killed and awaited before the recursive delete, so the agent is gone before
    /// its HOME is removed.
    /// </summary>
    public void Dispose() {
        if (!Processo.HasExited) Processo.Kill();
        Processo.WaitForExit();
        Directory.Delete(Home, true);
    }
}
