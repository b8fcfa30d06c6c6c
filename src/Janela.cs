using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JeJeo
{
    // A janela do aplicativo: sem cara de janela (sem barra do Windows),
    // opcionalmente sempre na frente, e que some sozinha quando perde o foco.
    class Janela : Form
    {
        readonly WebView2 web = new WebView2();
        readonly Panel barra = new Panel();
        readonly Label titulo = new Label();
        readonly Config cfg;
        bool pronta;
        const int BORDA = 6; // área sensível para redimensionar arrastando as bordas
        DateTime escondeuEm = DateTime.MinValue;
        Timer vigia;           // fica de olho se clicaram fora do JeJeo
        IntPtr frenteAoAbrir;  // quem estava na frente quando o JeJeo abriu

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint f);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        public event Action<int> NaoLidasMudou;
        public event Action Escondida;

        // Mostrar() é o que vale para "apareci agora". Isto aqui é para quem olha
        // de fora — como a bandeja, que não deve reabrir o que acabou de sumir.
        public bool AcabouDeEsconder => (DateTime.Now - escondeuEm).TotalMilliseconds < 350;

        public Janela(Config c)
        {
            cfg = c;
            Text = "JeJeo";
            Icon = new Icon(typeof(Janela).Assembly.GetManifestResourceStream("jejeo.ico"));
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; // quem avisa que está aberto é o ícone da bandeja
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(221, 214, 254); // roxo-claro: é o "fio" ao redor do app
            Padding = new Padding(1);                  // largura = espessura desse fio
            MinimumSize = new Size(300, 380);
            TopMost = cfg.Topo;
            // Opacidade is a percentage, so 85 becomes 0.85.
            Opacity = cfg.Opacidade / 100.0;
            KeyPreview = true;

            // Faixinha do topo: arrastar por ela move a janela, como num popup.
            barra.Dock = DockStyle.Top;
            barra.Height = 26;
            barra.BackColor = LILAS;
            titulo.Text = "JeJeo";
            titulo.AutoSize = false;
            titulo.Dock = DockStyle.Fill;
            titulo.TextAlign = ContentAlignment.MiddleLeft;
            titulo.Padding = new Padding(8, 0, 0, 0);
            titulo.ForeColor = Color.FromArgb(109, 40, 217);
            titulo.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            barra.Controls.Add(titulo);
            barra.Controls.Add(Botao("✕", "Esconder (Esc)", () => Esconder()));
            barra.Controls.Add(Botao("—", "Esconder", () => Esconder()));
            var pino = Botao("📌", "Sempre por cima", null);
            pino.Click += (s, e) => { cfg.Topo = !cfg.Topo; TopMost = cfg.Topo; cfg.Salvar(); pino.ForeColor = cfg.Topo ? ROXO : Color.Gray; };
            pino.ForeColor = cfg.Topo ? ROXO : Color.Gray;
            barra.Controls.Add(pino);
            foreach (Control m in new Control[] { barra, titulo }) m.MouseDown += Arrastar;

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = LILAS;
            Controls.Add(web);
            Controls.Add(barra);

            // Only Esc, with no modifier, hides here.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && e.Modifiers == Keys.None) Esconder(); };
            ResizeEnd += (s, e) => SalvarPosicao();
            // Only a user close (Alt+F4 and the like) turns into hiding. Other close reasons, such
            // as Windows shutting down, still close.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Esconder(); } };
        }

        Button Botao(string txt, string dica, Action acao)
        {
            var b = new Button { Text = txt, Dock = DockStyle.Right, Width = 30, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(91, 33, 182), BackColor = LILAS,
                TabStop = false, Font = new Font("Segoe UI Emoji", 8f) };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(233, 228, 255);
            new ToolTip().SetToolTip(b, dica);
            if (acao != null) b.Click += (s, e) => acao();
            return b;
        }

        // Sombra ao redor da janela e fora da barra de tarefas.
        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.ClassStyle |= 0x00020000 /*CS_DROPSHADOW*/; p.ExStyle |= 0x00000080 /*TOOLWINDOW: fora da barra de atalhos do Windows*/; return p; }
        }

        // Bordinhas arredondadas no estilo Windows 11.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int arredonda = 2; DwmSetWindowAttribute(Handle, 33, ref arredonda, 4); } catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        void Arrastar(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Releasing the control's mouse capture lets Windows take over the drag started by the
            // caption message below.
            ReleaseCapture();
            SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero);
            // The caption drag runs inside SendMessage, so this saves the spot where the drag
            // ended.
            SalvarPosicao();
        }

        // A janela não tem bordinha do Windows, então o WndProc avisa as bordas
        // quando o mouse chega nelas, para dar para redimensionar.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0084) // WM_NCHITTEST: diz onde o mouse está de verdade
            {
                // The default answer runs first, so points outside the border strips keep their
                // normal hit result. Corners are tested before sides so a point in two strips gets
                // the diagonal resize.
                base.WndProc(ref m);
                // LParam packs screen coordinates as two signed 16-bit halves. The short casts
                // keep negative values on monitors left of or above the main one, e.g. x = -10
                // arrives as 0xFFF6 and becomes -10.
                var p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                // With BORDA 6 and a width of 300, the right strip is X 294 to 299.
                bool esq = p.X < BORDA, dir = p.X >= ClientSize.Width - BORDA;
                bool cima = p.Y < BORDA, baixo = p.Y >= ClientSize.Height - BORDA;
                if (cima && esq) m.Result = (IntPtr)13;        //HTTOPLEFT
                else if (cima && dir) m.Result = (IntPtr)14;   //HTTOPRIGHT
                else if (baixo && esq) m.Result = (IntPtr)16;  //HTBOTTOMLEFT
                else if (baixo && dir) m.Result = (IntPtr)17;  //HTBOTTOMRIGHT
                else if (esq) m.Result = (IntPtr)10;           //HTLEFT
                else if (dir) m.Result = (IntPtr)11;           //HTRIGHT
                else if (cima) m.Result = (IntPtr)12;          //HTTOP
                else if (baixo) m.Result = (IntPtr)15;         //HTBOTTOM
                return;
            }
            base.WndProc(ref m);
        }

        static readonly Color LILAS = Color.FromArgb(245, 243, 255);
        static readonly Color ROXO = Color.FromArgb(124, 58, 237);

        public async void Preparar(bool mostrar)
        {
            Posicionar();
            double op = Opacity;
            // Opacity 0 plus an off-screen spot keep the window unseen. Show still creates the
            // handle the browser control attaches to.
            Opacity = 0;
            // Nasce fora da tela e fica nela até o navegador estar pronto: aí aparece
            // de uma vez, na posição certa.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-32000, -32000);
            Show();
            try
            {
                // Opções do navegador embutido: a página não é freada quando a janela
                // está escondida ou coberta.
                var opcoes = new CoreWebView2EnvironmentOptions(
                    "--disable-background-timer-throttling" +
                    " --disable-renderer-backgrounding" +
                    " --disable-backgrounding-occluded-windows")
                { Language = "pt-BR" };
                // Browser data lives in Programa.PASTA\navegador. A null browser folder means the
                // installed runtime is used.
                var ambiente = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Programa.PASTA, "navegador"), opcoes);
                await web.EnsureCoreWebView2Async(ambiente);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Opacity = op;
                if (MessageBox.Show(
                    "Para o JeJeo funcionar falta o \"Microsoft Edge WebView2\" (é gratuito, da Microsoft).\n\n" +
                    "Abrir a página para baixar?", "JeJeo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Bandeja.Abrir("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Exits whatever the answer, since nothing works without the runtime.
                Environment.Exit(1);
                return;
            }

            var s = web.CoreWebView2.Settings;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = false;
            s.IsPinchZoomEnabled = false;        // sem zoom por gesto de beliscar
            s.IsSwipeNavigationEnabled = false;  // deslizar não troca de página
            s.AreBrowserAcceleratorKeysEnabled = true; // F5 recarrega, Ctrl+R etc.
            s.UserAgent = s.UserAgent + " JeJeoWindows/" + Programa.Versao; // página sabe que é o app

            // Permissões pedidas pelo próprio site são concedidas.
            web.CoreWebView2.PermissionRequested += (o, e) =>
            {
                if (e.Uri.StartsWith("https://portal-aulas.example/")) e.State = CoreWebView2PermissionState.Allow;
            };
            // Janelas novas pedidas pela página vão para o navegador comum.
            web.CoreWebView2.NewWindowRequested += (o, e) =>
            {
                // Handled stops the embedded browser from opening its own popup window.
                e.Handled = true;
                Bandeja.Abrir(e.Uri);
            };
            // Fora do endereço do JeJeo, a navegação vai para o navegador comum.
            web.CoreWebView2.NavigationStarting += (o, e) =>
            {
                // The first load passes because it is under this prefix. Everything else,
                // including other paths on the same site, is sent out.
                if (!e.Uri.StartsWith("https://portal-aulas.example/jejeo/"))
                {
                    e.Cancel = true;
                    Bandeja.Abrir(e.Uri);
                }
            };
            web.CoreWebView2.DocumentTitleChanged += (o, e) => titulo.Text = web.CoreWebView2.DocumentTitle;
            web.CoreWebView2.WebMessageReceived += (o, e) =>
            {
                var m = System.Text.RegularExpressions.Regex.Match(e.WebMessageAsJson ?? "", "\"naoLidas\"\\s*:\\s*(\\d+)");
                if (m.Success) NaoLidasMudou?.Invoke(int.Parse(m.Groups[1].Value));
            };
            // Se o site não carregar (sem internet, por exemplo), tenta de novo sozinho.
            web.CoreWebView2.NavigationCompleted += async (o, e) =>
            {
                // Each new load starts without knowing whether the window is visible, so it is
                // told on every completion.
                AvisarPagina();
                // Failures retry every 8 seconds with no limit, for as long as loads keep failing. A
                // navigation cancelled here (a link sent to the browser) is no failure: the page stays.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { await System.Threading.Tasks.Task.Delay(8000); Recarregar(); }
            };
            web.CoreWebView2.Navigate("https://portal-aulas.example/jejeo/?fonte=windows");

            // Esconde primeiro (a página começa a carregar já invisível) e só aí volta
            // a opacidade — assim a aparição é uma vez só.
            Hide();
            Opacity = op;
            pronta = true;
            // When not shown, the page still learns it starts hidden.
            if (mostrar) Mostrar(); else AvisarPagina();
        }

        // A página fica sabendo se está aparente ou não.
        void AvisarPagina()
        {
            try { web.CoreWebView2?.PostWebMessageAsString(Visible ? "visivel" : "oculto"); } catch { }
        }

        public void Recarregar()
        {
            try { web.CoreWebView2?.Navigate("https://portal-aulas.example/jejeo/?fonte=windows"); } catch { }
        }

        void Posicionar()
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The size is capped to the working area of the monitor under the cursor.
            Size = new Size(Math.Min(cfg.L, area.Width), Math.Min(cfg.A, area.Height));

            var p = new Point(cfg.X, cfg.Y);
            bool dentro = false;
            foreach (var t in Screen.AllScreens)
                if (t.WorkingArea.Contains(new Rectangle(p, new Size(60, 60)))) dentro = true;
            // Fallback is the bottom-right with a 12 px margin. E.g. area 1920x1040 and window
            // 400x600 give (1508, 428).
            Location = dentro ? p : new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        }

        // Para quando ele sumiu atrás de outra janela e ficou impossível de achar.
        public void VoltarAoCanto()
        {
            // On a screen whose working area starts at 0,0, -1 fails the 60x60 test, so Posicionar
            // falls back to the corner.
            cfg.X = cfg.Y = -1;
            cfg.Salvar();
            Posicionar();
        }

        public void SalvarPosicao()
        {
            // Skipped until Preparar finishes, because the window sits at -32000 until then. Also
            // skipped while minimized or maximized, so those bounds are never stored.
            if (!pronta || WindowState != FormWindowState.Normal) return;
            cfg.X = Left; cfg.Y = Top; cfg.L = Width; cfg.A = Height;
            cfg.Salvar();
        }

        // Aparece na frente e já pronto para digitar.
        public void Mostrar()
        {
            if (!pronta) return;
            // Only a hidden window is repositioned, so a visible one is never moved under the
            // user.
            if (!Visible) Posicionar(); // sempre reabre onde ele parou
            Show();
            // Brings it back if it was minimized.
            WindowState = FormWindowState.Normal;
            TopMost = cfg.Topo;
            Activate();
            // Activate sozinho o Windows recusa de vez em quando; insistir no foco
            // ajuda.
            SetForegroundWindow(Handle);
            web.Focus();
            AvisarPagina();
            VigiarFoco();
        }

        // Uma janela é "nossa" se pertence ao próprio processo do JeJeo ou ao
        // processo do navegador embutido (conferido pela janela e pela sua raiz).
        bool EhNossa(IntPtr h)
        {
            uint nosso = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            uint nosNavegador = 0;
            // BrowserProcessId is 0 until the browser exists. The nonzero check stops a failed pid
            // lookup (pid 0) from matching.
            try { nosNavegador = web.CoreWebView2?.BrowserProcessId ?? 0; } catch { }

            // The root is checked too, so a window is also ours when its root belongs to one of
            // our processes.
            IntPtr[] candidatos = { h, GetAncestor(h, 3) /*raiz da janela*/ };
            for (int i = 0; i < candidatos.Length; i++)
            {
                GetWindowThreadProcessId(candidatos[i], out uint pid);
                if (pid == nosso || (nosNavegador != 0 && pid == nosNavegador)) return true;
            }
            return false;
        }

        // Fica de olho se o foco saiu do JeJeo para outra janela (qualquer uma) e,
        // se a opção estiver ligada, esconde. Nos primeiros instantes depois de abrir,
        // a janela que estava na frente ainda pode ficar com o foco sem esconder.
        bool jaFoiNossa;
        DateTime abriuEm;

        void VigiarFoco()
        {
            abriuEm = DateTime.Now;
            var frente = GetForegroundWindow();
            jaFoiNossa = EhNossa(frente);
            // If the front window at opening is ours, there is no grace window. Otherwise that
            // window may keep focus without hiding us.
            frenteAoAbrir = jaFoiNossa ? IntPtr.Zero : frente;
            // One timer is created once and restarted on every Mostrar.
            if (vigia == null)
            {
                vigia = new Timer { Interval = 250 };
                vigia.Tick += (s, e) =>
                {
                    if (!Visible) { vigia.Stop(); return; }
                    if (!cfg.EsconderFora) return;

                    var h = GetForegroundWindow();
                    // No foreground window, which happens while switching, is treated as ours and
                    // never hides.
                    if (h == IntPtr.Zero || EhNossa(h)) { jaFoiNossa = true; return; }

                    // Logo depois de abrir, ainda sem ter tido o foco: só anota quem
                    // está na frente.
                    if (!jaFoiNossa && (DateTime.Now - abriuEm).TotalMilliseconds < 800)
                    {
                        frenteAoAbrir = h;
                        return;
                    }

                    // Hides if we had focus and lost it, or once the 800 ms grace has passed and
                    // someone other than the remembered window is in front.
                    if (jaFoiNossa || h != frenteAoAbrir) Esconder();
                };
            }
            vigia.Start();
        }

        public void Esconder()
        {
            // Repeat calls do nothing, so Escondida fires once per hide.
            if (!Visible) return;
            SalvarPosicao();
            Hide();
            // AcabouDeEsconder is true for 350 ms after this.
            escondeuEm = DateTime.Now;
            AvisarPagina();
            Escondida?.Invoke();
        }
    }
}
