/*
 * Immutable records for live diagnostics: a block or translation diagnostic nests per-stage
 * latencies and a queue snapshot, and a queue diagnostic pairs an optional block sequence with a
 * snapshot. Init-only properties and record value equality mean instances are built with object
 * initializers and changed only through with-expressions.
 */
using System;
using System.Collections.Generic;

namespace RalveLix;

public sealed record LatenciasDiagnosticoAoVivo
{
    /// <summary>
    /// Each latency is nullable, so an unset stage stays null rather than reading as zero
    /// milliseconds.
    /// </summary>
    public double? CapturaMs { get; init; }
    public double? WhisperMs { get; init; }
    public double? FiltroMs { get; init; }
    public double? TraducaoMs { get; init; }
    public double? HolyricsMs { get; init; }
    public double? TotalMs { get; init; }
}

public sealed record EstadoFilaDiagnosticoAoVivo
{
    public int Pendentes { get; init; }
    public int Capacidade { get; init; }
    public long Descartados { get; init; }
    public string Acao { get; init; }
}

public sealed record DiagnosticoBlocoAoVivo
{
    public long SequenciaBloco { get; init; }
    public string IdiomaFonte { get; init; } = "";
    public string IdiomaWhisperReportado { get; init; } = "";
    public string TextoWhisperBruto { get; init; } = "";
    /// <summary>
    /// Defaults to the shared empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<DecisaoSegmentoDiagnosticoAoVivo> Segmentos { get; init; } =
        Array.Empty<DecisaoSegmentoDiagnosticoAoVivo>();
    public string TextoAceito { get; init; } = "";
    public LatenciasDiagnosticoAoVivo Latencias { get; init; } = new();
    public EstadoFilaDiagnosticoAoVivo Fila { get; init; } = new();
}

public sealed record DiagnosticoTraducaoAoVivo
{
    public long SequenciaBloco { get; init; }
    /// <summary>
    /// Unlike the block record, these properties have no initializers, so an instance built without
    /// them leaves the strings and Fila null.
    /// </summary>
    public string IdiomaFonte { get; init; }
    public string IdiomaDestino { get; init; }
    public string TextoAceito { get; init; }
    public string Traducao { get; init; }
    public double? LatenciaMs { get; init; }
    public EstadoFilaDiagnosticoAoVivo Fila { get; init; }
    public string? Erro { get; init; }
}

public sealed record DiagnosticoFilaAoVivo
{
    /// <summary>
    /// Nullable, so a queue snapshot can be recorded without tying it to any block.
    /// </summary>
    public long? SequenciaBloco { get; init; }
    public EstadoFilaDiagnosticoAoVivo Estado { get; init; } = new();
}
