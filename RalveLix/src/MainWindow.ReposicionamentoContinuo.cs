/*
 * Keeps the continuous lyric-following pipeline and the on-screen song position in step at four
 * points: when the audio stream is invalidated, when the user picks a song, when the user moves a
 * page by hand, and when the session ends. Invalidation and manual moves clear the audio cores,
 * drain the pending window queue and restart the page anticipator under
 * lockAcompanhamentoContinuoMusica, while screen fields change on the dispatcher under
 * lockRastreadorMusica. The audio generation and the authoritative state version are captured
 * before deferred work is scheduled and checked again when it runs, so work for a superseded
 * stream or state is dropped. The ressincronizacaoAcompanhamentoContinuoEmAndamento flag lets one
 * manual move run at a time and makes pending reconciliations stand down meanwhile. Shutdown
 * completes the queue, can cancel, awaits the worker once and then resets the session fields.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Whisper.net;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Threading;               // ← necessário para Volatile, Interlocked
using System.Threading.Channels;      // ← necessário para Channel<T>



namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-anchors the pipeline after the audio stream changes. It snapshots the screen position,
    /// clears audio-side state and takes the aligner's line as the authority. If that differs from
    /// the screen, it schedules a UI reconciliation tagged with the generation and state version it
    /// was computed from.
    /// </summary>
    private void InvalidarAcompanhamentoContinuoMusica()
    {
        // Passes false for descartarOrdemInfraConfianca, whereas the manual move paths below pass
        // true.
        ResetarDetectorFraseMusica(descartarOrdemInfraConfianca: false);

        // Captured before any lock. If the generation moves on before the second lock is taken,
        // this call does nothing and the newer invalidation wins.
        var geracaoEsperada = Interlocked.Read(ref geracaoAudioMusica);

        int indiceMusica;
        int indiceSlide;
        int inicioPaginaEsperada;
        // The screen position is read under the tracker lock as one consistent snapshot. It is the
        // baseline that the aligner's position is compared against at the end.
        lock (lockRastreadorMusica)
        {
            indiceMusica = indiceMusicaAtual;
            indiceSlide = indiceSlideMusicaAtual;
            inicioPaginaEsperada = indiceInicioTelaMusica;
        }

        // Returns -1 when the screen position is not in the map; that value is also the fallback
        // when no aligner exists.
        var indiceEsperado = EncontrarIndiceGlobalAcompanhamentoContinuo(indiceMusica, indiceSlide);
        var indiceAtual = indiceEsperado;
        var inicioPaginaAtual = inicioPaginaEsperada;
        long versaoDepois;
        lock (lockAcompanhamentoContinuoMusica)
        {
            if (geracaoEsperada != Interlocked.Read(ref geracaoAudioMusica)) return;

            LimparNucleosAudioAcompanhamentoContinuo();
            estabilizadorLexicalContinuoMusica?.Resetar("O fluxo de áudio foi invalidado.");
            // Windows queued from the invalidated stream are read out and counted as discarded
            // instead of being processed.
            while (filaAcompanhamentoContinuoMusica?.Reader.TryRead(out _) == true)
                janelasDescartadasAcompanhamentoContinuo++;

            // The aligner's line wins; the screen snapshot is used only without an aligner. An
            // index of -1 or past the map skips the restart and state update and leaves only the
            // comparisons below.
            indiceAtual = alinhadorIncrementalContinuoMusica?.IndiceLinhaAtual ?? indiceEsperado;
            if (indiceAtual >= 0 && indiceAtual < mapaLetraAcompanhamentoContinuo.Count)
            {
                var posicao = mapaLetraAcompanhamentoContinuo[indiceAtual];
                var linhas = Math.Max(1, linhasPorPaginaAcompanhamentoContinuo);
                // Integer division floors the slide to its page start: with 4 lines per page,
                // slide 7 gives 7 / 4 * 4 = 4. The Math.Max guard keeps a zero or negative line
                // count from dividing by zero.
                inicioPaginaAtual = posicao.IndiceSlide / linhas * linhas;

                // Uma nova passada antecipada pode já ter sido iniciada para o mesmo
                // bloco durante o tempo em que o pipeline contínuo era reiniciado. O
                // watermark autoritativo deve, portanto, convergir para essa página e
                // não para a página ocupada pelo hotword antigo.
                if (antecipadorPaginaContinuoMusica != null &&
                    indiceMusicaAntecipadorPaginaContinuo == posicao.IndiceMusica)
                {
                    inicioPaginaAtual = antecipadorPaginaContinuoMusica.InicioPagina;
                }
                // The anticipator restarts at exactly the chosen page start and the authoritative
                // state follows, so the version read next reflects this update.
                ReiniciarAntecipadorPaginaAcompanhamentoContinuo(indiceAtual, preservarInicioAtual: false, inicioPaginaExplicito: inicioPaginaAtual);
                AtualizarEstadoAutoritativoAcompanhamentoContinuo(indiceAtual);
            }

            // Read inside the lock so the version handed to the reconciliation is the one this
            // call produced; any later update makes that reconciliation bail out.
            versaoDepois = Interlocked.Read(ref versaoEstadoAutoritativoAcompanhamentoContinuo);
        }

        var indiceAlterado = indiceAtual != indiceEsperado;
        var inicioPaginaAlterado = inicioPaginaAtual != inicioPaginaEsperada;
        var musicaAlterada = indiceAtual >= 0 &&
            indiceAtual < mapaLetraAcompanhamentoContinuo.Count &&
            mapaLetraAcompanhamentoContinuo[indiceAtual].IndiceMusica != indiceMusica;
        // Nothing is scheduled when line, page and song all match the screen, so an invalidation
        // without drift leaves the UI alone.
        if (indiceAlterado || inicioPaginaAlterado || musicaAlterada)
            AgendarReconciliacaoCursorAcompanhamentoContinuo(indiceAtual, inicioPaginaAtual, versaoDepois, geracaoEsperada);
    }

    /// <summary>
    /// Applies a position computed off the UI thread to the screen through BeginInvoke, without
    /// waiting. The closure rechecks everything when it runs, because the generation, state
    /// version, mode or a manual move may have changed since scheduling.
    /// </summary>
    private void AgendarReconciliacaoCursorAcompanhamentoContinuo(int indiceGlobal, int inicioPaginaEsperado, long versaoEstadoEsperada, long geracaoEsperada)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var aplicou = false;
            var atualizouBloco = false;
            var agendouHolyrics = false;
            ChaveBlocoLetraMusica? bloco = null;

            lock (lockRastreadorMusica)
            {
                // Any mismatch abandons the update silently. A newer generation or version makes
                // this position stale, a running manual move owns the screen, and an out-of-range
                // index would fail the map lookup.
                if (geracaoEsperada != Interlocked.Read(ref geracaoAudioMusica) ||
                    versaoEstadoEsperada != Interlocked.Read(ref versaoEstadoAutoritativoAcompanhamentoContinuo) ||
                    Volatile.Read(ref ressincronizacaoAcompanhamentoContinuoEmAndamento) != 0 ||
                    !modoMusicaAtivo || !UsarPipelineContinuoMusica ||
                    paradaCapturaEmAndamento || fechamentoEmAndamento ||
                    indiceGlobal < 0 || indiceGlobal >= mapaLetraAcompanhamentoContinuo.Count)
                    return;

                // Where the screen currently sits in the global map; used to tell whether the
                // target line is already shown.
                var posicaoAtual = EncontrarIndiceGlobalAcompanhamentoContinuo(indiceMusicaAtual, indiceSlideMusicaAtual);
                var posicao = mapaLetraAcompanhamentoContinuo[indiceGlobal];
                var alteraMusica = posicao.IndiceMusica != indiceMusicaAtual;
                // The expected start is clamped into the target song's slides and then snapped to
                // its block start, so a start computed for another song cannot index past this
                // one.
                var inicio = ObterInicioBlocoLetraMusica(posicao.Musica, Math.Clamp(inicioPaginaEsperado, 0, posicao.Musica.Slides.Count - 1));
                var jaAplicada = posicaoAtual == indiceGlobal;
                var inicioJaAplicado = !alteraMusica && indiceInicioTelaMusica == inicio;
                // Line and displayed block already match, so no field, text or send is touched and
                // no diagnostic is written.
                if (jaAplicada && inicioJaAplicado) return;

                if (alteraMusica) indiceInicioTelaMusica = -1;
                indiceMusicaAtual = posicao.IndiceMusica;
                indiceSlideMusicaAtual = posicao.IndiceSlide;
                SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);
                txtMusicaAtual.Text = posicao.Musica.Titulo;
                // Shown one-based: slide index 0 of 12 slides reads as "1 de 12".
                txtTrechoAtual.Text = $"{posicao.IndiceSlide + 1} de {posicao.Musica.Slides.Count}";
                AtualizarLinhaEntendidaListaLetraMusica(posicao.Musica, posicao.IndiceSlide);

                aplicou = true;
                // The block text is rebuilt only when the page start changes; a move within the
                // shown page updates only the current line and the list highlighting.
                if (!inicioJaAplicado)
                {
                    indiceInicioTelaMusica = inicio;
                    var textoBloco = MontarTextoMusicaParaExibicao(posicao.Musica, indiceInicioTelaMusica);
                    // Blank block text leaves the lyric boxes, the block key and the send
                    // untouched, though the page start field has already moved.
                    if (!string.IsNullOrWhiteSpace(textoBloco))
                    {
                        txtLetraDetectada.Text = textoBloco;
                        txtTrechoPrevisto.Text = textoBloco;
                        bloco = ObterChaveBlocoLetraMusica(posicao.Musica, indiceInicioTelaMusica);
                        atualizouBloco = true;
                        if (holyricsAtivo)
                        {
                            // Carries the captured generation and forcarReenvio false, unlike the
                            // manual paths, which pass generation 0 and force the send.
                            AgendarEnvioHolyricsMusica(
                                textoBloco,
                                geracaoEsperada,
                                bloco,
                                0,
                                forcarReenvio: false,
                                origem: "ressincronizacao-posicao-confirmada");
                            agendouHolyrics = true;
                        }
                    }
                }

                AtualizarListaLetraMusica();
                txtStatus.Text = "♫ Posição confirmada reconciliada após mudança do fluxo de áudio";
            }

            // Runs outside the tracker lock and only after an applied reconciliation, because
            // every early return leaves the closure before this point.
            RegistrarReconciliacaoCursorContinuoDiagnosticoMusica(indiceGlobal, inicioPaginaEsperado, versaoEstadoEsperada, geracaoEsperada, aplicou, atualizouBloco, agendouHolyrics, bloco);
        }));
    }

    /// <summary>
    /// Complementa o diagnóstico do antecipador de página com a ressincronização da
    /// fronteira global do ciclo. Esse evento permite correlacionar uma invalidação do
    /// áudio com a versão de estado para a qual o cursor retornou e com a decisão de
    /// atualizar, ou não, o bloco exibido.
    /// </summary>
    private void RegistrarReconciliacaoCursorContinuoDiagnosticoMusica(
        int indiceGlobal,
        int inicioPaginaEsperado,
        long versaoEstadoEsperada,
        long geracaoEsperada,
        bool aplicou,
        bool atualizouBloco,
        bool agendouHolyrics,
        ChaveBlocoLetraMusica? bloco)
    {
        // Without an active diagnostic session nothing is recorded.
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante)) return;

        // Numbers use the invariant culture so the event reads the same on any locale. The current
        // version and generation sit beside the expected ones so a stale reconciliation shows in
        // the log, and a null block leaves both block entries null.
        sessao.TentarRegistrarEvento("ressincronizacao-watermark-qwen", instante, dados: new Dictionary<string, string?>
        {
            ["indiceGlobal"] = indiceGlobal.ToString(CultureInfo.InvariantCulture),
            ["inicioPaginaEsperado"] = inicioPaginaEsperado.ToString(CultureInfo.InvariantCulture),
            ["versaoEstadoEsperada"] = versaoEstadoEsperada.ToString(CultureInfo.InvariantCulture),
            ["versaoEstadoAtual"] = Interlocked.Read(ref versaoEstadoAutoritativoAcompanhamentoContinuo).ToString(CultureInfo.InvariantCulture),
            ["geracaoEsperada"] = geracaoEsperada.ToString(CultureInfo.InvariantCulture),
            ["geracaoAtual"] = Interlocked.Read(ref geracaoAudioMusica).ToString(CultureInfo.InvariantCulture),
            ["aplicou"] = aplicou.ToString(),
            ["atualizouBloco"] = atualizouBloco.ToString(),
            ["agendouHolyrics"] = agendouHolyrics.ToString(),
            ["musicaBloco"] = bloco?.Musica.Titulo,
            ["inicioBloco"] = bloco?.IndiceInicio.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Moves the pipeline itself to a song and slide: the stabilizer, aligner and page anticipator
    /// reset to the new global index, and audio cores and queued windows from before the move are
    /// dropped. It throws when the pair is not in the session map. Callers pass the block start
    /// they have just put on screen, which also becomes the anticipator's page start.
    /// </summary>
    private void ReposicionarAcompanhamentoContinuoMusica(int indiceMusica, int indiceSlide)
    {
        lock (lockAcompanhamentoContinuoMusica)
        {
            var indiceGlobal = EncontrarIndiceGlobalAcompanhamentoContinuo(indiceMusica, indiceSlide);
            if (indiceGlobal < 0)
                throw new InvalidOperationException("A música escolhida não pertence ao mapa da sessão atual.");

            estabilizadorLexicalContinuoMusica?.Resetar("A posição da letra foi corrigida manualmente.");
            alinhadorIncrementalContinuoMusica?.ReposicionarManual(indiceGlobal);
            ReiniciarAntecipadorPaginaAcompanhamentoContinuo(indiceGlobal, preservarInicioAtual: false, inicioPaginaExplicito: indiceSlide);
            LimparNucleosAudioAcompanhamentoContinuo();
            while (filaAcompanhamentoContinuoMusica?.Reader.TryRead(out _) == true)
                janelasDescartadasAcompanhamentoContinuo++;
        }
    }

    /// <summary>
    /// Handles a song picked in the list. Audio is discarded before and after the UI update so
    /// nothing recorded for the old song can move the cursor. The pipeline is repositioned only
    /// after the screen shows the new block.
    /// </summary>
    private async Task TrocarMusicaManualAcompanhamentoContinuoMusicaAsync(int indiceMusica, int indiceSlide)
    {
        if (!modoMusicaAtivo || !UsarPipelineContinuoMusica ||
            indiceMusica < 0 || indiceMusica >= musicasCulto.Count ||
            musicasCulto[indiceMusica].Slides.Count == 0)
            return;

        lock (lockAcompanhamentoContinuoMusica)
        {
            // Until the pipeline has an aligner and a map containing the requested song and slide,
            // the list selection goes back to the current song and the pick is refused.
            if (alinhadorIncrementalContinuoMusica == null ||
                EncontrarIndiceGlobalAcompanhamentoContinuo(indiceMusica, indiceSlide) < 0)
            {
                SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);
                txtStatus.Text = "Aguarde o acompanhamento contínuo terminar de iniciar.";
                return;
            }
        }
        // Takes the single manual-move slot; if another move holds it, the list click is undone
        // and the request is dropped. The same flag makes scheduled reconciliations stand down.
        if (Interlocked.CompareExchange(ref ressincronizacaoAcompanhamentoContinuoEmAndamento, 1, 0) != 0)
        {
            SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);
            return;
        }

        // The list and page buttons stay disabled for the whole transaction so no second manual
        // move can start from the UI.
        btnAnteriorTrechoMusica.IsEnabled = false;
        btnProximoTrechoMusica.IsEnabled = false;
        lstMusicas.IsEnabled = false;
        var texto = string.Empty;
        ChaveBlocoLetraMusica? bloco = null;
        var aplicou = false;
        try
        {
            // A seleção manual invalida o áudio antigo ainda não transmitido internamente.
            ResetarDetectorFraseMusica(descartarOrdemInfraConfianca: true);
            lock (bufferLock)
            {
                bufferAudioAoVivo.SetLength(0);
                bufferAudioAoVivo.Position = 0;
            }

            // The closure re-validates the song on the dispatcher because the list may have
            // changed since the outer check.
            await Dispatcher.InvokeAsync(() =>
            {
                if (!modoMusicaAtivo || indiceMusica < 0 || indiceMusica >= musicasCulto.Count)
                    return;

                var musica = musicasCulto[indiceMusica];
                if (musica.Slides.Count == 0)
                    return;

                // An out-of-range slide is clamped and then snapped to its block start. The slide
                // index is set to that start too, so the pipeline is repositioned at the first
                // line of the block.
                var slide = Math.Clamp(indiceSlide, 0, musica.Slides.Count - 1);
                var inicio = ObterInicioBlocoLetraMusica(musica, slide);
                indiceMusicaAtual = indiceMusica;
                indiceSlideMusicaAtual = inicio;
                indiceInicioTelaMusica = inicio;
                linhasPorPaginaAcompanhamentoContinuo = Math.Max(1, ObterQuantidadeLinhasMusica());

                SelecionarMusicaNaListaProgramaticamente(indiceMusica);
                txtMusicaAtual.Text = musica.Titulo;
                txtTrechoAtual.Text = $"{inicio + 1} de {musica.Slides.Count}";
                texto = MontarTextoMusicaParaExibicao(musica, inicio);
                bloco = ObterChaveBlocoLetraMusica(musica, inicio);
                txtLetraDetectada.Text = texto;
                txtTrechoPrevisto.Text = texto;
                txtWhisperMusica.Text = "Aguardando áudio novo da música selecionada...";
                txtCandidatoAlinhamentoMusica.Text = "Aguardando uma correspondência após a troca manual...";
                txtStatus.Text = "♫ Música selecionada manualmente · primeiro bloco";
                AtualizarLinhaEntendidaListaLetraMusica(musica, inicio);

                AtualizarListaLetraMusica();
                // Only a non-blank block counts as applied; otherwise the pipeline is not
                // repositioned and nothing is sent.
                aplicou = !string.IsNullOrWhiteSpace(texto);
            });

            if (!aplicou)
                return;

            // Um segundo descarte fecha qualquer janela futura ainda produzida pelo worker
            // antes de iniciar uma passada limpa. Os dois passos acontecem antes do helper
            // assíncrono do acompanhamento contínuo receber, de forma segura, a nova posição da UI.
            ResetarDetectorFraseMusica(descartarOrdemInfraConfianca: true);
            lock (bufferLock)
            {
                bufferAudioAoVivo.SetLength(0);
                bufferAudioAoVivo.Position = 0;
            }
            // If the block start is missing from the map this throws; the finally block still
            // releases the flag and the controls.
            ReposicionarAcompanhamentoContinuoMusica(indiceMusicaAtual, indiceSlideMusicaAtual);
            if (holyricsAtivo)
                AgendarEnvioHolyricsMusica(texto, 0, bloco, 0, forcarReenvio: true, origem: "troca-manual-musica");
        }
        finally
        {
            // The flag is released first. Controls are re-enabled only while music mode and the
            // pipeline are on and no capture stop or window close is under way.
            Interlocked.Exchange(ref ressincronizacaoAcompanhamentoContinuoEmAndamento, 0);
            var liberar = modoMusicaAtivo && UsarPipelineContinuoMusica && !paradaCapturaEmAndamento && !fechamentoEmAndamento;
            lstMusicas.IsEnabled = liberar;
            btnAnteriorTrechoMusica.IsEnabled = liberar;
            btnProximoTrechoMusica.IsEnabled = liberar;
        }
    }

    /// <summary>
    /// Localiza a posição continua, e não o deslocamento relativo ao slide atual.
    /// Assim, a correção manual também funciona quando o mapa contém várias músicas.
    /// </summary>
    private int EncontrarIndiceGlobalAcompanhamentoContinuo(int indiceMusica, int indiceSlide) =>
        mapaLetraAcompanhamentoContinuo.FindIndex(posicao =>
            posicao.IndiceMusica == indiceMusica && posicao.IndiceSlide == indiceSlide);

    /// <summary>
    /// Avança ou recua o bloco de controle manualmente. A posição é atualizada imediatamente
    /// na interface e repassada ao acompanhamento contínuo somente após a conclusão da
    /// transação, evitando que novidades de áudio sobrescrevam a correção feita pelo usuário.
    /// </summary>
    private async Task MoverPaginaManualAcompanhamentoContinuoMusicaAsync(int deslocamento)
    {
        if (!modoMusicaAtivo || !UsarPipelineContinuoMusica)
            return;

        // Nothing can move until the aligner exists and the map has entries.
        lock (lockAcompanhamentoContinuoMusica)
        {
            if (alinhadorIncrementalContinuoMusica == null || mapaLetraAcompanhamentoContinuo.Count == 0)
            {
                txtStatus.Text = "Aguarde o acompanhamento contínuo terminar de iniciar.";
                return;
            }
        }

        // Contention drops the request without touching the screen. Unlike the song pick, the song
        // list itself is not disabled here.
        if (Interlocked.CompareExchange(ref ressincronizacaoAcompanhamentoContinuoEmAndamento, 1, 0) != 0)
            return;

        btnAnteriorTrechoMusica.IsEnabled = false;
        btnProximoTrechoMusica.IsEnabled = false;
        string texto = string.Empty;
        ChaveBlocoLetraMusica? bloco = null;
        var aplicou = false;
        try
        {
            ResetarDetectorFraseMusica(descartarOrdemInfraConfianca: true);
            lock (bufferLock)
            {
                bufferAudioAoVivo.SetLength(0);
                bufferAudioAoVivo.Position = 0;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // A removed current song leaves no valid index, and the screen stays as it is.
                if (!modoMusicaAtivo || indiceMusicaAtual < 0 || indiceMusicaAtual >= musicasCulto.Count)
                    return;

                var musica = musicasCulto[indiceMusicaAtual];
                var indiceMusicaOriginal = indiceMusicaAtual;
                // A page start of -1 means no block is tracked yet, so the current slide is the
                // base for the offset.
                var inicio = indiceInicioTelaMusica >= 0 ? indiceInicioTelaMusica : indiceSlideMusicaAtual;
                var novoInicio = inicio + deslocamento;

                // Past the end, the move goes to slide 0 of the next song; with start 8, offset 4
                // and 10 slides, 12 moves on. On the last song it stops at the last slide, which
                // the block snap below turns into the last page start.
                if (novoInicio >= musica.Slides.Count)
                {
                    if (indiceMusicaAtual + 1 >= musicasCulto.Count)
                    {
                        novoInicio = Math.Max(0, musica.Slides.Count - 1);
                    }
                    else
                    {
                        indiceMusicaAtual++;
                        musica = musicasCulto[indiceMusicaAtual];
                        novoInicio = 0;
                    }
                }
                else if (novoInicio < 0)
                {
                    // Before the start, the first song stays at 0. Any other song's predecessor
                    // opens on its last page: 10 slides with 4 lines per page give (10 - 1) / 4 *
                    // 4 = 8.
                    if (indiceMusicaAtual == 0)
                    {
                        novoInicio = 0;
                    }
                    else
                    {
                        indiceMusicaAtual--;
                        musica = musicasCulto[indiceMusicaAtual];
                        var linhas = Math.Max(1, ObterQuantidadeLinhasMusica());
                        novoInicio = musica.Slides.Count == 0
                            ? 0
                            : (musica.Slides.Count - 1) / linhas * linhas;
                    }
                }

                // An empty neighbouring song restores the previous index and leaves the screen
                // untouched; the block clamp below needs at least one slide.
                if (musica.Slides.Count == 0)
                {
                    indiceMusicaAtual = indiceMusicaOriginal;
                    return;
                }

                // Clamping and then snapping keeps every computed start inside the song and on a
                // block boundary.
                novoInicio = Math.Clamp(novoInicio, 0, musica.Slides.Count - 1);
                novoInicio = ObterInicioBlocoLetraMusica(musica, novoInicio);
                indiceSlideMusicaAtual = novoInicio;
                indiceInicioTelaMusica = novoInicio;
                // Lines per page is refreshed so the pipeline's later page arithmetic uses the
                // current layout.
                linhasPorPaginaAcompanhamentoContinuo = Math.Max(1, ObterQuantidadeLinhasMusica());

                SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);
                txtMusicaAtual.Text = musica.Titulo;
                txtTrechoAtual.Text = $"{novoInicio + 1} de {musica.Slides.Count}";
                texto = MontarTextoMusicaParaExibicao(musica, novoInicio);
                bloco = ObterChaveBlocoLetraMusica(musica, novoInicio);
                txtLetraDetectada.Text = texto;
                txtTrechoPrevisto.Text = texto;
                txtStatus.Text = "♫ Posição corrigida manualmente";
                AtualizarLinhaEntendidaListaLetraMusica(musica, novoInicio);

                AtualizarListaLetraMusica();
                aplicou = true;
            });

            if (!aplicou)
                return;

            // As with a song pick, audio is discarded again after the screen update and before the
            // pipeline is repositioned.
            ResetarDetectorFraseMusica(descartarOrdemInfraConfianca: true);
            lock (bufferLock)
            {
                bufferAudioAoVivo.SetLength(0);
                bufferAudioAoVivo.Position = 0;
            }

            ReposicionarAcompanhamentoContinuoMusica(indiceMusicaAtual, indiceSlideMusicaAtual);
            // Unlike the song pick, blank text is not sent; the move counted as applied as soon as
            // the song had slides.
            if (holyricsAtivo && !string.IsNullOrWhiteSpace(texto))
                AgendarEnvioHolyricsMusica(
                    texto,
                    0,
                    bloco,
                    0,
                    forcarReenvio: true,
                    origem: "correcao-manual-pagina");
        }
        finally
        {
            Interlocked.Exchange(ref ressincronizacaoAcompanhamentoContinuoEmAndamento, 0);
            // Both buttons share one condition; the second button copies the first.
            btnAnteriorTrechoMusica.IsEnabled = modoMusicaAtivo && UsarPipelineContinuoMusica && !paradaCapturaEmAndamento && !fechamentoEmAndamento;
            btnProximoTrechoMusica.IsEnabled = btnAnteriorTrechoMusica.IsEnabled;
        }
    }

    /// <summary>
    /// Shuts down without cancelling: the worker can still read the windows already queued before
    /// the channel ends.
    /// </summary>
    private Task ConcluirAcompanhamentoContinuoMusicaAsync() => EncerrarAcompanhamentoContinuoMusicaAsync(cancelar: false);

    /// <summary>
    /// Same shutdown, but it also signals the session's cancellation token.
    /// </summary>
    private Task CancelarAcompanhamentoContinuoMusicaAsync() => EncerrarAcompanhamentoContinuoMusicaAsync(cancelar: true);

    /// <summary>
    /// Starts at most one shutdown per session and hands every caller the same task.
    /// </summary>
    private Task EncerrarAcompanhamentoContinuoMusicaAsync(bool cancelar)
    {
        lock (lockAcompanhamentoContinuoMusica)
        {
            // With no running session, the last shutdown task is returned as it is.
            if (tarefaAcompanhamentoContinuoMusica == null)
                return tarefaEncerramentoAcompanhamentoContinuoMusica;

            // A shutdown in progress is shared, and a cancel request can still escalate it to
            // cancellation.
            if (!tarefaEncerramentoAcompanhamentoContinuoMusica!.IsCompleted)
            {
                if (cancelar)
                    cancelamentoAcompanhamentoContinuoMusica?.Cancel();
                return tarefaEncerramentoAcompanhamentoContinuoMusica;
            }

            aceitarJanelasAcompanhamentoContinuoMusica = false;
            // Completing the writer lets the worker read what is queued and then see the channel
            // end; the flag cleared above stops new windows being queued.
            filaAcompanhamentoContinuoMusica?.Writer.TryComplete();
            if (cancelar)
                cancelamentoAcompanhamentoContinuoMusica?.Cancel();

            // References are captured under the lock so the cleanup acts on this session even if
            // the fields are replaced later.
            var worker = tarefaAcompanhamentoContinuoMusica;
            var fila = filaAcompanhamentoContinuoMusica;
            var cancelamento = cancelamentoAcompanhamentoContinuoMusica;
            tarefaEncerramentoAcompanhamentoContinuoMusica =
                AguardarELimparAcompanhamentoContinuoMusicaAsync(worker, fila, cancelamento);
            return tarefaEncerramentoAcompanhamentoContinuoMusica;
        }
    }

    private async Task AguardarELimparAcompanhamentoContinuoMusicaAsync(
        Task worker,
        Channel<JanelaPendenteAcompanhamentoContinuo>? fila,
        CancellationTokenSource? cancelamento)
    {
        // A cancellation exception is the expected end of a cancelled session and is swallowed.
        // Any other worker failure reaches whoever awaits the shutdown, after the cleanup has run.
        try
        {
            // ConfigureAwait(false) lets the cleanup continue off the captured context; the
            // cleanup relies on the lock for its shared state.
            await worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (lockAcompanhamentoContinuoMusica)
            {
                // Only clears fields still owned by this worker. If a new session started
                // meanwhile, its state is left intact.
                if (ReferenceEquals(tarefaAcompanhamentoContinuoMusica, worker))
                {
                    tarefaAcompanhamentoContinuoMusica = null;
                    filaAcompanhamentoContinuoMusica = null;
                    cancelamentoAcompanhamentoContinuoMusica = null;
                    aceitarJanelasAcompanhamentoContinuoMusica = false;
                    alinhadorIncrementalContinuoMusica = null;
                    estabilizadorLexicalContinuoMusica?.Resetar("A sessão de acompanhamento foi encerrada.");
                    estabilizadorLexicalContinuoMusica = null;
                    antecipadorPaginaContinuoMusica = null;
                    indiceMusicaAntecipadorPaginaContinuo = -1;
                    // The line count returns to 1, the smallest value the page arithmetic accepts.
                    linhasPorPaginaAcompanhamentoContinuo = 1;
                    mapaLetraAcompanhamentoContinuo = [];
                    LimparNucleosAudioAcompanhamentoContinuo();
                }
            }
            // The token source is disposed in every case, outside the lock, even when a newer
            // session owns the fields.
            cancelamento?.Dispose();
        }
    }
}
