/*
 * Declares the shared types: an immutable result value, an options class of init-only thresholds
 * with defaults, and an enum of reason codes stored in the result.
 */
#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;

namespace RalveLix
{
    /// <summary>
    /// As a readonly record struct, results compare by value across all seven fields and are copied
    /// on assignment.
    /// </summary>
    public readonly record struct ResultadoRefinamentoPausaVocalMusica(
        bool EvidenciaVocal,
        bool PausaAcustica,
        double ConfiancaQueda,
        double QuedaRmsDb,
        double QuedaBandaVocal,
        RazaoRefinamentoPausaVocalMusica Razao,
        TimeSpan CreditoPausa);

    /// <summary>
    /// All properties are init-only, so an object initializer overrides only the named settings and
    /// the rest keep these defaults.
    /// </summary>
    public sealed class OpcoesRefinadorPausasVocalMusica
    {
        public TimeSpan DuracaoMinimaReferenciaVocal { get; init; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Thresholds pair a dB value with a band value, and the strong pair exceeds the minimum
        /// pair (5 over 2.2, 0.075 over 0.032).
        /// </summary>
        public double QuedaMinimaRmsDb { get; init; } = 2.2d;
        public double QuedaMinimaBandaVocal { get; init; } = 0.032d;
        public double QuedaForteRmsDb { get; init; } = 5d;
        public double QuedaForteBandaVocal { get; init; } = 0.075d;
        public double MaximaDescidaRmsDbPorSegundo { get; init; } = 1.7d;
        public double MaximaDescidaBandaPorSegundo { get; init; } = 0.024d;
        public TimeSpan TempoRespostaSubida { get; init; } = TimeSpan.FromSeconds(1.2d);
        public double MargemContinuidadeRmsDb { get; init; } = 3d;
        public double MargemContinuidadeBandaVocal { get; init; } = 0.045d;
        public TimeSpan DuracaoConfirmacaoQuedaParcial { get; init; } = TimeSpan.FromMilliseconds(250);
        public double ToleranciaAumentoRmsNaQuedaBanda { get; init; } = 0.75d;
        public double ToleranciaAumentoBandaNaQuedaRms { get; init; } = 0.012d;
        public TimeSpan DuracaoConfirmacaoRetomada { get; init; } = TimeSpan.FromMilliseconds(400);
        public double MargemRetomadaRmsDb { get; init; } = 1.7d;
        public double MargemRetomadaBandaVocal { get; init; } = 0.026d;
        public double AumentoRetomadaRmsDb { get; init; } = 1.5d;
        public double AumentoRetomadaBandaVocal { get; init; } = 0.018d;
        public TimeSpan TempoRespostaReferenciaPausa { get; init; } = TimeSpan.FromSeconds(2.5d);
    }

    /// <summary>
    /// Members are numbered from zero, so an unset Razao defaults to SemReferencia.
    /// </summary>
    public enum RazaoRefinamentoPausaVocalMusica
    {
        SemReferencia,
        EvidenciaVocalBase,
        StemVocal,
        QuedaRelativa,
        ContinuidadeAcustica,
        RetomadaEmConfirmacao,
        RetomadaAcustica,
        PausaMantida
    }
}
