/*
 * Catalogs the four live transcription modes, each naming a settings key, display text, source and
 * target language, and which translation path applies. Lookups go by enum value, list position or
 * stored key. Each falls back to the Portuguese no-translation default when given out-of-range or
 * unknown input. The enum's numeric values double as positions in the list.
 */
namespace RalveLix;

/// <summary>
/// In the catalog, entries whose source and target languages differ set UsaTradutorExterno, and
/// every entry leaves UsaTraducaoWhisper false.
/// </summary>
internal sealed record DescritorModoTraducaoAoVivo(
    ModoTraducaoAoVivo Modo,
    string ChaveConfiguracao,
    string NomeExibicao,
    string IdiomaOrigem,
    string IdiomaDestino,
    bool UsaTraducaoWhisper,
    bool UsaTradutorExterno);

internal static class CatalogoModosTraducaoAoVivo
{
    internal const string Portugues = "pt";
    internal const string Ingles = "en";

    /// <summary>
    /// Entry order must match the enum values, because Obter indexes this list with the cast enum;
    /// reordering either one would return the wrong descriptor.
    /// </summary>
    private static readonly IReadOnlyList<DescritorModoTraducaoAoVivo> modos =
        Array.AsReadOnly(new[]
        {
            new DescritorModoTraducaoAoVivo(
                ModoTraducaoAoVivo.SemTraducaoPortugues,
                "SemTraducaoPortugues",
                "Português (Brasil) · sem tradução",
                Portugues,
                Portugues,
                UsaTraducaoWhisper: false,
                UsaTradutorExterno: false),
            new DescritorModoTraducaoAoVivo(
                ModoTraducaoAoVivo.SemTraducaoIngles,
                "SemTraducaoIngles",
                "Inglês · sem tradução",
                Ingles,
                Ingles,
                UsaTraducaoWhisper: false,
                UsaTradutorExterno: false),
            new DescritorModoTraducaoAoVivo(
                ModoTraducaoAoVivo.PortuguesParaIngles,
                "PortuguesParaIngles",
                "Português (Brasil) para inglês",
                Portugues,
                Ingles,
                UsaTraducaoWhisper: false,
                UsaTradutorExterno: true),
            new DescritorModoTraducaoAoVivo(
                ModoTraducaoAoVivo.InglesParaPortugues,
                "InglesParaPortugues",
                "Inglês para português (Brasil)",
                Ingles,
                Portugues,
                UsaTraducaoWhisper: false,
                UsaTradutorExterno: true)
        });

    internal static ModoTraducaoAoVivo Padrao => ModoTraducaoAoVivo.SemTraducaoPortugues;

    internal static IReadOnlyList<DescritorModoTraducaoAoVivo> Modos => modos;

    internal static DescritorModoTraducaoAoVivo Obter(ModoTraducaoAoVivo modo)
    {
        var indice = (int)modo;
        // An undefined value such as (ModoTraducaoAoVivo)7 returns the default entry.
        return indice >= 0 && indice < modos.Count
            ? modos[indice]
            : modos[(int)Padrao];
    }

    internal static DescritorModoTraducaoAoVivo ObterPorIndice(int indice)
        => indice >= 0 && indice < modos.Count ? modos[indice] : Obter(Padrao);

    internal static DescritorModoTraducaoAoVivo ObterPorChave(string? chaveConfiguracao)
    {
        if (string.IsNullOrWhiteSpace(chaveConfiguracao))
        {
            return Obter(Padrao);
        }
        // The match ignores surrounding spaces and case, so " portuguesparaingles " finds the
        // Portuguese-to-English mode.
        var candidato = chaveConfiguracao.Trim();
        foreach (var modo in modos)
        {
            if (string.Equals(modo.ChaveConfiguracao, candidato, StringComparison.OrdinalIgnoreCase))
            {
                return modo;
            }
        }
        // An unrecognized key also falls back to the default.
        return Obter(Padrao);
    }

    internal static int ObterIndice(ModoTraducaoAoVivo modo)
        => (int)Obter(modo).Modo;
}

/// <summary>
/// Values index CatalogoModosTraducaoAoVivo in order; names match the stored settings keys.
/// </summary>
internal enum ModoTraducaoAoVivo
{
    SemTraducaoPortugues,
    SemTraducaoIngles,
    PortuguesParaIngles,
    InglesParaPortugues
}
