/*
 * One key of the layout: what JanelaTeclado needs to draw it and what Processador needs to turn a
 * press into actions.
 */
namespace TecladoSollabex;

public enum TipoTecla
{
    Caractere,
    // Acento que espera a próxima letra.
    Morta,
    Enter,
    Backspace,
    Tab,
    Espaco,
    CapsLock,
    Shift,
    Ctrl,
    Alt,
    Fn,
    // Demais teclas, enviadas pela tecla virtual: Esc, F1-F12, Del, setas.
    Especial
}

public class Tecla
{
    public TipoTecla Tipo { get; set; }
    /// <summary>
    /// The character typed without Shift, or the label of any other key.
    /// </summary>
    public string Base { get; set; }
    /// <summary>
    /// The character typed with Shift; for a letter, its upper case.
    /// </summary>
    public string ComShift { get; set; }
    /// <summary>
    /// The virtual key, 0 for a character that only goes as text.
    /// </summary>
    public ushort Vk { get; set; }
    public bool Estendida { get; set; }
    // Alternativa enquanto o Fn está ligado.
    public string RotuloFn { get; set; }
    public ushort VkFn { get; set; }

    /// <summary>
    /// Star width in its row.
    /// </summary>
    public double Peso { get; set; } = 1;
    public bool Repetir { get; set; }

    // Lugar no teclado numérico (grade 4 x 5).
    public int Coluna { get; set; }
    public int Linha { get; set; }
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
}
