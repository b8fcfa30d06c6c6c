using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
namespace JeJeo
{
    static class Programa
    {
        public const string SITE = "https://welnovik.com/jejeo/";
        public static readonly string PASTA = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JeJeo");
        public static string Versao => typeof(Programa).Assembly.GetName().Version.ToString(3);
        [STAThread]
        static void Main(string[] args)
        {
            // The mutex is owned from creation, and `using` holds it until Main returns.
            // `primeira` is false when another instance already owns it.
            using var unico = new Mutex(true, "JeJeo-Welnovik-unico", out bool primeira);
            // This named event is created or opened before the early return, so every instance
            // shares the same handle name.
            var sinal = new EventWaitHandle(false, EventResetMode.AutoReset, "JeJeo-Welnovik-mostrar");
            if (!primeira)
            {
                sinal.Set(); // pede à que já está na bandeja para mostrar a janela
                return; // já está na bandeja – fecha para não duplicar
            }
            Directory.CreateDirectory(PASTA);
            // OR adds TLS 1.2 without removing protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // `mostrar` is true unless Windows started it with --bandeja. The tray context forwards it
            // to Janela.Preparar.
            Application.Run(new Bandeja(Array.IndexOf(args, "--bandeja") < 0, sinal));
        }
    }
}
