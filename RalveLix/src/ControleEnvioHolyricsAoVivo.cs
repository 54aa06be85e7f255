/*
 * Deduplicates and sequences live caption sends to Holyrics. A sender reserves a caption signature
 * and receives a version. EhVersaoAtual lets it see whether a newer reservation or Invalidar has
 * superseded it, and Concluir records the outcome. An identical caption is refused while pending,
 * and also once delivered unless resending is forced. All state changes under one lock.
 */
namespace RalveLix;

internal readonly record struct ReservaEnvioHolyricsAoVivo(
    bool Aceita,
    long Versao,
    string? MotivoSupressao);

internal sealed class ControleEnvioHolyricsAoVivo
{
    private readonly object sincronizacao = new();
    private long versao;
    /// <summary>
    /// Set by Invalidar(true); deliveries completed by reservations older than this are not
    /// recorded, so a stale completion cannot restore the signature that was just cleared.
    /// </summary>
    private long versaoMinimaParaRegistrarEntrega;
    private string? assinaturaPendente;
    private string? assinaturaUltimaEntrega;

    internal ReservaEnvioHolyricsAoVivo TentarReservar(
        string assinatura,
        bool forcarReenvio = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assinatura);

        lock (sincronizacao)
        {
            if (string.Equals(assinaturaPendente, assinatura, StringComparison.Ordinal))
            {
                return new ReservaEnvioHolyricsAoVivo(
                    false,
                    versao,
                    "legenda identica ja esta em andamento");
            }

            // The last-delivered check applies only when nothing is pending; while another caption
            // is in flight, a repeat of the last delivered one is accepted.
            if (!forcarReenvio && assinaturaPendente is null
                && string.Equals(assinaturaUltimaEntrega, assinatura, StringComparison.Ordinal))
            {
                return new ReservaEnvioHolyricsAoVivo(
                    false,
                    versao,
                    "legenda ja entregue ao Holyrics");
            }

            versao++;
            assinaturaPendente = assinatura;
            return new ReservaEnvioHolyricsAoVivo(true, versao, null);
        }
    }

    internal bool EhVersaoAtual(long versaoEsperada)
    {
        lock (sincronizacao)
            return versaoEsperada == versao;
    }

    internal void Concluir(long versaoConcluida, string assinatura, bool entregue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assinatura);

        lock (sincronizacao)
        {
            if (entregue && versaoConcluida >= versaoMinimaParaRegistrarEntrega)
                assinaturaUltimaEntrega = assinatura;

            // Only the reservation that set the pending signature can clear it; an older version
            // completing leaves a newer pending signature in place.
            if (versaoConcluida == versao
                && string.Equals(assinaturaPendente, assinatura, StringComparison.Ordinal))
            {
                assinaturaPendente = null;
            }
        }
    }

    /// <summary>
    /// Bumps the version so every outstanding reservation becomes stale, drops the pending
    /// signature, and optionally forgets the last delivery, returning the new version.
    /// </summary>
    internal long Invalidar(bool limparUltimaEntrega = false)
    {
        lock (sincronizacao)
        {
            versao++;
            assinaturaPendente = null;
            if (limparUltimaEntrega)
            {
                assinaturaUltimaEntrega = null;
                versaoMinimaParaRegistrarEntrega = versao;
            }
            return versao;
        }
    }
}
