using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Windows;
using NAudio.Wave;

namespace RalveLix;

/// <summary>
/// Music mode engines: session preparation, the path of each captured block (pauses, vocal
/// separation, continuous Qwen windows, Whisper phrases, Nemotron comparison), the pause-mode
/// screen moves and the music diagnostic session.
/// </summary>
public partial class MainWindow
{
    private const double SegundosJanelaDiagnosticoPausasMusica = 6.0;
    private static readonly TimeSpan AtrasoAntecipacaoPaginaWhisperMusica = TimeSpan.FromSeconds(1.25);
    private static readonly TimeSpan DuracaoDiagnosticoDecisoesMusica = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DuracaoDiagnosticoAudioMusica = TimeSpan.FromSeconds(30);

    private readonly MemoryStream bufferSeparacaoVocal = new();
    private readonly DetectorAtividadeVocalMusica detectorVocalPausasMusica = new();
    private readonly RefinadorPausasVocalMusica refinadorPausasMusica = new();
    private double duracaoPausaVocalMusicaSessao = DuracaoPausaVocalMusicaPadraoSegundos;

    private static string DiretorioBaseDiagnosticosMusica => new ConfiguracaoDiagnosticoMusica().DiretorioBase;

    /// <summary>
    /// Captures the music-session choices from the controls and loads what the chosen engine needs
    /// (0 pauses, 1 Qwen3-ASR continuous, 2 Whisper phrases; Whisper itself is loaded by the
    /// capture start). Live mode only clears the music flags. A Qwen3 that cannot load leaves the
    /// session on Whisper phrases; a separator that cannot load leaves it on the original mix.
    /// </summary>
    private async Task PrepararMotorReconhecimentoMusicaAsync(CancellationToken token)
    {
        var motor = modoMusicaAtivo ? cmbMotorReconhecimentoMusica.SelectedIndex : -1;
        usarModoPausasMusicaSessao = motor == 0;
        usarMotorQwen3MusicaSessao = motor == 1;
        usarPipelineContinuoMusicaSessao = motor == 1;
        ignorarFalasExtrasMusicaSessao = motor == 0 && chkIgnorarFalasExtrasMusica.IsChecked == true;
        separacaoVocalEmFallback = false;
        separacaoVocalValidadaParaQwen = false;
        if (!modoMusicaAtivo)
            return;

        CapturarIdiomaLetraMusicaSessao();
        var fonte = PoliticaFonteWhisperMusica.ObterFonte(cmbFonteWhisperMusica.SelectedIndex);
        fonteWhisperMusicaSessao = fonte.ToString();
        var modelo = cmbModeloSeparacaoVocalMusica.SelectedIndex == 1
            ? TipoModeloSeparacaoVocal.SpleeterFp16
            : TipoModeloSeparacaoVocal.UvrMdxNetVocFt;
        modeloSeparacaoVocalMusicaSessao = modelo;

        if (usarMotorQwen3MusicaSessao)
        {
            txtStatusMotorMusica.Text = "Preparando Qwen3-ASR (primeiro uso: ~838 MiB)...";
            var progresso = new Progress<double>(p => txtStatusMotorMusica.Text = $"Baixando Qwen3-ASR: {p:0}%");
            try
            {
                await GerenciadorModeloQwen3Asr.GarantirModeloAsync(pastaModelos, progresso, token);
                txtStatusMotorMusica.Text = "Carregando Qwen3-ASR em CPU...";
                var idioma = NomeIdiomaQwenMusicaSessao;
                motorQwen3Musica = await Task.Run(
                    () => new MotorQwen3Asr(pastaModelos, new OpcoesMotorQwen3Asr { Idioma = idioma }, true),
                    token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                usarMotorQwen3MusicaSessao = false;
                usarPipelineContinuoMusicaSessao = false;
                txtStatusMotorMusica.Text = "Qwen3-ASR indisponível; usando Whisper (" + ResumirErroMotorMusica(ex) + ")";
            }
        }

        if (!PoliticaFonteWhisperMusica.DeveExecutarSeparacao(
                !usarPipelineContinuoMusicaSessao && !usarModoPausasMusicaSessao,
                usarModoPausasMusicaSessao,
                usarPipelineContinuoMusicaSessao,
                chkDiagnosticoMusica.IsChecked == true,
                chkSepararVocalMusica.IsChecked == true,
                fonte))
            return;

        txtStatusSeparacaoVocal.Text = "Carregando " + ObterNomeModeloSeparacaoVocal(modelo) + "...";
        var threads = Math.Max(1, Environment.ProcessorCount / 2);
        var pastaSpleeter = Path.Combine(pastaModelos, PastaModeloSpleeterFp16);
        try
        {
            separadorVocal = await Task.Run(
                () => modelo == TipoModeloSeparacaoVocal.SpleeterFp16
                    ? new SeparadorVocalSpleeter(
                        Path.Combine(pastaSpleeter, "vocals.fp16.onnx"),
                        Path.Combine(pastaSpleeter, "accompaniment.fp16.onnx"),
                        threads)
                    : SeparadorVocalSpleeter.CriarUvrMdxNetVocFt(Path.Combine(pastaModelos, ArquivoModeloUvrMdxNetVocFt), threads),
                token);
            txtStatusSeparacaoVocal.Text = ObterNomeModeloSeparacaoVocal(modelo) + " pronto · " + separadorVocal.ProviderEfetivo;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            separacaoVocalEmFallback = true;
            txtStatusSeparacaoVocal.Text = "Separação indisponível; usando o mix original (" + ResumirErroMotorMusica(ex) + ")";
        }
    }

    /// <summary>
    /// Starts the per-session parts of the chosen engine after the models are loaded: the vocal
    /// separation worker when a separator loaded, then the pause tracker (with its first block on
    /// screen), the continuous Qwen follower or the Whisper phrase queue.
    /// </summary>
    private async Task PrepararRecursosModoMusicaAsync()
    {
        if (!modoMusicaAtivo)
            return;

        detectorVocalPausasMusica.Resetar();
        refinadorPausasMusica.Resetar();
        condicionadorEntradaWhisper = null;
        avaliadorDesempenhoSeparacaoVocal.Resetar();
        duracaoPausaVocalMusicaSessao = ObterDuracaoPausaVocalMusicaSelecionada();

        if (separadorVocal is not null)
            IniciarSeparacaoVocalSessao();

        if (UsarModoPausasMusica)
        {
            InicializarModoPausasMusicaSessao(ObterQuantidadeLinhasMusica(), duracaoPausaVocalMusicaSessao, IgnorarFalasExtrasMusicaSessao);
            // The pauses count lines of the block on screen, so that block is shown and sent first.
            await GarantirTextoEsperadoVisivelMusicaAsync();
        }
        else if (UsarPipelineContinuoMusica)
            await IniciarAcompanhamentoContinuoMusicaAsync();
        else
            IniciarFilaFrasesMusica();
    }

    /// <summary>
    /// Music path of one captured block. After a cut in the capture buffer the pause signal, the
    /// continuous windows or the open phrase start over. The Nemotron comparison always gets the
    /// original mix; the block then goes to the pause tracker, to the vocal separator (which feeds
    /// the engine later), to the continuous Qwen windows or to the Whisper phrase detector. A final
    /// block also closes the separator's last, shorter window.
    /// </summary>
    private async Task ProcessarBlocoMusicaAsync(byte[] audio, WaveFormat formato, bool final, bool descontinuo, CancellationToken token)
    {
        if (audio.Length == 0 || formato.AverageBytesPerSecond <= 0)
            return;

        token.ThrowIfCancellationRequested();
        if (descontinuo)
        {
            // The capture buffer dropped old audio, so this block does not follow the previous
            // one: nothing may join audio across the gap.
            if (UsarModoPausasMusica)
            {
                ResetarModoPausasMusica(preservarProgressoPagina: true);
                ResetarBufferDiagnosticoPausasMusica("buffer-de-captura-limitado");
                // The veto queue only accepts its own pause generation, so it restarts with the new one.
                _ = ReiniciarFilaVetoFalaExtraMusicaAsync(Interlocked.Read(ref geracaoPausasMusica));
            }
            else if (UsarPipelineContinuoMusica)
                InvalidarAcompanhamentoContinuoMusica();
            else
                ResetarDetectorFraseMusica();
        }

        var geracao = Interlocked.Read(ref geracaoAudioMusica);
        EnfileirarBlocoNemotronShadowMusica(audio, formato, geracao);

        if (UsarModoPausasMusica)
        {
            var geracaoPausas = Interlocked.Read(ref geracaoPausasMusica);
            var deteccao = DetectarAtividadeVocalPausasMusica(audio, formato);
            RegistrarBlocoPausasDiagnosticoMusica(audio, formato, deteccao);
            await ProcessarBlocoModoPausasMusicaAsync(
                audio,
                formato,
                deteccao.Refinado.EvidenciaVocal,
                geracaoPausas,
                deteccao.Refinado.CreditoPausa);
        }
        else if (DeveEncaminharParaSeparacaoVocal)
        {
            AdicionarBlocoSeparacaoVocal(audio, formato, geracao, final);
        }
        else if (UsarPipelineContinuoMusica)
        {
            AdicionarBlocoAcompanhamentoContinuoMusica(audio, formato, geracao);
        }
        else
        {
            await ProcessarBlocoFraseMusicaAsync(audio, formato, DetectarVozMusica(audio, formato));
        }
    }

    /// <summary>
    /// Silero (the session VAD) over the block converted for Whisper; false when no VAD is loaded.
    /// </summary>
    private bool DetectarVozMusica(byte[] audio, WaveFormat formato)
    {
        var vad = vadProcessorTempoReal;
        if (vad is null || audio.Length < formato.BlockAlign)
            return false;

        using var stream = new MemoryStream(ConverterBufferCapturadoParaWhisper(audio, formato));
        lock (vad)
            return vad.DetectSpeech(stream).Count > 0;
    }

    /// <summary>
    /// Reads one pause-mode block: Silero on the block, level and vocal-band share of the mix, the
    /// base detector and then the pause refiner, all over the same sample.
    /// </summary>
    private ResultadoDeteccaoPausasMusica DetectarAtividadeVocalPausasMusica(byte[] audio, WaveFormat formato)
    {
        double? rms = null;
        var banda = 0d;
        if (FormatoAudioDiagnostico.TentarCriar(formato, out var formatoDiagnostico) && formatoDiagnostico is not null)
        {
            rms = CalculadoraMetricasAudioDiagnostico.Calcular(audio, formatoDiagnostico).RmsDbFs;
            banda = CalculadoraMetricasAudioDiagnostico.CalcularProporcaoEnergiaBandaVocal(audio, formatoDiagnostico);
        }

        var amostra = new AmostraAtividadeVocalMusica(DetectarVozMusica(audio, formato), false, rms ?? -120d, banda);
        var detectorBase = detectorVocalPausasMusica.Processar(amostra);
        var refinado = refinadorPausasMusica.Processar(
            amostra,
            detectorBase.EvidenciaVocal,
            TimeSpan.FromSeconds(audio.Length / (double)formato.AverageBytesPerSecond));
        return new ResultadoDeteccaoPausasMusica(amostra, detectorBase, refinado);
    }

    /// <summary>
    /// Transcribes one phrase or window with the session engine: Qwen3-ASR when it loaded, the
    /// real-time Whisper processor otherwise. Audio of an audio generation that is no longer
    /// current gives empty text without running the engine; a generation of 0 skips that check.
    /// </summary>
    private async Task<string> TranscreverComMotorMusicaAsync(
        byte[] audio,
        WaveFormat formato,
        CancellationToken token = default,
        long geracaoAudio = 0)
    {
        if (audio.Length == 0 || (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica)))
            return string.Empty;

        if (UsarMotorQwen3Musica && motorQwen3Musica is { } motor)
            return (await motor.TranscreverAsync(audio, formato, null, token).ConfigureAwait(false)).Texto;

        if (whisperProcessorTempoReal is not { } processador)
            return string.Empty;

        using var stream = new MemoryStream(ConverterBufferCapturadoParaWhisper(audio, formato));
        var texto = new StringBuilder();
        await foreach (var segmento in processador.ProcessAsync(stream, token))
            texto.Append(segmento.Text);
        return texto.ToString().Trim();
    }

