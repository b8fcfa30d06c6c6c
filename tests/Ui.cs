// Base dos testes: a bandeja montada como o Programa a monta, numa thread de janelas que fica rodando
// como a do programa, e o acesso aos campos privados.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JeJeo.Testes
{
    /// <summary>
    /// Base of the UI tests; each test gets its own instance and is disposed afterwards.
    /// </summary>
    public abstract class Ui : IDisposable
    {
        /// <summary>
        /// Created once, the first time Ui is used, and shared by every test as the single UI
        /// thread.
        /// </summary>
        static readonly Control thread = Iniciar();
        static Control Iniciar()
        {
            Control c = null;
            var pronta = new ManualResetEvent(false);
            // The handle is forced before signalling, because Invoke needs a created handle;
            // Application.Run with no form keeps this thread's message loop running until the
            // process ends.
            new Thread(() => { c = new Control(); _ = c.Handle; pronta.Set(); Application.Run(); }) { IsBackground = true }.Start();
            pronta.WaitOne();
            return c;
        }
        /// <summary>
        /// Invoke blocks until f has run on the UI thread and hands back its result.
        /// </summary>
        protected static T Rodar<T>(Func<T> f) => (T)thread.Invoke(f);
        protected static void Rodar(Action a) => thread.Invoke(a);
        protected static void Esperar(Func<bool> condicao, int ms = 10000)
        {
            // Polls every 50 ms until the condition holds or the deadline passes, 10 seconds by
            // default; the final assertion makes a timeout fail the test.
            for (var fim = DateTime.Now.AddMilliseconds(ms); !Rodar(condicao) && DateTime.Now < fim;) Thread.Sleep(50);
            Assert.True(Rodar(condicao));
        }
        /// <summary>
        /// Looks the field up on the object's runtime type, so it must be declared there and not on
        /// a base class.
        /// </summary>
        protected static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        protected static object Chamar(object o, string metodo, params object[] args)
        {
            o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
            // After a by-ref parameter, args[0] holds the value the method wrote back, which is
            // why the first argument is returned.
            return args.FirstOrDefault();
        }

        protected static readonly string ini = Path.Combine(Programa.PASTA, "config.ini");
        internal Bandeja bandeja;
        internal Janela janela;
        internal NotifyIcon icone;

        // config.ini de fábrica, a não ser que o teste escreva um antes
        internal void NovaBandeja(bool mostrar = false, EventWaitHandle sinal = null, string config = "")
        {
            Directory.CreateDirectory(Programa.PASTA);
            File.WriteAllText(ini, config);
            // The Bandeja is built on the UI thread; with no event given, a fresh auto-reset one
            // is used.
            bandeja = Rodar(() => new Bandeja(mostrar, sinal ?? new EventWaitHandle(false, EventResetMode.AutoReset)));
            janela = Campo<Janela>(bandeja, "janela");
            icone = Campo<NotifyIcon>(bandeja, "icone");
            Esperar(() => Campo<bool>(janela, "pronta"));
        }

        internal ToolStripMenuItem Item(string texto)
        {
            var itens = icone.ContextMenuStrip.Items.OfType<ToolStripMenuItem>();
            // Searches the top-level items and then their first-level submenus, matching by text
            // prefix; the first match wins.
            return itens.Concat(itens.SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>())).First(i => i.Text.StartsWith(texto));
        }
        internal void Clicar(string texto) => Rodar(() => Item(texto).PerformClick());

        public void Dispose()
        {
            // Hides the tray icon and disposes the window on the UI thread, and does nothing if
            // the test never built a tray.
            if (bandeja != null) Rodar(() => { icone.Visible = false; janela.Dispose(); });
        }
    }
}
