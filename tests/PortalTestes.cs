/*
 * Checks the updater and the chat window against a local copy of the portal whose folder comes
 * from PORTAL_PASTA. Each update test publishes versao.json and an installer into the site folder,
 * runs Atualizador.Conferir, and checks whether the app asked to quit and whether the installer
 * was downloaded and run. The chat test edits the page and then moves the site folder away,
 * checking that the window's title follows the page and survives a failed reload.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace JeJeo.Testes
{
    // Contra o substituto do portal (stubs/portal), que o comando de testes põe no ar em $PORTAL_PASTA.
    public class PortalTestes : Ui
    {
        static readonly string portal = Environment.GetEnvironmentVariable("PORTAL_PASTA");
        static readonly string site = Path.Combine(portal, "site", "jejeo");
        /// <summary>
        /// The same bytes are used as the published download, the expected downloaded content and
        /// the source of the correct hash.
        /// </summary>
        static readonly byte[] instalador = File.ReadAllBytes(Path.Combine(portal, "instalador.exe"));
        const string NOVO = "https://portal-aulas.example/jejeo/windows/novo.exe";

        // publica a versão e confere como o programa confere; diz se ele pediu para sair
        static async Task<bool> Conferir(string versao, string url, string sha)
        {
            var rodando = typeof(Atualizador).GetField("rodando", BindingFlags.NonPublic | BindingFlags.Static);
            Esperar(() => !(bool)rodando.GetValue(null));   // nenhuma conferência da bandeja pela metade
            // With no hash given, the correct one is used: BitConverter gives uppercase hex joined
            // as "AB-CD-...", and the dashes are removed.
            sha ??= BitConverter.ToString(SHA256.Create().ComputeHash(instalador)).Replace("-", "");
            File.WriteAllBytes(Path.Combine(site, "windows", "novo.exe"), instalador);
            // Doubled braces are literal braces in the interpolated string, so the file is a plain
            // JSON object.
            File.WriteAllText(Path.Combine(site, "windows", "versao.json"), $"{{ \"versao\": \"{versao}\", \"url\": \"{url}\", \"sha256\": \"{sha}\" }}");
            bool saiu = false;
            // The callback is the updater's request to quit, and the flag records whether it was
            // made; versao.json is deleted even on failure, so later checks find no update.
            try { await Atualizador.Conferir(() => saiu = true); }
            finally { File.Delete(Path.Combine(site, "windows", "versao.json")); }
            return saiu;
        }
        static string Baixado(string versao)
        {
            // Deleting both the expected download and the .rodou marker that the installer writes
            // beside itself stops leftovers from an earlier run passing the test.
            string arq = Path.Combine(Path.GetTempPath(), "JeJeo-Instalador-" + versao + ".exe");
            File.Delete(arq);
            File.Delete(arq + ".rodou");
            return arq;
        }

        [Fact]
        public async Task VersaoNovaEBaixadaConferidaERodadaEmSilencio()
        {
            string arq = Baixado("1.0.1");
            Assert.True(await Conferir("1.0.1", NOVO, null));
            Assert.Equal(instalador, File.ReadAllBytes(arq));
            // The installer runs on its own, so the test waits until its marker holds exactly the
            // /S argument.
            Esperar(() => File.Exists(arq + ".rodou") && File.ReadAllText(arq + ".rodou").Trim() == "/S");
        }

        [Theory]
        [InlineData("1.0.1", NOVO, "00BADC0FFEE0")]                       // SHA-256 que não confere
        [InlineData("1.0.0", NOVO, null)]                                 // versão que não é maior
        [InlineData("1.0.1", "https://outro.example/jejeo/novo.exe", null)] // fora do site
        public async Task AtualizacaoRecusadaNaoRodaNada(string versao, string url, string sha)
        {
            string arq = Baixado(versao);
            Assert.False(await Conferir(versao, url, sha));
            // A refused update must leave no downloaded installer.
            Assert.False(File.Exists(arq));
        }

        [Fact]
        public void ChatMostraOTituloDaPaginaRecarregaETentaDeNovoQuandoFalha()
        {
            NovaBandeja(mostrar: true);
            var titulo = Campo<Label>(janela, "titulo");
            // The title label mirrors the page's <title>.
            Esperar(() => titulo.Text == "Chat das aulas");
            string pagina = Path.Combine(site, "index.html"), original = File.ReadAllText(pagina);
            try
            {
                File.WriteAllText(pagina, original.Replace("<title>Chat das aulas", "<title>Chat novo"));
                Clicar("Recarregar o chat");
                Esperar(() => titulo.Text == "Chat novo");
                // fora do ar, a carga falha; a janela tenta de novo sozinha até a página voltar
                Directory.Move(site, site + ".fora");
                Clicar("Recarregar o chat");
                Thread.Sleep(1000);
                Assert.Equal("Chat novo", Rodar(() => titulo.Text));
            }
            finally
            {
                if (Directory.Exists(site + ".fora")) Directory.Move(site + ".fora", site);
                File.WriteAllText(pagina, original);
            }
            // No reload is clicked after restoring, so the original title can only come back if
            // the window retries on its own.
            Esperar(() => titulo.Text == "Chat das aulas");
        }
    }
}