    private void EncerrarMotorQwen3Musica()
    {
        try { Interlocked.Exchange(ref motorQwen3Musica, null)?.Dispose(); } catch { }
    }

    /// <summary>
    /// Ends the Nemotron comparison of the session, if any. With aguardarDiagnostico the worker
    /// first records the blocks already queued; otherwise it is cancelled at once. The closing
    /// event carries the reason, followed by the audio generation when sufixoGeracao is set.
    /// </summary>
    private async Task EncerrarNemotronShadowMusicaAsync(bool sufixoGeracao, string motivo, bool aguardarDiagnostico)
    {
        FilaMaisRecenteNemotronShadow<BlocoNemotronShadowMusica>? fila;
        CancellationTokenSource? cancelamento;
        Task? tarefa;
        lock (lockNemotronShadowMusica)
        {
            fila = filaNemotronShadowMusica;
            cancelamento = cancelamentoNemotronShadowMusica;
            tarefa = tarefaNemotronShadowMusica;
            filaNemotronShadowMusica = null;
            cancelamentoNemotronShadowMusica = null;
            tarefaNemotronShadowMusica = null;
            usarNemotronShadowMusicaSessao = false;
        }

        if (fila is null)
            return;

        fila.Concluir();
        if (!aguardarDiagnostico)
            cancelamento?.Cancel();
        try
        {
            if (tarefa is not null)
                await tarefa;
        }
        catch
        {
        }

        fila.Dispose();
        cancelamento?.Dispose();
        RegistrarEventoNemotronShadowMusica(
            "encerrado",
            null,
            null,
            false,
            null,
            sufixoGeracao ? $"{motivo};geracao={Interlocked.Read(ref geracaoAudioMusica)}" : motivo,
            Interlocked.Read(ref blocosDescartadosNemotronShadowMusica));
    }

