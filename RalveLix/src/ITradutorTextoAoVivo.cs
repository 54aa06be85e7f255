namespace RalveLix;

/// <summary>
/// Translates one live caption text; the output stage disposes it when the session ends.
/// </summary>
internal interface ITradutorTextoAoVivo : IAsyncDisposable
{
    /// <summary>
    /// Translates <paramref name="texto"/> between the codes of CatalogoModosTraducaoAoVivo ("pt", "en").
    /// </summary>
    Task<string> TraduzirAsync(
        string texto,
        string idiomaOrigem,
        string idiomaDestino,
        CancellationToken cancellationToken);
}
