/*
 * Runs a live agent per test and checks its HTTP endpoints. The checks cover the status reply, the
 * gate on Host and Origin, the CORS preflight, unknown paths, the certificate list filtered by key
 * usage and private key with its chain, signing of several base64 payloads verified with the
 * public key, and the error messages for malformed sign requests. Each test builds its own agent
 * and certificates, so the store starts empty.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static AgenteEmExecucao;

public class TestesHttp {
    [Fact]
    public void Status_responde_o_nome_e_a_versao() {
        using var agente = new AgenteEmExecucao();
        var resposta = Pedir(HttpMethod.Get, "/status");
        Assert.Equal(200, (int)resposta.StatusCode);
        Assert.Equal("{\"app\":\"fenberio-a3\",\"versao\":\"1.0.0\"}", Json(resposta).GetRawText());
    }

    [Fact]
    public void Portao_recusa_host_e_origens_fora_da_lista_e_responde_ao_preflight() {
        using var agente = new AgenteEmExecucao();
        // A Host other than the local address is refused even though the allowed origin is sent.
        Assert.Equal(403, (int)Pedir(HttpMethod.Get, "/status", host: "exemplo.com:47290").StatusCode);
        // No modo de teste as origens https saem da lista.
        foreach (var origem in new[] { null, "http://intruso.example", "https://app.assinador.example" })
            Assert.Equal(403, (int)Pedir(HttpMethod.Get, "/status", origem).StatusCode);
        // The default origin passes the gate, and the preflight answer echoes exactly that origin.
        var preflight = Pedir(HttpMethod.Options, "/assinar");
        Assert.Equal(204, (int)preflight.StatusCode);
        Assert.Equal(Origem, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // The 404 shows unknown paths are answered only after passing the gate, since this request
        // carries the allowed origin.
        Assert.Equal(404, (int)Pedir(HttpMethod.Get, "/nada").StatusCode);
    }

    [Fact]
    public void Certificados_lista_so_os_de_assinatura_com_chave_e_a_sua_cadeia() {
        using var agente = new AgenteEmExecucao();
        var ac = Certificado("AC Teste", X509KeyUsageFlags.KeyCertSign);
        var assina = Certificado("Maria Assina", X509KeyUsageFlags.DigitalSignature, ac);
        // The CA goes into the CA store without a key, so it can only show up as chain.
        agente.Guardar(ac, "CA", comChave: false);
        agente.Guardar(assina);
        // An encipherment-only certificate and, next line, a signing certificate without a private
        // key must both be left out.
        agente.Guardar(Certificado("Joao Cifra", X509KeyUsageFlags.KeyEncipherment));
        agente.Guardar(Certificado("Ana Sem Chave", X509KeyUsageFlags.DigitalSignature), comChave: false);

        // Assert.Single requires exactly one listed certificate.
        var item = Assert.Single(Json(Pedir(HttpMethod.Get, "/certificados")).GetProperty("certificados").EnumerateArray());
        Assert.Equal(assina.Thumbprint, item.GetProperty("id").GetString());
        Assert.Equal("Maria Assina", item.GetProperty("titular").GetString());
        Assert.Equal("AC Teste", item.GetProperty("emissor").GetString());
        // The chain holds only the issuer, not the leaf itself.
        Assert.Equal(Convert.ToBase64String(ac.RawData), Assert.Single(item.GetProperty("cadeia").EnumerateArray()).GetString());
    }

    [Fact]
    public void Assinar_assina_cada_carga_em_ordem_com_o_id_em_minusculas() {
        using var agente = new AgenteEmExecucao();
        // Non-repudiation alone must also count as signing usage.
        var cert = Certificado("Maria Assina", X509KeyUsageFlags.NonRepudiation);
        agente.Guardar(cert);
        // Two distinct payloads make a swapped output order fail verification.
        byte[][] cargas = { "primeiro"u8.ToArray(), "segundo"u8.ToArray() };

        // Thumbprint is uppercase hex, so the lowercased id checks case-insensitive lookup.
        var resposta = Pedir(HttpMethod.Post, "/assinar", corpo: Assinatura(cert.Thumbprint.ToLowerInvariant(),
            Convert.ToBase64String(cargas[0]), Convert.ToBase64String(cargas[1])));
        Assert.Equal(200, (int)resposta.StatusCode);
        var assinaturas = Json(resposta).GetProperty("assinaturas").EnumerateArray().Select(a => Convert.FromBase64String(a.GetString()!)).ToArray();
        Assert.Equal(2, assinaturas.Length);
        using var publica = cert.GetRSAPublicKey()!;
        // Signature i must verify against payload i with SHA-256 and PKCS#1.
        for (int i = 0; i < 2; i++)
            Assert.True(publica.VerifyData(cargas[i], assinaturas[i], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Assinar_recusa_corpo_vazio_dados_vazios_id_desconhecido_e_carga_fora_de_base64() {
        using var agente = new AgenteEmExecucao();
        var cert = Certificado("Maria Assina", X509KeyUsageFlags.DigitalSignature);
        agente.Guardar(cert);
        // Each case pairs a body with its expected error: empty body, missing data, unknown id,
        // and data outside base64.
        var casos = new[] {
            ("", "Pedido de assinatura inválido."),
            (Assinatura(cert.Thumbprint), "Pedido de assinatura inválido."),
            (Assinatura("00FF", "AAAA"), "Certificado não encontrado. Confira se o token está conectado."),
            (Assinatura(cert.Thumbprint, "não é base64"), "Pedido de assinatura inválido.")
        };
        // All cases share one agent, so a rejected request must not disturb the ones after it.
        foreach (var (corpo, erro) in casos) {
            var resposta = Pedir(HttpMethod.Post, "/assinar", corpo: corpo);
            Assert.Equal(400, (int)resposta.StatusCode);
            Assert.Equal(erro, Json(resposta).GetProperty("erro").GetString());
        }
    }
}