    /// <summary>
    /// Invalidates all captured audio not yet recognised: bumps the audio generation and empties
    /// the phrase detector. descartarOrdemInfraConfianca also restarts the temporal tracker's
    /// pending confirmations and the count of unaligned intervals; cancelarAntecipacaoPagina drops
    /// an armed Whisper page turn.
    /// </summary>
    private void ResetarDetectorFraseMusica(bool descartarOrdemInfraConfianca = false, bool cancelarAntecipacaoPagina = false)
    {
        Interlocked.Increment(ref geracaoAudioMusica);
        lock (lockFraseMusica)
        {
            LimparDetectorFraseMusica();
        }

        if (descartarOrdemInfraConfianca)
        {
            lock (lockRastreadorMusica)
            {
                rastreadorTemporalMusica.Resetar();
                intervalosVocaisSemAlinhamentoMusica = 0;
            }
        }

        if (cancelarAntecipacaoPagina)
            CancelarAntecipacaoPaginaWhisperMusica("sessao reiniciada");
    }

    /// <summary>
    /// At stop, queues the phrase still open in the detector so its last line is recognised too;
    /// nothing is queued when no phrase is open.
    /// </summary>
    private async Task FinalizarFraseMusicaPendenteAsync()
    {
        byte[]? frase = null;
        WaveFormat? formato;
        lock (lockFraseMusica)
        {
            formato = formatoFraseMusicaAtual;
            if (fraseMusicaEmAndamento && formato is not null && bufferFraseMusica.Length > 0)
                frase = bufferFraseMusica.ToArray();
            LimparDetectorFraseMusica();
        }

        // Queued under the current audio generation, so the phrases already waiting still count.
        if (frase is not null && formato is not null)
            await EnfileirarFraseMusicaAsync(frase, formato);
    }

    /// <summary>
    /// Empties the phrase detector; called under lockFraseMusica.
    /// </summary>
    private void LimparDetectorFraseMusica()
    {
        bufferFraseMusica.SetLength(0);
        bufferFraseMusica.Position = 0;
        preRollMusica = Array.Empty<byte>();
        fraseMusicaEmAndamento = false;
        formatoFraseMusicaAtual = null;
        blocosSemVocalMusica = 0;
        blocosComVocalMusica = 0;
        ultimoBlocoVocalForteMusica = false;
    }

    private static string ResumirErroMotorMusica(Exception ex)
    {
        var mensagem = ex.GetBaseException().Message.ReplaceLineEndings(" ").Trim();
        return mensagem.Length <= 160 ? mensagem : mensagem[..160] + "...";
    }

    private void ExibirFalhaAcompanhamentoContinuoMusica(Exception ex)
    {
        txtStatusMotorMusica.Text = "Qwen contínuo interrompido · " + ResumirErroMotorMusica(ex);
        txtStatus.Text = "Falha no acompanhamento contínuo; encerrando o modo Música.";
    }

