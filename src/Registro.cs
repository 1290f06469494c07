/*
 * Appends timestamped lines to log.txt beside the executable. A lock serialises callers from the
 * UI thread, worker tasks and the hook.
 */
using System;
using System.IO;

namespace TecladoSollabex;

public static class Registro
{
    static readonly object trava = new();

    public static void Erro(string onde, Exception ex) => Escrever($"ERRO {onde}: {ex}");

    public static void Escrever(string texto)
    {
        // Any failure is swallowed so logging never throws to its caller.
        try
        {
            lock (trava)
            {
                string caminho = Path.Combine(AppContext.BaseDirectory, "log.txt");
                // Beyond 1,000,000 bytes the file is deleted and the log starts over.
                if (File.Exists(caminho) && new FileInfo(caminho).Length > 1_000_000) File.Delete(caminho);
                File.AppendAllText(caminho, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
