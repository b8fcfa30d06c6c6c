using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JeJeo
{
    // Atualização automática:
    //   1. lê versao.json no site
    //   2. se há versão maior, baixa o instalador novo (confere o SHA-256)
    //   3. roda o instalador em silêncio (/S) e fecha este
    static class Atualizador
    {
        static bool rodando;

        public static async Task Conferir(Action sair)
        {
            // A call made while one is running returns at once. The finally clears the flag on
            // every path, early returns included.
            if (rodando) return;
            rodando = true;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                {
                    http.DefaultRequestHeaders.Add("User-Agent", "JeJeoWindows/" + Programa.Versao);
                    string json = await http.GetStringAsync(
                        "https://portal-aulas.example/jejeo/windows/versao.json?t=" + DateTime.UtcNow.Ticks);
                    string versao = Pegar(json, "versao"), url = Pegar(json, "url"), sha = Pegar(json, "sha256");
                    if (versao == null || url == null || sha == null) return;
                    // Version compares numerically, so 1.10 is newer than 1.9. An unparsable
                    // string throws and is swallowed below.
                    if (new Version(versao) <= new Version(Programa.Versao)) return;
                    // Só instala o que vier do nosso endereço.
                    if (!url.StartsWith("https://portal-aulas.example/")) return;

                    string arq = Path.Combine(Path.GetTempPath(), "JeJeo-Instalador-" + versao + ".exe");
                    byte[] dados = await http.GetByteArrayAsync(url);
                    using (var s = SHA256.Create())
                        if (!BitConverter.ToString(s.ComputeHash(dados)).Replace("-", "")
                            .Equals(sha, StringComparison.OrdinalIgnoreCase)) return;
                    File.WriteAllBytes(arq, dados);

                    // Instala em silêncio e fecha este.
                    Process.Start(new ProcessStartInfo(arq, "/S") { UseShellExecute = true });
                    // Called right after starting the installer, without waiting for it.
                    sair();
                }
            }
            catch { /* sem internet ou arquivo fora do ar: fica para a próxima */ }
            finally { rodando = false; }
        }

        // JSON simples, de composição nossa : "campo": "valor"
        static string Pegar(string json, string campo)
        {
            // Only quoted string values match, and the first occurrence wins.
            var m = Regex.Match(json, "\"" + campo + "\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