    /// <summary>
    /// Stops the music session from the UI thread after an engine failure, unless a stop or a
    /// close is already running.
    /// </summary>
    private void SolicitarParadaAposFalhaMotorMusica()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (modoMusicaAtivo && !paradaCapturaEmAndamento && !fechamentoEmAndamento)
                BtnPararMusica_Click(this, new RoutedEventArgs());
        }));
    }

    // ==========================================
    // SEPARAÇÃO VOCAL
    // ==========================================

    /// <summary>
    /// Starts the session's separation worker over a bounded queue of 6 s windows, processed in
    /// arrival order by ProcessarJanelaSeparacaoVocalAsync.
    /// </summary>
    private void IniciarSeparacaoVocalSessao()
    {
        var fila = Channel.CreateBounded<JanelaSeparacaoVocal>(new BoundedChannelOptions(CapacidadeFilaSeparacaoVocal)
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        var cancelamento = new CancellationTokenSource();
        var token = cancelamento.Token;
        lock (lockSeparacaoVocal)
        {
            filaSeparacaoVocal = fila;
            cancelamentoSeparacaoVocal = cancelamento;
            bufferSeparacaoVocal.SetLength(0);
            formatoBufferSeparacaoVocal = null;
            primeiraJanelaSeparacaoVocal = true;
            janelasSeparacaoDescartadas = 0;
            pipelineSeparacaoVocalAtivo = true;
            pipelineSeparacaoVocalAceitando = true;
            tarefaSeparacaoVocal = Task.Run(async () =>
            {
                await foreach (var janela in fila.Reader.ReadAllAsync(token))
                {
                    try
                    {
                        await ProcessarJanelaSeparacaoVocalAsync(janela, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        await MostrarStatusSeparacaoVocalAsync("Falha ao processar a janela: " + ResumirErroMotorMusica(ex)).ConfigureAwait(false);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Adds a block to the separation buffer and queues every full window. A new audio generation
    /// or format starts the buffer over; a full queue drops the window and counts it.
    /// </summary>
    private void AdicionarBlocoSeparacaoVocal(byte[] audio, WaveFormat formato, long geracao, bool final)
    {
        lock (lockSeparacaoVocal)
        {
            if (!pipelineSeparacaoVocalAceitando || filaSeparacaoVocal is not { } fila)
                return;

            if (geracaoBufferSeparacaoVocal != geracao ||
                formatoBufferSeparacaoVocal is null ||
                !FormatosAcompanhamentoContinuoCompativeis(formatoBufferSeparacaoVocal, formato))
            {
                bufferSeparacaoVocal.SetLength(0);
                geracaoBufferSeparacaoVocal = geracao;
                formatoBufferSeparacaoVocal = formato;
                primeiraJanelaSeparacaoVocal = true;
            }

            bufferSeparacaoVocal.Write(audio, 0, audio.Length);
            EnfileirarJanelasSeparacaoVocal(fila, formato, final);
        }
    }

    /// <summary>
    /// Called under lockSeparacaoVocal. Cuts 6 s windows and keeps the last 0.5 s as the head of
    /// the next one, marked to be trimmed after separation. With final, what is left beyond that
    /// head goes out as a short window through the original mix.
    /// </summary>
    private void EnfileirarJanelasSeparacaoVocal(Channel<JanelaSeparacaoVocal> fila, WaveFormat formato, bool final)
    {
        int Alinhar(double segundos) => (int)(formato.AverageBytesPerSecond * segundos) / formato.BlockAlign * formato.BlockAlign;
        var tamanhoJanela = Alinhar(SegundosJanelaSeparacaoVocal);
        var tamanhoSobreposicao = Alinhar(SegundosSobreposicaoSeparacaoVocal);

        while (bufferSeparacaoVocal.Length >= tamanhoJanela ||
            (final && bufferSeparacaoVocal.Length > (primeiraJanelaSeparacaoVocal ? 0 : tamanhoSobreposicao)))
        {
            var dados = bufferSeparacaoVocal.ToArray();
            var curta = dados.Length < tamanhoJanela;
            var tamanho = curta ? dados.Length - dados.Length % formato.BlockAlign : tamanhoJanela;
            var janela = new JanelaSeparacaoVocal(
                dados[..tamanho],
                formato,
                primeiraJanelaSeparacaoVocal ? 0 : SegundosSobreposicaoSeparacaoVocal,
                curta,
                geracaoBufferSeparacaoVocal);
            primeiraJanelaSeparacaoVocal = false;
            bufferSeparacaoVocal.SetLength(0);
            if (!curta)
                bufferSeparacaoVocal.Write(dados, tamanho - tamanhoSobreposicao, dados.Length - tamanho + tamanhoSobreposicao);
            if (!fila.Writer.TryWrite(janela))
                janelasSeparacaoDescartadas++;
            if (curta)
                break;
        }
    }

    private void CancelarSeparacaoVocalSessao()
    {
        lock (lockSeparacaoVocal)
        {
            pipelineSeparacaoVocalAceitando = false;
            filaSeparacaoVocal?.Writer.TryComplete();
            try { cancelamentoSeparacaoVocal?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Queues the audio still buffered, closes the queue, waits for the worker to finish and then
    /// releases the separator. Safe to call more than once.
    /// </summary>
    private async Task ConcluirSeparacaoVocalSessaoAsync()
    {
        Task? tarefa;
        lock (lockSeparacaoVocal)
        {
            if (pipelineSeparacaoVocalAceitando && filaSeparacaoVocal is { } fila && formatoBufferSeparacaoVocal is { } formato)
                EnfileirarJanelasSeparacaoVocal(fila, formato, true);
            pipelineSeparacaoVocalAceitando = false;
            filaSeparacaoVocal?.Writer.TryComplete();
            tarefa = tarefaSeparacaoVocal;
        }

        try
        {
            if (tarefa is not null)
                await tarefa;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await MostrarStatusSeparacaoVocalAsync("Falha na separação: " + ResumirErroMotorMusica(ex));
        }

        lock (lockSeparacaoVocal)
        {
            if (!ReferenceEquals(tarefaSeparacaoVocal, tarefa))
                return;
            filaSeparacaoVocal = null;
            tarefaSeparacaoVocal = null;
            cancelamentoSeparacaoVocal?.Dispose();
            cancelamentoSeparacaoVocal = null;
            try { separadorVocal?.Dispose(); } catch { }
            separadorVocal = null;
            pipelineSeparacaoVocalAtivo = false;
            bufferSeparacaoVocal.SetLength(0);
            formatoBufferSeparacaoVocal = null;
        }
    }

    /// <summary>
    /// Turns the rest of the session to the original mix. In the continuous pipeline the windows
    /// still queued are dropped and the follower restarts its windows from the current mix, since
    /// the audio in between is lost; the Whisper phrases keep their windows.
    /// </summary>
    private void AtivarFallbackSeparacaoVocal(string motivo)
    {
        if (separacaoVocalEmFallback ||
            Interlocked.CompareExchange(ref transicaoFallbackSeparacaoVocalEmAndamento, 1, 0) != 0)
            return;

        try
        {
            separacaoVocalEmFallback = true;
            if (UsarPipelineContinuoMusica)
            {
                lock (lockSeparacaoVocal)
                {
                    bufferSeparacaoVocal.SetLength(0);
                    while (filaSeparacaoVocal?.Reader.TryRead(out _) == true)
                        janelasSeparacaoDescartadas++;
                }

                InvalidarAcompanhamentoContinuoMusica();
            }
            _ = MostrarStatusSeparacaoVocalAsync("Mix original · " + motivo);
        }
        finally
        {
            Interlocked.Exchange(ref transicaoFallbackSeparacaoVocalEmAndamento, 0);
        }
    }

    /// <summary>
    /// Feeds one separated window to the Whisper phrase detector in 0.5 s blocks, after dropping
    /// the overlap the previous window already fed. Voice is read on the vocal track; a hit on an
    /// isolated stem is strong evidence, so one block can open a phrase.
    /// </summary>
    private async Task ProcessarAudioSeparadoEmBlocosAsync(
        byte[] audioVocal,
        byte[] audioWhisper,
        WaveFormat formato,
        double segundosDescartarNoInicio,
        bool vocalFoiIsolado,
        CancellationToken token)
    {
        audioVocal = RemoverInicioAudio(audioVocal, formato, segundosDescartarNoInicio);
        audioWhisper = RemoverInicioAudio(audioWhisper, formato, segundosDescartarNoInicio);
        var tamanhoBloco = (int)(formato.AverageBytesPerSecond * SegundosPorBlocoMusica) / formato.BlockAlign * formato.BlockAlign;
        for (var inicio = 0; inicio < audioWhisper.Length; inicio += tamanhoBloco)
        {
            token.ThrowIfCancellationRequested();
            var tamanho = Math.Min(tamanhoBloco, audioWhisper.Length - inicio);
            var temVocal = DetectarVozMusica(
                audioVocal.AsSpan(inicio, Math.Min(tamanho, Math.Max(0, audioVocal.Length - inicio))).ToArray(),
                formato);
            await ProcessarBlocoFraseMusicaAsync(audioWhisper.AsSpan(inicio, tamanho).ToArray(), formato, temVocal, vocalFoiIsolado && temVocal);
        }
    }

    /// <summary>
    /// Raw 16-bit stereo 44.1 kHz PCM, the one format of the separation path; audio already in it
    /// is returned as is.
    /// </summary>
    private static byte[] ConverterParaPcm16Estereo44100(byte[] audio, WaveFormat formato)
    {
        if (formato.Encoding == WaveFormatEncoding.Pcm && formato.SampleRate == 44100 &&
            formato.BitsPerSample == 16 && formato.Channels == 2)
            return audio;

        using var entrada = new RawSourceWaveStream(new MemoryStream(audio), formato);
        using var conversor = new MediaFoundationResampler(entrada, new WaveFormat(44100, 16, 2)) { ResamplerQuality = 60 };
        using var saida = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int lidos;
        while ((lidos = conversor.Read(buffer, 0, buffer.Length)) > 0)
            saida.Write(buffer, 0, lidos);
        return saida.ToArray();
    }

    /// <summary>
    /// Pads with silence or trims to the given length, rounded down to whole frames.
    /// </summary>
    private static byte[] AjustarComprimentoAudio(byte[] audio, int comprimento, int alinhamentoBloco)
    {
        comprimento -= comprimento % alinhamentoBloco;
        if (audio.Length == comprimento)
            return audio;

        var ajustado = new byte[comprimento];
        Buffer.BlockCopy(audio, 0, ajustado, 0, Math.Min(audio.Length - audio.Length % alinhamentoBloco, comprimento));
        return ajustado;
    }

    /// <summary>
    /// A copy without the first seconds, cut on a frame boundary.
    /// </summary>
    private static byte[] RemoverInicioAudio(byte[] audio, WaveFormat formato, double segundos)
    {
        var bytes = (long)(Math.Max(0d, segundos) * formato.AverageBytesPerSecond);
        bytes -= bytes % formato.BlockAlign;
        return bytes >= audio.Length ? Array.Empty<byte>() : audio.AsSpan((int)bytes).ToArray();
    }

    /// <summary>
    /// Levels the Whisper input with one conditioner per session, so its gain carries over from
    /// window to window; a new format starts a new conditioner.
    /// </summary>
    private ResultadoCondicionamentoAudioMusica CondicionarEntradaParaWhisper(byte[] audio, WaveFormat formato)
    {
        var condicionador = condicionadorEntradaWhisper;
        if (condicionador is null || !FormatosAcompanhamentoContinuoCompativeis(condicionador.Formato, formato))
        {
            condicionador = new CondicionadorAudioMusica(formato, PoliticaFonteWhisperMusica.CriarOpcoesCondicionamentoWhisper());
            condicionadorEntradaWhisper = condicionador;
        }

        return condicionador.Processar(audio);
    }

    private Task MostrarStatusSeparacaoVocalAsync(string texto) =>
        Dispatcher.InvokeAsync(() => txtStatusSeparacaoVocal.Text = texto).Task;

    private static string ObterNomeModeloSeparacaoVocal(TipoModeloSeparacaoVocal? modelo) => modelo switch
    {
        TipoModeloSeparacaoVocal.UvrMdxNetVocFt => "UVR-MDX-NET-Voc_FT",
        TipoModeloSeparacaoVocal.SpleeterFp16 => "Spleeter 2 stems",
        _ => "Separador vocal"
    };

    private static string ObterFonteModeloSeparacaoVocal(TipoModeloSeparacaoVocal? modelo) => modelo switch
    {
        TipoModeloSeparacaoVocal.UvrMdxNetVocFt => "vocal-uvr",
        TipoModeloSeparacaoVocal.SpleeterFp16 => "vocal-spleeter",
        _ => "vocal"
    };

    // ==========================================
    // PAUSAS · NAVEGAÇÃO · ANTECIPAÇÃO
    // ==========================================

    private static bool FormatosAudioPausasCompativeis(WaveFormat primeiro, WaveFormat segundo) =>
        FormatosAcompanhamentoContinuoCompativeis(primeiro, segundo);

    /// <summary>
    /// Applies a pause-tracker decision: once a screen of lines was sung and the next line began,
    /// the screen moves on by the lines counted (into the next song after the last page) and the
    /// block is sent for this pause generation. A stale generation, a resync or a stop drops it.
    /// </summary>
    private async Task AplicarDecisaoPausasMusicaAsync(DecisaoRastreadorPausasMusica decisao, long geracao)
    {
        if (!decisao.DeveAvancarTela)
            return;

        await Dispatcher.InvokeAsync(() =>
        {
            if (!GeracaoPausasMusicaValida(geracao) || !modoMusicaAtivo || paradaCapturaEmAndamento ||
                fechamentoEmAndamento || indiceMusicaAtual < 0 || indiceMusicaAtual >= musicasCulto.Count)
                return;

            var indiceMusica = indiceMusicaAtual;
            var inicio = (indiceInicioTelaMusica >= 0 ? indiceInicioTelaMusica : indiceSlideMusicaAtual) +
                decisao.QuantidadeLinhasAvanco;
            if (inicio >= musicasCulto[indiceMusica].Slides.Count)
            {
                if (indiceMusica + 1 >= musicasCulto.Count)
                    return;
                indiceMusica++;
                inicio = 0;
            }

            ExibirPaginaPausasMusica(indiceMusica, inicio, geracao, false, "pausas-vocal");
            txtStatus.Text = "♫ Tela avançada pela pausa do vocal";
        });
    }

    /// <summary>
    /// UI thread. Shows the block starting at the given line as the current screen, sets the pause
    /// tracker to that block's line count and sends the block to Holyrics.
    /// </summary>
    private void ExibirPaginaPausasMusica(int indiceMusica, int inicio, long geracaoPausas, bool forcarReenvio, string origem)
    {
        var musica = musicasCulto[indiceMusica];
        if (musica.Slides.Count == 0)
            return;

        inicio = ObterInicioBlocoLetraMusica(musica, Math.Clamp(inicio, 0, musica.Slides.Count - 1));
        var texto = MontarTextoMusicaParaExibicao(musica, inicio);
        var bloco = ObterChaveBlocoLetraMusica(musica, inicio);
        lock (lockRastreadorMusica)
        {
            var trocouMusica = indiceMusica != indiceMusicaAtual;
            indiceMusicaAtual = indiceMusica;
            indiceSlideMusicaAtual = inicio;
            indiceInicioTelaMusica = inicio;
            if (trocouMusica)
                SelecionarMusicaNaListaProgramaticamente(indiceMusica);
        }

        txtMusicaAtual.Text = musica.Titulo;
        txtTrechoAtual.Text = $"{inicio + 1} de {musica.Slides.Count}";
        txtLetraDetectada.Text = texto;
        txtTrechoPrevisto.Text = texto;
        AtualizarLinhaEntendidaListaLetraMusica(musica, inicio);
        AtualizarListaLetraMusica();
        lock (lockPausasMusica)
            rastreadorPausasMusica?.AtualizarLinhasPorTela(Math.Max(1, bloco.QuantidadeLinhas));

        if (holyricsAtivo)
            AgendarEnvioHolyricsMusica(texto, 0, bloco, geracaoPausas, forcarReenvio, origem);
    }

    private async void BtnAnteriorTrechoMusica_Click(object sender, RoutedEventArgs e) =>
        await MoverTrechoManualMusicaAsync(-ObterQuantidadeLinhasMusica());

    private async void BtnProximoTrechoMusica_Click(object sender, RoutedEventArgs e) =>
        await MoverTrechoManualMusicaAsync(ObterQuantidadeLinhasMusica());

    /// <summary>
    /// Manual page move. The continuous follower has its own transaction; in pause mode the screen
    /// moves here, across song boundaries, and the pause count restarts for the new page.
    /// </summary>
    private async Task MoverTrechoManualMusicaAsync(int deslocamento)
    {
        if (UsarPipelineContinuoMusica)
        {
            await MoverPaginaManualAcompanhamentoContinuoMusicaAsync(deslocamento);
            return;
        }

        if (!modoMusicaAtivo || !UsarModoPausasMusica || musicasCulto.Count == 0 ||
            Interlocked.CompareExchange(ref ressincronizacaoPausasMusicaEmAndamento, 1, 0) != 0)
            return;

        try
        {
            ResetarModoPausasMusica();
            lock (bufferLock)
            {
                bufferAudioAoVivo.SetLength(0);
                bufferAudioAoVivo.Position = 0;
            }

            var indiceMusica = Math.Clamp(indiceMusicaAtual, 0, musicasCulto.Count - 1);
            var inicio = (indiceInicioTelaMusica >= 0 ? indiceInicioTelaMusica : indiceSlideMusicaAtual) + deslocamento;
            if (inicio >= musicasCulto[indiceMusica].Slides.Count && indiceMusica + 1 < musicasCulto.Count)
            {
                indiceMusica++;
                inicio = 0;
            }
            else if (inicio < 0 && indiceMusica > 0)
            {
                indiceMusica--;
                var linhas = Math.Max(1, ObterQuantidadeLinhasMusica());
                inicio = Math.Max(0, musicasCulto[indiceMusica].Slides.Count - 1) / linhas * linhas;
            }

            ExibirPaginaPausasMusica(indiceMusica, inicio, 0, true, "correcao-manual-pausas");
            txtStatus.Text = "♫ Posição corrigida manualmente";
        }
        finally
        {
            Interlocked.Exchange(ref ressincronizacaoPausasMusicaEmAndamento, 0);
        }

        // Restarted once the resync is over, since the veto queue only starts for a valid generation.
        _ = ReiniciarFilaVetoFalaExtraMusicaAsync(Interlocked.Read(ref geracaoPausasMusica));
    }

    /// <summary>
    /// Turns the Whisper page armed by AvaliarAntecipacaoPaginaWhisperMusicaAsync after 1.25 s,
    /// unless the plan was cancelled or re-armed, the audio generation changed or the screen
    /// already left the block the plan was made for. The next block is then shown and sent.
    /// </summary>
    private async Task ExecutarAntecipacaoPaginaWhisperMusicaAsync(PlanoAntecipacaoWhisperMusica plano)
    {
        await Task.Delay(AtrasoAntecipacaoPaginaWhisperMusica).ConfigureAwait(false);

        string? estado = null;
        var motivo = "sessao, geracao ou bloco exibido mudou antes da troca";
        var atualizouPagina = false;
        var agendouHolyrics = false;
        await Dispatcher.InvokeAsync(() =>
        {
            lock (lockAntecipacaoWhisperMusica)
            {
                // A cancelled or re-armed plan was already logged under its newer version.
                if (versaoAntecipacaoWhisperMusica != plano.Versao)
                    return;
                blocoPendenteAntecipacaoWhisperMusica = null;
                geracaoPendenteAntecipacaoWhisperMusica = 0;
            }

            estado = "descartada";

            lock (lockRastreadorMusica)
            {
                if (!modoMusicaAtivo || paradaCapturaEmAndamento || fechamentoEmAndamento ||
                    plano.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica) ||
                    !ReferenceEquals(musicasCulto.ElementAtOrDefault(indiceMusicaAtual), plano.Musica) ||
                    indiceInicioTelaMusica != plano.BlocoAtual.IndiceInicio)
                    return;

                indiceInicioTelaMusica = plano.ProximoInicio;
                indiceSlideMusicaAtual = plano.ProximoInicio;
                var texto = MontarTextoMusicaParaExibicao(plano.Musica, plano.ProximoInicio);
                txtTrechoAtual.Text = $"{plano.ProximoInicio + 1} de {plano.Musica.Slides.Count}";
                txtLetraDetectada.Text = texto;
                txtTrechoPrevisto.Text = texto;
                AtualizarListaLetraMusica();
                estado = "executada";
                motivo = "ultima linha do bloco confirmada; proxima tela exibida";
                atualizouPagina = true;
                if (holyricsAtivo)
                {
                    AgendarEnvioHolyricsMusica(
                        texto,
                        plano.GeracaoAudio,
                        ObterChaveBlocoLetraMusica(plano.Musica, plano.ProximoInicio),
                        0,
                        false,
                        "antecipacao-whisper");
                    agendouHolyrics = true;
                }
            }
        });

        if (estado is null)
            return;

        RegistrarAntecipacaoWhisperDiagnosticoMusica(
            estado,
            motivo,
            plano.Musica,
            plano.Versao,
            plano.GeracaoAudio,
            plano.BlocoAtual.IndiceInicio + plano.BlocoAtual.QuantidadeLinhas - 1,
            plano.BlocoAtual.IndiceInicio,
            atualizouPagina ? plano.ProximoInicio : plano.BlocoAtual.IndiceInicio,
            atualizouPagina,
            agendouHolyrics);
    }

    /// <summary>
    /// UI thread. Records the block Holyrics confirmed, which the lyric list marks as the last one
    /// sent.
    /// </summary>
    private void MarcarUltimoBlocoEnviadoHolyrics(ChaveBlocoLetraMusica bloco)
    {
        ultimoBlocoEnviadoHolyricsMusica = bloco;
        AtualizarListaLetraMusica();
    }

    // ==========================================
    // DIAGNÓSTICO MUSICAL
    // ==========================================

    /// <summary>
    /// Opens the music diagnostic package when its box is ticked: decisions up to
    /// DuracaoDiagnosticoDecisoesMusica, A/B windows up to DuracaoDiagnosticoAudioMusica, the
    /// continuous original mix and a snapshot of the loaded lyrics. A failure leaves the session
    /// running without a diagnostic.
    /// </summary>
    private async Task IniciarDiagnosticoMusicaAsync(CancellationToken token)
    {
        if (!modoMusicaAtivo || chkDiagnosticoMusica.IsChecked != true)
            return;

        try
        {
            var sessao = await SessaoDiagnosticoMusica.IniciarAsync(
                new ConfiguracaoDiagnosticoMusica
                {
                    DiretorioBase = DiretorioBaseDiagnosticosMusica,
                    DuracaoMaxima = DuracaoDiagnosticoDecisoesMusica,
                    DuracaoMaximaAudio = DuracaoDiagnosticoAudioMusica,
                    DuracaoMaximaAudioContinuo = DuracaoDiagnosticoDecisoesMusica,
                    RotuloSessao = NomeMotorReconhecimentoMusica,
                    SnapshotLetras = SnapshotLetrasDiagnosticoMusica.Criar(musicasCulto),
                    Metadados = new Dictionary<string, string>
                    {
                        ["motor"] = NomeMotorReconhecimentoMusica,
                        ["idioma"] = idiomaLetraMusicaSessao
                    }
                },
                token);
            lock (lockDiagnosticoMusica)
            {
                sessaoDiagnosticoMusica = sessao;
                sequenciaDiagnosticoMusica = 0;
                cursorDiagnosticoMusica = TimeSpan.Zero;
                instanteDecisaoPausasDiagnosticoMusica = TimeSpan.Zero;
                limiteAudioDiagnosticoMusicaInformado = false;
                limiteDecisoesDiagnosticoMusicaInformado = false;
            }

            ultimoDiretorioDiagnosticoMusica = sessao.DiretorioSessao;
            txtStatusDiagnosticoMusica.Text = "Gravando · áudio A/B e decisões até 5 min";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            txtStatusDiagnosticoMusica.Text = "Diagnóstico não iniciado: " + ResumirErroMotorMusica(ex);
        }
    }

    /// <summary>
    /// Capture thread. Hands the captured block to the continuous original-mix recording of the
    /// active diagnostic session; the session copies it.
    /// </summary>
    private void RegistrarAudioContinuoDiagnosticoMusica(byte[] audio, int deslocamento, int quantidade, WaveFormat formato)
    {
        SessaoDiagnosticoMusica? sessao;
        lock (lockDiagnosticoMusica)
            sessao = sessaoDiagnosticoMusica;
        if (sessao is null || !sessao.EstaAtiva)
            return;

        // The callback fires when the block ends, so the block started its own length earlier.
        var inicio = sessao.TempoDecorrido - TimeSpan.FromSeconds(quantidade / (double)formato.AverageBytesPerSecond);
        sessao.TentarRegistrarAudioContinuo(inicio < TimeSpan.Zero ? TimeSpan.Zero : inicio, audio, deslocamento, quantidade, formato);
    }

    /// <summary>
    /// Gathers pause-mode audio into A/B windows tagged with the detection of the block that
    /// closed them; a format change first drops the partial window, so no window mixes formats.
    /// </summary>
    private void RegistrarBlocoPausasDiagnosticoMusica(byte[] audio, WaveFormat formato, ResultadoDeteccaoPausasMusica deteccao)
    {
        byte[] janela;
        lock (lockDiagnosticoMusica)
        {
            if (sessaoDiagnosticoMusica is not { EstaAtiva: true } sessao)
                return;
            if (formatoDiagnosticoPausasMusica is { } anterior && !FormatosAudioPausasCompativeis(anterior, formato))
                ResetarBufferDiagnosticoPausasMusica("formato-audio-alterado");

            formatoDiagnosticoPausasMusica = formato;
            instanteDecisaoPausasDiagnosticoMusica = sessao.TempoDecorrido;
            bufferDiagnosticoPausasMusica.Write(audio, 0, audio.Length);
            if (bufferDiagnosticoPausasMusica.Length < formato.AverageBytesPerSecond * SegundosJanelaDiagnosticoPausasMusica)
                return;
            janela = bufferDiagnosticoPausasMusica.ToArray();
            bufferDiagnosticoPausasMusica.SetLength(0);
            bufferDiagnosticoPausasMusica.Position = 0;
        }

        RegistrarJanelaDiagnosticoMusica(
            janela,
            janela,
            null,
            formato,
            false,
            null,
            0,
            CriarDetalhesAmostraPausas(deteccao, duracaoPausaVocalMusicaSessao));
    }

    /// <summary>
    /// Captured state of one continuous decision while
    /// AplicacaoExibicaoContinuo.AplicarDecisaoNaInterface applies it on the UI thread; the
    /// after-values are read back by MostrarDecisaoAcompanhamentoContinuoMusicaAsync.
    /// </summary>
    private sealed partial class AplicacaoExibicaoContinuo
    {
        public MainWindow janelaPrincipal;
        public JanelaPendenteAcompanhamentoContinuo janela;
        public ResultadoAlinhamentoIncrementalMusica decisao;
        public PosicaoLetraAcompanhamentoContinuo? candidata;
        public PosicaoLetraAcompanhamentoContinuo? posicaoParaAplicar;
        public ResultadoAntecipacaoPaginaMusica decisaoPagina;
        public AvaliacaoCandidataPaginaContinuo avaliacaoCandidataPagina;
        public string hipoteseAceitaExibicao;
        public string textoEstavelExibicao;
        public string texto;
        public string motivoAplicacao;
        public string textoParaEnviar;
        public string origemPedidoHolyrics;
        public string? motivoSupressaoHolyrics;
        public TimeSpan processamento;
        public TimeSpan esperaFila;
        public bool qwenIgnoradoPorQuaseSilencio;
        public bool interfaceDescartouDecisao;
        public bool atualizouPosicao;
        public bool atualizouPagina;
        public bool produziuPedidoHolyrics;
        public bool chamouAgendamentoHolyrics;
        public ResultadoEstabilizacaoLexicalMusica estabilizacaoLexical;
        public ResultadoFiltroIdiomaLetraMusica filtroIdioma;
        public MusicaItem? musicaPagina;
        public int indiceMusicaAntes;
        public int inicioBlocoAntes;
        public int indiceMusicaDepois;
        public int inicioBlocoDepois;
        public ChaveBlocoLetraMusica? blocoParaEnviar;
    }
}
