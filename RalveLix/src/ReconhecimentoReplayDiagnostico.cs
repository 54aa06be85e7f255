using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveLix;

/// <summary>Evento IA de um replay de reconhecimento de música, preservando o texto bruto sem interpretar a atribuição.</summary>
public sealed record ReconhecimentoReplayDiagnosticoMusica(
    int NumeroLinhaEvento,
    long? Ordem,
    TimeSpan Inicio,
    long? Sequencia,
    string? Motor,
    string? FonteAudio,
    string? TextoBruto,
    string? TextoNormalizado,
    TimeSpan Latencia,
    int? IndiceMusica,
    int? IndiceSlide,
    double? Confianca,
    double? ScoreLexical,
    double? MargemPrimeiroSegundo);

/// <summary>Bloco PCM contínuo validado no cabeçalho binário e no sidecar de índice do replay diagnóstico.</summary>
public sealed record BlocoAudioContinuoReplayDiagnosticoMusica(
    int NumeroLinhaIndice,
    long Ordem,
    DateTimeOffset? InstanteUtc,
    TimeSpan Inicio,
    long OffsetDadosBytes,
    int QuantidadeBytes,
    TimeSpan Duracao,
    FormatoAudioDiagnostico Formato);
