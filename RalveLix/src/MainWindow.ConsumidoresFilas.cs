/*
 * Runs two channel consumers for the main window, each taking one item at a time. The music
 * consumer gets audio windows, transcribes them unless they are near silence, and filters the text
 * by language. Under a lock it stabilizes that text and aligns it to the lyrics map, then logs
 * diagnostics and shows the decision. The live consumer translates each item when a translator is
 * present, feeds the rolling caption formatter and shows the result on the UI thread. Both compare
 * generation counters, read with Interlocked, against values on the item, so work started before a
 * restart is dropped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stale windows are skipped with continue and the loop goes on; a fault other than
    /// cancellation shows the failure and asks the engine to stop.
    /// </summary>
    private async Task ProcessarAcompanhamentoContinuoMusicaAsync(
        ChannelReader<JanelaPendenteAcompanhamentoContinuo> leitor,
        CancellationToken token)
    {
        try
        {
            await foreach (JanelaPendenteAcompanhamentoContinuo janela in leitor.ReadAllAsync(token))
            {
                // This check runs before transcription, so windows queued for an older audio
                // generation cost nothing.
                if (janela.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                {
                    continue;
                }

                // Queue wait runs from the enqueue timestamp to now; the stopwatch below times
                // only this window's processing.
                TimeSpan esperaFila = Stopwatch.GetElapsedTime(janela.TimestampEnfileiramento);
                Stopwatch cronometro = Stopwatch.StartNew();
                // Silence is judged on the original audio, while transcription uses the
                // conditioned audio; a near-silent window yields empty text and skips the engine.
                ResultadoQuaseSilencioQwenMusica quaseSilencio = PoliticaQuaseSilencioQwenMusica.Avaliar(janela.AudioOriginal, janela.Formato);
                string textoBruto = quaseSilencio.DeveIgnorar
                    ? string.Empty
                    : await TranscreverComMotorMusicaAsync(janela.AudioCondicionado, janela.Formato, token, janela.GeracaoAudio).ConfigureAwait(false);
                ResultadoFiltroIdiomaLetraMusica filtro = FiltrarIdiomaMusica(textoBruto);
                // Cancellation is checked again here because the transcription await and the
                // filter may have outlasted the token.
                token.ThrowIfCancellationRequested();
                cronometro.Stop();
                // The generation can change during the transcription await, so it is checked again
                // before any shared state is touched.
                if (janela.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                {
                    continue;
                }

                PosicaoLetraAcompanhamentoContinuo? posicaoAtual = null;
                PosicaoLetraAcompanhamentoContinuo? posicaoCandidata = null;
                MusicaItem? musicaAntecipada = null;
                ResultadoEstabilizacaoLexicalMusica estabilizacao;
                string textoEstabilizado;
                ResultadoAlinhamentoIncrementalMusica alinhamento;
                ResultadoAntecipacaoPaginaMusica antecipacao;
                AvaliacaoCandidataPaginaContinuo? avaliacaoCandidata;
                // The generation check and both component updates happen inside one lock, so they
                // stay consistent with any other code that takes this same lock; continue here
                // releases the lock.
                lock (lockAcompanhamentoContinuoMusica)
                {
                    if (janela.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica)
                        || alinhadorIncrementalContinuoMusica is null
                        || estabilizadorLexicalContinuoMusica is null)
                    {
                        continue;
                    }

                    // The stabilizer receives only the language-accepted text, and its stabilized
                    // output is what the aligner observes.
                    estabilizacao = estabilizadorLexicalContinuoMusica.Adicionar(new HipoteseRollingLexicalMusica(
                        janela.Sequencia,
                        DateTimeOffset.UtcNow,
                        janela.Inicio,
                        janela.Fim,
                        filtro.TextoAceito,
                        idiomaLetraMusicaSessao));
                    textoEstabilizado = estabilizacao.TextoEstabilizado;
                    // The last argument marks the observation as carrying speech only when the
                    // stabilized text is not blank.
                    alinhamento = alinhadorIncrementalContinuoMusica.Observar(new ObservacaoAsrIncrementalMusica(
                        janela.Sequencia,
                        janela.Fim,
                        textoEstabilizado,
                        !string.IsNullOrWhiteSpace(textoEstabilizado)));
                    resultadosProcessadosAcompanhamentoContinuo++;
                    // An index outside the lyrics map, such as a negative one, leaves the position
                    // null instead of throwing.
                    if (alinhamento.IndiceLinhaAtual >= 0 && alinhamento.IndiceLinhaAtual < mapaLetraAcompanhamentoContinuo.Count)
                    {
                        posicaoAtual = mapaLetraAcompanhamentoContinuo[alinhamento.IndiceLinhaAtual];
                    }

                    if (alinhamento.IndiceLinhaCandidata >= 0 && alinhamento.IndiceLinhaCandidata < mapaLetraAcompanhamentoContinuo.Count)
                    {
                        posicaoCandidata = mapaLetraAcompanhamentoContinuo[alinhamento.IndiceLinhaCandidata];
                    }

                    antecipacao = ObservarAntecipacaoPaginaAcompanhamentoContinuo(
                        janela,
                        alinhamento,
                        textoEstabilizado,
                        filtro.TextoAceito,
                        out musicaAntecipada,
                        out avaliacaoCandidata);
                    AtualizarEstadoAutoritativoAcompanhamentoContinuo(alinhamento.IndiceLinhaAtual);
                    // A backward relocation or a new song invalidates the rolling consensus; the
                    // reset message names which of the two happened.
                    if (alinhamento.RelocalizouParaTras || alinhamento.ReidentificouMusica)
                    {
                        estabilizadorLexicalContinuoMusica.Resetar(alinhamento.ReidentificouMusica
                            ? "Outra música foi identificada; o consenso rolling foi reiniciado."
                            : "A trajetória anterior foi confirmada; o consenso rolling foi reiniciado.");
                    }
                }

                RegistrarJanelaAcompanhamentoContinuoDiagnosticoMusica(
                    janela,
                    textoBruto,
                    filtro,
                    estabilizacao,
                    quaseSilencio,
                    alinhamento,
                    antecipacao,
                    posicaoAtual,
                    posicaoCandidata,
                    avaliacaoCandidata,
                    esperaFila,
                    cronometro.Elapsed);

                // A result exists only when there is a candidate position; confidence and lexical
                // score both take the target line score.
                ResultadoMusica? resultado = posicaoCandidata is null
                    ? null
                    : new ResultadoMusica
                    {
                        Musica = posicaoCandidata.Musica,
                        IndiceMusica = posicaoCandidata.IndiceMusica,
                        IndiceSlide = posicaoCandidata.IndiceSlide,
                        Texto = posicaoCandidata.Musica.Slides[posicaoCandidata.IndiceSlide],
                        Confianca = alinhamento.ScoreLinhaAlvo,
                        ScoreLexical = alinhamento.ScoreLinhaAlvo,
                        ScoreOrdenacao = alinhamento.ScoreTransicao
                    };

                // Near-silent windows produce no recognition record, though they still reach the
                // display decision below.
                if (!quaseSilencio.DeveIgnorar)
                {
                    RegistrarReconhecimentoDiagnosticoMusica(
                        textoBruto,
                        cronometro.Elapsed,
                        resultado,
                        janela.VocalFoiIsolado
                            ? ObterFonteModeloSeparacaoVocal(janela.ModeloSeparacao) + "-normalizado-continuo"
                            : "mix-normalizado-continuo");
                }

                // The display decision is awaited, so the next window is read only after this one
                // has been applied.
                ResultadoAplicacaoExibicaoContinuo aplicacao = await MostrarDecisaoAcompanhamentoContinuoMusicaAsync(
                    janela,
                    textoEstabilizado,
                    filtro,
                    estabilizacao,
                    alinhamento,
                    posicaoCandidata,
                    antecipacao,
                    musicaAntecipada,
                    avaliacaoCandidata,
                    quaseSilencio.DeveIgnorar,
                    cronometro.Elapsed,
                    esperaFila);
                RegistrarAplicacaoExibicaoContinuoDiagnosticoMusica(janela, alinhamento, antecipacao, avaliacaoCandidata, aplicacao);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            try
            {
                // A failure to reach the UI thread is swallowed so that the stop request below
                // still runs.
                await Dispatcher.InvokeAsync(() => ExibirFalhaAcompanhamentoContinuoMusica(ex));
            }
            catch
            {
            }

            SolicitarParadaAposFalhaMotorMusica();
        }
    }

    /// <summary>
    /// The generation is fixed for the whole consumer; once it no longer matches, the loop returns.
    /// The content epoch is checked per item instead.
    /// </summary>
    private async Task ProcessarSaidaAoVivoAsync(
        ChannelReader<ItemSaidaAoVivo> leitor,
        long geracao,
        DescritorModoTraducaoAoVivo modo,
        ITradutorTextoAoVivo? tradutor,
        FormatadorLegendaRolanteAoVivo formatador,
        CancellationToken cancellationToken)
    {
        // Zero means no item has been seen yet, so the first item can trigger neither a gap nor a
        // continuity reset.
        long ultimaSequencia = 0L;
        long ultimaContinuidade = 0L;
        try
        {
            await foreach (ItemSaidaAoVivo item in leitor.ReadAllAsync(cancellationToken))
            {
                // The pending counter goes down for every item read, before any skip, so it
                // matches what was taken off the channel.
                Interlocked.Decrement(ref pendentesFilaSaidaAoVivo);
                if (geracao != Interlocked.Read(ref geracaoSaidaAoVivo))
                {
                    return;
                }

                long sequenciaAnterior = ultimaSequencia;
                // For example, previous sequence 5 and current 8 gives a gap; below, 8 − 5 − 1 = 2
                // items count as skipped.
                bool houveSalto = sequenciaAnterior > 0L && item.Sequencia > sequenciaAnterior + 1L;
                // The sequence is recorded even if the item is skipped later by the epoch check.
                ultimaSequencia = item.Sequencia;
                lock (lockEstadoProcessamentoSaidaAoVivo)
                {
                    if (item.EpocaConteudo != Interlocked.Read(ref epocaConteudoAoVivo))
                    {
                        continue;
                    }

                    // A change of continuity between items clears the formatter's accumulated
                    // caption, invalidates the send controller and bumps the caption version.
                    if (ultimaContinuidade != 0L && item.Continuidade != ultimaContinuidade)
                    {
                        formatador.Reset();
                        controleEnvioHolyricsAoVivo.Invalidar(true);
                        Interlocked.Increment(ref versaoLegendaHolyrics);
                    }

                    ultimaContinuidade = item.Continuidade;
                }

                if (houveSalto)
                {
                    // Math.Max keeps the reported count at least 1.
                    long saltados = Math.Max(1L, item.Sequencia - sequenciaAnterior - 1L);
                    RegistrarFilaDiagnosticoAoVivo(
                        item.SequenciaBloco,
                        $"salto-detectado:{saltados};" + $"saida={item.Sequencia}",
                        Interlocked.Read(ref descartadosFilaSaidaAoVivo));
                    AtualizarStatusTraducaoAoVivo("Tradução atrasada; retomando pelo trecho mais recente.", true);
                }

                long inicioTraducao = Stopwatch.GetTimestamp();
                string textoSaida;
                try
                {
                    // Without a translator the source text passes through unchanged, with no
                    // normalization and no translation diagnostic.
                    textoSaida = tradutor is null
                        ? item.TextoFonte
                        : await tradutor.TraduzirAsync(item.TextoFonte, modo.IdiomaOrigem, modo.IdiomaDestino, cancellationToken);
                    if (tradutor is not null)
                    {
                        ResultadoNormalizacaoPortuguesBrasil normalizado = NormalizadorPortuguesBrasil.AplicarAoVivo(
                            textoSaida,
                            provedorTraducaoAoVivoSessao.Provedor,
                            modo.IdiomaOrigem,
                            modo.IdiomaDestino);
                        textoSaida = normalizado.Texto;
                        RegistrarTraducaoDiagnosticoAoVivo(
                            item.SequenciaBloco,
                            item.TextoFonte,
                            textoSaida,
                            Stopwatch.GetElapsedTime(inicioTraducao).TotalMilliseconds,
                            null);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation of this consumer's own token ends the loop here; other
                    // exceptions are logged and the loop moves to the next item.
                    return;
                }
                catch (Exception ex)
                {
                    RegistrarTraducaoDiagnosticoAoVivo(
                        item.SequenciaBloco,
                        item.TextoFonte,
                        null,
                        Stopwatch.GetElapsedTime(inicioTraducao).TotalMilliseconds,
                        ObterMensagemSeguraTraducao(ex));
                    // A translation failure is shown only if the item still belongs to the current
                    // generation and epoch.
                    if (geracao != Interlocked.Read(ref geracaoSaidaAoVivo)
                        || item.EpocaConteudo != Interlocked.Read(ref epocaConteudoAoVivo))
                    {
                        continue;
                    }

                    await MostrarFalhaTraducaoAoVivoAsync(item.TextoFonte, ObterMensagemSeguraTraducao(ex), geracao, item.EpocaConteudo);
                    continue;
                }

                // The translation await may have outlasted a restart or an epoch change, so both
                // are checked again under the lock before the formatter is touched.
                lock (lockEstadoProcessamentoSaidaAoVivo)
                {
                    if (geracao != Interlocked.Read(ref geracaoSaidaAoVivo)
                        || item.EpocaConteudo != Interlocked.Read(ref epocaConteudoAoVivo))
                    {
                        continue;
                    }

                    // The formatter accumulates text into a rolling caption; only a non-blank
                    // caption is scheduled for sending, and only while sending is active.
                    string legenda = formatador.Adicionar(textoSaida);
                    if (holyricsAtivo && !string.IsNullOrWhiteSpace(legenda))
                    {
                        AgendarEnvioHolyricsAoVivo(legenda, geracao, item.SequenciaBloco);
                    }
                }

                // Display runs on the UI thread after the lock is released and is awaited, keeping
                // output in channel order.
                await Dispatcher.InvokeAsync(() => ExibirSaidaTraducaoAoVivo(item, textoSaida, geracao, modo));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
