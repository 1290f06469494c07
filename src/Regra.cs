/*
 * A rule for one kind of field, kept in config.json. Every criterion that is set must fit the
 * focused field; an unused criterion stays null, so Configuracao leaves it out of the file.
 */
using System;

namespace TecladoSollabex;

public class Regra
{
    // Nome mostrado na barra no lugar do campo.
    public string Nome { get; set; }
    // Abre só o teclado numérico.
    public bool Numerico { get; set; }
    // Abre só num novo toque no campo que já tinha o foco (ver App.Decidir).
    public bool AbrirNoSegundoToque { get; set; }

    public string Processo { get; set; }
    public string JanelaClasse { get; set; }
    /// <summary>
    /// Fits when the window title contains it; the other texts must match whole.
    /// </summary>
    public string JanelaTitulo { get; set; }
    public string CampoId { get; set; }
    public string CampoClasse { get; set; }
    public string Caminho { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }

    /// <summary>
    /// X and Y are measured at 96 DPI and rounded, so they fit within this many pixels.
    /// </summary>
    private const int Tolerancia = 3;

    public bool Combina(InfoFoco info)
    {
        // O processo compara como em Configuracao.ProcessoAceito.
        if (Processo != null && !Configuracao.MesmoProcesso(Processo, info.Processo)) return false;
        if (JanelaTitulo != null && (info.JanelaTitulo == null
            || info.JanelaTitulo.IndexOf(JanelaTitulo, StringComparison.OrdinalIgnoreCase) < 0)) return false;
        return Igual(JanelaClasse, info.JanelaClasse) && Igual(CampoId, info.CampoId)
            && Igual(CampoClasse, info.CampoClasse) && Igual(Caminho, info.Caminho)
            && Perto(X, info.X) && Perto(Y, info.Y);
    }

    static bool Igual(string criterio, string valor) =>
        criterio == null || string.Equals(criterio, valor, StringComparison.OrdinalIgnoreCase);

    // Um campo sem posição não combina com regra que fixa uma.
    static bool Perto(int? criterio, int? valor) =>
        criterio == null || valor != null && Math.Abs(criterio.Value - valor.Value) <= Tolerancia;
}
