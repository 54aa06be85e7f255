/*
 * Holds streaming speech engine options with defaults, settable only at initialization. Validar
 * throws ArgumentOutOfRangeException for a thread count outside 1..32 or for an unsupported
 * language or provider.
 */
namespace RalveLix;

internal sealed class OpcoesMotorNemotronStreaming
{
    /// <summary>
    /// Half the processor count, clamped to 2..6: 16 cores give 6, and 2 cores give 2.
    /// </summary>
    internal int NumeroThreads { get; init; } =
        Math.Clamp(Environment.ProcessorCount / 2, 2, 6);

    internal string Idioma { get; init; } = "pt-BR";

    internal string Provider { get; init; } = "cpu";

    internal void Validar()
    {
        if (NumeroThreads is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(NumeroThreads));
        }

        // The comparison is ordinal, so a different casing such as "pt-br" is rejected.
        if (!string.Equals(Idioma, "pt-BR", StringComparison.Ordinal) &&
            !string.Equals(Idioma, "en-US", StringComparison.Ordinal))
        {
            throw new ArgumentOutOfRangeException(
                nameof(Idioma),
                "O comparativo Nemotron aceita pt-BR ou en-US.");
        }

        if (!string.Equals(Provider, "cpu", StringComparison.Ordinal) &&
            !string.Equals(Provider, "cuda", StringComparison.Ordinal))
        {
            throw new ArgumentOutOfRangeException(nameof(Provider));
        }
    }
}
