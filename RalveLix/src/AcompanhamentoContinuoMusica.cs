using NAudio.Wave;

namespace RalveLix;

/// <summary>
/// One window of the continuous music pipeline waiting for recognition: the original and the
/// conditioned audio of the same stretch, with the audio generation it was cut in.
/// </summary>
internal sealed record JanelaPendenteAcompanhamentoContinuo(
    byte[] AudioOriginal,
    byte[] AudioCondicionado,
    WaveFormat Formato,
    long Sequencia,
    TimeSpan Inicio,
    TimeSpan Fim,
    bool EhParcial,
    long GeracaoAudio,
    bool VocalFoiIsolado,
    TipoModeloSeparacaoVocal? ModeloSeparacao,
    MetricasCondicionamentoAudioMusica Metricas,
    long TimestampEnfileiramento);

/// <summary>
/// One lyric line of the service's song list, as a global position of the continuous follower.
/// </summary>
internal sealed record PosicaoLetraAcompanhamentoContinuo(
    MusicaItem Musica,
    int IndiceMusica,
    int IndiceSlide);

/// <summary>
/// Whether a pending candidate may open the next page before it is confirmed, and why.
/// </summary>
internal sealed record AvaliacaoCandidataPaginaContinuo(
    bool EhPendente,
    bool ForaDoBlocoAtual,
    bool EstaNoProximoBloco,
    bool MotivoAmbiguo,
    bool Elegivel,
    string Motivo);
