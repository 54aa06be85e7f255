namespace RalveLix;

/// <summary>
/// How the local translator starts its worker process: the executable, its arguments and the time
/// limits for the worker's ready line and for each translation.
/// </summary>
internal sealed class ConfiguracaoTradutorLocalSidecar
{
    internal static readonly TimeSpan TempoLimiteInicializacaoPadrao = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan TempoLimiteTraducaoPadrao = TimeSpan.FromSeconds(30);

    internal ConfiguracaoTradutorLocalSidecar(
        string caminhoExecutavel,
        IReadOnlyList<string> argumentos,
        TimeSpan? tempoLimiteInicializacao = null,
        TimeSpan? tempoLimiteTraducao = null)
    {
        if (string.IsNullOrWhiteSpace(caminhoExecutavel))
            throw new ArgumentException("O executável do tradutor local deve ser informado.", nameof(caminhoExecutavel));
        ArgumentNullException.ThrowIfNull(argumentos);

        CaminhoExecutavel = caminhoExecutavel;
        Argumentos = argumentos.ToArray();
        TempoLimiteInicializacao = tempoLimiteInicializacao ?? TempoLimiteInicializacaoPadrao;
        TempoLimiteTraducao = tempoLimiteTraducao ?? TempoLimiteTraducaoPadrao;
    }

    internal string CaminhoExecutavel { get; }
    internal IReadOnlyList<string> Argumentos { get; }
    internal TimeSpan TempoLimiteInicializacao { get; }
    internal TimeSpan TempoLimiteTraducao { get; }
}
