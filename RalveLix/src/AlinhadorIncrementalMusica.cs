/*
 * Defines the data types that an incremental aligner exchanges: an input observation of recognized
 * text tied to an audio timestamp, a set of tuning options with defaults, a result snapshot, and
 * the enumeration of alignment states. The types hold only data; the one piece of logic is in two
 * computed properties on the result.
 */
using System;
using System.Collections.Generic;

namespace RalveLix;

/// <summary>
/// EvidenciaLexicalEstabilizada has a default of false, so callers can build an observation from
/// just an id, a timestamp and text.
/// </summary>
public sealed record ObservacaoAsrIncrementalMusica(
    long Id,
    TimeSpan TimestampAudio,
    string Texto,
    bool EvidenciaLexicalEstabilizada = false);

/// <summary>
/// Every property is init-only, so each instance is a fixed snapshot once its object initializer
/// finishes.
/// </summary>
public sealed class ResultadoAlinhamentoIncrementalMusica
{
    public EstadoAlinhamentoIncrementalMusica Estado { get; init; }

    /// <summary>
    /// True only for Avancou or Recuperou; Reafirmada and every pending state leave it false, even
    /// though they may carry a candidate line.
    /// </summary>
    public bool DeveAtualizarPosicao =>
        Estado == EstadoAlinhamentoIncrementalMusica.Avancou ||
        Estado == EstadoAlinhamentoIncrementalMusica.Recuperou;

    public int IndiceLinhaAtual { get; init; }
    public bool RelocalizouParaTras { get; init; }
    public bool ReidentificouMusica { get; init; }
    /// <summary>
    /// Index and identifier fields that default to -1 stay distinguishable from a real index 0 when
    /// the initializer does not set them.
    /// </summary>
    public int IdentificadorMusicaCandidata { get; init; } = -1;
    public bool AntecipouProximaMusicaPorConclusao { get; init; }
    public bool ReidentificacaoMusicaAtiva { get; init; }
    public bool ReidentificacaoMusicaAmbigua { get; init; }
    public int IdentificadorMusicaAtual { get; init; }
    public int LinhasConsecutivasReidentificacao { get; init; }
    public int LinhasNecessariasReidentificacao { get; init; }
    public bool RelocalizacaoParaTrasAtiva { get; init; }
    public int IndiceAncoraRelocalizacaoParaTras { get; init; } = -1;
    public int InicioBuscaRelocalizacaoParaTras { get; init; } = -1;
    public int FimBuscaRelocalizacaoParaTras { get; init; } = -1;
    public int IndiceWatermarkAutomatico { get; init; }
    public bool PossuiLinhaConfirmadaAutomaticamente { get; init; }
    public int FalhasConsecutivas { get; init; }
    public bool RecuperacaoAtiva { get; init; }
    public int InicioBuscaRecuperacao { get; init; } = -1;
    public int FimBuscaRecuperacao { get; init; } = -1;
    public int IndiceLinhaCandidata { get; init; } = -1;
    public int Evidencias { get; init; }
    public int EvidenciasNecessarias { get; init; }

    /// <summary>Verdadeiro quando as evidências atingem o total necessário.</summary>
    public bool AtingiuEvidenciasNecessarias => EvidenciasNecessarias > 0 && Evidencias >= EvidenciasNecessarias;
    public double Score { get; init; }
    public double ScoreLinhaAlvo { get; init; }
    public double ScoreContexto { get; init; }
    public double ScoreTransicao { get; init; }
    public double Margem { get; init; }
    public string TextoParaExibir { get; init; } = string.Empty;
    public string Motivo { get; init; } = string.Empty;
    public bool UsouAncoraLexical { get; init; }
    public int VotosAncora { get; init; }
    public int VotosAncoraNecessarios { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless an
    /// initializer assigns null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> PalavrasAncoraDetectadas { get; init; } = System.Array.Empty<string>();
    public int IndiceLinhaAncora { get; init; } = -1;
    public string MotivoAncoraLexical { get; init; } = string.Empty;
}

public sealed class OpcoesAlinhadorIncrementalMusica
{
    public double LimiarAceitacao { get; init; } = 0.66;
    public int LinhasFuturasNaBuscaLocal { get; init; } = 4;
    public int FalhasAntesDaRecuperacao { get; init; } = 3;
    /// <summary>
    /// With int.MaxValue as the default, the recovery jump has no practical upper bound unless a
    /// caller sets one.
    /// </summary>
    public int SaltoMaximoNaRecuperacao { get; init; } = int.MaxValue;
    /// <summary>
    /// Defaults: 500 ms of new audio per evidence, with evidence and reaffirmation windows of 8
    /// seconds each.
    /// </summary>
    public TimeSpan MinimoAudioNovoPorEvidencia { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan ValidadeDaEvidencia { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan JanelaReafirmacaoLinhaConsumida { get; init; } = TimeSpan.FromSeconds(8);
}

public enum EstadoAlinhamentoIncrementalMusica
{
    /// <summary>
    /// Ignorada is the first member and so has value 0, which makes it the Estado of a result whose
    /// initializer does not set Estado.
    /// </summary>
    Ignorada,
    SemCorrespondencia,
    EvidenciaPendente,
    AvancoPendente,
    RecuperacaoPendente,
    RelocalizacaoPendente,
    Reafirmada,
    Avancou,
    Recuperou
}
