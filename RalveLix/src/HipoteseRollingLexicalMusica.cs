/*
 * Immutable records that carry timed text hypotheses with a language, the per-token evidence
 * collected across those hypotheses, and the tokens considered stable.
 */
namespace RalveLix;

public sealed record HipoteseRollingLexicalMusica(
    long Id,
    DateTimeOffset RecebidaEm,
    TimeSpan InicioAudio,
    TimeSpan FimAudio,
    string Texto,
    string Idioma);

/// <summary>
/// Points a token back to the HipoteseId, reception time, audio span and token position it came
/// from, matching fields of HipoteseRollingLexicalMusica.
/// </summary>
public sealed record FonteEvidenciaTokenLexicalMusica(
    long HipoteseId,
    DateTimeOffset RecebidaEm,
    TimeSpan InicioAudio,
    TimeSpan FimAudio,
    int IndiceToken);

public sealed record EvidenciaTokenLexicalMusica(
    string Texto,
    string Normalizado,
    int IndiceNaHipoteseAtual,
    int Confirmacoes,
    bool Aceito,
    IReadOnlyList<FonteEvidenciaTokenLexicalMusica> Fontes);

public sealed record TokenLexicalEstabilizadoMusica(
    string Texto,
    string Normalizado,
    int IndiceNaHipoteseAtual,
    int Confirmacoes,
    IReadOnlyList<long> HipotesesQueConfirmaram);
