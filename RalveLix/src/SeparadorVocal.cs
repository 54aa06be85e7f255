/*
 * Records describe a vocal-separation result: the vocal audio bytes and format, processing time,
 * whether a fallback ran and which model was used, plus optional metrics from converting the stem
 * to PCM. The metrics record turns linear peak and RMS levels into dBFS values, giving null for
 * zero, negative or non-finite input, and its sample proportions fall to zero when no samples were
 * counted.
 */
using System.Diagnostics.CodeAnalysis;
using NAudio.Wave;

namespace RalveLix;

/// <summary>
/// FatorTempoReal turns 3 s of processing over 10 s of audio into 0.3, and any duration of zero or
/// below into positive infinity.
/// </summary>
internal sealed record ResultadoSeparacaoVocal(
    byte[] AudioVocal,
    WaveFormat Formato,
    TimeSpan TempoProcessamento,
    double DuracaoAudio,
    bool UsouFallback,
    string? MotivoFallback = null,
    TipoModeloSeparacaoVocal Modelo = TipoModeloSeparacaoVocal.SpleeterFp16,
    MetricasConversaoStemVocal? MetricasConversao = null)
{
    /// <summary>Fator objetivo: quantas vezes o processamento foi mais lento que o tempo real do trecho.</summary>
    public double FatorTempoReal => DuracaoAudio <= 0 ? double.PositiveInfinity : TempoProcessamento.TotalSeconds / DuracaoAudio;
}

internal sealed record MetricasConversaoStemVocal(
    long TotalAmostras,
    long AmostrasNaoFinitas,
    long AmostrasQueExcediamPcm,
    long AmostrasLimitadasSuavemente,
    double PicoAntesLinear,
    double PicoRobustoAntesLinear,
    double PicoDepoisLinear,
    double RmsAntesLinear,
    double RmsDepoisLinear,
    double GanhoHeadroomDb)
{
    public double? PicoAntesDbFs => ConverterParaDbFs(PicoAntesLinear);
    public double? PicoDepoisDbFs => ConverterParaDbFs(PicoDepoisLinear);
    public double? PicoRobustoAntesDbFs => ConverterParaDbFs(PicoRobustoAntesLinear);
    public double? RmsAntesDbFs => ConverterParaDbFs(RmsAntesLinear);
    public double? RmsDepoisDbFs => ConverterParaDbFs(RmsDepoisLinear);
    /// <summary>
    /// Only a gain below -0.001 dB counts as headroom, so a gain of zero or one within rounding of
    /// zero is not reported.
    /// </summary>
    public bool AplicouHeadroom => GanhoHeadroomDb < -0.001;
    public double ProporcaoAmostrasQueExcediamPcm => TotalAmostras > 0 ? (double)AmostrasQueExcediamPcm / TotalAmostras : 0;
    public double ProporcaoAmostrasLimitadasSuavemente => TotalAmostras > 0 ? (double)AmostrasLimitadasSuavemente / TotalAmostras : 0;

    /// <summary>
    /// A peak of 0.5 over an RMS of 0.05 gives 20·log10(10) = 20 dB.
    /// </summary>
    public double? FatorCristaAntesDb =>
        PicoAntesLinear > 0 && RmsAntesLinear > 0
            ? 20.0 * Math.Log10(PicoAntesLinear / RmsAntesLinear)
            : null;

    /// <summary>
    /// A linear 0.5 becomes about -6.02 dBFS, and 1.0 becomes 0.
    /// </summary>
    private static double? ConverterParaDbFs(double valor) =>
        double.IsFinite(valor) && valor > 0 ? 20.0 * Math.Log10(valor) : null;
}

/// <summary>
/// Names match ConfiguracaoApp.ModeloSeparacaoVocalMusica.
/// </summary>
internal enum TipoModeloSeparacaoVocal
{
    SpleeterFp16,
    UvrMdxNetVocFt
}
