/*
 * Maps each Whisper model choice to its GGML type, file name, display label and settings key
 * through one fixed five-entry list. Lookups by enum value, list position or settings key always
 * return an entry. Any value outside the list, or any unmatched key, returns the Base entry.
 * Mapping an enum value to a position works only while the list order follows the enum's
 * declaration order.
 */
using System.Collections.Generic;
using Whisper.net.Ggml;

namespace RalveLix;

internal sealed record DescritorModeloWhisper(
    TipoModeloWhisper Tipo,
    string ChaveConfiguracao,
    string NomeExibicao,
    GgmlType TipoGgml,
    string NomeArquivo,
    bool RecomendadoParaTempoReal);

internal static class CatalogoModelosWhisper
{
    /// <summary>
    /// Entry order matters because Obter and ObterIndice use an enum value's integer as the
    /// position in this list, so inserting or reordering entries would remap stored types to
    /// different models.
    /// </summary>
    private static readonly IReadOnlyList<DescritorModeloWhisper> modelos = System.Array.AsReadOnly(new[]
    {
        new DescritorModeloWhisper(TipoModeloWhisper.Base, "Base", "Rapido - Base", GgmlType.Base, "ggml-base.bin", false),
        new DescritorModeloWhisper(TipoModeloWhisper.Small, "Small", "Equilibrado - Small", GgmlType.Small, "ggml-small.bin", false),
        new DescritorModeloWhisper(TipoModeloWhisper.Medium, "Medium", "Maior precisao - Medium", GgmlType.Medium, "ggml-medium.bin", false),
        new DescritorModeloWhisper(TipoModeloWhisper.LargeV3Turbo, "LargeV3Turbo", "Large v3 Turbo (recomendado)", GgmlType.LargeV3Turbo, "ggml-large-v3-turbo.bin", true),
        new DescritorModeloWhisper(TipoModeloWhisper.LargeV3, "LargeV3", "Large v3 (maior precisao)", GgmlType.LargeV3, "ggml-large-v3.bin", false)
    });

    public static TipoModeloWhisper Padrao => TipoModeloWhisper.Base;

    public static IReadOnlyList<DescritorModeloWhisper> Modelos => modelos;

    public static DescritorModeloWhisper Obter(TipoModeloWhisper tipo)
    {
        int indice = (int)tipo;
        // Example: QwenAsrGgufHibridoOuro17B casts to 5, which is not below Count 5, so the Base
        // entry is returned.
        if (indice < 0 || indice >= modelos.Count)
            return modelos[(int)Padrao];

        // A ordem do catalogo deve acompanhar o enum para manter a migracao das configuracoes simples.
        return modelos[indice];
    }

    public static DescritorModeloWhisper ObterPorIndice(int indice)
    {
        return indice < 0 || indice >= modelos.Count ? Obter(Padrao) : modelos[indice];
    }

    public static DescritorModeloWhisper ObterPorChave(string chaveConfiguracao)
    {
        if (string.IsNullOrWhiteSpace(chaveConfiguracao))
            return Obter(Padrao);

        // The key is trimmed and compared ignoring case, so " largev3 " matches the LargeV3 entry;
        // a key that matches nothing falls through to Base.
        string chaveNormalizada = chaveConfiguracao.Trim();
        foreach (DescritorModeloWhisper modelo in modelos)
        {
            if (string.Equals(modelo.ChaveConfiguracao, chaveNormalizada, System.StringComparison.OrdinalIgnoreCase))
                return modelo;
        }

        return Obter(Padrao);
    }

    public static int ObterIndice(TipoModeloWhisper tipo)
    {
        // Reads back the resolved entry's Tipo, so a type with no entry yields 0 rather than its
        // own integer value.
        return (int)Obter(tipo).Tipo;
    }
}

/// <summary>
/// The first five values index the catalog's list in order; a value with no entry there falls back to the default.
/// </summary>
internal enum TipoModeloWhisper
{
    Base,
    Small,
    Medium,
    LargeV3Turbo,
    LargeV3,
    QwenAsrGgufHibridoOuro17B
}
