/*
 * Applies one continuous music-tracking decision to the WPF interface, and holds small nested
 * classes that carry state from background work to the UI: vocal separation, a voice-detector
 * failure message, file transcription with Whisper, and live caption output.
 * AplicarDecisaoNaInterface holds lockRastreadorMusica for its whole run. It first drops decisions
 * made stale by the window or session state, then writes the diagnostic text, then moves the
 * cursor and page, and finally schedules a Holyrics send. TranscricaoArquivo converts a file and
 * streams Whisper segments to the dispatcher through one SegmentoTranscricao each.
 * ItemSaidaAoVivoPendente checks the output generation and content epoch before writing caption
 * text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;
using Whisper.net.Ggml;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Keyboard = System.Windows.Input.Keyboard;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace RalveLix
{
    public partial class MainWindow : Window
    {
        private sealed partial class AplicacaoExibicaoContinuo
        {
            /// <summary>
            /// Writes WPF controls directly, so it must run on the dispatcher thread. It also fills
            /// outcome fields the caller reads afterwards: before and after indices,
            /// interfaceDescartouDecisao, motivoAplicacao, atualizouPosicao, atualizouPagina and
            /// the Holyrics fields. Every read and write of the song index, screen start and
            /// confirmed-line map happens under the tracker lock.
            /// </summary>
            internal void AplicarDecisaoNaInterface()
            {
                // Enter is called before the try so that Exit in finally only runs once the lock
                // is held. Exit still runs on the early returns for a discarded decision and for
                // Holyrics being off.
                Monitor.Enter(janelaPrincipal.lockRastreadorMusica);
                try
                {
                    // Snapshot taken before any change, so the caller can compare it with the
                    // after-values to see whether the song or block moved.
                    indiceMusicaAntes = janelaPrincipal.indiceMusicaAtual;
                    inicioBlocoAntes = janelaPrincipal.indiceInicioTelaMusica;
                    // The decision is dropped if audio was restarted since the window was captured
                    // (generation mismatch), if music mode or the continuous pipeline is off, or
                    // if capture is stopping, the window is closing, or a resync is running. The
                    // 64-bit generation and the resync flag are read with Interlocked/Volatile
                    // because other threads change them.
                    if (janela.GeracaoAudio != Interlocked.Read(ref janelaPrincipal.geracaoAudioMusica) ||
                                        !janelaPrincipal.modoMusicaAtivo ||
                                        !janelaPrincipal.UsarPipelineContinuoMusica ||
                                        janelaPrincipal.paradaCapturaEmAndamento ||
                                        janelaPrincipal.fechamentoEmAndamento ||
                                        Volatile.Read(ref janelaPrincipal.ressincronizacaoAcompanhamentoContinuoEmAndamento) != 0)
                    {
                        // Nothing is written to the interface on discard, so the after-values
                        // recorded here equal the snapshot.
                        interfaceDescartouDecisao = true;
                        motivoAplicacao = janelaPrincipal.ObterMotivoDescarteInterfaceContinuo(janela.GeracaoAudio);
                        indiceMusicaDepois = janelaPrincipal.indiceMusicaAtual;
                        inicioBlocoDepois = janelaPrincipal.indiceInicioTelaMusica;
                        return;
                    }

                    janelaPrincipal.txtWhisperMusica.Text =
                        "Hipótese aceita pelo idioma (ASR):" + "\n" +
                        hipoteseAceitaExibicao +
                        "\n" + "\n" +
                        "Texto estável usado para localizar a letra:" + "\n" +
                        textoEstavelExibicao;

                    string estado =
                        FormatarEstadoAcompanhamentoContinuo(decisao);
                    // Label priority is: song reidentified, then page change, then backward
                    // relocation, then the alignment state. For example, a decision that both
                    // relocated backwards and triggered a page change is labelled "TROCA DE
                    // BLOCO".
                    string prefixoDecisao = decisao.ReidentificouMusica
                        ? "ACEITA · MÚSICA IDENTIFICADA"
                        : decisaoPagina.DeveAtualizarPagina
                            ? "ACEITA · TROCA DE BLOCO"
                            : decisao.RelocalizouParaTras
                                ? "ACEITA · RETORNO ANTERIOR LOCALIZADO"
                                : decisao.Estado switch
                                {
                                    EstadoAlinhamentoIncrementalMusica.Avancou or
                                    EstadoAlinhamentoIncrementalMusica.Recuperou =>
                                        "ACEITA · POSIÇÃO ALTERADA",

                                    EstadoAlinhamentoIncrementalMusica.Reafirmada =>
                                        "CONFIRMADA · JÁ É A POSIÇÃO ATUAL",

                                    EstadoAlinhamentoIncrementalMusica.EvidenciaPendente or
                                    EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente or
                                    EstadoAlinhamentoIncrementalMusica.RelocalizacaoPendente =>
                                        "AGUARDANDO CONFIRMAÇÃO",

                                    _ => "BLOQUEADA"
                                };

                    // With no candidate line only the motive is shown. Otherwise the candidate's
                    // lyric line is shown with the target, context and margin scores, each scaled
                    // by MaiorPercentualCorrespondenciaPermitido and printed to one decimal.
                    janelaPrincipal.txtCandidatoAlinhamentoMusica.Text =
                        candidata is null
                            ? prefixoDecisao +
                              " · Nenhuma linha compatível considerada · " +
                              estado +
                              "\n" +
                              decisao.Motivo
                            : prefixoDecisao +
                              " · " +
                              candidata.Musica.Slides[candidata.IndiceSlide] +
                              "\n" +
                              estado +
                              $" · linha {decisao.ScoreLinhaAlvo * MaiorPercentualCorrespondenciaPermitido:0.0}%" +
                              $" · contexto {decisao.ScoreContexto * MaiorPercentualCorrespondenciaPermitido:0.0}%" +
                              $" · margem {decisao.Margem * MaiorPercentualCorrespondenciaPermitido:0.0}%" +
                              (string.IsNullOrWhiteSpace(decisao.Motivo)
                                  ? string.Empty
                                  : "\n" + decisao.Motivo);

                    string resumoAncoras =
                        FormatarResumoAncorasLexicais(decisao);

                    // The lexical anchor summary is appended only when it has visible content, so
                    // no empty line is added.
                    if (!string.IsNullOrWhiteSpace(resumoAncoras))
                    {
                        janelaPrincipal.txtCandidatoAlinhamentoMusica.Text +=
                            "\n" +
                            resumoAncoras;
                    }

                    janelaPrincipal.txtCandidatoAlinhamentoMusica.Text +=
                        "\n" + "\n" +
                        "ASR aceito: " +
                        hipoteseAceitaExibicao +
                        "\n" +
                        "Consenso usado: " +
                        textoEstavelExibicao;

                    // The countdown to the next screen appears only when a trigger line exists and
                    // page anticipation is pending or waiting. Its wording depends on whether the
                    // pending candidate was judged eligible.
                    if (decisaoPagina.IndiceLinhaGatilho >= 0 &&
                        (decisaoPagina.Estado == EstadoAntecipacaoPaginaMusica.Pendente ||
                         decisaoPagina.Estado == EstadoAntecipacaoPaginaMusica.Aguardando))
                    {
                        janelaPrincipal.txtCandidatoAlinhamentoMusica.Text +=
                            "\n" +
                            (avaliacaoCandidataPagina.Elegivel
                                ? "Proximo bloco localizado com seguranca · "
                                : "Ultima linha do bloco detectada · ") +
                            "proxima tela em " +
                            $"{decisaoPagina.TempoRestante.TotalSeconds:0.00} s";
                    }

                    // The progress bar uses the same scaled target-line score that the text shows.
                    janelaPrincipal.prgConfiancaMusica.Value =
                        decisao.ScoreLinhaAlvo * MaiorPercentualCorrespondenciaPermitido;

                    janelaPrincipal.txtConfiancaMusica.Text =
                        $"{prefixoDecisao} · linha candidata {decisao.ScoreLinhaAlvo * MaiorPercentualCorrespondenciaPermitido:0.0}% · " +
                        $"mínimo {janelaPrincipal.LimiarCorrespondenciaMusicaSessao * MaiorPercentualCorrespondenciaPermitido:0.0}% · " +
                        $"contexto {decisao.ScoreContexto * MaiorPercentualCorrespondenciaPermitido:0.0}% · " +
                        $"margem {decisao.Margem * MaiorPercentualCorrespondenciaPermitido:0.0}% · " +
                        estado;

                    // The window length is floored at 0.001 s so the real-time-factor division can
                    // never divide by zero. For example, 0.5 s of processing over a 2 s window
                    // gives an RTF of 0.25.
                    double segundosJanela =
                        Math.Max(
                            0.001,
                            (janela.Fim - janela.Inicio).TotalSeconds);

                    double rtfJanela =
                        processamento.TotalSeconds /
                        segundosJanela;

                    // A null input RMS level is shown as "-∞" instead of a number.
                    string nivelEntrada =
                        janela.Metricas.RmsEntradaDbFs
                            ?.ToString("0") ?? "-∞";

                    // Format "+0;-0;0" rounds and always signs non-zero gains: 6.4 gives "+6", -3
                    // gives "-3" and zero gives "0".
                    string ganhoDb =
                        janela.Metricas.GanhoFinalDb
                            .ToString("+0;-0;0");

                    // Read atomically because this 64-bit counter is updated outside this lock.
                    long descartados =
                        Interlocked.Read(
                            ref janelaPrincipal.janelasDescartadasAcompanhamentoContinuo);

                    // A non-zero discard count takes precedence over queue wait. The queue wait is
                    // shown only when it exceeds one second, for example "fila 1.4 s".
                    janelaPrincipal.txtStatusMotorMusica.Text =
                        (qwenIgnoradoPorQuaseSilencio

                            ? $"Qwen contínuo · entrada {nivelEntrada} dBFS · janela quase silenciosa ignorada"

                            : $"Qwen contínuo · entrada {nivelEntrada} dBFS · " +
                              $"ganho {ganhoDb} dB · RTF {rtfJanela:0.00}" +
                              (descartados > 0
                                  ? $" · {descartados} janela(s) antiga(s) descartada(s)"
                                  : esperaFila > TimeSpan.FromSeconds(1.0)
                                      ? $" · fila {esperaFila.TotalSeconds:0.0} s"
                                      : string.Empty)) +
                        " · consenso " +
                        FormatarMotivoEstabilizacaoLexical(estabilizacaoLexical);

                    // Status priority is: near-silent window, then a hypothesis blocked by the
                    // language filter, then empty text with the consensus state, and otherwise the
                    // tracking motive.
                    janelaPrincipal.txtStatus.Text =
                        qwenIgnoradoPorQuaseSilencio
                            ? "♫ Ouvindo continuamente · janela quase silenciosa"
                            : filtroIdioma.FoiBloqueado
                                ? "♫ Hipótese ignorada por não corresponder ao idioma selecionado"
                                : string.IsNullOrWhiteSpace(texto)
                                    ? "♫ Ouvindo continuamente · " +
                                      FormatarStatusEstabilizacaoLexical(estabilizacaoLexical)
                                    : "♫ Acompanhando o TXT · " + decisao.Motivo;

                    // Collected from both the position branch and the page branch, so the lyric
                    // list is rebuilt at most once at the end.
                    bool atualizarTela = false;

                    // The cursor moves only when the decision allows it and a resolved position
                    // exists; otherwise only diagnostics change.
                    if (decisao.DeveAtualizarPosicao
                        && posicaoParaAplicar is not null)
                    {
                        PosicaoLetraAcompanhamentoContinuo posicao =
                            posicaoParaAplicar;

                        atualizouPosicao = true;

                        bool musicaMudou =
                            posicao.IndiceMusica != janelaPrincipal.indiceMusicaAtual;

                        // -1 marks that no block of the new song is on screen. It also keeps
                        // cursorVoltouSemConfirmacao false below, because that test requires a
                        // start of 0 or more.
                        if (musicaMudou)
                        {
                            janelaPrincipal.indiceInicioTelaMusica = -1;
                        }

                        janelaPrincipal.indiceMusicaAtual = posicao.IndiceMusica;
                        janelaPrincipal.indiceSlideMusicaAtual = posicao.IndiceSlide;

                        janelaPrincipal.SelecionarMusicaNaListaProgramaticamente(
                            janelaPrincipal.indiceMusicaAtual);

                        janelaPrincipal.txtMusicaAtual.Text = posicao.Musica.Titulo;
                        janelaPrincipal.txtTrechoAtual.Text =
                            $"{posicao.IndiceSlide + 1} de " +
                            posicao.Musica.Slides.Count;

                        janelaPrincipal.AtualizarLinhaEntendidaListaLetraMusica(
                            posicao.Musica,
                            posicao.IndiceSlide,
                            false);

                        // True when the cursor fell before the first line on screen in the same
                        // song without a confirmed backward relocation. For example, with the
                        // screen starting at slide 8 and the position at slide 6, the block shown
                        // is kept rather than jumping back.
                        bool cursorVoltouSemConfirmacao =
                            !decisao.RelocalizouParaTras &&
                            !musicaMudou &&
                            janelaPrincipal.indiceInicioTelaMusica >= 0 &&
                            posicao.IndiceSlide < janelaPrincipal.indiceInicioTelaMusica;

                        // A página só muda quando a linha atual não está na tela exibida
                        // e não se trata de um recuo sem relocalização confirmada.
                        if (!cursorVoltouSemConfirmacao &&
                            !janelaPrincipal.LinhaMusicaEstaNaTela(posicao.IndiceSlide))
                        {
                            // The new block starts where ObterInicioBlocoLetraMusica places the
                            // current line. That start is used both for the displayed text and for
                            // the Holyrics block key.
                            janelaPrincipal.indiceInicioTelaMusica =
                                janelaPrincipal.ObterInicioBlocoLetraMusica(
                                    posicao.Musica,
                                    posicao.IndiceSlide);

                            string textoBloco =
                                janelaPrincipal.MontarTextoMusicaParaExibicao(
                                    posicao.Musica,
                                    janelaPrincipal.indiceInicioTelaMusica);

                            // A blank block leaves the screen and the Holyrics request untouched.
                            // A song change still refreshes the list through the check below.
                            if (!string.IsNullOrWhiteSpace(textoBloco))
                            {
                                janelaPrincipal.txtLetraDetectada.Text = textoBloco;
                                janelaPrincipal.txtTrechoPrevisto.Text = textoBloco;

                                textoParaEnviar =
                                    textoBloco;

                                blocoParaEnviar =
                                    janelaPrincipal.ObterChaveBlocoLetraMusica(
                                        posicao.Musica,
                                        janelaPrincipal.indiceInicioTelaMusica);

                                produziuPedidoHolyrics =
                                    true;

                                atualizouPagina = true;
                                // The reason and the origin below follow the same priority as the
                                // label: reidentification, then backward relocation, then the
                                // cursor leaving the block.
                                motivoAplicacao =
                                    decisao.ReidentificouMusica
                                        ? "troca automatica de musica confirmada pelo alinhador"
                                        : decisao.RelocalizouParaTras
                                            ? "retorno automatico confirmado para bloco anterior"
                                            : "cursor confirmado saiu do bloco exibido";

                                origemPedidoHolyrics =
                                    decisao.ReidentificouMusica
                                        ? "transicao-automatica-musica"
                                        : decisao.RelocalizouParaTras
                                            ? "relocalizacao-automatica-para-tras"
                                            : "alinhamento-qwen-continuo";
                                atualizarTela = true;
                            }
                        }

                        // A song change refreshes the list even when no new block text was
                        // produced.
                        if (musicaMudou)
                        {
                            atualizarTela = true;
                        }
                    }

                    // The watermark index is bounds-checked against the map before indexing, so a
                    // negative or out-of-range index only skips the confirmed-line highlight.
                    if (decisao.PossuiLinhaConfirmadaAutomaticamente &&
                        decisao.IndiceWatermarkAutomatico >= 0 &&
                        decisao.IndiceWatermarkAutomatico <
                        janelaPrincipal.mapaLetraAcompanhamentoContinuo.Count)
                    {
                        PosicaoLetraAcompanhamentoContinuo watermark =
                            janelaPrincipal.mapaLetraAcompanhamentoContinuo[
                                decisao.IndiceWatermarkAutomatico];

                        janelaPrincipal.AtualizarUltimaLinhaConfirmadaListaLetraMusica(
                            watermark.Musica,
                            watermark.IndiceSlide);
                    }

                    // Runs after the position branch. When both apply, the page values overwrite
                    // the text, key, reason and status chosen above, and still only one Holyrics
                    // send is scheduled.
                    if (decisaoPagina.DeveAtualizarPagina &&
                        musicaPagina is not null)
                    {
                        // IndexOf returns -1 when the song is no longer in the service list, and
                        // then the page change is skipped.
                        int indiceMusicaPagina =
                            janelaPrincipal.musicasCulto.IndexOf(
                                musicaPagina);

                        if (indiceMusicaPagina >= 0)
                        {
                            // The requested start is clamped into the song's slide range before
                            // the block start is found. For example, start 12 in a 10-slide song
                            // becomes 9.
                            int inicio =
                                janelaPrincipal.ObterInicioBlocoLetraMusica(
                                    musicaPagina,
                                    Math.Clamp(
                                        decisaoPagina.InicioPagina,
                                        0,
                                        musicaPagina.Slides.Count - 1));

                            // This branch changes the song and screen start but leaves
                            // indiceSlideMusicaAtual as it was.
                            janelaPrincipal.indiceMusicaAtual =
                                indiceMusicaPagina;

                            janelaPrincipal.indiceInicioTelaMusica =
                                inicio;

                            janelaPrincipal.SelecionarMusicaNaListaProgramaticamente(
                                janelaPrincipal.indiceMusicaAtual);

                            janelaPrincipal.txtMusicaAtual.Text =
                                musicaPagina.Titulo;

                            janelaPrincipal.txtTrechoAtual.Text =
                                $"{inicio + 1} de " +
                                musicaPagina.Slides.Count;

                            string textoBloco =
                                janelaPrincipal.MontarTextoMusicaParaExibicao(
                                    musicaPagina,
                                    inicio);

                            if (!string.IsNullOrWhiteSpace(
                                    textoBloco))
                            {
                                janelaPrincipal.txtLetraDetectada.Text =
                                    textoBloco;
                                janelaPrincipal.txtTrechoPrevisto.Text =
                                    textoBloco;
                                textoParaEnviar = textoBloco;
                                blocoParaEnviar =
                                    janelaPrincipal.ObterChaveBlocoLetraMusica(
                                        musicaPagina,
                                        inicio);
                                produziuPedidoHolyrics = true;
                                atualizouPagina = true;
                                motivoAplicacao =
                                    avaliacaoCandidataPagina.Elegivel
                                        ? "candidata pendente segura antecipou o proximo bloco"
                                        : decisaoPagina.Motivo;
                                // Replaces the status line written earlier in this method, so the
                                // anticipation message is what stays visible.
                                janelaPrincipal.txtStatus.Text =
                                    "♫ Proximo bloco antecipado · " +
                                    decisaoPagina.Motivo;

                                atualizarTela = true;
                            }
                        }
                    }

                    if (atualizarTela)
                    {
                        janelaPrincipal.AtualizarListaLetraMusica();
                    }

                    // Recorded before the Holyrics step so the after-values are set even when the
                    // method returns because Holyrics is off.
                    indiceMusicaDepois = janelaPrincipal.indiceMusicaAtual;
                    inicioBlocoDepois = janelaPrincipal.indiceInicioTelaMusica;

                    if (produziuPedidoHolyrics)
                    {
                        // With sending disabled, only the suppression reason is recorded;
                        // chamouAgendamentoHolyrics stays false.
                        if (!janelaPrincipal.holyricsAtivo)
                        {
                            motivoSupressaoHolyrics =
                                "envio ao Holyrics desativado nesta sessao";
                            return;
                        }
                        chamouAgendamentoHolyrics = true;
                        // Scheduled while the tracker lock is still held, using the block text and
                        // key chosen by whichever branch ran last.
                        janelaPrincipal.AgendarEnvioHolyricsMusica(
                            textoParaEnviar,
                            0,
                            blocoParaEnviar,
                            0,
                            false,
                            origemPedidoHolyrics);
                    }
                }
                finally
                {
                    Monitor.Exit(
                        janelaPrincipal.lockRastreadorMusica);
                }
            }
        }

        /// <summary>
        /// Holds the inputs for a deferred vocal separation. All three fields must be set before
        /// ExecutarSeparacao, which passes the conditioned audio and the default format to the
        /// separator and returns its result unchanged.
        /// </summary>
        private sealed class SeparacaoVocalPendente
        {
            public WaveFormat formatoPadrao;
            public SeparadorVocalSpleeter separador;
            public ResultadoCondicionamentoAudioMusica entradaSeparador;
            internal ResultadoSeparacaoVocal ExecutarSeparacao()
            {
                return separador.Separar(
                    entradaSeparador.Audio,
                    formatoPadrao);
            }
        }

        /// <summary>
        /// Carries the detector exception and the window so the message can be shown later.
        /// ExibirFalha writes a WPF control and must run on the dispatcher thread.
        /// </summary>
        private sealed class FalhaDetectorVoz
        {
            public Exception ex;
            public MainWindow janela;
            internal void ExibirFalha()
            {
                janela.txtStatus.Text =
                    "Falha no detector de voz; encerrando captura: " + ex.Message;
            }
        }

        /// <summary>
        /// State shared by a file transcription job. TranscreverAsync reads wavConvertido, which
        /// ConverterAudio returns but does not store, so the caller must assign the converted bytes
        /// before transcribing.
        /// </summary>
        private sealed class TranscricaoArquivo
        {
            public CancellationToken cancellationToken;
            public MainWindow janela;
            public string caminhoArquivo;
            public byte[] wavConvertido;
            public Action atualizarAceleracao;
            /// <summary>
            /// Cancellation is checked before and after conversion. The token is not passed into
            /// the conversion, so a cancel during it takes effect only once it returns, and the
            /// bytes are then not used.
            /// </summary>
            internal byte[] ConverterAudio()
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] wav =
                    janela.ConverterAudioParaWhisper(
                        caminhoArquivo);
                cancellationToken.ThrowIfCancellationRequested();
                return wav;
            }

            internal async Task TranscreverAsync()
            {
                // Checked before opening the model so a cancelled job does not load it.
                cancellationToken.ThrowIfCancellationRequested();

                using WhisperFactory fabrica =
                    janela.gerenciadorModelosWhisper.AbrirFactory(
                        janela.tipoModeloWhisperSelecionado);

                // The delegate is created on first use and reused on later runs with the same
                // object.
                atualizarAceleracao ??= new Action(AtualizarAceleracao);
                // The acceleration label is refreshed on the UI thread after the factory is
                // opened, so it reflects the model just loaded.
                await janela.Dispatcher.InvokeAsync(atualizarAceleracao);

                using WhisperProcessor processador =
                    fabrica.CreateBuilder()
                           .WithLanguage("pt")
                           .Build();

                using MemoryStream stream =
                    new MemoryStream(wavConvertido);

                // Segments stream in as Whisper produces them and are passed to the UI in order,
                // since each dispatcher call is awaited. The factory, processor and stream are
                // disposed when the method exits, including through a cancellation exception.
                await foreach (
                    SegmentData result in
                    processador.ProcessAsync(
                        stream,
                        cancellationToken))
                {
                    // Each segment gets its own object, so the queued callback shows that segment
                    // and not a later one.
                    SegmentoTranscricao segmento =
                        new SegmentoTranscricao
                        {
                            transcricao = this,
                            result = result
                        };

                    // Checked after each segment so nothing more is displayed once cancellation is
                    // requested.
                    cancellationToken.ThrowIfCancellationRequested();

                    await janela.Dispatcher.InvokeAsync(segmento.Exibir);
                }
            }

            internal void AtualizarAceleracao()
            {
                janela.AtualizarLabelAceleracao();
            }
        }

        /// <summary>
        /// UI callback for one Whisper segment. It appends the text, scrolls to the end, and shows
        /// the segment's time range as hh:mm:ss, for example "00:01:05 → 00:01:09".
        /// </summary>
        private sealed class SegmentoTranscricao
        {
            public SegmentData result;
            public TranscricaoArquivo transcricao;
            internal void Exibir()
            {
                transcricao.janela.txtTranscricaoArquivo.AppendText(
                    result.Text);

                transcricao.janela.txtTranscricaoArquivo.ScrollToEnd();

                transcricao.janela.AtualizarEstadoTranscricaoArquivo(
                    EstadoTranscricaoArquivo.Transcrevendo,
                    $"{result.Start:hh\\:mm\\:ss} → {result.End:hh\\:mm\\:ss}");
            }
        }

        /// <summary>
        /// Values captured once for a live output run and shared by its pending items: the output
        /// generation at capture time, the window, and the translation mode.
        /// </summary>
        private sealed class SaidaAoVivoContexto
        {
            public long geracao;
            public MainWindow janela;
            public DescritorModoTraducaoAoVivo modo;
        }

        private sealed class ItemSaidaAoVivoPendente
        {
            public ItemSaidaAoVivo item;
            public string textoSaida;
            public SaidaAoVivoContexto contexto;
            internal void Exibir()
            {
                // The item is dropped if the output generation or the content epoch changed after
                // it was created, so text from an earlier run or cleared content is never
                // appended.
                if (contexto.geracao !=
                    Interlocked.Read(
                        ref contexto.janela.geracaoSaidaAoVivo) ||
                    item.EpocaConteudo !=
                    Interlocked.Read(
                        ref contexto.janela.epocaConteudoAoVivo))
                {
                    return;
                }

                contexto.janela.AdicionarTextoTranscricaoAoVivo(
                    textoSaida);

                contexto.janela.txtStatus.Text =
                    "● LEGENDAS ATIVAS - ouvindo...";

                // The provider name appears only when the mode uses an external translator;
                // otherwise the status shows that no translation is applied.
                contexto.janela.txtStatusTraducaoAoVivo.Text =
                    contexto.modo.UsaTradutorExterno
                        ? $"✓ Traduzindo {contexto.modo.NomeExibicao} · {contexto.janela.provedorTraducaoAoVivoSessao.NomeExibicao}"
                        : $"Sem tradução · {contexto.modo.NomeExibicao}";

                // The foreground is bound to the "SuccessBrush" resource key rather than a fixed
                // color, so it follows the resource's current value.
                MainWindow.DefinirRecursoDinamico(
                    contexto.janela.txtStatusTraducaoAoVivo,
                    System.Windows.Controls.TextBlock.ForegroundProperty,
                    "SuccessBrush");
            }
        }
    }
}
