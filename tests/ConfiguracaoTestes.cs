/*
 * Tests Configuracao against a real config.json beside the test assembly, and Registro against
 * log.txt in the same place. xUnit makes a new instance for each test, so the constructor and
 * Dispose delete config.json before and after every test. Because of this, every test starts with
 * no file. Parallel runs are turned off because all tests share these two files.
 */
using System;
using System.IO;
using System.Linq;
using TecladoSollabex;
using Xunit;

// config.json e log.txt ficam ao lado do assembly de testes, que todos os testes dividem.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfiguracaoTestes : IDisposable
{
    static readonly string Arquivo = Path.Combine(AppContext.BaseDirectory, "config.json");

    public ConfiguracaoTestes() => File.Delete(Arquivo);
    public void Dispose() => File.Delete(Arquivo);

    /// <summary>
    /// Lets the tests write JSON with single quotes, then turns every quote into a double quote
    /// before saving.
    /// </summary>
    static void Gravar(string json) => File.WriteAllText(Arquivo, json.Replace('\'', '"'));

    [Fact]
    public void SemArquivoGravaOPadraoEDepoisLeOQueFoiSalvo()
    {
        // With no file, Carregar returns the defaults and writes them out. The asserts check the
        // two-space indentation and that null values are left out of the file.
        var c = Configuracao.Carregar();
        Assert.Equal(("Padrao", 39.0, true, 0), (c.Perfil, c.AlturaPercentual, c.CobrirBarraTarefas, c.Regras.Count));
        string texto = File.ReadAllText(Arquivo);
        Assert.Contains(Environment.NewLine + "  \"Perfil\": \"Padrao\"," + Environment.NewLine, texto);
        Assert.DoesNotContain("null", texto);

        c.MostrarNumerico = false;
        // After a save and reload, only the criteria that were set come back; Y and CampoId stay
        // null.
        c.Regras.Add(new Regra { Nome = "Caixa", Processo = "pdv", JanelaTitulo = "Venda", X = 10, Numerico = true });
        c.Salvar();
        Assert.DoesNotContain("null", File.ReadAllText(Arquivo));
        var lida = Configuracao.Carregar();
        Assert.False(lida.MostrarNumerico);
        var r = lida.Regras.Single();
        Assert.Equal(("Caixa", "pdv", "Venda", 10, true, null, null), (r.Nome, r.Processo, r.JanelaTitulo, r.X, r.Numerico, r.Y, r.CampoId));
    }

    [Fact]
    public void ConsertaArquivoRuimSemRegravarEIgnoraArquivoIlegivel()
    {
        // Out-of-range and empty values are replaced on load: 90 becomes 39 and the empty colour
        // becomes "#1666BE". The null rule is dropped. The next assert shows the file is left
        // exactly as written.
        string ruim = "{'Perfil':'Padrao','CobrirBarraTarefas':true,'AlturaPercentual':90,'CorDestaque':'','Regras':[null,{'Nome':'a'}]}";
        Gravar(ruim);
        var c = Configuracao.Carregar();
        Assert.Equal((39.0, "#1666BE", "a"), (c.AlturaPercentual, c.CorDestaque, c.Regras.Single().Nome));
        Assert.Equal(ruim.Replace('\'', '"'), File.ReadAllText(Arquivo));

        // JSON that cannot be read gives the defaults, and this time the file is overwritten with
        // them.
        Gravar("{ isto não é json");
        c = Configuracao.Carregar();
        Assert.Equal(("Padrao", 39.0, 0), (c.Perfil, c.AlturaPercentual, c.Regras.Count));
        Assert.Contains("\"Perfil\": \"Padrao\"", File.ReadAllText(Arquivo));
    }

    [Fact]
    public void PerfilDatacaixaTrazSuasRegrasEGuardaAsDoArquivo()
    {
        // " datacaixa " is normalised to "Datacaixa". That profile gives its own settings and its
        // built-in second-touch rule, and the normalised name is written back to the file.
        Gravar("{'Perfil':' datacaixa '}");
        var c = Configuracao.Carregar();
        Assert.Equal(("Datacaixa", false, true, false), (c.Perfil, c.CobrirBarraTarefas, c.SomenteRegras, c.DetectarPorCursor));
        var r = c.Regras.Single();
        Assert.Equal(("Datacaixa", "Datacaixa", true), (r.Nome, r.Processo, r.AbrirNoSegundoToque));
        Assert.Contains("\"Perfil\": \"Datacaixa\"", File.ReadAllText(Arquivo));

        // When the file already has rules, those are kept in place of the built-in rule, and
        // SomenteRegras comes back false.
        Gravar("{'Perfil':'DATACAIXA','Regras':[{'Nome':'minha','Processo':'outro'}]}");
        c = Configuracao.Carregar();
        Assert.Equal(("minha", false), (c.Regras.Single().Nome, c.SomenteRegras));

        Gravar("{'Perfil':'Padrão','CobrirBarraTarefas':true}");
        Assert.Equal("Padrao", Configuracao.Carregar().Perfil);
        Gravar("{'Perfil':'Outro'}");
        c = Configuracao.Carregar();
        Assert.Equal(("Padrao", true, 0), (c.Perfil, c.CobrirBarraTarefas, c.Regras.Count));
    }

    [Fact]
    public void RegraParaDaAPrimeiraQueCombinaECadaCriterioRecusa()
    {
        var campo = new InfoFoco
        {
            Processo = "pdv", JanelaClasse = "TFormVenda", JanelaTitulo = "PDV - Venda 12", CampoId = "edtCodigo",
            CampoClasse = "TEdit", Caminho = "TFormVenda > TPanel", X = 100, Y = 50
        };
        var c = new Configuracao();
        // Rule "0" fails on the process. Rule "1" fits: " PDV.exe " matches "pdv", "venda" is
        // found in the title ignoring case, and X 102 and Y 48 are each 2 pixels off, within 3.
        // Rule "2" would also fit, but RegraPara returns the first match.
        var primeira = new Regra { Nome = "1", Processo = " PDV.exe ", JanelaTitulo = "venda", X = 102, Y = 48 };
        c.Regras.Add(new Regra { Nome = "0", Processo = "outro" });
        c.Regras.Add(primeira);
        c.Regras.Add(new Regra { Nome = "2" });
        Assert.Same(primeira, c.RegraPara(campo));

        // Each rule breaks one criterion. "TFormVend" is not a whole match, a leading part of
        // Caminho is not enough, and X 104 or Y 46 are 4 pixels off.
        Regra[] recusam =
        {
            new Regra { JanelaTitulo = "Estoque" },
            new Regra { JanelaClasse = "TFormVend" },
            new Regra { CampoId = "edtCodigo2" },
            new Regra { CampoClasse = "TMemo" },
            new Regra { Caminho = "TFormVenda" },
            new Regra { X = 104 },
            new Regra { Y = 46 }
        };
        Assert.All(recusam, r => Assert.False(r.Combina(campo)));
        Assert.True(new Regra { CampoClasse = "tedit", Caminho = "tformvenda > tpanel" }.Combina(campo));
        // A field with no position or no title cannot fit a rule that sets one.
        Assert.False(new Regra { X = 100 }.Combina(new InfoFoco { Processo = "pdv" }));
        Assert.False(new Regra { JanelaTitulo = "Venda" }.Combina(new InfoFoco()));
    }

    [Fact]
    public void ProcessoAceitoSegueAsListas()
    {
        // Empty lists accept any name, and an ignored entry wins over a permitted one. Once the
        // permitted list has entries, only those names pass; null is still accepted.
        var c = new Configuracao();
        Assert.True(c.ProcessoAceito("") && c.ProcessoAceito("qualquer"));
        c.ProcessosIgnorados.Add(" Bloco.EXE ");
        c.ProcessosPermitidos.Add("bloco");
        Assert.False(c.ProcessoAceito("bloco"));
        c.ProcessosPermitidos.Add("pdv.exe");
        Assert.True(c.ProcessoAceito("PDV"));
        Assert.False(c.ProcessoAceito("outro"));
        Assert.True(c.ProcessoAceito(null));
    }

    [Fact]
    public void RegistroAcrescentaLinhaComHora()
    {
        // Each line starts with a 19-character timestamp and a space, so the message begins at
        // index 20. Erro writes "ERRO", the context and the exception's text.
        string log = Path.Combine(AppContext.BaseDirectory, "log.txt");
        File.Delete(log);
        Registro.Escrever("primeira");
        Registro.Erro("Teste", new InvalidOperationException("falhou"));
        var linhas = File.ReadAllLines(log);
        Assert.Equal(2, linhas.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d primeira$", linhas[0]);
        Assert.StartsWith("ERRO Teste: System.InvalidOperationException: falhou", linhas[1].Substring(20));
    }
}
