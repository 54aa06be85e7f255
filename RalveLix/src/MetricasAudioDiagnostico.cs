namespace RalveLix;

// Medidas de nível e integridade calculadas sobre um trecho de áudio.
public sealed record MetricasAudioDiagnostico(
    long Quadros,
    long Amostras,
    double DuracaoMs,
    double RmsLinear,
    double? RmsDbFs,
    double PicoLinear,
    double? PicoDbFs,
    long AmostrasClipadas,
    double PercentualClipado,
    double OffsetDc,
    long AmostrasInvalidas,
    int BytesIgnoradosNoFim);
