/*
 * Declares an immutable record holding one lexical stabilization result for an audio segment, and
 * the enum naming the reason recorded with it.
 */
using System;
using System.Collections.Generic;

namespace RalveLix;

/// <summary>
/// Generated record equality compares Tokens and Evidencias by list reference, not by their
/// elements.
/// </summary>
public sealed record ResultadoEstabilizacaoLexicalMusica(
    long SegmentoId,
    long HipoteseAtualId,
    DateTimeOffset RecebidaEm,
    TimeSpan InicioAudio,
    TimeSpan FimAudio,
    string Idioma,
    string TextoEstabilizado,
    IReadOnlyList<TokenLexicalEstabilizadoMusica> Tokens,
    IReadOnlyList<EvidenciaTokenLexicalMusica> Evidencias,
    MotivoEstabilizacaoLexicalMusica Motivo,
    string Detalhe,
    int HipotesesConsideradas,
    bool JanelaCompleta);

/// <summary>
/// Motivo on the record holds one of these seven values.
/// </summary>
public enum MotivoEstabilizacaoLexicalMusica
{
    AguardandoAquecimento,
    ConsensoDuranteAquecimento,
    ConsensoDoisDeTres,
    SemConsensoSuficiente,
    HipoteseAtualVazia,
    DescontinuidadeDetectada,
    ReiniciadoManualmente
}
