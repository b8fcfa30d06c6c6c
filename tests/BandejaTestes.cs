/*
 * Drives the tray app through its menu, tray icon, hotkey window, registry entries and embedded
 * web view, asserting window visibility, what config.ini reads back and the colours of the icon's
 * pixels. Each test first builds a fresh tray with NovaBandeja, which rewrites config.ini, and
 * then acts on the shared UI thread that Ui provides. Input that can't be produced directly, such
 * as mouse releases on the tray, hotkey messages or events raised by page scripts, is delivered by
 * calling private handlers and reading private fields through reflection. Tests that write under
 * HKEY_CURRENT_USER either delete what they wrote or overwrite it on their next run.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

namespace JeJeo.Testes
{
    public class BandejaTestes : Ui
    {
        /// <summary>
        /// Read through Rodar so the form is only touched from the thread that created it.
        /// </summary>
        bool Visivel => Rodar(() => janela.Visible);
        /// <summary>
        /// Flattens the tray icon's bitmap row by row: index n maps to x = n % width and y = n /
        /// width, so on a 16-pixel-wide icon n = 35 is pixel (3, 2); the temporary bitmap is
        /// disposed once the colours are copied out.
        /// </summary>
        Color[] Pixels() => Rodar(() => { using var b = icone.Icon.ToBitmap(); return Enumerable.Range(0, b.Width * b.Height).Select(n => b.GetPixel(n % b.Width, n / b.Width)).ToArray(); });

        [Fact]
        public void IniciaComIconeEAlternaAJanela()
        {
            NovaBandeja();
            Assert.True(icone.Visible);
            Assert.NotNull(icone.Icon);
            Assert.False(Visivel);
            Clicar("Abrir / esconder");
            Assert.True(Visivel);
            Clicar("Abrir / esconder");
            Assert.False(Visivel);
            // o clique logo depois de esconder (o que tirou o foco) não reabre
            Clicar("Abrir / esconder");
            Assert.False(Visivel);
            // Waits past the moment just after hiding, so the two mouse releases below are judged
            // as ordinary clicks.
            Thread.Sleep(400);
            // A right-button release must leave the window hidden; only the left-button release
            // below shows it.
            Rodar(() => Chamar(icone, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
            Assert.False(Visivel);
            Rodar(() => Chamar(icone, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.True(Visivel);
        }

        [Fact]
        public void ConfiguracoesDoMenuMudamAJanelaEVoltamNoProximoInicio()
        {
            NovaBandeja();
            // Each of the three items moves a setting away from its factory value: topmost off,
            // hiding on outside clicks off, and opacity down to 70 percent.
            Clicar("Sempre por cima");
            Clicar("Esconder ao clicar fora");
            Clicar("70%");
            Assert.False(Rodar(() => janela.TopMost));
            // Opacity is a double, so it is compared to two decimal places.
            Assert.Equal(0.7, Rodar(() => janela.Opacity), 2);
            var c = Config.Ler();
            Assert.False(c.Topo);
            Assert.False(c.EsconderFora);
            Assert.Equal(70, c.Opacidade);
            // fora de 40..100 fica 100
            File.WriteAllText(ini, "opacidade=30");
            // 30 is below the lower bound, and the assertion shows it falls back to 100 instead of
            // being raised to 40.
            Assert.Equal(100, Config.Ler().Opacidade);
        }

        [Fact]
        public void SegundoInicioMostraAJanelaDoPrimeiro()
        {
            var main = typeof(Programa).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The first instance runs Main with --bandeja on a background thread, so its message
            // loop doesn't block the test and ends with the test process.
            new Thread(() => main.Invoke(null, new object[] { new[] { "--bandeja" } })) { IsBackground = true }.Start();
            Janela primeira = null;
            // The assignment inside the condition keeps the form that was found, and the wait
            // lasts until its private pronta flag is set.
            Esperar(() => (primeira = Application.OpenForms.OfType<Janela>().FirstOrDefault()) != null && Campo<bool>(primeira, "pronta"));
            Assert.False(primeira.Visible);
            // The second start runs synchronously with no arguments; it must return and make the
            // first instance's window visible.
            main.Invoke(null, new object[] { new string[0] });
            Esperar(() => primeira.Visible);
        }

        [Fact]
        public void AtalhoAlternaAJanela()
        {
            NovaBandeja();
            var atalho = Campo<Atalho>(bandeja, "atalho");
            // A WM_USER message must not toggle anything; only WM_HOTKEY does.
            Rodar(() => Chamar(atalho, "WndProc", Message.Create(atalho.Handle, 0x0400 /*WM_USER*/, IntPtr.Zero, IntPtr.Zero)));
            Assert.False(Visivel);
            // In WM_HOTKEY the wParam carries the hotkey id, and 1 is the id this test expects the
            // shortcut to have.
            Rodar(() => Chamar(atalho, "WndProc", Message.Create(atalho.Handle, 0x0312 /*WM_HOTKEY*/, (IntPtr)1, IntPtr.Zero)));
            Assert.True(Visivel);
        }

        [Fact]
        public void BotoesEscEFecharEscondemEGuardamPosicao()
        {
            NovaBandeja(mostrar: true);
            Assert.True(Visivel);
            // The title bar's buttons are keyed by their text: close, minimise and pin.
            var botoes = Campo<Panel>(janela, "barra").Controls.OfType<Button>().ToDictionary(b => b.Text);
            // Each of the four ways of closing must only hide the window, not dispose it, and must
            // save its bounds.
            foreach (Action esconder in new Action[] {
                () => botoes["✕"].PerformClick(),
                () => botoes["—"].PerformClick(),
                () => Chamar(janela, "OnKeyDown", new KeyEventArgs(Keys.Escape)),
                () => janela.Close() })   // Alt+F4
            {
                // Escape with Shift held must not hide the window, so only plain Escape counts.
                Rodar(() => { janela.Mostrar(); Chamar(janela, "OnKeyDown", new KeyEventArgs(Keys.Escape | Keys.Shift)); });
                Assert.True(Visivel);
                // Known bounds make the saved X, Y, L and A values checkable; L and A hold the
                // width and height.
                Rodar(() => { janela.Location = new Point(200, 150); janela.Size = new Size(400, 500); });
                Rodar(esconder);
                Assert.False(Visivel);
                Assert.False(janela.IsDisposed);
                var c = Config.Ler();
                Assert.Equal(new[] { 200, 150, 400, 500 }, new[] { c.X, c.Y, c.L, c.A });
                // Emptying config.ini makes the next round's saved bounds come from that round
                // alone.
                File.WriteAllText(ini, "");
            }
            // o pino alterna o "sempre por cima"
            Rodar(() => { janela.Mostrar(); botoes["📌"].PerformClick(); });
            // The pin starts on, so the first click turns topmost off and saves that, and the
            // second turns it back on.
            Assert.False(Rodar(() => janela.TopMost));
            Assert.False(Config.Ler().Topo);
            Rodar(() => botoes["📌"].PerformClick());
            Assert.True(Rodar(() => janela.TopMost));
            Assert.True(Config.Ler().Topo);
        }

        [Fact]
        public void BordasRedimensionam()
        {
            NovaBandeja(mostrar: true);
            var r = Rodar(() => janela.Bounds);
            // WM_NCHITTEST packs the screen position into lParam with y in the high word and x in
            // the low 16 bits; for example, x = 300 and y = 200 give (200 << 16) | 300 = 13107500.
            // WndProc takes the message by ref, so reflection writes the updated copy back into
            // the argument array, and Chamar returns it with its Result.
            IntPtr Toque(int x, int y) => Rodar(() => ((Message)Chamar(janela, "WndProc", Message.Create(janela.Handle, 0x0084 /*WM_NCHITTEST*/, IntPtr.Zero, (IntPtr)((y << 16) | (x & 0xFFFF))))).Result);
            Assert.Equal((IntPtr)13, Toque(r.Left + 1, r.Top + 1));                  // HTTOPLEFT
            Assert.Equal((IntPtr)17, Toque(r.Right - 2, r.Bottom - 2));              // HTBOTTOMRIGHT
            Assert.Equal((IntPtr)11, Toque(r.Right - 2, r.Top + r.Height / 2));      // HTRIGHT
            // The centre is not on an edge, so the window must leave the default answer, HTNOWHERE
            // (0) or HTCLIENT (1).
            Assert.InRange((int)Toque(r.Left + r.Width / 2, r.Top + r.Height / 2), 0, 1); // a resposta padrão
        }

        [Fact]
        public void IniciarComOWindowsEscreveEApagaORun()
        {
            const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
            NovaBandeja();
            // The Run value must be the quoted executable path followed by --bandeja, the same
            // argument the first-instance test starts with.
            Clicar("Iniciar com o Windows");
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                Assert.Equal($"\"{Application.ExecutablePath}\" --bandeja", k.GetValue("JeJeo"));
            Assert.True(Rodar(() => Item("Iniciar com o Windows").Checked));
            Clicar("Iniciar com o Windows");
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                Assert.Null(k.GetValue("JeJeo"));
            Assert.False(Rodar(() => Item("Iniciar com o Windows").Checked));
            // mudado fora do programa: a marca segue o registro quando o menu abre
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) k.SetValue("JeJeo", "outro");
            // OnOpening is called directly; that is when the check mark must be re-read from the
            // registry, and any value there, even a foreign one, counts as on.
            Rodar(() => Chamar(icone.ContextMenuStrip, "OnOpening", new CancelEventArgs()));
            Assert.True(Rodar(() => Item("Iniciar com o Windows").Checked));
            // Removing the value leaves the Run key without it for later runs.
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) k.DeleteValue("JeJeo");
        }

        [Fact]
        public void VoltarAoCantoLevaAJanelaAoCantoDaTela()
        {
            // The config sets only x and y, so the window opens at (100, 100).
            NovaBandeja(mostrar: true, config: "x=100\r\ny=100");
            Assert.Equal(new Point(100, 100), Rodar(() => janela.Location));
            Clicar("Voltar a janela para o canto");
            var area = Rodar(() => Screen.FromPoint(Cursor.Position).WorkingArea);
            var r = Rodar(() => janela.Bounds);
            // The expected corner is 12 pixels inside the bottom right of the work area on the
            // screen under the cursor; with a right edge of 1920 and a width of 400, x = 1920 -
            // 400 - 12 = 1508.
            Assert.Equal(new Point(area.Right - r.Width - 12, area.Bottom - r.Height - 12), r.Location);
            Assert.True(Visivel);
        }

        [Fact]
        public void IconeEPromovidoUmaVez()
        {
            const string AREA = @"Control Panel\NotifyIconSettings\";
            // There are two tray-icon entries, one for this executable and one for another path;
            // only the first may be marked IsPromoted.
            using (var k = Registry.CurrentUser.CreateSubKey(AREA + "1")) k.SetValue("ExecutablePath", Application.ExecutablePath);
            using (var k = Registry.CurrentUser.CreateSubKey(AREA + "2")) k.SetValue("ExecutablePath", "/outro/programa.exe");
            string marca = Path.Combine(Programa.PASTA, "icone-promovido");
            // The marker is deleted first, so its appearance below shows that this start did the
            // promotion.
            File.Delete(marca);
            NovaBandeja();
            // Promotion finishes after the tray is ready, so the test polls for up to 8 seconds.
            Esperar(() => File.Exists(marca), 8000);
            using (var k = Registry.CurrentUser.OpenSubKey(AREA + "1")) Assert.Equal(1, k.GetValue("IsPromoted"));
            using (var k = Registry.CurrentUser.OpenSubKey(AREA + "2")) Assert.Null(k.GetValue("IsPromoted"));
        }

        [Fact]
        public void IconeSegueOTema()
        {
            // The most opaque pixel stands for the glyph's colour.
            Color Glifo() => Pixels().OrderBy(p => p.A).Last();
            using var tema = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            tema.SetValue("SystemUsesLightTheme", 1, RegistryValueKind.DWord);
            NovaBandeja();
            Assert.True(Glifo().R < 64);    // tema claro: glifo escuro
            tema.SetValue("SystemUsesLightTheme", 0, RegistryValueKind.DWord);
            // The icon is redrawn directly, because no theme-change notification reaches the app
            // here.
            Rodar(() => Chamar(bandeja, "DesenharIcone"));
            Assert.True(Glifo().R > 192);   // tema escuro: glifo branco
        }

        [Fact]
        public void PaginaMarcaNaoLidasEDecideNavegacaoJanelasEPermissoes()
        {
            NovaBandeja();
            var web = Campo<WebView2>(janela, "web").CoreWebView2;
            // os eventos que a página dispara num navegador de verdade
            T Disparar<T>(string evento, T args) { Rodar(() => Campo<Delegate>(web, evento).DynamicInvoke(web, args)); return args; }
            // The unread badge is detected as any mostly opaque, strongly red pixel: A > 128, R >
            // 192, G < 64 and B < 64.
            bool Bolinha() => Pixels().Any(p => p.A > 128 && p.R > 192 && p.G < 64 && p.B < 64);
            Disparar("WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = "{\"naoLidas\": 3}" });
            Assert.True(Bolinha());
            Disparar("WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = "{\"naoLidas\": 0}" });
            Assert.False(Bolinha());
            // A navigation outside the site's path is cancelled, and one inside it goes ahead.
            Assert.True(Disparar("NavigationStarting", new CoreWebView2NavigationStartingEventArgs { Uri = "https://outro.example/jejeo/" }).Cancel);
            Assert.False(Disparar("NavigationStarting", new CoreWebView2NavigationStartingEventArgs { Uri = "https://portal-aulas.example/jejeo/sala" }).Cancel);
            // o link de fora vai para o navegador e a página fica como está, sem recarregar depois
            int cargas = 0;
            // This counter is added after the app's handler and counts each NavigationStarting
            // raised by Navigate; a cancelled start completes at once without fetching anything.
            Rodar(() => { web.NavigationStarting += (o, e) => cargas++; web.Navigate("https://outro.example/"); });
            // After 9 seconds there must have been exactly one start, which shows that the
            // cancelled link was not followed by a reload.
            Thread.Sleep(9000);
            Assert.Equal(1, cargas);
            Assert.True(Disparar("NewWindowRequested", new CoreWebView2NewWindowRequestedEventArgs { Uri = "https://outro.example/" }).Handled);
            // Permissions are granted for pages of the site and left at Default for any other
            // origin.
            Assert.Equal(CoreWebView2PermissionState.Allow, Disparar("PermissionRequested", new CoreWebView2PermissionRequestedEventArgs { Uri = "https://portal-aulas.example/jejeo/" }).State);
            Assert.Equal(CoreWebView2PermissionState.Default, Disparar("PermissionRequested", new CoreWebView2PermissionRequestedEventArgs { Uri = "https://outro.example/" }).State);
        }
    }
}
