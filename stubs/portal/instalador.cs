// Substituto do instalador do JeJeo: anota ao lado dele (<instalador>.rodou) que rodou e com quais
// argumentos, e sai.
using System;
using System.IO;
static class Instalador
{
    static void Main(string[] args) => File.AppendAllText(typeof(Instalador).Assembly.Location + ".rodou", string.Join(" ", args) + "\n");
}
