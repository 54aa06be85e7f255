/*
 * Immutable positional records carry a text and acoustic-language input, a filter result with the
 * accepted text, scores and per-segment diagnostics, and an output plan of text groups with flags.
 * They hold values only.
 */
using System.Collections.Generic;

namespace RalveLix;

/// <summary>
/// Record equality compares the strings, doubles and enums by value but Segmentos only by list
/// reference.
/// </summary>
internal sealed record ResultadoFiltroIdiomaTraducaoAoVivo(
    string TextoOriginal,
    string TextoAceito,
    bool DeveTraduzir,
    string IdiomaFonte,
    string IdiomaAcustico,
    ClassificacaoIdiomaAoVivo Classificacao,
    MotivoFiltroIdiomaAoVivo Motivo,
    double Confianca,
    double EvidenciaPortugues,
    double EvidenciaIngles,
    string Diagnostico,
    IReadOnlyList<DiagnosticoSegmentoIdiomaAoVivo> Segmentos) { }

internal sealed record EntradaFiltroIdiomaTraducaoAoVivo(
    string Texto,
    string IdiomaAcustico) { }

internal sealed record ContinuidadeFiltroIdiomaTraducaoAoVivo(
    bool RomperHistoricoTexto,
    bool RomperHistoricoAposBloco,
    bool DescartarSobreposicaoAudio) { }

internal sealed record GrupoTextoFiltroIdiomaTraducaoAoVivo(
    string Texto,
    bool RomperHistoricoAntes) { }

/// <summary>
/// Grupos is also compared by reference, so two plans with equal groups in separate lists are
/// unequal.
/// </summary>
internal sealed record PlanoSaidaFiltroIdiomaTraducaoAoVivo(
    IReadOnlyList<GrupoTextoFiltroIdiomaTraducaoAoVivo> Grupos,
    bool RomperHistoricoAposBloco,
    bool DescartarSobreposicaoAudio) { }

internal enum MotivoFiltroIdiomaAoVivo
{
}
