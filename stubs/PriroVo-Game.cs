// Stand-in for the game, built as PriroVo-Game.exe and PriroVo-Game-DX.exe. Appends one line to
// jogo-iniciado.log in its working directory: the file it was started as and that directory.
using System;
using System.IO;
using System.Reflection;

internal static class PriroVoGame {
    private static void Main() {
        File.AppendAllText("jogo-iniciado.log", Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + Environment.CurrentDirectory + "\n");
    }
}
