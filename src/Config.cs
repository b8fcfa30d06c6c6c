using System;
using System.IO;
namespace JeJeo
{
    // Posição / aparência guardadas entre sessões (ini simples)
    class Config
    {
        public int X = -1, Y = -1;
        public int L = 380, A = 620;
        public int Opacidade = 100;          // 40..100
        public bool Topo = true, EsconderFora = true;

        static string Arq => Path.Combine(Programa.PASTA, "config.ini");
        public static Config Ler()
        {
            var c = new Config();
            // A missing or unreadable file lands in the catch. Values parsed before the failure
            // are kept, and the rest stay at their defaults.
            try
            {
                foreach (var ln in File.ReadAllLines(Arq))
                {
                    // Splits on the first '=' only, so the value part may itself contain '='.
                    var p = ln.Split(new[] { '=' }, 2);
                    if (p.Length < 2) continue;
                    // An unparsable value leaves v at 0. Then x and y become 0 and both flags
                    // become false.
                    int.TryParse(p[1], out int v);
                    switch (p[0].Trim())
                    {
                        case "x": c.X = v; break;
                        case "y": c.Y = v; break;
                        // Sizes under 300x380 are ignored and keep the default 380x620.
                        case "largura": if (v >= 300) c.L = v; break;
                        case "altura": if (v >= 380) c.A = v; break;
                        // Matches the 40..100 range declared on Opacidade; anything outside keeps
                        // 100.
                        case "opacidade": if (v >= 40 && v <= 100) c.Opacidade = v; break;
                        case "sempre_por_cima": c.Topo = v == 1; break;
                        case "esconder_fora": c.EsconderFora = v == 1; break;
                    }
                }
            }
            catch { }
            return c;
        }
        public void Salvar()
        {
            // Writes the same keys Ler reads, in the same 0/1 form. A write failure is swallowed
            // and the change is lost.
            try { File.WriteAllText(Arq, $"x={X}\r\ny={Y}\r\nlargura={L}\r\naltura={A}\r\nopacidade={Opacidade}\r\nsempre_por_cima={(Topo ? 1 : 0)}\r\nesconder_fora={(EsconderFora ? 1 : 0)}\r\n"); }
            catch { }
        }
    }
}
