/*
 * The Brazilian ABNT2 layout: the function row, the five rows of the main block and the number
 * pad with its places in a 4 x 5 grid. Character keys are written as "base shifted" pairs; a
 * single letter's shifted form is its upper case.
 */
using System.Collections.Generic;
using System.Linq;

namespace TecladoSollabex;

/// <summary>
/// Each of Funcoes, Principal and Numerico builds new lists and new Tecla objects on every call, so
/// a caller that changes a key (as Na does) never affects another caller's copy.
/// </summary>
public static class Layout
{
    // Valores de WinUser.h.
    const ushort VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_SPACE = 0x20;
    const ushort VK_PRIOR = 0x21, VK_NEXT = 0x22, VK_END = 0x23, VK_HOME = 0x24;
    const ushort VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28, VK_DELETE = 0x2E, VK_F1 = 0x70;

    /// <summary>
    /// Returns 14 keys: Esc, then F1 to F12 found by adding i to VK_F1 (i = 11 gives 0x7B for F12),
    /// then Del.
    /// </summary>
    public static List<Tecla> Funcoes()
    {
        var fileira = new List<Tecla> { Comando(TipoTecla.Especial, "Esc", VK_ESCAPE) };
        for (int i = 0; i < 12; i++)
            fileira.Add(Comando(TipoTecla.Especial, "F" + (i + 1), (ushort)(VK_F1 + i)));
        var del = Comando(TipoTecla.Especial, "Del", VK_DELETE);
        // Processador.Virtual copies Estendida into the Acao, which is how Del travels as an
        // extended key.
        del.Estendida = true;
        fileira.Add(del);
        return fileira;
    }

    /// <summary>
    /// Peso is the key's star width in its row, so Backspace (2) and Espaço (6) take that many
    /// times the width of a plain key.
    /// </summary>
    public static List<List<Tecla>> Principal()
    {
        var fileira1 = Caracteres("'\" 1! 2@ 3# 4$ 5% 6¨ 7& 8* 9( 0) -_ =+");
        fileira1.Add(Comando(TipoTecla.Backspace, "⌫", VK_BACK, 2, repetir: true));

        var fileira2 = new List<Tecla> { Comando(TipoTecla.Tab, "Tab", VK_TAB, 1.5) };
        fileira2.AddRange(Caracteres("q w e r t y u i o p"));
        fileira2.Add(Morta("´", "`"));
        fileira2.AddRange(Caracteres("[{"));

        // Caps, Shift, Ctrl, Alt and Fn carry Vk 0 because Processador only toggles its state for
        // them and never sends them as virtual keys.
        var fileira3 = new List<Tecla> { Comando(TipoTecla.CapsLock, "Caps", 0, 1.75) };
        fileira3.AddRange(Caracteres("a s d f g h j k l ç"));
        fileira3.Add(Morta("~", "^"));
        fileira3.AddRange(Caracteres("]}"));
        fileira3.Add(Comando(TipoTecla.Enter, "Enter", VK_RETURN, 2.25));

        var fileira4 = new List<Tecla> { Comando(TipoTecla.Shift, "Shift", 0, 1.25) };
        // The C# literal "\\|" is the two characters \ and |, so this pair gives base \ and
        // shifted |.
        fileira4.AddRange(Caracteres("\\| z x c v b n m ,< .> ;: /?"));
        fileira4.Add(Comando(TipoTecla.Shift, "Shift", 0, 2.75));

        var fileira5 = new List<Tecla>
        {
            Comando(TipoTecla.Ctrl, "Ctrl", 0, 1.5),
            Comando(TipoTecla.Fn, "Fn", 0, 1.25),
            Comando(TipoTecla.Alt, "Alt", 0, 1.25),
            Comando(TipoTecla.Espaco, "Espaço", VK_SPACE, 6, repetir: true),
            // Com o Fn, as setas viram Home, PgUp, PgDn e End.
            Seta("←", VK_LEFT, "Home", VK_HOME),
            Seta("↑", VK_UP, "PgUp", VK_PRIOR),
            Seta("↓", VK_DOWN, "PgDn", VK_NEXT),
            Seta("→", VK_RIGHT, "End", VK_END)
        };
        return new List<List<Tecla>> { fileira1, fileira2, fileira3, fileira4, fileira5 };
    }

