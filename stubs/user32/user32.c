/* Substituto do user32.dll do Windows, para rodar o JeJeo fora dele: só as funções que o JeJeo
   importa, respondendo como uma área de trabalho sem outras janelas e sem teclas globais.
   Compilado para libuser32.so ao lado do JeJeo.exe, onde o Mono o procura. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>

typedef void *HWND;
typedef int BOOL;

/* ninguém mais usa a combinação, mas ela nunca é apertada aqui */
BOOL RegisterHotKey(HWND h, int id, unsigned mod, unsigned vk) { return 1; }
BOOL UnregisterHotKey(HWND h, int id) { return 1; }

/* o ícone é do Mono, que o libera sozinho */
BOOL DestroyIcon(void *h) { return 1; }

/* nenhuma outra janela: nada na frente, e toda janela é deste processo */
HWND GetForegroundWindow(void) { return 0; }
BOOL SetForegroundWindow(HWND h) { return h != 0; }
HWND GetAncestor(HWND h, unsigned flags) { return h; }
unsigned GetWindowThreadProcessId(HWND h, unsigned *pid)
{
    if (pid) *pid = h ? (unsigned)getpid() : 0;
    return h ? (unsigned)gettid() : 0;
}

/* sem gerenciador de janelas que arraste: não há captura a soltar nem mensagem a tratar */
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND h, int msg, intptr_t w, intptr_t l) { return 0; }
