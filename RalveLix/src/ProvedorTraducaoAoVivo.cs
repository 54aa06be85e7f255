/*
 * Holds a fixed list of live-translation provider descriptors, positioned to match the enum
 * values, and resolves an enum value, a list index or a settings key to one descriptor.
 * Out-of-range, blank or unknown input falls back to the Microsoft descriptor. The list order and
 * the enum order must stay in step.
 */
namespace RalveLix;

internal sealed record DescritorProvedorTraducaoAoVivo(
    ProvedorTraducaoAoVivo Provedor,
    string ChaveConfiguracao,
    string NomeExibicao,
    bool EhLocal,
    bool RequerInternet,
    bool RequerInternetParaInstalacao,
    bool RequerCredenciaisMicrosoft,
    bool RequerModeloLocal);

internal static class CatalogoProvedoresTraducaoAoVivo
{
    /// <summary>
    /// Microsoft must stay at position 0 and M2M100Local at position 1, because Obter indexes this
    /// list by the enum's integer value.
    /// </summary>
    private static readonly IReadOnlyList<DescritorProvedorTraducaoAoVivo> provedores =
    [
        new(
            ProvedorTraducaoAoVivo.Microsoft,
            "Microsoft",
            "Microsoft Translator (online)",
            EhLocal: false,
            RequerInternet: true,
            RequerInternetParaInstalacao: false,
            RequerCredenciaisMicrosoft: true,
            RequerModeloLocal: false),
        new(
            ProvedorTraducaoAoVivo.M2M100Local,
            "M2M100Local",
            "M2M100 418M (local)",
            EhLocal: true,
            RequerInternet: false,
            RequerInternetParaInstalacao: true,
            RequerCredenciaisMicrosoft: false,
            RequerModeloLocal: true)
    ];

    internal static ProvedorTraducaoAoVivo Padrao => ProvedorTraducaoAoVivo.Microsoft;

    internal static IReadOnlyList<DescritorProvedorTraducaoAoVivo> Provedores => provedores;

    internal static DescritorProvedorTraducaoAoVivo Obter(ProvedorTraducaoAoVivo provedor)
    {
        int indice = (int) provedor;
        // For example, (ProvedorTraducaoAoVivo)5 lies outside 0..1, so the Microsoft descriptor at
        // index 0 is returned.
        return indice >= 0 && indice < provedores.Count ? provedores[indice] : provedores[(int) Padrao];
    }

    internal static DescritorProvedorTraducaoAoVivo ObterPorIndice(int indice)
    {
        return indice < 0 || indice >= provedores.Count ? Obter(Padrao) : provedores[indice];
    }

    internal static DescritorProvedorTraducaoAoVivo ObterPorChave(string? chaveConfiguracao)
    {
        if (string.IsNullOrWhiteSpace(chaveConfiguracao))
        {
            return Obter(Padrao);
        }

        // Because of the trim and the ordinal case-insensitive comparison, " m2m100local " matches
        // the M2M100Local entry.
        string chaveNormalizada = chaveConfiguracao.Trim();
        foreach (DescritorProvedorTraducaoAoVivo descritor in provedores)
        {
            if (string.Equals(descritor.ChaveConfiguracao, chaveNormalizada, StringComparison.OrdinalIgnoreCase))
            {
                return descritor;
            }
        }

        return Obter(Padrao);
    }

    internal static int ObterIndice(ProvedorTraducaoAoVivo provedor)
    {
        // Undefined enum values map to the default's index 0, not to their own integer.
        return (int) Obter(provedor).Provedor;
    }
}

/// <summary>
/// Values index CatalogoProvedoresTraducaoAoVivo in order; names match the stored settings keys.
/// </summary>
internal enum ProvedorTraducaoAoVivo
{
    Microsoft,
    M2M100Local
}
