/*
 * Runs the music pause mode. Each audio block, with its vocal flag, goes through a pause tracker
 * under lockPausasMusica, and the tracker's decisions become slide advances. When extra speech is
 * to be ignored, each vocal interval's audio is buffered and sent through an async queue, where
 * Whisper transcribes it and it is judged as lyric or extra speech. A generation counter, bumped
 * by start, suspend, end and reset, makes late callbacks from an older session drop out. Interval
 * ids and attempt numbers reject stale or already resolved results, and a timeout races each
 * queued classification.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace RalveLix;

public partial class MainWindow
{
   /// <summary>
   /// Refuses to start while a previous veto queue exists or its cancellation task is still
   /// running. It then bumps the generation, builds a fresh tracker, clears the interval state and,
   /// if asked, starts the queue with the generation captured under the lock. If another call bumps
   /// the generation before the queue starts, IniciarFilaVetoFalaExtraMusica sees the mismatch and
   /// returns without starting it.
   /// </summary>
   private void InicializarModoPausasMusicaSessao(
      int linhasPorTela,
      double duracaoPausaSegundos,
      bool ignorarFalasExtras
   )
   {
      // Checked under the queue lock, the same lock CancelarFilaVetoFalaExtraMusicaAsync uses to
      // swap the field and the cancellation task.
      lock (lockFilaVetoFalaExtraMusica)
         if (
            filaVetoFalaExtraMusica != null
            || !tarefaCancelamentoFilaVetoFalaExtraMusica.IsCompleted
         )
            throw new InvalidOperationException(
               "Finalize a sessão musical anterior antes de reiniciar."
            );

      long geracao;
      lock (lockPausasMusica)
      {
         // The new value invalidates every decision, classification and UI callback still carrying
         // an older generation.
         geracao = Interlocked.Increment(ref geracaoPausasMusica);
         var linhasVisiveis = linhasPorTela;

         // The visible line count is capped by the song's slide count and floored at 1. For
         // example, a song with 3 slides and 4 lines per screen gives 3, and an empty song gives
         // 1.
         if (indiceMusicaAtual >= 0 && indiceMusicaAtual < musicasCulto.Count)
            linhasVisiveis = Math.Clamp(
               musicasCulto[indiceMusicaAtual].Slides.Count,
               1,
               linhasPorTela
            );
         // The pause confirmation time is clamped to 0.5–4 s, so a requested 6 s becomes 4 s and
         // 0.2 s becomes 0.5 s.
         rastreadorPausasMusica = new(
            linhasVisiveis,
            new()
            {
               DuracaoConfirmacaoInicio = TimeSpan.FromMilliseconds(800),
               DuracaoMinimaVocal = TimeSpan.FromMilliseconds(800),
               DuracaoConfirmacaoPausa = TimeSpan.FromSeconds(
                  Math.Clamp(duracaoPausaSegundos, 0.5, 4)
               ),
               AguardarClassificacaoAntesDeAvancar = ignorarFalasExtras,
            }
         );

         // Clears the per-interval buffer, format, classification flags, attempt counters and
         // expected lines so nothing leaks from the prior session.
         bufferIntervaloPausasMusica.SetLength(0);
         bufferIntervaloPausasMusica.Position = 0;
         formatoIntervaloPausasMusica = null;
         classificacaoIntervaloPausasSolicitada = false;
         classificacaoIntervaloPausasConcluida = false;
         tentativasClassificacaoIntervaloPausas = 0;
         ultimaTentativaClassificacaoResolvida = 0;
         linhaEsperadaIntervaloPausas = string.Empty;
         proximaLinhaEsperadaIntervaloPausas = null;
         // Set last, inside the lock, so no block is processed against a half-initialised tracker.
         aceitarAvancosPausasMusica = true;
      }

      // The queue is started outside the pause lock; IniciarFilaVetoFalaExtraMusica takes only the
      // queue lock.
      if (ignorarFalasExtras)
         IniciarFilaVetoFalaExtraMusica(geracao);
   }

   /// <summary>
   /// Stops advances and invalidates in-flight work by bumping the generation, but leaves the
   /// tracker, buffer and interval state untouched.
   /// </summary>
   private void SuspenderAvancosModoPausasMusica()
   {
      lock (lockPausasMusica)
      {
         Interlocked.Increment(ref geracaoPausasMusica);
         aceitarAvancosPausasMusica = false;
      }
   }

   /// <summary>
   /// Tears down the tracker and interval state and stops advances. The veto queue is not touched
   /// here; it is stopped through CancelarFilaVetoFalaExtraMusicaAsync.
   /// </summary>
   private void EncerrarModoPausasMusicaSessao()
   {
      lock (lockPausasMusica)
      {
         Interlocked.Increment(ref geracaoPausasMusica);
         aceitarAvancosPausasMusica = false;
         rastreadorPausasMusica?.Resetar();
         rastreadorPausasMusica = null;
         bufferIntervaloPausasMusica.SetLength(0);
         bufferIntervaloPausasMusica.Position = 0;
         formatoIntervaloPausasMusica = null;
         classificacaoIntervaloPausasSolicitada = false;
         classificacaoIntervaloPausasConcluida = false;
         tentativasClassificacaoIntervaloPausas = 0;
         ultimaTentativaClassificacaoResolvida = 0;
         linhaEsperadaIntervaloPausas = string.Empty;
         proximaLinhaEsperadaIntervaloPausas = null;
      }
   }

   /// <summary>
   /// Invalidates in-flight work and clears interval state but keeps aceitarAvancosPausasMusica as
   /// it was. With preservarProgressoPagina the tracker only restarts its signal and keeps page
   /// progress; otherwise it is fully reset.
   /// </summary>
   private void ResetarModoPausasMusica(
      bool preservarProgressoPagina = false
   )
   {
      lock (lockPausasMusica)
      {
         Interlocked.Increment(ref geracaoPausasMusica);

         if (preservarProgressoPagina)
            rastreadorPausasMusica?
               .ReiniciarSinalPreservandoProgresso();
         else
            rastreadorPausasMusica?.Resetar();

         bufferIntervaloPausasMusica.SetLength(0);
         bufferIntervaloPausasMusica.Position = 0;
         formatoIntervaloPausasMusica = null;
         classificacaoIntervaloPausasSolicitada = false;
         classificacaoIntervaloPausasConcluida = false;
         tentativasClassificacaoIntervaloPausas = 0;
         ultimaTentativaClassificacaoResolvida = 0;
         linhaEsperadaIntervaloPausas = string.Empty;
         proximaLinhaEsperadaIntervaloPausas = null;
      }
   }

   /// <summary>
   /// Returns true only when advances are accepted, no resync is running, the generation matches
   /// and a tracker exists. Dispatcher callbacks use it to skip UI updates for a stale session.
   /// </summary>
   private bool GeracaoPausasMusicaValida(long geracao)
   {
      lock (lockPausasMusica)
         return aceitarAvancosPausasMusica
            && Volatile.Read(
               ref ressincronizacaoPausasMusicaEmAndamento
            ) == 0
            && geracao == Interlocked.Read(ref geracaoPausasMusica)
            && rastreadorPausasMusica != null;
   }

   /// <summary>
   /// Feeds one block to the tracker, maintains the interval buffer, and decides under the lock
   /// whether to snapshot audio for classification. All awaits happen after the lock is released,
   /// using locals captured inside it. A geracaoEsperada of 0 skips the generation match; any
   /// positive value must equal the current generation.
   /// </summary>
   private async Task ProcessarBlocoModoPausasMusicaAsync(
      byte[] audio,
      WaveFormat formato,
      bool haVocal,
      long geracaoEsperada = 0,
      TimeSpan creditoPausa = default
   )
   {
      // An empty block or a zero byte rate returns early, which also avoids dividing by zero in
      // the duration.
      if (audio.Length == 0 || formato.AverageBytesPerSecond <= 0)
         return;

      // O crédito substitui a duração física da pausa na decisão atômica.
      var duracaoFisica = TimeSpan.FromSeconds(
         audio.Length / (double)formato.AverageBytesPerSecond
      );
      // These locals carry results out of the lock so the awaits below never run while holding it.
      byte[]? audioParaClassificar = null;
      WaveFormat? formatoParaClassificar = null;
      long geracaoDecisao = 0;
      long geracaoClassificacao = 0;
      long idIntervalo = 0;
      long idIntervaloAtual = 0;
      int tentativaClassificacao = 0;
      var devePrepararClassificacao = false;
      var idIntervaloReferencia = 0L;

      DecisaoRastreadorPausasMusica decisao;

      lock (lockPausasMusica)
      {
         if (
            !aceitarAvancosPausasMusica
            || Volatile.Read(ref ressincronizacaoPausasMusicaEmAndamento) != 0
            || rastreadorPausasMusica == null
            || geracaoEsperada > 0
            && geracaoEsperada
               != Interlocked.Read(ref geracaoPausasMusica)
         )
         {
            return;
         }

         geracaoDecisao = Interlocked.Read(ref geracaoPausasMusica);
         var estadoAnterior = rastreadorPausasMusica.Estado;
         // Credit applies only to non-vocal blocks and only when it exceeds the real length. For
         // example, a 0.2 s silent block with 1 s of credit counts as 1 s of pause.
         var duracaoDecisao = !haVocal && creditoPausa > duracaoFisica
            ? creditoPausa
            : duracaoFisica;
         decisao = rastreadorPausasMusica.Processar(haVocal, duracaoDecisao);

         var estadoConfirmouInicioVocal =
            decisao.Estado is EstadoRastreadorPausasMusica.ConfirmandoInicio
                                       or EstadoRastreadorPausasMusica.VocalAtivo
                                       or EstadoRastreadorPausasMusica.ConfirmandoPausa;

         // A new interval starts when vocal arrives while the tracker was Inativo or
         // PausaConfirmada and it has moved into a vocal state. The new id makes results for the
         // previous interval fail the id check.
         if (
            haVocal
            && (estadoAnterior == EstadoRastreadorPausasMusica.Inativo
            || estadoAnterior == EstadoRastreadorPausasMusica.PausaConfirmada)
            && estadoConfirmouInicioVocal
         )
         {
            intervaloAtualPausasMusica = Interlocked.Increment(
               ref sequenciaIntervaloPausasMusica
            );
            bufferIntervaloPausasMusica.SetLength(0);
            bufferIntervaloPausasMusica.Position = 0;
            formatoIntervaloPausasMusica = formato;
            classificacaoIntervaloPausasSolicitada = false;
            classificacaoIntervaloPausasConcluida = false;
            tentativasClassificacaoIntervaloPausas = 0;
            ultimaTentativaClassificacaoResolvida = 0;
            linhaEsperadaIntervaloPausas = string.Empty;
            proximaLinhaEsperadaIntervaloPausas = null;
            devePrepararClassificacao = true;
            idIntervaloReferencia = intervaloAtualPausasMusica;
         }

         // Audio is appended only while no classification is pending or done for this interval and
         // the format matches the interval's. A block in an incompatible format is silently
         // skipped.
         if (
            IgnorarFalasExtrasMusicaSessao
            && haVocal
            && !classificacaoIntervaloPausasSolicitada
            && !classificacaoIntervaloPausasConcluida
            && estadoConfirmouInicioVocal
            && formatoIntervaloPausasMusica != null
            && FormatosAudioPausasCompativeis(
               formatoIntervaloPausasMusica,
               formato
            )
         )
         {
            bufferIntervaloPausasMusica.Write(audio, 0, audio.Length);
         }

         // Buffered seconds are bytes divided by the byte rate, so 64000 bytes at 32000 B/s is 2
         // s. The result is 0 when no interval format is set.
         var segundosAcumulados = formatoIntervaloPausasMusica?
            .AverageBytesPerSecond > 0
            ? bufferIntervaloPausasMusica.Length
               / (double)formatoIntervaloPausasMusica
                  .AverageBytesPerSecond
            : 0;

         // Early classification happens while vocal is active once enough audio is buffered. The
         // snapshot is copied and the buffer emptied, but the format is kept.
         if (
            IgnorarFalasExtrasMusicaSessao
            && decisao.Estado
               is EstadoRastreadorPausasMusica.VocalAtivo
            && !classificacaoIntervaloPausasSolicitada
            && !classificacaoIntervaloPausasConcluida
            && segundosAcumulados >= SegundosAudioVetoFalaExtra
         )
         {
            classificacaoIntervaloPausasSolicitada = true;
            tentativaClassificacao = ++tentativasClassificacaoIntervaloPausas;
            audioParaClassificar = bufferIntervaloPausasMusica.ToArray();
            formatoParaClassificar = formatoIntervaloPausasMusica;
            geracaoClassificacao = geracaoDecisao;
            idIntervalo = intervaloAtualPausasMusica;
            bufferIntervaloPausasMusica.SetLength(0);
            bufferIntervaloPausasMusica.Position = 0;
         }

         // The interval closes when the tracker confirms the end of vocal, or when a start that
         // was being confirmed fell back to Inativo or PausaConfirmada.
         if (
            decisao.FimVocalConfirmado
            || (
               estadoAnterior
                  == EstadoRastreadorPausasMusica.ConfirmandoInicio
               && decisao.Estado
                  is EstadoRastreadorPausasMusica.Inativo
                  or EstadoRastreadorPausasMusica.PausaConfirmada
            )
         )
         {
            // Last-chance classification for intervals that never reached the early threshold, as
            // long as at least 0.8 s was buffered.
            if (
               IgnorarFalasExtrasMusicaSessao
               && !classificacaoIntervaloPausasSolicitada
               && !classificacaoIntervaloPausasConcluida
               && segundosAcumulados >= 0.8
               && formatoIntervaloPausasMusica != null
            )
            {
               classificacaoIntervaloPausasSolicitada = true;
               tentativaClassificacao = ++tentativasClassificacaoIntervaloPausas;
               audioParaClassificar = bufferIntervaloPausasMusica.ToArray();
               formatoParaClassificar = formatoIntervaloPausasMusica;
               geracaoClassificacao = geracaoDecisao;
               idIntervalo = intervaloAtualPausasMusica;
            }

            // The format is cleared, so no more audio is buffered until the next interval start
            // sets it again.
            bufferIntervaloPausasMusica.SetLength(0);
            bufferIntervaloPausasMusica.Position = 0;
            formatoIntervaloPausasMusica = null;
         }

         // Read under the lock for the diagnostic record, since another block may start a new
         // interval afterwards.
         idIntervaloAtual = intervaloAtualPausasMusica;
      }

      RegistrarDecisaoPausasDiagnosticoMusica(
         decisao,
         idIntervaloAtual
      );

      // Expected lines are fetched outside the lock because the fetch awaits the Dispatcher. They
      // are stored only if the generation and interval are still the ones that triggered the
      // fetch.
      if (devePrepararClassificacao)
      {
         var (linhaEsperada, proximaLinha) = await ObterLinhasEsperadasPausasMusicaAsync().ConfigureAwait(false);

         lock (lockPausasMusica)
            if (
               aceitarAvancosPausasMusica
               && geracaoDecisao == Interlocked.Read(ref geracaoPausasMusica)
               && idIntervaloReferencia == intervaloAtualPausasMusica
            )
            {
               linhaEsperadaIntervaloPausas = linhaEsperada;
               proximaLinhaEsperadaIntervaloPausas = proximaLinha;
            }
      }

      // The tracker decision is applied before enqueueing the classification, so advancing never
      // waits on Whisper.
      await AplicarDecisaoPausasMusicaAsync(
         decisao,
         geracaoDecisao
      );

      if (audioParaClassificar != null && formatoParaClassificar != null)
         await EnfileirarVetoFalaExtraMusicaAsync(
            audioParaClassificar,
            formatoParaClassificar,
            geracaoClassificacao,
            idIntervalo,
            tentativaClassificacao
         ).ConfigureAwait(false);
   }

   /// <summary>
   /// Creates and starts the veto queue for a generation, doing nothing if that generation is
   /// already outdated. It throws while a previous queue is still assigned or still being
   /// cancelled.
   /// </summary>
   private void IniciarFilaVetoFalaExtraMusica(long geracao)
   {
      lock (lockFilaVetoFalaExtraMusica)
      {
         if (geracao != Interlocked.Read(ref geracaoPausasMusica))
            return;
         if (
            filaVetoFalaExtraMusica != null
            || !tarefaCancelamentoFilaVetoFalaExtraMusica.IsCompleted
         )
            throw new InvalidOperationException(
               "A fila de veto da sessão anterior ainda está ativa."
            );

         var fila = new FilaClassificacaoAssincrona<
            EntradaVetoFalaExtraMusica,
            ResultadoVetoFalaExtraMusica
         >(
            2,
            ClassificarSolicitacaoVetoFalaExtraMusicaAsync,
            ConsumirConclusaoVetoFalaExtraMusicaAsync
         );
         fila.Iniciar(geracao);
         filaVetoFalaExtraMusica = fila;
      }
   }

   /// <summary>
   /// Builds the request with the interval's expected lines and enqueues it. If the queue rejects
   /// it, the interval is resolved as uncertain at once; otherwise a timeout is started that
   /// resolves it as uncertain unless Whisper resolves it first.
   /// </summary>
   private async Task EnfileirarVetoFalaExtraMusicaAsync(
      byte[] audioInicial,
      WaveFormat formato,
      long geracao,
      long idIntervalo,
      int tentativa
   )
   {
      if (!GeracaoPausasMusicaValida(geracao))
         return;

      string linhaEsperada, proximaLinhaEsperada;

      lock (lockPausasMusica)
      {
         linhaEsperada = linhaEsperadaIntervaloPausas;
         proximaLinhaEsperada = proximaLinhaEsperadaIntervaloPausas;
      }

      // Expected lines may still be empty if the fetch started at the interval's start has not
      // been stored yet, so they are fetched here.
      if (string.IsNullOrWhiteSpace(linhaEsperada))
      {
         var valores = await ObterLinhasEsperadasPausasMusicaAsync().ConfigureAwait(false);
         linhaEsperada = valores.LinhaAtual;
         proximaLinhaEsperada = valores.ProximaLinha;
      }

      var entrada = new EntradaVetoFalaExtraMusica(
         audioInicial,
         formato,
         linhaEsperada,
         proximaLinhaEsperada,
         tentativa
      );
      // Preset because the out argument is not assigned when the queue field is null; that case
      // reports as an unavailable classifier.
      var motivoRejeicao = MotivoRejeicaoFilaClassificacaoAssincrona.FilaInativa;
      bool aceita;
      lock (lockFilaVetoFalaExtraMusica)
         aceita = filaVetoFalaExtraMusica?.TentarEnfileirar(
            new SolicitacaoClassificacaoAssincrona<EntradaVetoFalaExtraMusica>(
               geracao,
               idIntervalo,
               entrada
            ),
            out motivoRejeicao
         ) == true;

      if (!aceita)
      {
         await ResolverVetoFalaExtraComoIncertoAsync(
            geracao,
            idIntervalo,
            tentativa,
            motivoRejeicao == MotivoRejeicaoFilaClassificacaoAssincrona.FilaCheia
               ? "fila ocupada"
               : "classificador indisponível"
         ).ConfigureAwait(false);
         return;
      }

      // Temporizador único e fora do caminho da classificação: quando o limite
      // vence primeiro, a tela segue como LETRA; quando o Whisper vence antes,
      // o resultado definitivo anterior ao limite pode prevalecer.
      _ = LiberarVetoFalaExtraAposLimiteAsync(
         geracao,
         idIntervalo,
         tentativa
      );
   }

   /// <summary>
   /// Runs on the queue: transcribes the snapshot, then classifies it against the expected lines.
   /// If the language filter blocks the text, it is classified as if nothing was heard, with null
   /// text and zero probability.
   /// </summary>
   private async ValueTask<ResultadoVetoFalaExtraMusica>
      ClassificarSolicitacaoVetoFalaExtraMusicaAsync(
         SolicitacaoClassificacaoAssincrona<
            EntradaVetoFalaExtraMusica
         > solicitacao,
         CancellationToken cancellationToken
      )
   {
      cancellationToken.ThrowIfCancellationRequested();

      var transcricao = await TranscreverParaVetoFalaExtraMusicaAsync(
         solicitacao.Entrada.Audio,
         solicitacao.Entrada.Formato,
         cancellationToken
      ).ConfigureAwait(false);
      cancellationToken.ThrowIfCancellationRequested();

      var classificacao =
         FiltrarIdiomaMusica(transcricao.Texto).FoiBloqueado
            ? ClassificadorFalaExtraMusica.Classificar(
               null,
               0,
               solicitacao.Entrada.LinhaEsperada,
               solicitacao.Entrada.ProximaLinha
            )
            : ClassificadorFalaExtraMusica.Classificar(
               transcricao.Texto,
               transcricao.Probabilidade,
               solicitacao.Entrada.LinhaEsperada,
               solicitacao.Entrada.ProximaLinha
            );

      return new ResultadoVetoFalaExtraMusica(
         transcricao,
         classificacao
      );
   }

   /// <summary>
   /// Turns a queue completion into a result. A failed completion or a null result becomes an empty
   /// transcript classified as if nothing was heard, so every completion still resolves its
   /// attempt.
   /// </summary>
   private async ValueTask ConsumirConclusaoVetoFalaExtraMusicaAsync(
      ConclusaoClassificacaoAssincrona<
         EntradaVetoFalaExtraMusica,
         ResultadoVetoFalaExtraMusica
      > conclusao,
      CancellationToken cancellationToken
   )
   {
      cancellationToken.ThrowIfCancellationRequested();
      var resultado = conclusao.ConcluidaComSucesso
         && conclusao.Resultado is not null
            ? conclusao.Resultado
            : new ResultadoVetoFalaExtraMusica(
               new ResultadoTranscricaoFalaExtraMusica(
                  string.Empty,
                  0
               ),
               ClassificadorFalaExtraMusica.Classificar(
                  null,
                  0,
                  conclusao.Entrada.LinhaEsperada,
                  conclusao.Entrada.ProximaLinha
               )
            );

      await AplicarResultadoVetoFalaExtraMusicaAsync(
         conclusao.Geracao,
         conclusao.Id,
         conclusao.Entrada.Tentativa,
         resultado
      ).ConfigureAwait(false);
   }

   /// <summary>
   /// Applies a Whisper verdict if it still belongs to the current generation and interval and its
   /// attempt is newer than the last resolved one. That attempt number decides the race with the
   /// timeout.
   /// </summary>
   private async Task AplicarResultadoVetoFalaExtraMusicaAsync(
      long geracao,
      long idIntervalo,
      int tentativa,
      ResultadoVetoFalaExtraMusica resultado
   )
   {
      var filtroIdioma = FiltrarIdiomaMusica(
         resultado.Transcricao.Texto
      );
      DecisaoRastreadorPausasMusica decisao;

      lock (lockPausasMusica)
      {
         if (
            !aceitarAvancosPausasMusica
            || geracao != Interlocked.Read(ref geracaoPausasMusica)
            || idIntervalo != intervaloAtualPausasMusica
            || rastreadorPausasMusica == null
            || tentativa <= ultimaTentativaClassificacaoResolvida
         )
         {
            return;
         }

         ultimaTentativaClassificacaoResolvida = tentativa;
         // O classificador da iteração já acabou; o estado parcial global
         // precisa deixar de reivindicar concorrência na mesma iteração.
         classificacaoIntervaloPausasSolicitada = false;
         // Only an unblocked transcript classified as extra speech counts as ending the interval
         // by classification.
         var fimPorClassificacao = !filtroIdioma.FoiBloqueado
            && resultado.Classificacao.Classificacao
               == ClassificacaoIntervaloVocalMusica.FalaExtra;

         // Once the pause is already confirmed, the verdict resolves that pause and the interval
         // is marked done.
         if (rastreadorPausasMusica.Estado == EstadoRastreadorPausasMusica.PausaConfirmada)
         {
            classificacaoIntervaloPausasConcluida = true;
            decisao = rastreadorPausasMusica
               .ResolverClassificacaoAposPausa(
               fimPorClassificacao);
         }
         else
         {
            decisao = rastreadorPausasMusica
               .ClassificarIntervaloAtual(fimPorClassificacao);
            // A first attempt judged as extra speech leaves the interval open and empties the
            // buffer. With the pending flag cleared, later vocal blocks can fill it again and
            // trigger attempt 2 with fresh audio. From attempt 2 onward the interval is marked
            // done.
            var aguardarReclassificacao = fimPorClassificacao && tentativa < 2;
            classificacaoIntervaloPausasConcluida = !aguardarReclassificacao;

            if (aguardarReclassificacao)
            {
               bufferIntervaloPausasMusica.SetLength(0);
               bufferIntervaloPausasMusica.Position = 0;
            }
         }
      }

      RegistrarClassificacaoPausasDiagnosticoMusica(
         idIntervalo,
         tentativa,
         resultado.Transcricao.Texto,
         resultado.Transcricao.Probabilidade,
         resultado.Classificacao,
         "whisper"
      );

      // UI labels are written on the Dispatcher and skipped if the session changed while waiting.
      await Dispatcher.InvokeAsync(() =>
      {
         if (!GeracaoPausasMusicaValida(geracao))
            return;

         txtWhisperMusica.Text = filtroIdioma.FoiBloqueado
            ? filtroIdioma.Mensagem
            : resultado.Transcricao.Texto;
         // P0 formats a fraction as a whole percentage, so 0.83 shows as 83 %.
         txtConfiancaMusica.Text = resultado.Classificacao.Classificacao switch
         {
            ClassificacaoIntervaloVocalMusica.Letra =>
               $"Letra provável · {resultado.Classificacao.Similaridade:P0}",

            ClassificacaoIntervaloVocalMusica.FalaExtra =>
               $"Fala extra ignorada · {resultado.Classificacao.ProbabilidadeAsr:P0}",

            _ => "Incerto · tratado como letra"
         };
      });

      await AplicarDecisaoPausasMusicaAsync(
         decisao,
         geracao
      ).ConfigureAwait(false);
   }

   /// <summary>
   /// Waits the logical limit, then tries to resolve the same attempt as uncertain. If Whisper
   /// already resolved it, the attempt check turns this into a no-op.
   /// </summary>
   private async Task LiberarVetoFalaExtraAposLimiteAsync(
      long geracao,
      long idIntervalo,
      int tentativa
   )
   {
      await Task.Delay(LimiteLogicoVetoFalaExtra)
         .ConfigureAwait(false);
      await ResolverVetoFalaExtraComoIncertoAsync(
         geracao,
         idIntervalo,
         tentativa,
         "tempo limite"
      ).ConfigureAwait(false);
   }

   /// <summary>
   /// Resolves an attempt without a transcript, passing false so the interval is treated as lyric.
   /// It marks the interval done, so no further attempt is made for it. It uses the same staleness
   /// checks as the Whisper path.
   /// </summary>
   private async Task ResolverVetoFalaExtraComoIncertoAsync(
      long geracao,
      long idIntervalo,
      int tentativa,
      string motivo
   )
   {
      var linhaEsperada = string.Empty;
      string? proximaLinha = null;
      DecisaoRastreadorPausasMusica decisao;

      lock (lockPausasMusica)
      {
         if (
            !aceitarAvancosPausasMusica
            || geracao != Interlocked.Read(ref geracaoPausasMusica)
            || idIntervalo != intervaloAtualPausasMusica
            || rastreadorPausasMusica == null
            || tentativa <= ultimaTentativaClassificacaoResolvida
         )
         {
            return;
         }

         ultimaTentativaClassificacaoResolvida = tentativa;
         // Libera o intervalo de concorrência antes de aplicar a decisão.
         classificacaoIntervaloPausasSolicitada = false;
         classificacaoIntervaloPausasConcluida = true;

         if (rastreadorPausasMusica.Estado == EstadoRastreadorPausasMusica.PausaConfirmada)
         {
            decisao = rastreadorPausasMusica
               .ResolverClassificacaoAposPausa(false);
         }
         else
         {
            decisao = rastreadorPausasMusica
               .ClassificarIntervaloAtual(false);
         }

         // Copied under the lock for the diagnostic record written after release.
         linhaEsperada = linhaEsperadaIntervaloPausas;
         proximaLinha = proximaLinhaEsperadaIntervaloPausas;
      }

      RegistrarClassificacaoPausasDiagnosticoMusica(
         idIntervalo,
         tentativa,
         string.Empty,
         0d,
         ClassificadorFalaExtraMusica.Classificar(
            null,
            0d,
            linhaEsperada,
            proximaLinha
         ),
         motivo
      );

      await Dispatcher.InvokeAsync(() =>
      {
         if (GeracaoPausasMusicaValida(geracao))
            txtConfiancaMusica.Text =
               $"Veto {motivo} · tratado como letra";
      });

      await AplicarDecisaoPausasMusicaAsync(
         decisao,
         geracao
      ).ConfigureAwait(false);
   }

   /// <summary>
   /// Detaches the queue under the lock, so new enqueues find none, and stores the cancellation
   /// task that the start paths wait on. A call with no queue returns the last stored task.
   /// </summary>
   private Task CancelarFilaVetoFalaExtraMusicaAsync()
   {
      lock (lockFilaVetoFalaExtraMusica)
      {
         if (
            filaVetoFalaExtraMusica is not {} fila
         )
            return tarefaCancelamentoFilaVetoFalaExtraMusica;
         filaVetoFalaExtraMusica = null;
         tarefaCancelamentoFilaVetoFalaExtraMusica =
            CancelarEDisporFilaVetoFalaExtraMusicaAsync(fila);
         return tarefaCancelamentoFilaVetoFalaExtraMusica;
      }
   }

   /// <summary>
   /// Disposal runs in finally, so the queue is disposed even when cancelling throws.
   /// </summary>
   private static async Task CancelarEDisporFilaVetoFalaExtraMusicaAsync(
      FilaClassificacaoAssincrona<
         EntradaVetoFalaExtraMusica,
         ResultadoVetoFalaExtraMusica
      > fila
   )
   {
      try
      {
         await fila.CancelarAsync().ConfigureAwait(false);
      }
      finally
      {
         await fila.DisposeAsync().ConfigureAwait(false);
      }
   }

   /// <summary>
   /// Waits for the old queue to finish cancelling, then starts a new one only if the generation is
   /// still current.
   /// </summary>
   private async Task ReiniciarFilaVetoFalaExtraMusicaAsync(long geracao)
   {
      if (!IgnorarFalasExtrasMusicaSessao)
         return;

      await CancelarFilaVetoFalaExtraMusicaAsync()
         .ConfigureAwait(false);
      if (GeracaoPausasMusicaValida(geracao))
         IniciarFilaVetoFalaExtraMusica(geracao);
   }

   /// <summary>
   /// Transcribes a snapshot with the real-time processor read once into a local. It returns an
   /// empty result for a missing processor or empty audio. Probability is the mean of finite
   /// segment probabilities, clamped to 0–1; segments 0.9 and 0.7 give 0.8. Segments with
   /// non-finite probability still add their text.
   /// </summary>
   private async Task<ResultadoTranscricaoFalaExtraMusica>
      TranscreverParaVetoFalaExtraMusicaAsync(
         byte[] audio,
         WaveFormat formato,
         CancellationToken cancellationToken
      )
   {
      var processador = whisperProcessorTempoReal;

      if (processador is null || audio.Length == 0)
         return new ResultadoTranscricaoFalaExtraMusica(string.Empty, 0);

      try
      {
         cancellationToken.ThrowIfCancellationRequested();
         var wav = ConverterBufferCapturadoParaWhisper(audio, formato);
         using var stream = new MemoryStream(wav);
         var texto = new StringBuilder();
         var somaProbabilidades = 0d;
         var segmentos = 0;
         var obteveProcessador = false;

         try
         {
            await travaWhisperMusica.WaitAsync(cancellationToken).ConfigureAwait(false);
            obteveProcessador = true;
            await foreach (var segmento in processador
               .ProcessAsync(stream, cancellationToken))
            {
               cancellationToken.ThrowIfCancellationRequested();
               texto.Append(segmento.Text);
               if (float.IsFinite(segmento.Probability))
               {
                  somaProbabilidades += segmento.Probability;
                  segmentos++;
               }
            }
         }
         finally
         {
            // Released only if acquired, because WaitAsync can throw on cancellation before the
            // semaphore is held.
            if (obteveProcessador)
               travaWhisperMusica.Release();
         }

         cancellationToken.ThrowIfCancellationRequested();
         return new ResultadoTranscricaoFalaExtraMusica(
            texto.ToString().Trim(),
            segmentos > 0
               ? Math.Clamp(somaProbabilidades / segmentos, 0, 1)
               : 0
         );
      }
      catch (OperationCanceledException)
         when (cancellationToken.IsCancellationRequested)
      {
         // Only cancellation requested through this token is rethrown; any other failure yields an
         // empty transcript, which classifies as uncertain.
         throw;
      }
      catch
      {
         return new ResultadoTranscricaoFalaExtraMusica(string.Empty, 0);
      }
   }

   /// <summary>
   /// Reads the concluded phrase count under the pause lock, then picks lines on the UI thread. The
   /// first line is the screen start, or the current slide when the start is negative, plus the
   /// concluded phrases. For example, start 4 with 2 concluded in a 10-slide song gives slides 6
   /// and 7. Past the end, the next song's first two slides are used. With no next song, the index
   /// is clamped to the last slide and the next line is null.
   /// </summary>
   private async Task<(string LinhaAtual, string? ProximaLinha)>
      ObterLinhasEsperadasPausasMusicaAsync()
   {
      int frasesJaConcluidas;
      lock (lockPausasMusica)
         frasesJaConcluidas = rastreadorPausasMusica?.FrasesConcluidasNaTela ?? 0;

      return await Dispatcher.InvokeAsync<(string, string?)>(() =>
      {
         if (indiceMusicaAtual < 0 || indiceMusicaAtual >= musicasCulto.Count)
            return (string.Empty, null);

         var musica = musicasCulto[indiceMusicaAtual];
         var primeiraLinha = (indiceInicioTelaMusica >= 0
            ? indiceInicioTelaMusica
            : indiceSlideMusicaAtual) + frasesJaConcluidas;

         if (
            primeiraLinha >= musica.Slides.Count
            && indiceMusicaAtual + 1 < musicasCulto.Count
         )
         {
            var proxima = musicasCulto[indiceMusicaAtual + 1];
            return (
               proxima.Slides.Count > 0
                  ? proxima.Slides[0] : string.Empty,
               proxima.Slides.Count > 1 ? proxima.Slides[1] : null
            );
         }

         var indice = Math.Clamp(
            primeiraLinha, 0, Math.Max(0, musica.Slides.Count - 1));
         var linhaAtual = musica.Slides.Count > 0
            ? musica.Slides[indice] : string.Empty;
         return (
            linhaAtual,
            indice + 1 < musica.Slides.Count ? musica.Slides[indice + 1] : null
         );
      });
   }
}
