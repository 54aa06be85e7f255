/*
 * Holds runtime limits for the Qwen3 recognizer as init-only properties with defaults. Validar
 * rejects any value outside its allowed range with ArgumentOutOfRangeException, checking each
 * limit on its own.
 */
namespace RalveLix;

/// <summary>
/// Parâmetros de runtime que preservam o mesmo modelo selecionado pelo usuário.
/// </summary>
internal sealed class OpcoesMotorQwen3Asr
{
    internal void Validar()
    {
        // The comparison is ordinal, so only these exact spellings pass; "portuguese" fails.
        if (!string.Equals(Idioma, "Portuguese", StringComparison.Ordinal) &&
            !string.Equals(Idioma, "English", StringComparison.Ordinal))
        {
            throw new ArgumentOutOfRangeException(
                nameof(Idioma),
                "O idioma do Qwen deve ser Portuguese ou English.");
        }

        if (NumeroThreads is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(
                nameof(NumeroThreads),
                "O numero de threads deve estar entre 1 e 32.");
        }

        if (MaximoTotalTokens is < 128 or > 512)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximoTotalTokens),
                "O limite total deve estar entre 128 e 512 tokens.");
        }

        if (MaximoNovosTokens is < 16 or > 512)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximoNovosTokens),
                "O limite de saida deve estar entre 16 e 512 tokens.");
        }

        if (MaximoTermosPreferenciais is < 0 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximoTermosPreferenciais));
        }

        if (MaximoCaracteresTermosPreferenciais is < 0 or > 16_000)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximoCaracteresTermosPreferenciais));
        }
    }

    /// <summary>
    /// Half the processor count, clamped to 2–6: 16 processors give 8, then 6; 2 processors give 1,
    /// then 2. The default therefore always passes Validar's 1–32 range.
    /// </summary>
    internal int NumeroThreads { get; init; } =
        Math.Clamp(Environment.ProcessorCount / 2, 2, 6);
    internal string Idioma { get; init; } = "Portuguese";

    internal int MaximoTotalTokens { get; init; } = 512;
    /// <summary>
    /// The default of 32 lies inside the 16–512 range that Validar enforces.
    /// </summary>
    internal int MaximoNovosTokens { get; init; } = MaximoNovosTokensPadrao;
    internal int MaximoTermosPreferenciais { get; init; } = 48;
    internal int MaximoCaracteresTermosPreferenciais { get; init; } = 2000;

    /// <summary>
    /// Máximo padrão de tokens emitidos por cada transcrição.
    /// </summary>
    internal const int MaximoNovosTokensPadrao = 32;
}