    /// <summary>
    /// Na places each key in the 4 x 5 grid by column and row. Here "+" and Enter span two rows and
    /// "0" spans two columns. These keys get no ComShift from Caractere, so Processador always
    /// types their Base.
    /// </summary>
    public static List<Tecla> Numerico() => new List<Tecla>
    {
        Na(Comando(TipoTecla.Backspace, "⌫", VK_BACK, repetir: true), 0, 0),
        Na(Caractere("/"), 1, 0), Na(Caractere("*"), 2, 0), Na(Caractere("-"), 3, 0),
        Na(Caractere("7"), 0, 1), Na(Caractere("8"), 1, 1), Na(Caractere("9"), 2, 1),
        Na(Caractere("+"), 3, 1, rowSpan: 2),
        Na(Caractere("4"), 0, 2), Na(Caractere("5"), 1, 2), Na(Caractere("6"), 2, 2),
        Na(Caractere("1"), 0, 3), Na(Caractere("2"), 1, 3), Na(Caractere("3"), 2, 3),
        Na(Comando(TipoTecla.Enter, "Enter", VK_RETURN), 3, 3, rowSpan: 2),
        Na(Caractere("0"), 0, 4, colSpan: 2), Na(Caractere(","), 2, 4)
    };

    // "1! q" dá [1 !] e [q Q].
    static List<Tecla> Caracteres(string pares) => pares.Split(' ').Select(p =>
    {
        // The first character is the base and the rest is the shifted form: "1!" gives Base "1"
        // and ComShift "!", while "q" has no rest and gets "Q".
        string b = p.Substring(0, 1);
        var t = Caractere(b);
        t.ComShift = p.Length > 1 ? p.Substring(1) : b.ToUpperInvariant();
        return t;
    }).ToList();

    // Letras e dígitos levam a tecla virtual (o código ASCII maiúsculo); os demais, nenhuma.
    static Tecla Caractere(string b)
    {
        // "a" becomes 'A', which is ASCII and a letter, so Vk is 0x41. "ç" becomes 'Ç', at or
        // above 128, so Vk is 0. "/" is not a letter or digit, so Vk is 0. A key with Vk 0 can
        // only be typed as text.
        char c = char.ToUpperInvariant(b[0]);
        bool ascii = c < 128 && char.IsLetterOrDigit(c);
        return new Tecla { Tipo = TipoTecla.Caractere, Base = b, Vk = ascii ? c : (ushort)0 };
    }

    static Tecla Morta(string b, string comShift) =>
        new Tecla { Tipo = TipoTecla.Morta, Base = b, ComShift = comShift };

    static Tecla Comando(TipoTecla tipo, string rotulo, ushort vk, double peso = 1, bool repetir = false) =>
        new Tecla { Tipo = tipo, Base = rotulo, Vk = vk, Peso = peso, Repetir = repetir };

    /// <summary>
    /// Arrows are extended, repeat while held, and with Fn on Processador sends VkFn and shows
    /// RotuloFn instead.
    /// </summary>
    static Tecla Seta(string rotulo, ushort vk, string rotuloFn, ushort vkFn) => new Tecla
    {
        Tipo = TipoTecla.Especial, Base = rotulo, Vk = vk, Estendida = true,
        RotuloFn = rotuloFn, VkFn = vkFn, Repetir = true
    };

    /// <summary>
    /// Na changes the given Tecla in place and returns that same object, so it can wrap the factory
    /// calls inline.
    /// </summary>
    static Tecla Na(Tecla t, int coluna, int linha, int colSpan = 1, int rowSpan = 1)
    {
        t.Coluna = coluna;
        t.Linha = linha;
        t.ColSpan = colSpan;
        t.RowSpan = rowSpan;
        return t;
    }
}
