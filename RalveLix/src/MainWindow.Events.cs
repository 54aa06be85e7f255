/*
 * Starts and runs live captioning from a selected audio input. The start handler locks the
 * settings controls, resets session state, checks the Holyrics settings, and prepares either music
 * mode or live output. It then decides whether Whisper and the voice-activity model are needed,
 * downloads any that are missing, and builds the processors on a worker thread. Finally it starts
 * a WASAPI capture, whose callback appends bytes to a size-capped buffer under bufferLock, and a
 * background loop that processes that buffer in blocks. Helpers carry audio and word overlap
 * between blocks and resample audio to 16 kHz mono; cancellation or failure during start-up runs
 * one shared teardown sequence.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Whisper.net;

namespace RalveLix;

public partial class MainWindow
{
    // Eventos dos botões

    private async void BtnIniciarCaptura_Click(object sender, RoutedEventArgs e)
    {
        // Impede duplo clique no botão INICIAR LEGENDAS ou quando já estiver em andamento.
        if (paradaCapturaEmAndamento || fechamentoEmAndamento)
            return;

        // The pattern match rejects both an empty selection and any item that is not an MMDevice.
        if (cmbDispositivos.SelectedItem is not MMDevice dispositivo)
        {
            MessageBox.Show("Selecione uma entrada de áudio.", TemaQuickPresentation, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // inicializacaoCapturaConcluida holds the completion of a start-up that may still be
        // awaiting downloads or model loading, so a second click during that time returns silently
        // instead of starting a second initialisation.
        Task? inicializacaoEmCurso = inicializacaoCapturaConcluida?.Task;
        if (inicializacaoEmCurso is not null && !inicializacaoEmCurso.IsCompleted)
            return;

        // A non-null capture or loop task means a session is already running.
        if (captura is not null || tarefaTempoReal is not null)
        {
            MessageBox.Show("Já existe uma captura em andamento.", TemaQuickPresentation, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The token source and completion are stored in fields so other handlers can cancel this
        // start-up and await its end; RunContinuationsAsynchronously keeps those awaiters from
        // running inline inside the finally block's TrySetResult.
        CancellationTokenSource cancelamentoInicializacao = new();
        TaskCompletionSource<bool> conclusaoInicializacao = new(TaskCreationOptions.RunContinuationsAsynchronously);
        cancelamentoInicializacaoCaptura = cancelamentoInicializacao;
        inicializacaoCapturaConcluida = conclusaoInicializacao;
        CancellationToken tokenInicializacao = cancelamentoInicializacao.Token;

        try
        {
            tokenInicializacao.ThrowIfCancellationRequested();

            btnIniciarCaptura.IsEnabled = false;
            // During start-up, stop is offered only outside music mode; it is enabled for every
            // mode once recording begins.
            btnPararCaptura.IsEnabled = !modoMusicaAtivo;
            btnAtualizarAudio.IsEnabled = false;
            cmbDispositivos.IsEnabled = false;
            cmbModeloWhisper.IsEnabled = false;
            btnGerenciarModelos.IsEnabled = false;
            cmbLinhasAoVivo.IsEnabled = false;
            cmbTraducaoAoVivo.IsEnabled = false;
            cmbProvedorTraducaoAoVivo.IsEnabled = false;
            chkDiagnosticoAoVivo.IsEnabled = false;
            txtTradutorAzureEndpoint.IsEnabled = false;
            txtTradutorAzureChave.IsEnabled = false;
            txtTradutorAzureRegiao.IsEnabled = false;
            btnSelecionar.IsEnabled = false;
            btnTranscrever.IsEnabled = false;
            chkUsarQuickPresentation.IsEnabled = false;
            chkEnviarHolyrics.IsEnabled = false;
            txtHolyricsIp.IsEnabled = false;
            txtHolyricsPorta.IsEnabled = false;
            txtHolyricsToken.IsEnabled = false;
            btnTestarHolyrics.IsEnabled = false;
            btnTestarLegendaHolyrics.IsEnabled = false;
            btnReenviarBlocoHolyricsMusica.IsEnabled = false;
            pnlSeparacaoVocalMusica.IsEnabled = false;
            pnlMotorReconhecimentoMusica.IsEnabled = false;
            pnlComparacaoNemotronMusica.IsEnabled = false;
            pnlPausasVocalMusica.IsEnabled = false;
            cmbLinhasMusica.IsEnabled = false;
            txtConfiancaMinimaMusica.IsEnabled = false;
            cmbIdiomaLetraMusica.IsEnabled = false;
            pnlDiagnosticoMusica.IsEnabled = false;
            chkPromptMusica.IsEnabled = false;
            btnIniciarMusica.IsEnabled = false;
            btnAnteriorTrechoMusica.IsEnabled = false;
            btnProximoTrechoMusica.IsEnabled = false;
            AtualizarDisponibilidadeOrdemMusicas(modoMusicaAtivo);
            if (modoMusicaAtivo)
                lstMusicas.IsEnabled = false;

            // Clears the previous session's text, block counter, audio overlap and text history,
            // so the first block has nothing to merge with.
            txtTranscricao.Clear();
            ultimoTextoAoVivo = "";
            numeroBloco = 0;

            sobreposicaoAudio = Array.Empty<byte>();
            historicoTextoAoVivo.Clear();

            // The Holyrics caption buffer is cleared under its own lock, because other code shares
            // it under legendaHolyricsLock.
            lock (legendaHolyricsLock)
            {
                bufferLegendaHolyrics = "";
            }

            // Interlocked makes the increment atomic, so it is not lost if another thread updates
            // the counter at the same moment.
            Interlocked.Increment(ref versaoLegendaHolyrics);

            prgNivelAudio.Value = 0;
            txtNivelAudio.Text = "0%";

            // IsChecked is a bool?, so comparing with true treats an indeterminate or null state
            // as unchecked.
            holyricsAtivo = chkEnviarHolyrics.IsChecked == true;
            holyricsUsarQuickPresentation = chkUsarQuickPresentation.IsChecked == true;
            AtualizarModeloWhisperSelecionado();
            SalvarConfiguracao();

            if (holyricsAtivo)
            {
                holyricsIp = txtHolyricsIp.Text.Trim();
                holyricsPorta = txtHolyricsPorta.Text.Trim();
                holyricsToken = txtHolyricsToken.Password.Trim();

                // A plain Exception here lands in the general catch below, which shows the message
                // and runs the full teardown.
                if (string.IsNullOrWhiteSpace(holyricsIp) ||
                    string.IsNullOrWhiteSpace(holyricsPorta) ||
                    string.IsNullOrWhiteSpace(holyricsToken))
                {
                    throw new Exception("Para enviar legendas ao Holyrics, informe IP, porta e token.");
                }
            }

            if (modoMusicaAtivo)
            {
                PrepararNovaSessaoEnvioHolyricsMusica();

                // In music mode the Holyrics check runs in the background with the start-up token,
                // so it does not delay the rest of start-up.
                if (holyricsAtivo)
                    IniciarVerificacaoHolyricsMusicaEmSegundoPlano(tokenInicializacao);
            }
            else
            {
                await PrepararSaidaAoVivoAsync(tokenInicializacao);
            }

            // Both music engines are prepared in either mode, with a cancellation check after each
            // await because stop can be requested while they run.
            await PrepararMotorReconhecimentoMusicaAsync(tokenInicializacao);
            tokenInicializacao.ThrowIfCancellationRequested();
            await PrepararNemotronShadowMusicaAsync(tokenInicializacao);
            tokenInicializacao.ThrowIfCancellationRequested();

            // Live mode always loads Whisper and VAD. In music mode, with Qwen on and pauses off,
            // Whisper is false and VAD is false, which matches the "sem VAD" label. With pauses on
            // and extra-speech filtering off, Whisper is false but VAD is true, giving the "sem
            // ASR" label.
            bool usarQwenMusica = UsarMotorQwen3Musica;
            bool modoPausasMusica = modoMusicaAtivo && UsarModoPausasMusica;
            bool carregarWhisper = !modoMusicaAtivo ||
                (!usarQwenMusica && (!modoPausasMusica || IgnorarFalasExtrasMusicaSessao));
            bool carregarVad = !modoMusicaAtivo || carregarWhisper || modoPausasMusica;

            // Models are downloaded only when the chosen components actually need them.
            if (carregarWhisper && !gerenciadorModelosWhisper.ModeloDisponivel(tipoModeloWhisperSelecionado))
            {
                txtStatus.Text = "Baixando modelo Whisper selecionado...";
                await BaixarModelo(tokenInicializacao);
                tokenInicializacao.ThrowIfCancellationRequested();
            }

            if (carregarVad && !File.Exists(caminhoModeloVad))
            {
                txtStatus.Text = "Baixando modelo de detecção de voz...";
                await BaixarModeloVad(tokenInicializacao);
                tokenInicializacao.ThrowIfCancellationRequested();
            }

            // The file is checked again after the download, so a download that returned without
            // producing it fails here instead of at load time.
            if (carregarVad && !File.Exists(caminhoModeloVad))
                throw new FileNotFoundException("O modelo VAD não foi criado após o download.", caminhoModeloVad);

            // In music mode Whisper loads only when Qwen is off, so the fallback wording can
            // appear only outside music mode while the Qwen engine is selected.
            if (carregarWhisper)
            {
                txtStatus.Text = usarQwenMusica ?
                    "Carregando fallback Whisper local..." :
                    "Carregando Whisper...";
            }

            // The prompt applies only in music mode, with the engine combo at index 2 and its
            // checkbox ticked.
            bool usarPromptMusica = modoMusicaAtivo &&
                cmbMotorReconhecimentoMusica.SelectedIndex == 2 &&
                chkPromptMusica.IsChecked == true;

            string idiomaWhisperCaptura = modoMusicaAtivo
                ? CodigoIdiomaWhisperMusicaSessao
                : ObterIdiomaWhisperAoVivo();

            string promptMusica = "";

            if (usarPromptMusica)
                promptMusica = CriarPromptMusica();

            // The threshold is 0.5 in pause mode and in live mode; other music sessions use 0.25
            // with Qwen and 0.3 without it.
            float limiarVad = modoPausasMusica
                ? 0.5f
                : modoMusicaAtivo
                    ? (usarQwenMusica ? 0.25f :
                        0.3f)
                    : 0.5f;

            // Loading runs on the thread pool so the UI stays responsive; every control value it
            // needs was read into locals above, because WPF controls cannot be read from a worker
            // thread.
            await Task.Run(() =>
            {
                if (carregarWhisper)
                {
                    whisperFactoryTempoReal = gerenciadorModelosWhisper.AbrirFactory(
                        tipoModeloWhisperSelecionado);

                    WhisperProcessorBuilder builderWhisper = whisperFactoryTempoReal
                        .CreateBuilder()
                        .WithNoContext()
                        .WithLanguage(idiomaWhisperCaptura);

                    // Token probabilities are requested only when pause mode must reject extra
                    // speech.
                    if (modoPausasMusica && IgnorarFalasExtrasMusicaSessao)
                        builderWhisper.WithProbabilities();

                    if (usarPromptMusica && !string.IsNullOrWhiteSpace(promptMusica))
                        builderWhisper.WithPrompt(promptMusica);

                    whisperProcessorTempoReal = builderWhisper.Build();
                }

                if (carregarVad)
                {
                    vadFactoryTempoReal = WhisperVadFactory.FromPath(caminhoModeloVad);

                    WhisperVadProcessorBuilder builderVad = vadFactoryTempoReal.CreateBuilder()
                        .WithThreshold(limiarVad);

                    if (modoPausasMusica)
                    {
                        // Pause mode uses very short minimum speech (80 ms) and minimum silence
                        // (50 ms) with no padding, so brief gaps between sung phrases are detected
                        // as separate segments.
                        builderVad
                            .WithMinSpeechDuration(TimeSpan.FromMilliseconds(80))
                            .WithMinSilenceDuration(TimeSpan.FromMilliseconds(50))
                            .WithSpeechPadding(TimeSpan.Zero);
                    }

                    vadProcessorTempoReal = builderVad.Build();
                }
            });

            // The token is not passed into the worker delegate, so a cancel during loading takes
            // effect only here, after loading finishes.
            tokenInicializacao.ThrowIfCancellationRequested();

            if (modoPausasMusica)
            {
                txtAceleracao.Text = carregarWhisper
                    ? "Pausas · detector vocal + veto Whisper"
                    : "Pausas · detector vocal (sem ASR)";
            }
            else if (usarQwenMusica)
            {
                txtAceleracao.Text = "Qwen3-ASR continuo · CPU (ONNX) · sem VAD";
            }
            else
            {
                AtualizarLabelAceleracao();
            }

            await PrepararRecursosModoMusicaAsync();
            await IniciarDiagnosticoMusicaAsync(tokenInicializacao);
            tokenInicializacao.ThrowIfCancellationRequested();

            // The buffer is replaced under bufferLock because Captura_DataAvailable writes to it
            // from the capture thread.
            lock (bufferLock)
            {
                bufferAudioAoVivo.Dispose();
                bufferAudioAoVivo = new MemoryStream();
            }

            // The device, format and handlers are all set before StartRecording, so the first
            // DataAvailable callback already finds formatoCapturaAtual.
            dispositivoEmCaptura = dispositivo;
            captura = new WasapiCapture(dispositivo);
            formatoCapturaAtual = captura.WaveFormat;
            captura.DataAvailable += Captura_DataAvailable;
            captura.RecordingStopped += Captura_RecordingStopped;
            // capturaParada is completed by Captura_RecordingStopped, which lets other code await
            // the actual end of recording.
            capturaParada = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            txtFormatoCaptura.Text =
                $"{captura.WaveFormat.SampleRate} Hz | {captura.WaveFormat.Channels} canal(is) | {captura.WaveFormat.BitsPerSample} bits";

            // The loop starts before recording; until enough audio arrives it only wakes every 200
            // ms and finds nothing to do.
            cancelamentoTempoReal = new CancellationTokenSource();
            tarefaTempoReal = Task.Run(
                () => LoopTranscricaoTempoReal(cancelamentoTempoReal.Token));

            captura.StartRecording();

            btnPararCaptura.IsEnabled = true;
            // Previous/next excerpt navigation is enabled only in music mode with the pause or
            // continuous pipeline.
            btnAnteriorTrechoMusica.IsEnabled = modoMusicaAtivo &&
                (UsarModoPausasMusica || UsarPipelineContinuoMusica);
            btnProximoTrechoMusica.IsEnabled = btnAnteriorTrechoMusica.IsEnabled;
            lstMusicas.IsEnabled = modoMusicaAtivo;
            txtStatus.Text = "● LEGENDAS ATIVAS - ouvindo...";
        }
        catch (OperationCanceledException)
        {
            txtStatus.Text = "Inicialização cancelada.";
            // The loop may already exist if cancellation came late, so it is cancelled and awaited
            // before the resources it uses are released.
            cancelamentoTempoReal?.Cancel();

            if (tarefaTempoReal is not null)
            {
                try { await tarefaTempoReal; }
                catch (OperationCanceledException) { }
            }

            // Queues and helper tasks are cancelled first and then awaited, before the Whisper and
            // VAD objects are disposed at the end.
            CancelarSeparacaoVocalSessao();
            CancelarFilaFrasesMusica();
            await CancelarAcompanhamentoContinuoMusicaAsync();
            await CancelarFilaVetoFalaExtraMusicaAsync();
            await ConcluirSeparacaoVocalSessaoAsync();
            await ConcluirFilaFrasesMusicaAsync();
            await EncerrarNemotronShadowMusicaAsync(false, "inicializacao-cancelada", false);
            await EncerrarSaidaAoVivoAsync(false);

            // Holyrics errors are swallowed so the remaining teardown still runs.
            try
            {
                await CancelarEAguardarEnviosHolyricsMusicaAsync();
                await OcultarLegendaHolyricsAsync();
            }
            catch
            {
            }

            await FinalizarDiagnosticoMusicaAsync();
            EncerrarWhisperTempoReal();

            // The interface is restored here only when no stop was requested during start-up.
            if (!paradaSolicitadaDuranteInicializacao)
                RestaurarInterface();

            if (modoMusicaAtivo)
            {
                modoMusicaAtivo = false;
                btnIniciarMusica.IsEnabled = true;
                btnPararMusica.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            RegistrarErroDiagnosticoAoVivo("inicializacao", ex);
            txtStatus.Text = "Erro ao iniciar legendas.";
            MessageBox.Show(ex.ToString(), "Erro", MessageBoxButton.OK, MessageBoxImage.Error);

            // The capture object exists only if the failure happened at or after its creation; it
            // is unhooked and disposed before the fields are cleared.
            if (captura is not null)
            {
                try
                {
                    captura.DataAvailable -= Captura_DataAvailable;
                    captura.RecordingStopped -= Captura_RecordingStopped;
                    captura.Dispose();
                }
                catch
                {
                }

                captura = null;
                capturaParada = null;
                dispositivoEmCaptura = null;
                formatoCapturaAtual = null;
            }

            cancelamentoTempoReal?.Cancel();

            if (tarefaTempoReal is not null)
            {
                // Any failure of the loop is ignored here, because the start-up error has already
                // been shown.
                try
                {
                    await tarefaTempoReal;
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            }

            CancelarSeparacaoVocalSessao();
            CancelarFilaFrasesMusica();
            await CancelarAcompanhamentoContinuoMusicaAsync();
            await CancelarFilaVetoFalaExtraMusicaAsync();
            await ConcluirSeparacaoVocalSessaoAsync();
            await ConcluirFilaFrasesMusicaAsync();
            await EncerrarNemotronShadowMusicaAsync(false, "falha-inicializacao", false);
            await EncerrarSaidaAoVivoAsync(false);

            try
            {
                await CancelarEAguardarEnviosHolyricsMusicaAsync();
                await OcultarLegendaHolyricsAsync();
            }
            catch
            {
            }

            await FinalizarDiagnosticoMusicaAsync();
            EncerrarWhisperTempoReal();

            if (!paradaSolicitadaDuranteInicializacao)
                RestaurarInterface();

            if (modoMusicaAtivo)
            {
                modoMusicaAtivo = false;
                btnIniciarMusica.IsEnabled = true;
                btnPararMusica.IsEnabled = false;
            }
        }
        finally
        {
            // Signals anyone waiting on this start-up, whether it succeeded, failed or was
            // cancelled.
            conclusaoInicializacao.TrySetResult(true);

            // ReferenceEquals leaves the fields alone if a newer start-up has already replaced
            // them.
            if (ReferenceEquals(cancelamentoInicializacaoCaptura, cancelamentoInicializacao))
                cancelamentoInicializacaoCaptura = null;

            // When a stop was requested during start-up, the completion field is left in place.
            if (!paradaSolicitadaDuranteInicializacao &&
                ReferenceEquals(inicializacaoCapturaConcluida, conclusaoInicializacao))
            {
                inicializacaoCapturaConcluida = null;
            }

            // Disposed last, after every await in this method that used its token has finished.
            cancelamentoInicializacao.Dispose();
        }
    }

    /// <summary>
    /// Runs on the capture thread for each recorded chunk; it only buffers audio and schedules the
    /// level display.
    /// </summary>
    private void Captura_DataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            if (e.BytesRecorded > 0)
            {
                // The field is read once into a local so a concurrent reset cannot turn it null
                // between the check and its use.
                WaveFormat? formatoEntrada = formatoCapturaAtual;

                if (formatoEntrada is not null)
                    RegistrarAudioContinuoDiagnosticoMusica(e.Buffer, 0, e.BytesRecorded, formatoEntrada);

                // Writing and trimming happen under the same lock that readers of the buffer take.
                lock (bufferLock)
                {
                    bufferAudioAoVivo.Write(e.Buffer, 0, e.BytesRecorded);
                    LimitarBufferAudioAoVivo();
                }
            }

            var agora = DateTime.UtcNow;

            // Limits meter updates to about ten per second; chunks with no bytes also count toward
            // this timer.
            if ((agora - ultimaAtualizacaoNivel).TotalMilliseconds < 100)
                return;

            ultimaAtualizacaoNivel = agora;


            // BeginInvoke queues the update on the UI thread without blocking the capture thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The device is checked again because capture may have ended before this
                    // queued action runs.
                    if (dispositivoEmCaptura is null)
                        return;

                    // MasterPeakValue lies between 0 and 1 and is scaled to a percentage, so 0.42
                    // is shown as "42%".
                    double nivel = Math.Clamp(
                        dispositivoEmCaptura.AudioMeterInformation.MasterPeakValue * 100,
                        0,
                        100);

                    prgNivelAudio.Value = nivel;
                    txtNivelAudio.Text = $"{nivel:0}%";
                }
                catch
                {
                }
            }));
        }
        catch (Exception ex)
        {
            // The status text is updated through the dispatcher because this catch runs on the
            // capture thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtStatus.Text = "Erro na captura: " + ex.Message;
            }));
        }
    }

    /// <summary>
    /// Must be called with bufferLock held. When the buffer exceeds its maximum length, it keeps
    /// only the most recent audio.
    /// </summary>
    private void LimitarBufferAudioAoVivo()
    {
        WaveFormat? formato = formatoCapturaAtual;
        if (formato is null)
            return;

        double maximoSegundos = modoMusicaAtivo && UsarModoPausasMusica
            ? MaximoSegundosBufferPausas
            : MaximoSegundosBufferAoVivo;

        // Rounded down to whole sample frames. For example, 48 kHz stereo 32-bit float is 384000
        // bytes/s with BlockAlign 8, so a 30 s maximum gives 11,520,000 bytes.
        long maximoBytes = (long)Math.Ceiling(formato.AverageBytesPerSecond * maximoSegundos);
        maximoBytes -= maximoBytes % formato.BlockAlign;

        if (maximoBytes <= 0 || bufferAudioAoVivo.Length <= maximoBytes)
            return;

        // ToArray copies the whole stream, so the tail can be written back after the stream is
        // truncated.
        byte[] conteudoAtual = bufferAudioAoVivo.ToArray();
        double manterSegundos = modoMusicaAtivo && UsarModoPausasMusica
            ? SegundosManterAoLimitarBufferPausas
            : SegundosManterAoLimitarBuffer;

        int bytesParaManter = (int)Math.Min(
            (long)Math.Ceiling(formato.AverageBytesPerSecond * manterSegundos),
            int.MaxValue);

        bytesParaManter -= bytesParaManter % formato.BlockAlign;

        // The start offset is aligned to BlockAlign so the kept audio never begins partway through
        // a frame.
        int inicio = conteudoAtual.Length - bytesParaManter;
        inicio -= inicio % formato.BlockAlign;

        bufferAudioAoVivo.SetLength(0);
        bufferAudioAoVivo.Position = 0;
        bufferAudioAoVivo.Write(conteudoAtual, inicio, conteudoAtual.Length - inicio);
        // Each trim drops audio, so it is counted as a discontinuity.
        Interlocked.Increment(ref descontinuidadesBufferAudioAoVivo);
    }

    /// <summary>
    /// Polls the shared buffer until cancelled and processes blocks while enough audio is waiting.
    /// </summary>
    private async Task LoopTranscricaoTempoReal(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException on cancel, and the first catch ends
                // the loop without reporting it.
                await Task.Delay(200, token);

                // Drains every ready block before sleeping again, so a backlog is not left to wait
                // 200 ms per block.
                while (!token.IsCancellationRequested && BufferTemAudioSuficiente())
                {
                    await ProcessarBufferAoVivo(false, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                txtStatus.Text = "Erro na transcrição ao vivo: " + ex.Message;
            });
        }
    }

    /// <summary>
    /// The buffer length is converted to seconds and compared with the block size for the current
    /// mode.
    /// </summary>
    private bool BufferTemAudioSuficiente()
    {
        if (formatoCapturaAtual is null)
            return false;

        lock (bufferLock)
        {
            // At 384000 bytes/s, 1,152,000 buffered bytes are 3 seconds.
            double segundos = (double)bufferAudioAoVivo.Length /
                formatoCapturaAtual.AverageBytesPerSecond;

            double minimo = modoMusicaAtivo
                ? (UsarModoPausasMusica
                    ? SegundosPorBlocoPausas
                    : SegundosPorBlocoMusica)
                : SegundosPorBlocoFala;

            return segundos >= minimo;
        }
    }

    /// <summary>
    /// Returns the tail saved from the previous block followed by this block, then saves this
    /// block's own tail (not the combined array's) for next time.
    /// </summary>
    private byte[] AdicionarSobreposicao(byte[] audioAtual, WaveFormat formato)
    {
        byte[] combinado = new byte[sobreposicaoAudio.Length + audioAtual.Length];

        if (sobreposicaoAudio.Length > 0)
            Buffer.BlockCopy(sobreposicaoAudio, 0, combinado, 0, sobreposicaoAudio.Length);

        Buffer.BlockCopy(audioAtual, 0, combinado, sobreposicaoAudio.Length, audioAtual.Length);

        // At 16 kHz, 16-bit mono (32000 bytes/s) an overlap of 0.5 s is 16000 bytes; the result is
        // aligned to frames and capped at the block length.
        int tamanhoSobreposicao = (int)(formato.AverageBytesPerSecond * SegundosSobreposicao);
        tamanhoSobreposicao -= tamanhoSobreposicao % formato.BlockAlign;
        tamanhoSobreposicao = Math.Min(tamanhoSobreposicao, audioAtual.Length);

        if (tamanhoSobreposicao > 0)
        {
            sobreposicaoAudio = new byte[tamanhoSobreposicao];
            Buffer.BlockCopy(
                audioAtual,
                audioAtual.Length - tamanhoSobreposicao,
                sobreposicaoAudio,
                0,
                tamanhoSobreposicao);
        }
        else
        {
            sobreposicaoAudio = Array.Empty<byte>();
        }

        return combinado;
    }

    /// <summary>
    /// Removes the longest run of 2 to 15 words that ends the previous text and also begins the
    /// current text. For example, with the previous text "we went to the river today" and the
    /// current text "river today we sang", runs of 4 and 3 words fail, 2 words match, and the
    /// result is "we sang".
    /// </summary>
    private string RemoverSobreposicaoTexto(string textoAnterior, string textoAtual)
    {
        if (string.IsNullOrWhiteSpace(textoAtual))
            return "";

        if (string.IsNullOrWhiteSpace(textoAnterior))
            return textoAtual.Trim();

        string[] partesAnterior = textoAnterior.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] partesAtual = textoAtual.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        int maximo = Math.Min(15, Math.Min(partesAnterior.Length, partesAtual.Length));

        // Longer runs are tried first, so the largest overlap wins; a single repeated word is
        // never removed.
        for (int repeticoes = maximo; repeticoes >= 2; repeticoes--)
        {
            bool iguais = true;

            for (int i = 0; i < repeticoes; i++)
            {
                string a = NormalizarPalavra(partesAnterior[partesAnterior.Length - repeticoes + i]);
                string b = NormalizarPalavra(partesAtual[i]);

                if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                {
                    iguais = false;
                    break;
                }
            }

            if (iguais)
                return string.Join(" ", partesAtual.Skip(repeticoes)).Trim();
        }

        return textoAtual.Trim();
    }

    /// <summary>
    /// Keeps only letters and digits and lowercases them, so "Hoje," and "hoje" compare equal; a
    /// word made only of punctuation becomes "".
    /// </summary>
    private static string NormalizarPalavra(string palavra)
    {
        if (string.IsNullOrWhiteSpace(palavra))
            return "";

        return new string(palavra.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Resamples raw captured bytes in the capture format to 16 kHz, 16-bit mono. The result is a
    /// complete WAV file, header included, not bare samples.
    /// </summary>
    private byte[] ConverterBufferCapturadoParaWhisper(byte[] audioBruto, WaveFormat formatoOrigem)
    {
        var formatoTempoReal = new WaveFormat(16000, 16, 1);

        using var inputStream = new MemoryStream(audioBruto);
        using var rawSource = new RawSourceWaveStream(inputStream, formatoOrigem);
        using var resampler = new MediaFoundationResampler(rawSource, formatoTempoReal);

        // 60 is the top of MediaFoundationResampler's 1 to 60 quality range.
        resampler.ResamplerQuality = 60;

        using var outputStream = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(outputStream, resampler);

        return outputStream.ToArray();
    }

    private bool BufferPossuiAudio()
    {
        lock (bufferLock)
        {
            return bufferAudioAoVivo.Length > 0;
        }
    }

    /// <summary>
    /// Runs when recording ends, whether normally or with an error. It unhooks and disposes the
    /// capture, then completes capturaParada with the error or with success.
    /// </summary>
    private void Captura_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        try
        {
            if (captura is not null)
            {
                captura.DataAvailable -= Captura_DataAvailable;
                captura.RecordingStopped -= Captura_RecordingStopped;
                captura.Dispose();
                captura = null;
            }

            if (e.Exception is not null)
            {
                // TrySet calls make completing an already-completed source harmless.
                capturaParada?.TrySetException(e.Exception);
            }
            else
            {
                capturaParada?.TrySetResult(true);
            }
        }
        catch (Exception ex)
        {
            capturaParada?.TrySetException(ex);
        }
    }

    /// <summary>
    /// Disposes the engines used by the loop and clears their fields; each Dispose is wrapped
    /// separately so one failure does not keep the rest from being released.
    /// </summary>
    private void EncerrarWhisperTempoReal()
    {
        EncerrarMotorQwen3Musica();

        try { cancelamentoTempoReal?.Cancel(); } catch { }
        cancelamentoTempoReal?.Dispose();
        cancelamentoTempoReal = null;

        // Clearing the task field lets the check at the start of a session pass next time; the
        // task itself is not awaited here.
        tarefaTempoReal = null;

        try { vadProcessorTempoReal?.Dispose(); } catch { }
        vadProcessorTempoReal = null;

        try { vadFactoryTempoReal?.Dispose(); } catch { }
        vadFactoryTempoReal = null;

        // The Whisper processor is disposed before the factory that created it, in the same order
        // as the VAD pair above.
        try { whisperProcessorTempoReal?.Dispose(); } catch { }
        whisperProcessorTempoReal = null;

        try { whisperFactoryTempoReal?.Dispose(); } catch { }
        whisperFactoryTempoReal = null;
    }
}
