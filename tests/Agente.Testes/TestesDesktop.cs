using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static AgenteEmExecucao;

// Corre sob o Xvfb do comando de testes; o xdotool faz de utilizador.
public class TestesDesktop {
    [Fact]
    public void Menu_da_bandeja_liga_e_desliga_o_inicio_com_o_Windows_e_sai() {
        using var bandeja = Process.Start("trayer", "--edge top --align right --widthtype request");
        try {
            using var agente = new AgenteEmExecucao();
            string painel = agente.Janela("--onlyvisible", "--class", "trayer");
            // O /status responde antes de o ícone entrar na bandeja, que então cresce além dos 2 px de vazia.
            int largura = 0, altura = 0;
            Esperar(() => {
                var g = agente.Rodar("xdotool", "getwindowgeometry", "--shell", painel).Split('\n').ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
                (largura, altura) = (int.Parse(g["WIDTH"]), int.Parse(g["HEIGHT"]));
                return largura > 2;
            });
            void Menu(params string[] teclas) {
                agente.Rodar("xdotool", "mousemove", "--window", painel, (largura / 2).ToString(), (altura / 2).ToString(), "click", "3");
                // O menu é a única janela visível e sem nome além da raiz.
                Esperar(() => agente.Rodar("xdotool", "search", "--onlyvisible", "--maxdepth", "1", "--name", "^$").Split('\n').Length > 1);
                agente.Rodar("xdotool", ["key", .. teclas]);
            }
            string valores = Path.Combine(agente.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
            string Valores() => File.Exists(valores) ? File.ReadAllText(valores) : "";

            Menu("Down", "Down", "Return");
            Esperar(() => Valores().Contains("<value name=\"RenriRo\"\ntype=\"string\">&quot;" + Exe + "&quot;</value>"));
            Menu("Down", "Down", "Return");
            Esperar(() => Valores().Contains("<values/>"));
            Menu("Up", "Return");
            Assert.True(agente.Processo.WaitForExit(20000));
            Assert.Throws<HttpRequestException>(() => Pedir(HttpMethod.Get, "/status"));
        } finally { bandeja.Kill(); }
    }

    [Fact]
    public async Task Confirmacao_recusada_com_Enter_cancela_a_assinatura() {
        using var agente = new AgenteEmExecucao(semConfirmacao: false);
        var cert = Certificado("Maria Assina", X509KeyUsageFlags.DigitalSignature);
        agente.Guardar(cert);
        var pedido = Task.Run(() => Pedir(HttpMethod.Post, "/assinar", "https://app.assinador.example", Assinatura(cert.Thumbprint, "AAAA")));
        string dialogo = agente.Janela("--onlyvisible", "--name", "confirmar assinatura$");
        agente.Rodar("xdotool", "windowfocus", "--sync", dialogo, "key", "Return");
        var resposta = await pedido.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(400, (int)resposta.StatusCode);
        Assert.Equal("Assinatura cancelada no FenbeRio A3.", Json(resposta).GetProperty("erro").GetString());
    }

    [Fact]
    public void Segunda_abertura_avisa_e_sai_sem_parar_a_primeira() {
        using var agente = new AgenteEmExecucao();
        // O Mono não partilha o mutex nomeado entre processos: a segunda abertura passa por ele e o
        // aviso que mostra aqui é o da porta ocupada; no Windows seria o de "já está aberto".
        using var segunda = agente.Iniciar("");
        string aviso = agente.Janela("--onlyvisible", "--name", "^FenbeRio A3$");
        agente.Rodar("xdotool", "windowfocus", "--sync", aviso, "key", "Return");
        Assert.True(segunda.WaitForExit(20000));
        Assert.Equal(0, segunda.ExitCode);
        Assert.Equal(200, (int)Pedir(HttpMethod.Get, "/status").StatusCode);
    }
}
