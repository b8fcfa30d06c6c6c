using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace JeJeo
{
    // Tecla-atalho global (Ctrl+Alt+J) para abrir/esconder o JeJeo de qualquer tela
    class Atalho : NativeWindow, IDisposable
    {
        private readonly Action acao;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        public Atalho(Action a)
        {
            acao = a;
            // An invisible window whose only job is to receive WM_HOTKEY.
            CreateHandle(new CreateParams { Caption = "" }); // sem título, o Mono não cria a janela
            // Id 1 must match UnregisterHotKey. NOREPEAT stops repeated firing while the keys are
            // held. If the combination is already taken, it never fires.
            RegisterHotKey(Handle, 1, 0x0003 /*ALT+CTRL*/ | 0x4000 /*NOREPEAT*/, (uint)Keys.J);
        }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x312 /* WM_HOTKEY */) acao();
            base.WndProc(ref m);
        }
        /// <summary>
        /// The registration is tied to this handle, so unregister before destroying it.
        /// </summary>
        public void Dispose() { UnregisterHotKey(Handle, 1); DestroyHandle(); }
    }
}
