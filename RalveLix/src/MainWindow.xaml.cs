/*
 * Starts the continuous lyric-following session for music mode. It first waits for any previous
 * shutdown, then builds on the UI thread a flat list of every slide of every song in the service
 * and finds the current position in it. Over that list it creates the incremental aligner, the
 * lexical stabilizer and the page anticipator. A bounded channel feeds audio windows to a
 * background consumer started with Task.Run. The session objects, counters and authoritative
 * indices are then stored together under lockAcompanhamentoContinuoMusica, so they change in one
 * locked step.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Whisper.net;

namespace RalveLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound of the channel created at each start. With FullMode Wait, WriteAsync waits for a
        /// free slot and TryWrite returns false, so a full queue holds windows back instead of
        /// overwriting older ones.
        /// </summary>
        private const int CapacidadeFilaAcompanhamentoContinuo = 5;

        /// <summary>
        /// Assigned inside the lock at start, together with its cancellation source and consumer
        /// task. The writer end is where audio windows enter the session.
        /// </summary>
        private Channel<JanelaPendenteAcompanhamentoContinuo>? filaAcompanhamentoContinuoMusica;
        private CancellationTokenSource? cancelamentoAcompanhamentoContinuoMusica;
        /// <summary>
        /// Non-null while a session is registered. The start method refuses to register a second
        /// session while this is set.
        /// </summary>
        private Task? tarefaAcompanhamentoContinuoMusica;
        /// <summary>
        /// Set to true at the end of a successful start, after the queue and the analysis objects
        /// are already stored.
        /// </summary>
        private bool aceitarJanelasAcompanhamentoContinuoMusica;

        private CondicionadorAudioMusica? condicionadorAudioContinuoMusica;
        private JaneladorAudioContinuoMusica? janeladorOriginalContinuoMusica;
        private JaneladorAudioContinuoMusica? janeladorCondicionadoContinuoMusica;
        private WaveFormat? formatoAcompanhamentoContinuoMusica;
        /// <summary>
        /// A fresh aligner, stabilizer and anticipator are built for each start from the lyric map
        /// of that moment, so a start never reuses state from an earlier session.
        /// </summary>
        private AlinhadorIncrementalLetraMusica? alinhadorIncrementalContinuoMusica;
        private EstabilizadorLexicalHipotesesMusica? estabilizadorLexicalContinuoMusica;
        private AntecipadorPaginaLetraMusica? antecipadorPaginaContinuoMusica;
        /// <summary>
        /// Both counters are reset to zero at each start, so they describe only the current
        /// session.
        /// </summary>
        private long janelasDescartadasAcompanhamentoContinuo;
        private long resultadosProcessadosAcompanhamentoContinuo;
        private int ressincronizacaoAcompanhamentoContinuoEmAndamento;

        /// <summary>
        /// Reset to 0 at each start, in the same locked step as the authoritative map index, song
        /// index and page start.
        /// </summary>
        private long versaoEstadoAutoritativoAcompanhamentoContinuo;

        private ChaveBlocoLetraMusica? blocoPendenteAntecipacaoWhisperMusica;
        private long geracaoPendenteAntecipacaoWhisperMusica;
        private long versaoAntecipacaoWhisperMusica;

        /// <summary>
        /// The default of 80 lies inside the allowed range of 50 to 100.
        /// </summary>
        private const double PercentualMinimoCorrespondenciaPadrao = 80.0;
        private const double MenorPercentualCorrespondenciaPermitido = 50.0;
        private const double MaiorPercentualCorrespondenciaPermitido = 100.0;

        private ChaveBlocoLetraMusica? ultimoBlocoEnviadoHolyricsMusica = null;
        private MusicaItem? musicaLinhaEntendidaListaLetraMusica = null;
        private MusicaItem? musicaUltimaLinhaConfirmadaListaLetraMusica = null;
        private bool cliqueBlocoLetraMusicaEmAndamento;
        private bool blocoManualPendenteInicioMusica;
        private int profundidadeSelecaoProgramaticaMusica;
        private bool trocaManualMusicaEmAndamento;
        private bool modoMusicaAtivo = false;
        private int indiceMusicaAtual = 0;
        private int indiceSlideMusicaAtual = 0;

        private WaveFormat? formatoFraseMusicaAtual;
        private bool fraseMusicaEmAndamento;
        private int blocosSemVocalMusica;
        private int blocosComVocalMusica;
        private bool ultimoBlocoVocalForteMusica;
        private const int BlocosSemVocalParaFecharFrase = 3;
        private const int BlocosComVocalParaAbrirFrase = 2;
        private const double DuracaoMaximaFraseMusicaSegundos = 12.0;
        private const double DuracaoMaximaIntervaloQwenSegundos = 7.0;
        private long sequenciaObservacaoVocalMusica;
        private long geracaoAudioMusica;
        private int intervalosVocaisSemAlinhamentoMusica;

        private const int CapacidadeFilaNemotronShadowMusica = 4;
        private const string FonteNemotronShadowMusica = "mix-original-continuo";
        private FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica>? filaNemotronShadowMusica;
        private CancellationTokenSource? cancelamentoNemotronShadowMusica;
        private Task? tarefaNemotronShadowMusica;
        private bool usarNemotronShadowMusicaSessao;
        private long sequenciaCapturaNemotronShadowMusica;
        private long blocosDescartadosNemotronShadowMusica;

        private const double SegundosAudioVetoFalaExtra = 1.5;
        private RastreadorPausasMusica? rastreadorPausasMusica;
        private WaveFormat? formatoIntervaloPausasMusica;
        private long geracaoPausasMusica;
        private long sequenciaIntervaloPausasMusica;
        private long intervaloAtualPausasMusica;
        private bool aceitarAvancosPausasMusica;
        private bool classificacaoIntervaloPausasSolicitada;
        private bool classificacaoIntervaloPausasConcluida;
        private int tentativasClassificacaoIntervaloPausas;
        private int ultimaTentativaClassificacaoResolvida;
        private int ressincronizacaoPausasMusicaEmAndamento;
        private string? proximaLinhaEsperadaIntervaloPausas;
        private FilaClassificacaoAssincrona<EntradaVetoFalaExtraMusica, ResultadoVetoFalaExtraMusica>? filaVetoFalaExtraMusica;

        private MotorQwen3Asr? motorQwen3Musica;
        private bool usarMotorQwen3MusicaSessao;
        private bool usarPipelineContinuoMusicaSessao;
        private bool usarContextoLetraMusicaSessao;
        private bool usarModoPausasMusicaSessao;
        private bool ignorarFalasExtrasMusicaSessao;

        private const double SegundosJanelaSeparacaoVocal = 6.0;
        private const double SegundosSobreposicaoSeparacaoVocal = 0.5;
        private const double LimiteFatorTempoRealSeparacao = 0.85;
        private const int CapacidadeFilaSeparacaoVocal = 3;
        private Channel<JanelaSeparacaoVocal>? filaSeparacaoVocal;
        private Task? tarefaSeparacaoVocal;
        private CancellationTokenSource? cancelamentoSeparacaoVocal;
        private SeparadorVocalSpleeter? separadorVocal;
        private CondicionadorAudioMusica? condicionadorEntradaWhisper;
        private WaveFormat? formatoBufferSeparacaoVocal;
        private bool primeiraJanelaSeparacaoVocal;
        private long geracaoBufferSeparacaoVocal;
        private bool pipelineSeparacaoVocalAceitando;
        /// <summary>
        /// Declared volatile, so a read on another thread sees the latest write without taking a
        /// lock; the same holds for the next two flags.
        /// </summary>
        private volatile bool pipelineSeparacaoVocalAtivo;
        private volatile bool separacaoVocalEmFallback;
        private volatile bool separacaoVocalValidadaParaQwen;
        private int janelasSeparacaoDescartadas;
        private bool sincronizandoFonteWhisperMusica;

        // ==========================================
        // SAÍDA AO VIVO DESACOPLADA DO ÁUDIO/IA
        // ==========================================

        private Channel<ItemSaidaAoVivo>? filaSaidaAoVivo;
        private CancellationTokenSource? cancelamentoSaidaAoVivo;
        private Task? tarefaSaidaAoVivo;
        private ITradutorTextoAoVivo? tradutorTextoAoVivo;
        private FormatadorLegendaRolanteAoVivo? formatadorLegendaAoVivo;

        private long geracaoSaidaAoVivo;
        private long epocaConteudoAoVivo;
        private long sequenciaSaidaAoVivo;
        private long continuidadeSaidaAoVivo = 1;
        private int pendentesFilaSaidaAoVivo;
        private long descartadosFilaSaidaAoVivo;

        // ==========================================
        // ARQUIVO · TRANSCRIÇÃO ÚNICA EM BACKGROUND
        // ==========================================

        private CancellationTokenSource? cancelamentoTranscricaoArquivo;
        private TaskCompletionSource<bool>? conclusaoTranscricaoArquivo;

        private bool devolverFocoConfiguracoesMusicaAoFechar;
        private SessaoDiagnosticoAoVivo? sessaoDiagnosticoAoVivo;
        private SessaoDiagnosticoMusica? sessaoDiagnosticoMusica;
        private long sequenciaDiagnosticoMusica;
        private TimeSpan cursorDiagnosticoMusica;
        private TimeSpan instanteDecisaoPausasDiagnosticoMusica;
        private bool limiteAudioDiagnosticoMusicaInformado;
        private bool limiteDecisoesDiagnosticoMusicaInformado;
        private string? ultimoDiretorioDiagnosticoMusica;
        private WaveFormat? formatoDiagnosticoPausasMusica;

        // ==========================================
        // MÚSICA · TRÊS SONS/TEXTOS EM BACKGROUND
        // ==========================================

        private const int CapacidadeFilaFrasesMusica = 3;

        private Channel<FraseMusicaPendente>? filaFrasesMusica;
        private Task? tarefaFilaFrasesMusica;
        private CancellationTokenSource? cancelamentoFilaFrasesMusica;
        private bool filaFrasesMusicaAceitando;
        private int frasesMusicaPendentes;
        private int frasesMusicaDescartadas;
        private long geracaoPreflightHolyricsMusica;

        private DateTime? inicioSessaoInterface;
        private bool sessaoInterfaceEstavaAtiva;
        private bool temaEscuroConfigurado;
        private bool atualizandoNavegacaoAuxiliar;
        private bool? qwenDisponivelInterface;

        private CancellationTokenSource? cancelamentoTempoReal;
        private Task? tarefaTempoReal;

        /// <summary>
        /// Volatile for the same cross-thread visibility as the vocal-separation flags.
        /// </summary>
        private volatile bool paradaCapturaEmAndamento;
        private bool paradaSolicitadaDuranteInicializacao;

        private const double MaximoSegundosBufferAoVivo = 15.0;
        private const double MaximoSegundosBufferPausas = 2.0;
        private const double SegundosManterAoLimitarBuffer = 10.0;
        private const double SegundosManterAoLimitarBufferPausas = 0.5;

        private Whisper.net.WhisperFactory? whisperFactoryTempoReal;
        private Whisper.net.WhisperProcessor? whisperProcessorTempoReal;
        private Whisper.net.WhisperVadFactory? vadFactoryTempoReal;
        private Whisper.net.WhisperVadProcessor? vadProcessorTempoReal;
        private int descontinuidadesBufferAudioAoVivo;

        private const double SegundosPorBlocoFala = 3.0;
        private const double SegundosPorBlocoMusica = 0.5;
        private const double SegundosPorBlocoPausas = 0.25;

        private bool holyricsAtivo = false;

        private const string TemaQuickPresentation = "Scribelyrics";

        private int versaoLegendaHolyrics = 0;

        private const int TempoOcultarLegendaMs = 5000;

        private const int MaximoCaracteresBufferLegenda = 300;


        private int numeroBloco = 0;
        private const double SegundosSobreposicao = 0.75;

        private NAudio.CoreAudioApi.MMDeviceEnumerator? enumeradorAudio;
        private NAudio.CoreAudioApi.WasapiCapture? captura;
        private NAudio.CoreAudioApi.MMDevice? dispositivoEmCaptura;
        private WaveFormat? formatoCapturaAtual;
        private TaskCompletionSource<bool>? capturaParada;
        private CancellationTokenSource? cancelamentoInicializacaoCaptura;
        private TaskCompletionSource<bool>? inicializacaoCapturaConcluida;
        private int transicaoFallbackSeparacaoVocalEmAndamento;

        private const double DuracaoPausaVocalMusicaPadraoSegundos = 1.8;
        private bool transcricaoArquivoEmAndamento = false;
        private bool fechamentoEmAndamento = false;
        private bool fechamentoConcluido = false;

        // Links públicos da aba Sobre.
        private const string SiteOficialSobre = "https://produto.example/";
        private const string PoliticaPrivacidadeSobre = "https://produto.example/privacidade.html";
        private const string FormularioRelatosAjuda = "https://relatos.example/formulario";
        private const string EmailContatoSobre = "contato@empresa.example";

        private string? arquivoAudio;
        private readonly string pastaModelos;
        private readonly GerenciadorModelosWhisper gerenciadorModelosWhisper;
        private readonly GerenciadorModeloM2M100 gerenciadorModeloM2M100;
        private readonly GerenciadorArmazenamentoModelos gerenciadorArmazenamentoModelos;
        private readonly RegistroUsoArmazenamentoModelos registroUsoArmazenamentoModelos;
        private TipoModeloWhisper tipoModeloWhisperSelecionado = TipoModeloWhisper.QwenAsrGgufHibridoOuro17B;
        private readonly string caminhoModeloVad;
        private readonly ArmazenamentoConfiguracao armazenamentoConfiguracao;

        /// <summary>
        /// Builds the lyric map and its analysis objects, starts the consumer, and then registers
        /// everything at once. It throws if the service has no slides, or if a session is still
        /// registered after the previous shutdown was awaited.
        /// </summary>
        private async Task IniciarAcompanhamentoContinuoMusicaAsync()
        {
            // Garante que o stop anterior já encerrou antes de criar motor/listas deste ciclo.
            Task encerramentoAnterior;
            // The shutdown task is read under the lock so the reference is consistent with
            // whatever a stop stored there.
            lock (lockAcompanhamentoContinuoMusica)
                encerramentoAnterior = tarefaEncerramentoAcompanhamentoContinuoMusica;

            // ConfigureAwait(false) lets the rest of the method run off the UI thread. For that
            // reason, every read of window state below goes through Dispatcher.InvokeAsync.
            await encerramentoAnterior.ConfigureAwait(false);

            (List<PosicaoLetraAcompanhamentoContinuo> mapa,
                int indiceInicialMapa,
                int indiceMusicaInicial,
                int indiceSlideInicial,
                int linhasPorPagina) =
                await Dispatcher.InvokeAsync(() =>
                {
                    // Each entry pairs a song with one of its slides, in service order, so a
                    // single index addresses any line across all songs.
                    List<PosicaoLetraAcompanhamentoContinuo> letra = [];
                    int inicial = 0;

                    // Example: song A with 3 slides and song B with 2 give A0, A1, A2, B0, B1. If
                    // the current song is 1 and the current slide is 1, the starting index is 4.
                    for (int indiceItem = 0; indiceItem < musicasCulto.Count; indiceItem++)
                    {
                        MusicaItem item = musicasCulto[indiceItem];
                        for (int indiceSlide = 0; indiceSlide < item.Slides.Count; indiceSlide++)
                        {
                            // If no slide matches the current song and slide, inicial stays 0 and
                            // following starts at the first slide of the first song.
                            if (indiceItem == indiceMusicaAtual && indiceSlide == indiceSlideMusicaAtual)
                                inicial = letra.Count;

                            letra.Add(new PosicaoLetraAcompanhamentoContinuo(item, indiceItem, indiceSlide));
                        }
                    }

                    // An empty map returns -1 as the song index. The caller rejects it right after
                    // with an exception, so no session is created.
                    if (letra.Count == 0)
                        return (letra, 0, -1, 0, 1);

                    PosicaoLetraAcompanhamentoContinuo atual = letra[inicial];
                    // The screen start, indiceInicioTelaMusica, replaces the matched slide only
                    // when it belongs to the same song and is not negative. Otherwise the matched
                    // slide is used.
                    int indiceSlideResolvido = atual.IndiceMusica == indiceMusicaAtual &&
                        indiceInicioTelaMusica >= 0
                        ? indiceInicioTelaMusica
                        : atual.IndiceSlide;
                    // The clamp keeps the slide inside the song. For example, a screen start of 4
                    // in a 3-slide song becomes 2.
                    indiceSlideResolvido = Math.Clamp(
                        indiceSlideResolvido,
                        0,
                        atual.Musica.Slides.Count - 1);
                    // Math.Max keeps the lines per page at least 1, so a reported 0 becomes 1 and
                    // page arithmetic never works with an empty page.
                    return (letra,
                        inicial,
                        atual.IndiceMusica,
                        indiceSlideResolvido,
                        Math.Max(1, ObterQuantidadeLinhasMusica()));
                });

            // Reached when no song in the service has any slide.
            if (mapa.Count == 0)
                throw new InvalidOperationException("Nenhuma linha de letra foi carregada para acompanhar.");

            // Index i of this text array is entry i of the map. Positions returned by the aligner
            // can therefore be turned back into a song and a slide.
            string[] letraPesquisavel = mapa
                .Select(posicao => posicao.Musica.Slides[posicao.IndiceSlide])
                .ToArray();

            // The aligner receives the texts, the starting index, the session acceptance
            // threshold, a song index for each line, and the page size. All of these are indexed
            // the same way as the map.
            AlinhadorIncrementalLetraMusica alinhador = new(
                letraPesquisavel,
                indiceInicialMapa,
                new OpcoesAlinhadorIncrementalMusica
                {
                    LimiarAceitacao = LimiarCorrespondenciaMusicaSessao
                },
                mapa.Select(posicao => posicao.IndiceMusica).ToArray(),
                linhasPorPagina);

            // The stabilizer emits only when at least 2 hypotheses agree, matching the 2-of-3
            // consensus shown in the status text.
            EstabilizadorLexicalHipotesesMusica estabilizador = new(
                new OpcoesEstabilizadorLexicalHipotesesMusica
                {
                    // Troca a tela com consenso de 2 de 3 hipóteses.
                    QuantidadeMinimaHipotesesParaEmitir = 2
                });

            // The anticipator works within the starting song. It receives that song's slide count,
            // the resolved screen start, the page size and the matched slide. The screen start and
            // the matched slide can differ when the screen start came from indiceInicioTelaMusica.
            PosicaoLetraAcompanhamentoContinuo posicaoInicial = mapa[indiceInicialMapa];
            AntecipadorPaginaLetraMusica antecipador =
                new(posicaoInicial.Musica.Slides.Count, indiceSlideInicial, linhasPorPagina, posicaoInicial.IndiceSlide, null);
            // SingleWriter true tells the channel that only one producer writes, which it may use
            // to simplify its synchronization. SingleReader false allows more than one reader.
            BoundedChannelOptions opcoesFila = new(CapacidadeFilaAcompanhamentoContinuo)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            };
            Channel<JanelaPendenteAcompanhamentoContinuo> novaFila =
                Channel.CreateBounded<JanelaPendenteAcompanhamentoContinuo>(opcoesFila);
            CancellationTokenSource novoCancelamento = new();
            // The consumer starts before registration and reads only from this new channel with
            // this new token, so it cannot see a previous session's queue.
            Task novaTarefa = Task.Run(() =>
                ProcessarAcompanhamentoContinuoMusicaAsync(
                    novaFila.Reader,
                    novoCancelamento.Token));

            // Every piece of shared session state is assigned inside this single lock region.
            lock (lockAcompanhamentoContinuoMusica)
            {
                // On rejection, the consumer started above is stopped: its token is cancelled and
                // the channel writer is completed so its reads end. The exception then leaves
                // every shared field as it was.
                if (tarefaAcompanhamentoContinuoMusica is not null)
                {
                    novoCancelamento.Cancel();
                    novaFila.Writer.TryComplete();
                    novoCancelamento.Dispose();
                    throw new InvalidOperationException("O acompanhamento continuo anterior ainda esta ativo.");
                }

                // The map and the aligner, stabilizer and anticipator built from it are stored
                // together, so their indices always refer to the same list.
                mapaLetraAcompanhamentoContinuo = mapa;
                alinhadorIncrementalContinuoMusica = alinhador;
                estabilizadorLexicalContinuoMusica = estabilizador;
                antecipadorPaginaContinuoMusica = antecipador;
                indiceMusicaAntecipadorPaginaContinuo = indiceMusicaInicial;
                linhasPorPaginaAcompanhamentoContinuo = linhasPorPagina;
                filaAcompanhamentoContinuoMusica = novaFila;
                cancelamentoAcompanhamentoContinuoMusica = novoCancelamento;
                tarefaAcompanhamentoContinuoMusica = novaTarefa;
                // A completed task here makes the await at the top of a later start return at
                // once, unless a stop stores another task before then.
                tarefaEncerramentoAcompanhamentoContinuoMusica = Task.CompletedTask;
                // Windows are accepted only from this point on, after the queue and the consumer
                // are stored.
                aceitarJanelasAcompanhamentoContinuoMusica = true;
                janelasDescartadasAcompanhamentoContinuo = 0;
                resultadosProcessadosAcompanhamentoContinuo = 0;
                ressincronizacaoAcompanhamentoContinuoEmAndamento = 0;
                // The authoritative position starts where the aligner starts: map index, song
                // index and the anticipator's page start.
                versaoEstadoAutoritativoAcompanhamentoContinuo = 0;
                indiceAutoritativoAcompanhamentoContinuo = indiceInicialMapa;
                indiceMusicaAutoritativaAcompanhamentoContinuo = indiceMusicaInicial;
                inicioPaginaAutoritativaAcompanhamentoContinuo = antecipador.InicioPagina;
                // Called while the lock is still held, so clearing the audio state happens in the
                // same step as registering the new session.
                LimparNucleosAudioAcompanhamentoContinuo();
            }

            // Runs after registration and outside the lock, so the session already exists when the
            // expected text is made visible.
            await GarantirTextoEsperadoVisivelMusicaAsync();

            // Status and list updates go through the dispatcher, because the code may be on a pool
            // thread here and WPF controls must be touched on their own thread.
            await Dispatcher.InvokeAsync(() =>
            {
                txtStatusMotorMusica.Text = "Qwen continuo ativo · " +
                    PoliticaIdiomaLetraMusica.ObterNomeExibicao(idiomaLetraMusicaSessao) +
                    " · consenso lexical 2-de-3 · busca global · sem portao VAD";
                txtStatus.Text = "♫ Ouvindo continuamente · primeiro consenso em ~4,5 s";
                txtWhisperMusica.Text = "Aguardando as primeiras hipóteses de áudio...";
                txtCandidatoAlinhamentoMusica.Text = "Aguardando uma correspondencia compativel no TXT...";
                AtualizarListaLetraMusica();
            });
        }

    }
}
