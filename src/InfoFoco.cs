/*
 * The description of the focused field. MonitorFoco fills it from UI Automation, App writes the
 * name of the rule that matched it, the rules match on it and the bar shows its name.
 */
namespace TecladoSollabex;

public class InfoFoco
{
    public string Processo { get; set; }
    public string Nome { get; set; }
    public string CampoId { get; set; }
    public string CampoClasse { get; set; }
    /// <summary>
    /// The element's runtime id, which tells one field from another while it lives.
    /// </summary>
    public string Chave { get; set; }
    public bool Editavel { get; set; }
    /// <summary>
    /// Classes from the window down to the field, joined by " > ".
    /// </summary>
    public string Caminho { get; set; }
    public string JanelaClasse { get; set; }
    public string JanelaTitulo { get; set; }
    // Posição do campo dentro da janela, a 96 DPI; vazia quando não se pôde medir.
    public int? X { get; set; }
    public int? Y { get; set; }
    public string RegraNome { get; set; }
}
