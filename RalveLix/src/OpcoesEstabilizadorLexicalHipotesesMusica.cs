namespace RalveLix;

// Opções próprias da regra de estabilidade.
public sealed class OpcoesEstabilizadorLexicalHipotesesMusica
{
    /// <summary>
    /// Default of two means a single hypothesis is never emitted on its own under the default
    /// settings.
    /// </summary>
    public int QuantidadeMinimaHipotesesParaEmitir { get; init; } = 2;

    // Início aceito dentro de quatro segundos da hipótese emitida.
    public TimeSpan? IntervaloMaximoEntreIniciosAudio { get; init; } =
        TimeSpan.FromSeconds(4);
}
