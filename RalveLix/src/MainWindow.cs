/*
 * Runs the music mode of the main window. It starts and stops music capture on top of the general
 * capture buttons. It sends lyric blocks to Holyrics one at a time. It keeps the engine, vocal
 * separation and Whisper source controls consistent. It can also feed the captured mix to a shadow
 * Nemotron streaming recognizer on a background worker. Holyrics sends share
 * travaEnvioHolyricsMusica and the versions held by controleEnvioHolyricsMusica. The shadow
 * session's queue, token, task, sequence and drop counters are published and read under
 * lockNemotronShadowMusica. Audio blocks are only accepted after PrepararNemotronShadowMusicaAsync
 * has published a queue; before that, enqueueing returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Whisper.net;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends one lyric block while holding travaEnvioHolyricsMusica, so sends never overlap. Every
    /// path closes the request with controleEnvioHolyricsMusica.Concluir using its version and
    /// signature, whether the request is discarded, delivered, refused or throws.
    /// </summary>
    private async Task EnviarHolyricsMusicaSerialAsync(
        string texto,
        string assinatura,
        long versao,
        long geracaoAudioEsperada,
        ChaveBlocoLetraMusica? bloco,
        long geracaoPausasEsperada)
    {
        // The checks below run after the semaphore is acquired. A request that queued behind a
        // slow send is therefore re-validated against the state that exists once that send has
        // finished.
        await travaEnvioHolyricsMusica.WaitAsync();
        try
        {
            // A zero or negative expected generation skips that comparison. A positive one must
            // equal the live counter: for example, an expected audio generation of 5 when
            // geracaoAudioMusica is now 6 is discarded. Closing, stopping capture or a disabled
            // Holyrics also discard the request.
            if (!controleEnvioHolyricsMusica.EhVersaoAtual(versao) ||
                (geracaoAudioEsperada > 0 && geracaoAudioEsperada != Interlocked.Read(ref geracaoAudioMusica)) ||
                (geracaoPausasEsperada > 0 && geracaoPausasEsperada != Interlocked.Read(ref geracaoPausasMusica)) ||
                fechamentoEmAndamento || paradaCapturaEmAndamento || !holyricsAtivo)
            {
                RegistrarEnvioHolyricsDiagnosticoMusica("descartado", bloco, versao,
                    "versao, geracao ou sessao obsoleta");
                controleEnvioHolyricsMusica.Concluir(versao, assinatura, false);
                return;
            }

            RegistrarEnvioHolyricsDiagnosticoMusica("iniciado", bloco, versao);
            var enviou = await EnviarLegendaHolyricsAsync(texto, true);
            // Read after the await, because a newer request may have replaced this version during
            // the send. Only the most recent request updates the shared music state, so a late
            // reply cannot overwrite newer status.
            var eraPedidoMaisRecente = controleEnvioHolyricsMusica.EhVersaoAtual(versao);
            RegistrarEnvioHolyricsDiagnosticoMusica(enviou ? "concluido" : "nao-enviado", bloco, versao);
            controleEnvioHolyricsMusica.Concluir(versao, assinatura, enviou);

            if (enviou && bloco is { } blocoConfirmado)
            {
                // The block is marked even when a newer request exists, because it did reach
                // Holyrics. Marking it and setting the text touch WPF controls, so both run on the
                // UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    MarcarUltimoBlocoEnviadoHolyrics(blocoConfirmado);
                    txtStatusHolyrics.Text = "✓ Bloco da música enviado ao Holyrics";
                });
                if (eraPedidoMaisRecente)
                {
                    AtualizarEstadoHolyricsMusica(
                        $"Bloco {blocoConfirmado.IndiceInicio + 1} entregue com sucesso.",
                        true,
                        permitirReenvio: false);
                }
            }
            else if (!enviou && eraPedidoMaisRecente)
            {
                AtualizarEstadoHolyricsMusica(
                    "O Holyrics não confirmou o recebimento do bloco.",
                    false,
                    permitirReenvio: true);
            }
        }
        catch (Exception ex)
        {
            // As on the success path, the version is read before Concluir, so the check reflects
            // whether this was still the latest request when it failed.
            var eraPedidoMaisRecente = controleEnvioHolyricsMusica.EhVersaoAtual(versao);
            controleEnvioHolyricsMusica.Concluir(versao, assinatura, false);
            var mensagemSegura = ObterMensagemSeguraHolyrics(ex);
            RegistrarEnvioHolyricsDiagnosticoMusica("falhou", bloco, versao, mensagemSegura);
            // Errors while reporting the failure are swallowed so they cannot escape the catch;
            // the finally still releases the semaphore.
            try
            {
                if (eraPedidoMaisRecente)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        txtStatusHolyrics.Text = "✗ " + mensagemSegura;
                    });
                    AtualizarEstadoHolyricsMusica(
                        "Letra localizada; Holyrics não recebeu: " + mensagemSegura,
                        false,
                        permitirReenvio: true);
                }
            }
            catch
            {
            }
        }
        finally
        {
            // Releasing in finally keeps a throwing send from holding the semaphore forever. That
            // would block every later send and the wait in
            // CancelarEAguardarEnviosHolyricsMusicaAsync.
            travaEnvioHolyricsMusica.Release();
        }
    }

    /// <summary>
    /// Bumps the preflight generation and invalidates pending versions first. It then acquires and
    /// immediately releases the semaphore, which waits for any in-flight send. Sends still queued
    /// fail the version check afterwards and are discarded.
    /// </summary>
    private async Task CancelarEAguardarEnviosHolyricsMusicaAsync()
    {
        Interlocked.Increment(ref geracaoPreflightHolyricsMusica);
        controleEnvioHolyricsMusica.Invalidar(true);
        await travaEnvioHolyricsMusica.WaitAsync();
        travaEnvioHolyricsMusica.Release();
        AtualizarEstadoHolyricsMusica("Sessão encerrada.", false, permitirReenvio: false);
    }

    /// <summary>
    /// Feeds the temporal tracker a vocal interval with no matched text (null). Null song or slide
    /// arguments fall back to the current indices. It returns null without touching the tracker for
    /// a non-positive id or a stale positive generation. The unaligned-interval counter grows only
    /// when the tracker was actually called.
    /// </summary>
    private DecisaoRastreamentoMusica? RegistrarObservacaoVocalSemCorrespondencia(
        long idObservacao,
        int? musicaAtual = null,
        int? slideAtual = null,
        long geracaoAudio = 0)
    {
        if (idObservacao <= 0) return null;

        lock (lockRastreadorMusica)
        {
            // The generation is compared inside the lock, so an audio restart cannot slip between
            // this check and the tracker update.
            if (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                return null;

            var decisao = rastreadorTemporalMusica.Observar(
                null,
                musicaAtual ?? indiceMusicaAtual,
                slideAtual ?? indiceSlideMusicaAtual,
                true,
                idObservacao,
                false,
                true);
            intervalosVocaisSemAlinhamentoMusica++;
            return decisao;
        }
    }

    /// <summary>
    /// Turns a tracker decision into short status text. A pending state shows progress, such as
    /// "confirmando 1/2"; every state other than the three named ones reads "sem troca".
    /// </summary>
    private static string FormatarEstadoRastreamentoMusica(DecisaoRastreamentoMusica decisao)
    {
        return decisao.Estado switch
        {
            EstadoRastreamentoMusica.Confirmado => "posição confirmada",
            EstadoRastreamentoMusica.Reafirmado => "posição mantida",
            EstadoRastreamentoMusica.Pendente =>
                $"confirmando {decisao.Confirmacoes}/{decisao.ConfirmacoesNecessarias}",
            _ => "sem troca"
        };
    }

    /// <summary>
    /// Can be called from any thread: off the UI thread it re-invokes itself synchronously through
    /// the Dispatcher. Selected indices 0 to 5 give 1 to 6 lines; no selection (-1) or any other
    /// index gives 2.
    /// </summary>
    private int ObterQuantidadeLinhasMusica()
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(ObterQuantidadeLinhasMusica);

        return cmbLinhasMusica.SelectedIndex switch
        {
            0 => 1,
            1 => 2,
            2 => 3,
            3 => 4,
            4 => 5,
            5 => 6,
            _ => 2
        };
    }

    /// <summary>
    /// Returning early for an empty song also avoids Math.Clamp with a maximum of -1, which throws.
    /// </summary>
    private string MontarTextoMusicaParaExibicao(MusicaItem musica, int indiceLinha)
    {
        if (musica.Slides.Count == 0)
            return "";

        var quantidade = ObterQuantidadeLinhasMusica();
        // Clamping keeps the start inside the slides. For example, with 10 slides, index 12 and 3
        // lines, the start becomes 9 and Take yields only the last slide.
        indiceLinha = Math.Clamp(indiceLinha, 0, musica.Slides.Count - 1);
        return string.Join(
            Environment.NewLine,
            musica.Slides.Skip(indiceLinha).Take(quantidade));
    }

    /// <summary>
    /// Validates the session, sets up the music state and then delegates to the general capture
    /// start. modoMusicaAtivo is already true when BtnIniciarCaptura_Click runs.
    /// </summary>
    private void BtnIniciarMusica_Click(object sender, RoutedEventArgs e)
    {
        if (paradaCapturaEmAndamento || fechamentoEmAndamento || transcricaoArquivoEmAndamento)
            return;

        // The minimum match percentage is validated only when an engine other than the first entry
        // is selected.
        if (cmbMotorReconhecimentoMusica.SelectedIndex != 0 &&
            !ValidarPercentualMinimoCorrespondenciaMusica())
            return;

        FecharConfiguracoesMusica(false);

        // Refuses to start while a capture object or real-time task exists, or while a previous
        // capture initialisation has not completed.
        if (captura != null || tarefaTempoReal != null ||
            inicializacaoCapturaConcluida?.Task.IsCompleted == false)
        {
            MessageBox.Show(
                "Finalize a captura atual antes de iniciar o modo Música.",
                "Modo Música",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (cmbDispositivos.SelectedItem == null)
        {
            MessageBox.Show(
                "Selecione uma entrada de áudio antes de iniciar.",
                "Modo Música",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (musicasCulto.Count == 0)
        {
            MessageBox.Show(
                "Adicione pelo menos uma música .txt antes de iniciar.",
                "Modo Música",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // With no song selected, the first song is used.
        var indice = lstMusicas.SelectedIndex >= 0
            ? lstMusicas.SelectedIndex
            : 0;

        // Keeps a block the operator positioned only if it was set for this same song, its slide
        // index is in range and the lyric box shows text. Otherwise the song starts at slide 0
        // with no block shown (-1).
        var usarLocalizacaoBlocoDefinidaNaUi =
            blocoManualPendenteInicioMusica &&
            indice == indiceMusicaAtual &&
            indiceInicioTelaMusica >= 0 &&
            indiceInicioTelaMusica < musicasCulto[indice].Slides.Count &&
            !string.IsNullOrWhiteSpace(txtLetraDetectada.Text);

        // The flag is cleared either way, so a manual position applies to at most one start.
        blocoManualPendenteInicioMusica = false;

        indiceMusicaAtual = indice;
        if (usarLocalizacaoBlocoDefinidaNaUi)
        {
            // Snaps the chosen slide to the start of its lyric block before it becomes the current
            // slide.
            indiceInicioTelaMusica = ObterInicioBlocoLetraMusica(
                musicasCulto[indiceMusicaAtual],
                indiceInicioTelaMusica);
            indiceSlideMusicaAtual = indiceInicioTelaMusica;
        }
        else
        {
            indiceSlideMusicaAtual = 0;
            indiceInicioTelaMusica = -1;
        }

        ResetarDetectorFraseMusica(true, true);
        LimparUltimaLinhaConfirmadaListaLetraMusica();
        modoMusicaAtivo = true;

        txtWhisperMusica.Clear();
        txtLetraDetectada.Clear();
        txtMusicaAtual.Text = musicasCulto[indiceMusicaAtual].Titulo;
        txtTrechoAtual.Text = "-";
        prgConfiancaMusica.Value = 0;
        txtConfiancaMusica.Text = "0%";

        btnIniciarMusica.IsEnabled = false;
        btnPararMusica.IsEnabled = true;
        txtStatus.Text = "Iniciando modo Música...";

        BtnIniciarCaptura_Click(sender, e);
    }

    /// <summary>
    /// Disables stop and the navigation buttons before the asynchronous stop, so repeated clicks
    /// cannot act on a session that is ending. The teardown itself runs in BtnPararCaptura_Click.
    /// </summary>
    private void BtnPararMusica_Click(object sender, RoutedEventArgs e)
    {
        if (!modoMusicaAtivo)
            return;

        btnPararMusica.IsEnabled = false;
        btnAnteriorTrechoMusica.IsEnabled = false;
        btnProximoTrechoMusica.IsEnabled = false;

        txtStatus.Text = "Finalizando modo Música...";

        BtnPararCaptura_Click(sender, e);
    }

    /// <summary>
    /// True only when the session flag is set, a queue exists and the worker task is still running.
    /// All three are read under the lock so they are seen together.
    /// </summary>
    private bool NemotronShadowMusicaAtivo
    {
        get
        {
            lock (lockNemotronShadowMusica)
                return usarNemotronShadowMusicaSessao &&
                    filaNemotronShadowMusica is not null &&
                    tarefaNemotronShadowMusica?.IsCompleted == false;
        }
    }

    private void ChkCompararNemotronMusica_Changed(object sender, RoutedEventArgs e)
    {
        AtualizarInterfaceComparacaoNemotronMusica();
    }

    /// <summary>
    /// Does nothing while any control is still null or while music mode runs, so the text
    /// describing a live shadow session is not overwritten.
    /// </summary>
    private void AtualizarInterfaceComparacaoNemotronMusica()
    {
        if (txtStatusNemotronMusica == null ||
            chkCompararNemotronMusica == null ||
            cmbMotorReconhecimentoMusica == null ||
            modoMusicaAtivo)
            return;

        txtStatusNemotronMusica.Text =
            cmbMotorReconhecimentoMusica.SelectedIndex != 1
                ? "Disponivel somente com Qwen3 continuo"
                : chkCompararNemotronMusica.IsChecked == true
                    ? "Sera carregado ao iniciar (CPU, mix original)"
                    : "Comparacao desativada";
    }

    /// <summary>
    /// Always tears down a previous shadow session first. It continues only for engine index 1 with
    /// comparison checked and Qwen3 available. The model is ensured, the engine is built off the UI
    /// thread, and the queue, token and worker are created. Then everything is published under the
    /// lock. Cancellation through the token is rethrown after cleanup; other failures leave Qwen
    /// running and report the error.
    /// </summary>
    private async Task PrepararNemotronShadowMusicaAsync(CancellationToken token)
    {
        await EncerrarNemotronShadowMusicaAsync(false, "nova-sessao", false);
        if (!modoMusicaAtivo ||
            cmbMotorReconhecimentoMusica.SelectedIndex != 1 ||
            chkCompararNemotronMusica.IsChecked != true)
        {
            AtualizarInterfaceComparacaoNemotronMusica();
            return;
        }

        if (!UsarMotorQwen3Musica)
        {
            txtStatusNemotronMusica.Text =
                "Nao iniciado: Qwen3 indisponivel nesta sessao";
            return;
        }

        txtStatusNemotronMusica.Text = "Preparando Nemotron shadow (primeiro uso: ~454 MiB)...";
        var progresso = new Progress<double>(percentual =>
        {
            txtStatusNemotronMusica.Text =
                $"Baixando Nemotron shadow: {percentual:0}%";
        });

        MotorNemotronStreaming? motor = null;
        FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica>? fila = null;
        CancellationTokenSource? cancelamento = null;
        try
        {
            await GerenciadorModeloNemotronStreaming.GarantirModeloAsync(
                pastaModelos,
                progresso,
                token);
            token.ThrowIfCancellationRequested();

            txtStatusNemotronMusica.Text = "Carregando Nemotron shadow em CPU...";
            var idioma = string.Equals(idiomaLetraMusicaSessao, "en", StringComparison.Ordinal)
                ? "en-US"
                : "pt-BR";
            // Building on the thread pool keeps the UI responsive. Threads are a quarter of the
            // cores clamped to 1..3: 8 cores give 2, 2 cores give 0 and then 1, and 16 cores give
            // 4 and then 3.
            motor = await Task.Run(
                () => new MotorNemotronStreaming(
                    pastaModelos,
                    new OpcoesMotorNemotronStreaming
                    {
                        NumeroThreads = Math.Clamp(Environment.ProcessorCount / 4, 1, 3),
                        Idioma = idioma,
                        Provider = "cpu"
                    },
                    true),
                token);
            token.ThrowIfCancellationRequested();

            fila = new FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica>(CapacidadeFilaNemotronShadowMusica);
            cancelamento = new CancellationTokenSource();
            // The worker lambda captures these copies rather than the variables themselves. The
            // variables are set to null below, and a lambda reading them later would see null.
            var motorWorker = motor;
            var filaWorker = fila;
            var cancelamentoWorker = cancelamento;
            var tarefa = Task.Run(
                () => ExecutarWorkerNemotronShadowMusicaAsync(
                    motorWorker,
                    filaWorker,
                    cancelamentoWorker.Token));

            // The fields are published together and the sequence and drop counters reset, so the
            // first block of the new session gets sequence 1.
            lock (lockNemotronShadowMusica)
            {
                filaNemotronShadowMusica = fila;
                cancelamentoNemotronShadowMusica = cancelamento;
                tarefaNemotronShadowMusica = tarefa;
                usarNemotronShadowMusicaSessao = true;
                sequenciaCapturaNemotronShadowMusica = 0;
                blocosDescartadosNemotronShadowMusica = 0;
            }

            // O motor, fila e token passaram a ser propriedade da sessão e do
            // worker. A cópia local impede o bloco catch de descartá-los.
            motor = null;
            fila = null;
            cancelamento = null;
            txtStatusNemotronMusica.Text = "Nemotron shadow pronto · CPU · mix original";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only objects not yet published are disposed here. Once published, the locals are
            // null, so the session's objects are left to the worker and teardown.
            motor?.Dispose();
            fila?.Dispose();
            cancelamento?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            motor?.Dispose();
            fila?.Dispose();
            cancelamento?.Dispose();
            txtStatusNemotronMusica.Text =
                "Nemotron shadow indisponivel; Qwen continua (" +
                ResumirErroMotorMusica(ex) + ")";
        }
    }

    /// <summary>
    /// Splits captured audio into parts of about half a second, rounded down to whole frames. For
    /// example, at 16 kHz mono 16-bit, AverageBytesPerSecond is 32000, giving 16000-byte parts, so
    /// a 40000-byte buffer becomes 16000, 16000 and 8000.
    /// </summary>
    private void EnfileirarBlocoNemotronShadowMusica(
        byte[] audio,
        WaveFormat formato,
        long geracaoAudio)
    {
        // Empty audio or a format with no byte rate or frame size would give zero-length parts, so
        // nothing is queued.
        if (audio.Length == 0 || formato.AverageBytesPerSecond <= 0 || formato.BlockAlign <= 0)
            return;

        var bytesPorParte = (int)Math.Min(
            int.MaxValue,
            Math.Round(formato.AverageBytesPerSecond * 0.5));
        bytesPorParte -= bytesPorParte % formato.BlockAlign;
        if (bytesPorParte <= 0)
            return;

        for (var inicio = 0; inicio < audio.Length; inicio += bytesPorParte)
        {
            var tamanho = Math.Min(bytesPorParte, audio.Length - inicio);
            // The last part is trimmed to whole frames; a remainder smaller than one frame ends
            // the loop and is not queued.
            tamanho -= tamanho % formato.BlockAlign;
            if (tamanho <= 0)
                break;

            // The original array is reused only when a single part covers the whole buffer.
            // Otherwise the slice is copied so each queued block owns its bytes.
            var parte = inicio == 0 && tamanho == audio.Length
                ? audio
                : audio.AsSpan(inicio, tamanho).ToArray();
            EnfileirarBlocoIndividualNemotronShadowMusica(
                parte,
                formato,
                geracaoAudio);
        }
    }

    /// <summary>
    /// Takes the queue and the next sequence number under the lock, so sequence numbers rise by one
    /// per accepted call within a session. A refused enqueue returns silently. If an older block
    /// was evicted, the drop counter grows and a drop-oldest event records the evicted sequence.
    /// </summary>
    private void EnfileirarBlocoIndividualNemotronShadowMusica(
        byte[] audio,
        WaveFormat formato,
        long geracaoAudio)
    {
        FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica> fila;
        long sequencia;
        lock (lockNemotronShadowMusica)
        {
            if (!usarNemotronShadowMusicaSessao || filaNemotronShadowMusica == null)
                return;
            fila = filaNemotronShadowMusica;
            sequencia = ++sequenciaCapturaNemotronShadowMusica;
        }

        var bloco = new BlocoNemotronShadowMusica(
            sequencia,
            geracaoAudio,
            audio,
            formato,
            DateTimeOffset.UtcNow);
        if (!fila.TentarEnfileirar(bloco, out var descartado))
            return;

        if (descartado is null)
            return;

        var total = Interlocked.Increment(ref blocosDescartadosNemotronShadowMusica);
        RegistrarEventoNemotronShadowMusica(
            "drop-oldest",
            bloco,
            null,
            false,
            null,
            $"sequencia-descartada={descartado.SequenciaCaptura}",
            total);
    }

    /// <summary>
    /// Consumes blocks until the queue yields null. It resets the streaming engine before a block
    /// that follows a sequence gap, a generation change or a format change, so no decoder state
    /// carries across a discontinuity. For example, last 7 then 9 gives the reason
    /// "lacuna-sequencia:7-&gt;9". The worker owns the engine and disposes it when it ends.
    /// </summary>
    private async Task ExecutarWorkerNemotronShadowMusicaAsync(
        MotorNemotronStreaming motor,
        FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica> fila,
        CancellationToken token)
    {
        // 0 and long.MinValue mean "no previous block", so the first block never triggers a reset.
        long ultimaSequencia = 0;
        long ultimaGeracao = long.MinValue;
        WaveFormat? ultimoFormato = null;
        try
        {
            while (await fila.LerAsync(token).ConfigureAwait(false) is { } bloco)
            {
                token.ThrowIfCancellationRequested();
                var motivos = new List<string>(3);
                if (ultimaSequencia > 0 && bloco.SequenciaCaptura != ultimaSequencia + 1)
                    motivos.Add($"lacuna-sequencia:{ultimaSequencia}->{bloco.SequenciaCaptura}");
                if (ultimaGeracao != long.MinValue && bloco.GeracaoAudio != ultimaGeracao)
                    motivos.Add($"geracao:{ultimaGeracao}->{bloco.GeracaoAudio}");
                if (ultimoFormato != null && !MesmoFormatoNemotronShadow(ultimoFormato, bloco.Formato))
                    motivos.Add("formato-audio-alterado");

                var reiniciar = motivos.Count > 0;
                var motivoReset = reiniciar ? string.Join(";", motivos) : null;
                if (reiniciar)
                    motor.Resetar();

                var resultado = motor.Adicionar(bloco.Audio, bloco.Formato, token);
                ultimaSequencia = bloco.SequenciaCaptura;
                ultimaGeracao = bloco.GeracaoAudio;
                ultimoFormato = bloco.Formato;
                var totalDescartados = Interlocked.Read(
                    ref blocosDescartadosNemotronShadowMusica);
                RegistrarEventoNemotronShadowMusica(
                    "hipotese",
                    bloco,
                    resultado,
                    reiniciar,
                    motivoReset,
                    null,
                    totalDescartados);
                // The preview is cut to 70 characters plus "..." so the status line stays short.
                var previa = string.IsNullOrWhiteSpace(resultado.Texto)
                    ? "(sem texto)"
                    : resultado.Texto.Length <= 70
                        ? resultado.Texto
                        : resultado.Texto[..70] + "...";
                AtualizarStatusNemotronShadowEmSegundoPlano(
                    fila,
                    $"Nemotron shadow · MIX · RTF {resultado.FatorTempoRealDoBloco:0.00} · " +
                    $"drops {totalDescartados} · {previa}");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The session is disabled only if this worker's queue is still the published one, so a
            // failing old worker cannot switch off a newer session.
            lock (lockNemotronShadowMusica)
            {
                if (ReferenceEquals(filaNemotronShadowMusica, fila))
                    usarNemotronShadowMusicaSessao = false;
            }
            RegistrarEventoNemotronShadowMusica(
                "falha",
                null,
                null,
                false,
                null,
                ResumirErroMotorMusica(ex),
                Interlocked.Read(ref blocosDescartadosNemotronShadowMusica));
            // The UI update is posted without waiting and is skipped if a newer session has
            // replaced this queue by the time it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (lockNemotronShadowMusica)
                {
                    if (!ReferenceEquals(filaNemotronShadowMusica, fila))
                        return;
                }
                txtStatusNemotronMusica.Text =
                    "Falha no Nemotron shadow; Qwen continua (" +
                    ResumirErroMotorMusica(ex) + ")";
            }));
        }
        finally
        {
            motor.Dispose();
        }
    }

    /// <summary>
    /// Posts a status line to the UI thread. It is dropped if, when it runs, the session is
    /// disabled or this queue is no longer the published one, so a finished worker cannot overwrite
    /// newer text.
    /// </summary>
    private void AtualizarStatusNemotronShadowEmSegundoPlano(
        FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica> fila,
        string texto)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            lock (lockNemotronShadowMusica)
            {
                if (!usarNemotronShadowMusicaSessao ||
                    !ReferenceEquals(filaNemotronShadowMusica, fila))
                    return;
            }
            txtStatusNemotronMusica.Text = texto;
        }));
    }

    /// <summary>
    /// Writes a diagnostic event only when a diagnostic session gives an instant. Numbers use the
    /// invariant culture, and fields are null when the block or result is absent. Block duration is
    /// bytes times 1000 divided by the byte rate: 16000 bytes at 32000 per second gives 500.
    /// </summary>
    private void RegistrarEventoNemotronShadowMusica(
        string estado,
        BlocoNemotronShadowMusica? bloco,
        ResultadoHipoteseNemotronStreaming? resultado,
        bool reiniciado,
        string? motivoReset,
        string? detalhe,
        long totalDescartados)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(
                out var sessao,
                out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "nemotron-shadow",
            instante,
            bloco?.SequenciaCaptura,
            new Dictionary<string, string?>
            {
                ["estado"] = estado,
                ["fonte"] = FonteNemotronShadowMusica,
                ["provider"] = "cpu",
                ["modelo"] =
                    "sherpa-onnx-nemotron-3.5-asr-streaming-0.6b-560ms-int8-2026-06-11",
                ["sequenciaCaptura"] = bloco?.SequenciaCaptura
                    .ToString(CultureInfo.InvariantCulture),
                ["sequenciaMotor"] = resultado?.Sequencia
                    .ToString(CultureInfo.InvariantCulture),
                ["geracaoAudio"] = bloco?.GeracaoAudio
                    .ToString(CultureInfo.InvariantCulture),
                ["recebidoUtc"] = bloco?.RecebidoUtc.ToString("O"),
                ["duracaoBlocoMs"] = bloco is null
                    ? null
                    : (bloco.Audio.Length * 1000.0 /
                        bloco.Formato.AverageBytesPerSecond)
                        .ToString("0.###", CultureInfo.InvariantCulture),
                ["texto"] = resultado?.Texto,
                ["tokens"] = resultado is null
                    ? null
                    : JsonSerializer.Serialize(resultado.Tokens),
                ["timestamps"] = resultado is null
                    ? null
                    : JsonSerializer.Serialize(resultado.Timestamps),
                ["textoMudou"] = resultado?.TextoMudou.ToString(),
                ["decodificacoes"] = resultado?.Decodificacoes
                    .ToString(CultureInfo.InvariantCulture),
                ["latenciaMs"] = resultado?.TempoProcessamento.TotalMilliseconds
                    .ToString("0.###", CultureInfo.InvariantCulture),
                ["rtfBloco"] = resultado?.FatorTempoRealDoBloco
                    .ToString("0.######", CultureInfo.InvariantCulture),
                ["audioTotalSegundos"] = resultado?.DuracaoAudioTotalSegundos
                    .ToString("0.###", CultureInfo.InvariantCulture),
                ["dropTotal"] = totalDescartados
                    .ToString(CultureInfo.InvariantCulture),
                ["reiniciadoAntesDoBloco"] = reiniciado.ToString(),
                ["motivoReset"] = motivoReset,
                ["detalhe"] = detalhe
            });
    }

    /// <summary>
    /// Compares every base format field. If the first format is extensible, the second must also be
    /// extensible with the same SubFormat. If the first is not extensible, the second's type is not
    /// checked.
    /// </summary>
    private static bool MesmoFormatoNemotronShadow(
        WaveFormat primeiro,
        WaveFormat segundo)
    {
        if (primeiro.SampleRate != segundo.SampleRate ||
            primeiro.Channels != segundo.Channels ||
            primeiro.BitsPerSample != segundo.BitsPerSample ||
            primeiro.BlockAlign != segundo.BlockAlign ||
            primeiro.AverageBytesPerSecond != segundo.AverageBytesPerSecond ||
            primeiro.Encoding != segundo.Encoding)
        {
            return false;
        }

        // && binds tighter than ||, so this reads "first not extensible, or (second extensible and
        // same SubFormat)".
        return primeiro is not WaveFormatExtensible extensivelPrimeiro ||
            segundo is WaveFormatExtensible extensivelSegundo &&
            extensivelPrimeiro.SubFormat == extensivelSegundo.SubFormat;
    }

    private void CmbMotorReconhecimentoMusica_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Choosing Whisper enables the source list; other engines leave both controls untouched.
        SincronizarFonteWhisperMusica(AlteracaoFonteWhisperMusica.FonteHabilitada);
        AtualizarInterfaceModoAcompanhamentoMusica();
        AtualizarInterfaceComparacaoNemotronMusica();
    }

    /// <summary>
    /// Only unchecking separation changes the Whisper source; checking it just refreshes the status
    /// text.
    /// </summary>
    private void ChkSepararVocalMusica_Changed(object sender, RoutedEventArgs e)
    {
        if (chkSepararVocalMusica.IsChecked != true)
            SincronizarFonteWhisperMusica(AlteracaoFonteWhisperMusica.SeparacaoDesmarcada);
        AtualizarInterfaceModoAcompanhamentoMusica();
    }

    /// <summary>
    /// Applies PoliticaFonteWhisperMusica after the operator changed the engine or the separation
    /// box. The controls it sets raise their own events, which the guard ignores; the settings load
    /// runs its own synchronisation before the window is loaded.
    /// </summary>
    private void SincronizarFonteWhisperMusica(AlteracaoFonteWhisperMusica alteracao)
    {
        if (sincronizandoFonteWhisperMusica || !IsLoaded)
            return;

        sincronizandoFonteWhisperMusica = true;
        try
        {
            // Engine index 2 is passed as the Whisper flag; the policy returns the separation
            // state and source that the controls should take.
            EstadoFonteWhisperMusica estado = PoliticaFonteWhisperMusica.SincronizarInterface(
                cmbMotorReconhecimentoMusica.SelectedIndex == 2,
                chkSepararVocalMusica.IsChecked == true,
                cmbFonteWhisperMusica.SelectedIndex,
                alteracao);
            chkSepararVocalMusica.IsChecked = estado.SeparacaoMarcada;
            cmbFonteWhisperMusica.SelectedIndex = PoliticaFonteWhisperMusica.ObterIndice(estado.Fonte);
        }
        finally
        {
            // Cleared in finally so an exception cannot leave synchronisation disabled for the
            // rest of the window's life.
            sincronizandoFonteWhisperMusica = false;
        }
    }

    /// <summary>
    /// Status text follows the selected engine. Controls are re-enabled only outside music mode, so
    /// a running session cannot change them. The prompt and Whisper source are enabled only for
    /// engine 2, and the minimum confidence for any engine other than 0.
    /// </summary>
    private void AtualizarInterfaceModoAcompanhamentoMusica()
    {
        if (txtStatusMotorMusica == null || chkPromptMusica == null)
            return;

        txtStatusMotorMusica.Text = cmbMotorReconhecimentoMusica.SelectedIndex switch
        {
            1 => "Qwen contínuo · consenso lexical 2/3 · sem VAD",
            2 => "Whisper será usado ao iniciar",
            _ => "O TXT avançará pelos intervalos do vocal"
        };
        if (!modoMusicaAtivo)
        {
            chkPromptMusica.IsEnabled =
                cmbMotorReconhecimentoMusica.SelectedIndex == 2;
            cmbFonteWhisperMusica.IsEnabled = cmbMotorReconhecimentoMusica.SelectedIndex == 2;
            if (txtConfiancaMinimaMusica != null)
            {
                txtConfiancaMinimaMusica.IsEnabled =
                    cmbMotorReconhecimentoMusica.SelectedIndex != 0;
            }
        }

        if (txtStatusSeparacaoVocal != null && chkSepararVocalMusica != null)
        {
            txtStatusSeparacaoVocal.Text = chkSepararVocalMusica.IsChecked != true
                ? "Separação desativada"
                : cmbMotorReconhecimentoMusica.SelectedIndex == 0
                    ? "Não usada no gatilho por pausas (latência)"
                    : cmbMotorReconhecimentoMusica.SelectedIndex == 1
                        ? "Qwen usará o vocal separado (janela 6 s + processamento)"
                        : "Será carregada ao iniciar";
        }
    }
}
