/*
 * The known profiles and their built-in rules. Configuracao normalises the profile name it reads
 * and, for a profile whose file has no rules yet, stores the rules given here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TecladoSollabex;

public static class Perfis
{
    static readonly string[] Conhecidos = { "Padrao", "Datacaixa" };

    /// <summary>
    /// Case, accents and surrounding blanks are ignored, so " Padrão " gives "Padrao"; null, empty
    /// or unknown names give "Padrao".
    /// </summary>
    public static string Normalizar(string perfil)
    {
        string semAcentos = new string((perfil ?? "").Trim().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return Conhecidos.FirstOrDefault(p => string.Equals(p, semAcentos, StringComparison.OrdinalIgnoreCase))
            ?? "Padrao";
    }

    /// <summary>
    /// A new list each call, since Configuracao keeps it and the user may edit it.
    /// </summary>
    public static List<Regra> RegrasDoPerfil(string perfil)
    {
        var regras = new List<Regra>();
        // O Datacaixa só abre os campos num novo toque, não quando o foco chega.
        if (Normalizar(perfil) == "Datacaixa")
            regras.Add(new Regra { Nome = "Datacaixa", Processo = "Datacaixa", AbrirNoSegundoToque = true });
        return regras;
    }
}
