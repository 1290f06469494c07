/*
 * One thing for EnvioTeclas to send: text as Unicode when Texto is set, otherwise the virtual key
 * Vk wrapped in the modifiers that are on.
 */
namespace TecladoSollabex;

public class Acao
{
    public string Texto { get; set; }
    public ushort Vk { get; set; }
    public bool Estendida { get; set; }
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
}
