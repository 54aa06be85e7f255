namespace RalveLix;

/// <summary>
/// Hipótese incremental produzida pelo cache causal do Nemotron streaming.
/// </summary>
/// <param name="Sequencia">Número ordinal da hipótese dentro da sessão.</param>
/// <param name="Texto">Texto acumulado até este ponto.</param>
/// <param name="Tokens">Tokens emitidos pelo decodificador.</param>
/// <param name="Timestamps">Instante relativo de cada token em segundos.</param>
/// <param name="TextoMudou">Indica se o texto difere da hipótese anterior.</param>
/// <param name="Decodificacoes">Quantidade de decodificações executadas após o bloco.</param>
/// <param name="TempoProcessamento">Tempo medido no cache causal para este bloco.</param>
/// <param name="DuracaoAudioAdicionadaSegundos">Duração do áudio aceito agora.</param>
/// <param name="DuracaoAudioTotalSegundos">Duração total aceita na sessão.</param>
internal sealed record ResultadoHipoteseNemotronStreaming(
    long Sequencia,
    string Texto,
    IReadOnlyList<string> Tokens,
    IReadOnlyList<float> Timestamps,
    bool TextoMudou,
    int Decodificacoes,
    TimeSpan TempoProcessamento,
    double DuracaoAudioAdicionadaSegundos,
    double DuracaoAudioTotalSegundos)
{
    /// <summary>
    /// Razão entre o tempo de processamento e a duração do áudio adicionado.
    /// </summary>
    internal double FatorTempoRealDoBloco
        => DuracaoAudioAdicionadaSegundos <= 0
            ? double.PositiveInfinity
            : TempoProcessamento.TotalSeconds / DuracaoAudioAdicionadaSegundos;
}
