namespace RalveLix;

/// <summary>
/// Result of one separation measurement: whether it was slow, how many slow ones came in a row
/// and whether that run is long enough to switch the session to the original mix.
/// </summary>
internal readonly record struct ResultadoDesempenhoSeparacaoVocal(
    bool MedicaoLenta,
    int MedicoesLentasConsecutivas,
    int MedicoesNecessariasParaFallback,
    bool DeveAtivarFallback);

/// <summary>
/// Counts consecutive slow separations. A window is slow when its real-time factor is above the
/// limit or not finite; one fast window clears the count, so a single warm-up spike never
/// triggers the fallback. Example with limit 0.85 and 2 needed: 0.9 then 1.1 gives fallback,
/// 0.9 then 0.5 then 0.9 does not.
/// </summary>
internal sealed class AvaliadorDesempenhoSeparacaoVocal
{
    private readonly double limiteFatorTempoReal;
    private readonly int medicoesLentasParaFallback;
    private int medicoesLentasConsecutivas;

    internal AvaliadorDesempenhoSeparacaoVocal(double limiteFatorTempoReal, int medicoesLentasParaFallback = 2)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limiteFatorTempoReal);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(medicoesLentasParaFallback);
        this.limiteFatorTempoReal = limiteFatorTempoReal;
        this.medicoesLentasParaFallback = medicoesLentasParaFallback;
    }

    internal ResultadoDesempenhoSeparacaoVocal Observar(double fatorTempoReal)
    {
        var lenta = !double.IsFinite(fatorTempoReal) || fatorTempoReal > limiteFatorTempoReal;
        medicoesLentasConsecutivas = lenta ? medicoesLentasConsecutivas + 1 : 0;
        return new ResultadoDesempenhoSeparacaoVocal(
            lenta,
            medicoesLentasConsecutivas,
            medicoesLentasParaFallback,
            medicoesLentasConsecutivas >= medicoesLentasParaFallback);
    }

    /// <summary>Starts a new session with no slow measurement counted.</summary>
    internal void Resetar() => medicoesLentasConsecutivas = 0;
}
