/*
 * Drives Processador with keys taken from the real Layout. Keys are found by their Base label, and
 * the text of the returned actions is concatenated. Actions sent as virtual keys have null Texto,
 * which string.Concat treats as empty. Tests that need Vk or modifier flags read the Acao itself.
 */
using System.Collections.Generic;
using System.Linq;
using TecladoSollabex;
using Xunit;

public class ProcessadorTestes
{
    static readonly List<List<Tecla>> Principal = Layout.Principal();
    /// <summary>
    /// Returns the first key with that Base in the main block, so "Shift" finds the left one and
    /// "⌫" never reaches the number pad's copy.
    /// </summary>
    static Tecla Tecla(string rotulo) => Principal.SelectMany(f => f).First(t => t.Base == rotulo);
    static Tecla DoNumerico(string rotulo) => Layout.Numerico().First(t => t.Base == rotulo);

    // Digita as teclas pelo processador e junta o texto que sairia.
    static string Digitar(Processador p, params string[] rotulos) =>
        string.Concat(rotulos.SelectMany(r => p.Pressionar(Tecla(r), false)).Select(a => a.Texto));

    [Fact]
    public void DigitaUmaPalavraComAcentoETeclasDoLayout()
    {
        var p = new Processador();
        int mudancas = 0;
        p.Mudou += () => mudancas++;
        // Shift latches for "v" only. Shift then "~" arms the shifted accent "^", which composes
        // with "e" into "ê".
        Assert.Equal("Você", Digitar(p, "Shift", "v", "o", "c", "Shift", "~", "e"));
        Assert.True(mudancas > 0);
        Assert.Equal(5, Principal.Count);
        Assert.Equal(14, Layout.Funcoes().Count);
    }

    [Fact]
    public void CaixaSegueShiftECapsESinaisSeguemShift()
    {
        var p = new Processador();
        Assert.Equal("Aa", Digitar(p, "Shift", "a", "a"));
        p.Pressionar(Tecla("Caps"), false);
        // With Caps on, a letter is upper case when exactly one of Shift and Caps is on. So "ç"
        // gives "Ç", Shift+"ç" gives "ç", and the ç key's shifted form is its upper case.
        Assert.Equal("ÇçA", Digitar(p, "ç", "Shift", "ç", "a"));
        // Digits and signs ignore Caps and follow Shift only.
        Assert.Equal("1@", Digitar(p, "1", "Shift", "2"));
        Assert.Equal("A", p.Rotulo(Tecla("a"), false));
        Assert.Null(p.Secundario(Tecla("a"), false));
        Assert.Equal("@", p.Secundario(Tecla("2"), false));
        Assert.Equal("CAPS", p.Status());
        p.Pressionar(Tecla("Shift"), false);
        Assert.Equal("CAPS + SHIFT", p.Status());
        Assert.Equal("@", p.Rotulo(Tecla("2"), false));
        Assert.Equal("2", p.Secundario(Tecla("2"), false));
        Assert.True(p.Ativa(Tecla("Shift")));
    }

    [Fact]
    public void TeclaMortaCompoeOuDigitaOsDois()
    {
        var p = new Processador();
        Assert.Equal("á", Digitar(p, "´", "a"));
        p.Pressionar(Tecla("´"), false);
        Assert.Equal("ACENTO ´", p.Status());
        Assert.True(p.Ativa(Tecla("´")));
        // No single character for ´ plus b exists, so both characters are typed and the accent is
        // cleared.
        Assert.Equal("´b", Digitar(p, "b"));
        Assert.Equal("ê", Digitar(p, "Shift", "~", "e"));
        Assert.Equal("~", Digitar(p, "~", "Espaço"));
        // A second dead key types both accents and leaves none pending.
        Assert.Equal("´~", Digitar(p, "´", "~"));
        p.Pressionar(Tecla("´"), false);
        // Any non-character key such as Enter drops a pending accent and is sent as its virtual
        // key.
        var enter = p.Pressionar(Tecla("Enter"), false);
        Assert.Equal(0x0D, enter.Single().Vk);
        Assert.Null(p.Morta);
    }

    [Fact]
    public void ModificadoresEnviamTeclaVirtualESoltamDepoisDeUmaTecla()
    {
        var p = new Processador();
        p.Pressionar(Tecla("Ctrl"), false);
        // With Ctrl on, "c" goes as virtual key 'C' with no text, and Ctrl is released after that
        // single key.
        var copiar = p.Pressionar(Tecla("c"), false).Single();
        Assert.Equal(('C', true, false, null), ((char)copiar.Vk, copiar.Ctrl, copiar.Alt, copiar.Texto));
        Assert.False(p.Ctrl);

        p.Pressionar(Tecla("Shift"), false);
        var tab = p.Pressionar(Tecla("Tab"), false).Single();
        Assert.True(tab.Shift);
        Assert.False(p.Shift);
        Assert.Equal("a", Digitar(p, "a"));

        // Sem tecla virtual, o sinal vai como texto mesmo com Ctrl.
        p.Pressionar(Tecla("Ctrl"), false);
        // ";" has Vk 0, so it goes as text even with Ctrl on, and Ctrl is still released.
        Assert.Equal(";", Digitar(p, ";"));

        // Apertar de novo solta o modificador.
        p.Pressionar(Tecla("Alt"), false);
        p.Pressionar(Tecla("Alt"), false);
        Assert.Equal("", p.Status());
    }

    [Fact]
    public void NumericoIgnoraShiftECapsEFnTrocaAsSetas()
    {
        var p = new Processador();
        p.Pressionar(Tecla("Caps"), false);
        p.Pressionar(Tecla("Shift"), false);
        // Number pad keys ignore Caps and Shift, yet the press still releases Shift.
        Assert.Equal("7", p.Pressionar(DoNumerico("7"), true).Single().Texto);
        Assert.Equal("7", p.Rotulo(DoNumerico("7"), true));
        Assert.False(p.Shift);

        var seta = Tecla("←");
        // With Fn off the arrow sends VK_LEFT and its small label shows "Home". After Fn it sends
        // the extended VK_HOME and the labels swap. Fn stays on after the key, unlike Shift, Ctrl
        // and Alt.
        Assert.Equal(0x25, p.Pressionar(seta, false).Single().Vk);
        Assert.Equal("Home", p.Secundario(seta, false));
        p.Pressionar(Tecla("Fn"), false);
        var home = p.Pressionar(seta, false).Single();
        Assert.Equal((0x24, true), (home.Vk, home.Estendida));
        Assert.Equal(("Home", "←"), (p.Rotulo(seta, false), p.Secundario(seta, false)));
        Assert.True(p.Fn);
    }
}
