/*
 * Keeps the keyboard's state (Shift, Ctrl and Alt latched for the next key, Caps and Fn toggled,
 * the pending dead accent) and turns each press into the actions that EnvioTeclas sends. It also
 * tells JanelaTeclado what each key shows now. Mudou is raised after a press that changed the
 * state, so the keys are repainted.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TecladoSollabex;

public class Processador
{
    public event Action Mudou;

    /// <summary>
    /// The pending dead accent, null when none.
    /// </summary>
    public string Morta { get; set; }
    public bool Shift { get; set; }
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    // Caps e Fn ficam ligados mesmo com o teclado oculto, como o Caps Lock físico.
    public bool Caps { get; set; }
    public bool Fn { get; set; }

    // Acento combinante de cada tecla morta, para compor com String.Normalize.
    static readonly Dictionary<string, string> Combinantes = new Dictionary<string, string>
    {
        ["´"] = "\u0301", ["`"] = "\u0300", ["~"] = "\u0303", ["^"] = "\u0302"
    };

    public List<Acao> Pressionar(Tecla t, bool numerico)
    {
        // Status descreve todo o estado, então basta compará-lo para saber se mudou.
        string antes = Status();
        var acoes = new List<Acao>();
        switch (t.Tipo)
        {
            case TipoTecla.Shift: Shift = !Shift; break;
            case TipoTecla.Ctrl: Ctrl = !Ctrl; break;
            case TipoTecla.Alt: Alt = !Alt; break;
            case TipoTecla.CapsLock: Caps = !Caps; break;
            case TipoTecla.Fn: Fn = !Fn; break;
            case TipoTecla.Morta:
                string acento = Texto(t, numerico);
                // Uma segunda tecla morta digita os dois acentos.
                if (Morta != null) acoes.Add(new Acao { Texto = Morta + acento });
                Morta = Morta == null ? acento : null;
                Soltar();
                break;
            case TipoTecla.Caractere:
                if ((Ctrl || Alt) && t.Vk != 0)
                {
                    Morta = null;
                    acoes.Add(Virtual(t.Vk, t.Estendida));
                }
                else acoes.Add(new Acao { Texto = Compor(Texto(t, numerico)) });
                Soltar();
                break;
            case TipoTecla.Espaco when Morta != null:
                // Espaço depois da tecla morta digita só o acento.
                acoes.Add(new Acao { Texto = Morta });
                Morta = null;
                Soltar();
                break;
            default:
                Morta = null;
                acoes.Add(Virtual(Fn && t.VkFn != 0 ? t.VkFn : t.Vk, t.Estendida));
                Soltar();
                break;
        }
        if (Status() != antes) Mudou?.Invoke();
        return acoes;
    }

    // O rótulo central: o que a tecla digitaria agora.
    public string Rotulo(Tecla t, bool numerico)
    {
        if (t.Tipo == TipoTecla.Caractere || t.Tipo == TipoTecla.Morta) return Texto(t, numerico);
        return Fn && t.RotuloFn != null ? t.RotuloFn : t.Base;
    }

    // O rótulo pequeno: o que o outro estado do Shift, ou do Fn, daria; null para ocultá-lo.
    public string Secundario(Tecla t, bool numerico)
    {
        if (t.RotuloFn != null) return Fn ? t.Base : t.RotuloFn;
        if (numerico || t.ComShift == null || t.ComShift == t.Base || EhLetra(t)) return null;
        return Shift ? t.Base : t.ComShift;
    }

    public bool Ativa(Tecla t)
    {
        switch (t.Tipo)
        {
            case TipoTecla.Shift: return Shift;
            case TipoTecla.Ctrl: return Ctrl;
            case TipoTecla.Alt: return Alt;
            case TipoTecla.CapsLock: return Caps;
            case TipoTecla.Fn: return Fn;
            case TipoTecla.Morta: return Morta != null && (Morta == t.Base || Morta == t.ComShift);
            default: return false;
        }
    }

    // Por exemplo "CAPS + SHIFT" ou "ACENTO ´"; vazio quando nada está ligado.
    public string Status()
    {
        var partes = new List<string>();
        if (Caps) partes.Add("CAPS");
        if (Shift) partes.Add("SHIFT");
        if (Ctrl) partes.Add("CTRL");
        if (Alt) partes.Add("ALT");
        if (Fn) partes.Add("FN");
        if (Morta != null) partes.Add("ACENTO " + Morta);
        return string.Join(" + ", partes);
    }

    static bool EhLetra(Tecla t) => t.Tipo == TipoTecla.Caractere && char.IsLetter(t.Base[0]);

    // Letras ficam maiúsculas com um só entre Shift e Caps; os outros sinais seguem o Shift. As
    // teclas do numérico digitam sempre a base.
    string Texto(Tecla t, bool numerico)
    {
        if (numerico || t.ComShift == null) return t.Base;
        bool deslocada = EhLetra(t) ? Shift != Caps : Shift;
        return deslocada ? t.ComShift : t.Base;
    }

    // Junta o acento pendente ao caractere quando o Unicode tem a letra composta (´ a dá á);
    // senão digita os dois (´ b dá ´b).
    string Compor(string c)
    {
        if (Morta == null) return c;
        string composto = (c + Combinantes[Morta]).Normalize(NormalizationForm.FormC);
        string saida = composto.Length == 1 ? composto : Morta + c;
        Morta = null;
        return saida;
    }

    Acao Virtual(ushort vk, bool estendida) =>
        new Acao { Vk = vk, Estendida = estendida, Ctrl = Ctrl, Alt = Alt, Shift = Shift };

    // Shift, Ctrl e Alt valem só para a próxima tecla.
    void Soltar() => Shift = Ctrl = Alt = false;
}
