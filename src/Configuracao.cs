/*
 * Holds the user settings, read from and written to config.json beside the executable with
 * JavaScriptSerializer. Carregar deserializes the file, runs Validar to repair values and apply
 * profile defaults, and rewrites the file when Validar reports a change. A missing or unreadable
 * file gives defaults that are saved at once. Saving round-trips through a dictionary tree so
 * nulls can be dropped, then a small indenter lays the text out. RegraPara and ProcessoAceito are
 * the queries the rest of the program makes for each focused field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TecladoSollabex;

public class Configuracao
{
    public string Perfil { get; set; } = "Padrao";
    public List<Regra> Regras { get; set; } = new();
    /// <summary>
    /// Validar resets anything outside 20 to 60 back to 39.
    /// </summary>
    public double AlturaPercentual { get; set; } = 39;
    public string CorDestaque { get; set; } = "#1666BE";
    public bool MostrarNumerico { get; set; } = true;
    public bool AberturaAutomatica { get; set; } = true;
    public bool OcultarAutomaticamente { get; set; } = true;
    public bool DetectarPorCursor { get; set; } = true;
    /// <summary>
    /// When true, a field without a matching rule always closes the keyboard.
    /// </summary>
    public bool SomenteRegras { get; set; } = false;
    /// <summary>
    /// An empty list allows every process; an entry in ProcessosIgnorados wins over this list.
    /// </summary>
    public List<string> ProcessosPermitidos { get; set; } = new();
    public List<string> ProcessosIgnorados { get; set; } = new();

    // Cola o teclado no fundo da tela, por cima da barra de tarefas.
    // O padrão depende do perfil (ver Validar).
    public bool? CobrirBarraTarefas { get; set; }

    static string Caminho => Path.Combine(AppContext.BaseDirectory, "config.json");
    static JavaScriptSerializer Json() => new JavaScriptSerializer();

    // Grava o JSON em colunas, como um arquivo editado à mão.
    static string Escrever(object o)
    {
        var ser = Json();
        // Serializing and then calling DeserializeObject turns the object into dictionaries and
        // object arrays that SemNulos can walk.
        object arvore = ser.DeserializeObject(ser.Serialize(o));
        return Recuar(ser.Serialize(SemNulos(arvore)));
    }

    // Tira os campos nulos, para não gravar null no arquivo.
    static object SemNulos(object o)
    {
        if (o is Dictionary<string, object> mapa)
        {
            var novo = new Dictionary<string, object>();
            // Null values are dropped from dictionaries at every depth; a null item inside an
            // array is kept, because only dictionaries are filtered.
            foreach (var kv in mapa)
                if (kv.Value != null) novo[kv.Key] = SemNulos(kv.Value);
            return novo;
        }
        if (o is object[] lista)
            return lista.Select(SemNulos).ToArray();
        return o;
    }

    // Recua uma string de JSON compacta em colunas, com dois espaços por nível.
    static string Recuar(string json)
    {
        // Quebra(n) is a newline followed by 2n spaces.
        string Quebra(int n) => Environment.NewLine + new string(' ', n * 2);

        var sb = new StringBuilder();
        int nivel = 0;
        bool emTexto = false, escape = false;
        // Example: {"a":[1],"b":[]} comes out as the lines {, then  "a": [, then     1, then  ],,
        // then  "b": [], and finally }.
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            // Inside a string every character is copied unchanged, and the escape flag stops a
            // quote after a backslash from ending the string.
            if (emTexto)
            {
                sb.Append(c);
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') emTexto = false;
                continue;
            }
            switch (c)
            {
                case '"':
                    emTexto = true;
                    sb.Append(c);
                    break;
                case '[':
                case '{':
                    char fecha = c == '{' ? '}' : ']';
                    // Vazio fica na mesma linha.
                    if (i + 1 < json.Length && json[i + 1] == fecha)
                    {
                        sb.Append(c).Append(fecha);
                        // Skips the closing bracket already written, so the level is not changed
                        // for an empty pair.
                        i++;
                    }
                    else sb.Append(c).Append(Quebra(++nivel));
                    break;
                case ']':
                case '}':
                    sb.Append(Quebra(--nivel)).Append(c);
                    break;
                case ',':
                    sb.Append(c).Append(Quebra(nivel));
                    break;
                case ':':
                    sb.Append(": ");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    public static Configuracao Carregar()
    {
        try
        {
            if (File.Exists(Caminho))
            {
                var c = Json().Deserialize<Configuracao>(File.ReadAllText(Caminho, Encoding.UTF8));
                if (c != null)
                {
                    // The file is rewritten only when Validar reports a change (profile name,
                    // taskbar default or filled-in rules); a reset of AlturaPercentual or
                    // CorDestaque alone does not save.
                    if (c.Validar()) c.Salvar();
                    return c;
                }
            }
        }
        catch (Exception e) { Registro.Erro("Lendo config.json", e); }
        // Reached for a missing file, a null result or any read or parse error; the defaults then
        // overwrite the file.
        var novo = new Configuracao();
        novo.Validar();
        novo.Salvar();
        return novo;
    }

    public void Salvar()
    {
        try { File.WriteAllText(Caminho, Escrever(this), new UTF8Encoding(false)); }
        catch (Exception e) { Registro.Erro("Salvando config.json", e); }
    }

    // Completa valores que faltam e descarta entradas inválidas, sem derrubar
    // o programa por causa de um arquivo mal editado.
    bool Validar()
    {
        if (AlturaPercentual < 20 || AlturaPercentual > 60) AlturaPercentual = 39;
        if (string.IsNullOrWhiteSpace(CorDestaque)) CorDestaque = "#1666BE";
        ProcessosPermitidos ??= new List<string>();
        ProcessosIgnorados ??= new List<string>();
        Regras ??= new List<Regra>();
        // Removes null entries, for example from a null inside the rules array, so RegraPara never
        // calls Combina on null.
        Regras.RemoveAll(r => r == null);

        bool mudou = false;
        string perfil = Perfis.Normalizar(Perfil);
        if (perfil != Perfil)
        {
            Perfil = perfil;
            mudou = true;
        }

        // No perfil Datacaixa o teclado não cobre a barra de tarefas; nos
        // demais, cobre.
        if (!CobrirBarraTarefas.HasValue)
        {
            CobrirBarraTarefas = Perfil != "Datacaixa";
            mudou = true;
        }

        // A non-default profile with no rules gets its built-in rules and switches to rules-only
        // mode with caret detection off; once rules exist in the file this step is skipped, so
        // hand-edited rules are kept.
        if (Perfil != "Padrao" && Regras.Count == 0)
        {
            Regras = Perfis.RegrasDoPerfil(Perfil);
            SomenteRegras = true;
            DetectarPorCursor = false;
            mudou = true;
        }
        return mudou;
    }

    // Regra específica do campo, se houver.
    public Regra RegraPara(InfoFoco info) => Regras.FirstOrDefault(r => r.Combina(info));

    public bool ProcessoAceito(string processo)
    {
        // A missing process name is accepted, so a field whose process could not be read is not
        // blocked here.
        if (string.IsNullOrEmpty(processo)) return true;
        // Entries are trimmed and stripped of any extension before a case-insensitive match, so an
        // entry like App.exe with a trailing space matches the process app.
        bool Casa(List<string> l) => l.Any(p => MesmoProcesso(p, processo));
        if (Casa(ProcessosIgnorados)) return false;
        return ProcessosPermitidos.Count == 0 || Casa(ProcessosPermitidos);
    }

    // Também usado por Regra.Combina, para o critério de processo comparar do mesmo jeito.
    internal static bool MesmoProcesso(string entrada, string processo) =>
        string.Equals(Path.GetFileNameWithoutExtension(entrada.Trim()), processo, StringComparison.OrdinalIgnoreCase);
}
