/*
 * Same reservation scheme as the live caption controller, applied to music blocks, plus a check of
 * Holyrics' JSON reply. Reserving yields an increasing version. An identical pending block is
 * refused, and so is a block matching the last delivery unless forcarReenvio is set. Invalidar
 * makes all earlier versions stale. Unlike the live controller there is no minimum version for
 * recording deliveries.
 */
using System.Text.Json;

namespace RalveLix;

internal readonly record struct ReservaEnvioHolyricsMusica(
    bool Aceita,
    long Versao,
    string? MotivoSupressao);

internal sealed class ControleEnvioHolyricsMusica
{
    private readonly object sincronizacao = new();
    private long versao;
    private string? assinaturaPendente;
    private string? assinaturaUltimaEntrega;

    /// <summary>
    /// forcarReenvio is required here, so every caller decides explicitly whether an already
    /// delivered block may be sent again.
    /// </summary>
    internal ReservaEnvioHolyricsMusica TentarReservar(
        string assinatura,
        bool forcarReenvio)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assinatura);

        lock (sincronizacao)
        {
            if (string.Equals(assinaturaPendente, assinatura, StringComparison.Ordinal))
            {
                return new ReservaEnvioHolyricsMusica(
                    false,
                    versao,
                    "pedido identico ja esta em andamento");
            }

            if (!forcarReenvio && assinaturaPendente is null
                && string.Equals(assinaturaUltimaEntrega, assinatura, StringComparison.Ordinal))
            {
                return new ReservaEnvioHolyricsMusica(
                    false,
                    versao,
                    "bloco ja entregue ao Holyrics");
            }

            versao++;
            assinaturaPendente = assinatura;
            return new ReservaEnvioHolyricsMusica(true, versao, null);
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
            // Any delivered completion is recorded, even one from a version made stale by
            // Invalidar(true), so that completion can set the last-delivered signature again.
            if (entregue)
                assinaturaUltimaEntrega = assinatura;

            // The pending signature is cleared only by the current version with the same
            // signature.
            if (versaoConcluida == versao
                && string.Equals(assinaturaPendente, assinatura, StringComparison.Ordinal))
            {
                assinaturaPendente = null;
            }
        }
    }

    internal long Invalidar(bool limparUltimaEntrega = false)
    {
        lock (sincronizacao)
        {
            versao++;
            assinaturaPendente = null;
            if (limparUltimaEntrega)
                assinaturaUltimaEntrega = null;
            return versao;
        }
    }

    /// <summary>
    /// True only for a JSON object whose "status" property is a string equal to "ok", ignoring
    /// case. Null, blank or malformed text returns false instead of throwing.
    /// </summary>
    internal static bool RespostaConfirmaEntrega(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var documento = JsonDocument.Parse(json);
            return documento.RootElement.ValueKind == JsonValueKind.Object
                && documento.RootElement.TryGetProperty("status", out var status)
                && status.ValueKind == JsonValueKind.String
                && string.Equals(
                    status.GetString(),
                    "ok",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
