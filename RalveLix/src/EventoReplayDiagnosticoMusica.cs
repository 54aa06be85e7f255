/*
 * Immutable record of one parsed diagnostic replay event line, with optional ordering and timing
 * fields and a string key-value payload.
 */
namespace RalveLix;

public sealed record EventoReplayDiagnosticoMusica(
    int NumeroLinha,
    int VersaoEsquema,
    string Tipo,
    long? Ordem,
    DateTimeOffset? InstanteUtc,
    TimeSpan? Inicio,
    long? Sequencia,
    IReadOnlyDictionary<string, string> Dados);
