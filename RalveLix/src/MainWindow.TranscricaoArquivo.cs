/*
 * Runs the window's WAV-file transcription and its shutdown sequence. The transcribe button
 * refuses to start while any capture or transcription is active. Otherwise it locks the settings
 * controls, creates a new cancellation source and completion source, and awaits
 * ExecutarTranscricaoAsync. That method downloads the Whisper model if needed, converts the audio
 * on a worker thread and hands recognition to a TranscricaoArquivo object. The finally block
 * unlocks the controls and signals the completion source. The Closing handler cancels the
 * transcription and waits on that signal, stops capture and music processing, then saves the
 * configuration.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Whisper.net;
using Whisper.net.Ggml;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the capture and music controls to their idle state. Several controls depend on the
    /// index in cmbMotorReconhecimentoMusica: going by the status texts, 0 is the pause-driven TXT
    /// mode, 1 is Qwen and 2 is Whisper.
    /// </summary>
    private void RestaurarInterface()
    {
        btnIniciarCaptura.IsEnabled = true;
        btnPararCaptura.IsEnabled = false;
        btnAtualizarAudio.IsEnabled = true;
        cmbDispositivos.IsEnabled = true;
        cmbModeloWhisper.IsEnabled = true;
        btnGerenciarModelos.IsEnabled = true;
        cmbLinhasAoVivo.IsEnabled = true;
        cmbTraducaoAoVivo.IsEnabled = true;
        cmbProvedorTraducaoAoVivo.IsEnabled = true;
        chkDiagnosticoAoVivo.IsEnabled = true;
        txtTradutorAzureEndpoint.IsEnabled = true;
        txtTradutorAzureChave.IsEnabled = true;
        txtTradutorAzureRegiao.IsEnabled = true;
        chkUsarQuickPresentation.IsEnabled = true;
        chkEnviarHolyrics.IsEnabled = true;
        txtHolyricsIp.IsEnabled = true;
        txtHolyricsPorta.IsEnabled = true;
        txtHolyricsToken.IsEnabled = true;
        btnTestarHolyrics.IsEnabled = true;
        btnTestarLegendaHolyrics.IsEnabled = true;
        pnlSeparacaoVocalMusica.IsEnabled = true;
        pnlMotorReconhecimentoMusica.IsEnabled = true;
        pnlComparacaoNemotronMusica.IsEnabled = true;
        // ClearValue removes the local value instead of forcing true, so the panel's enabled state
        // falls back to whatever style, binding or inherited value applies.
        pnlPausasVocalMusica.ClearValue(IsEnabledProperty);
        cmbLinhasMusica.IsEnabled = true;
        // Minimum confidence is editable for engines 1 and 2 but not for the pause-driven mode at
        // index 0.
        txtConfiancaMinimaMusica.IsEnabled = cmbMotorReconhecimentoMusica.SelectedIndex != 0;
        cmbIdiomaLetraMusica.IsEnabled = true;
        pnlDiagnosticoMusica.IsEnabled = true;
        chkPromptMusica.IsEnabled = cmbMotorReconhecimentoMusica.SelectedIndex == 2;
        AtualizarDisponibilidadeOrdemMusicas(false);
        btnAnteriorTrechoMusica.IsEnabled = false;
        btnProximoTrechoMusica.IsEnabled = false;
        // Index 1 and index 2 have their own texts; any other value, including -1 when nothing is
        // selected, falls to the default text.
        txtStatusMotorMusica.Text = cmbMotorReconhecimentoMusica.SelectedIndex switch
        {
            1 => "Qwen contínuo · consenso lexical 2/3 · sem VAD",
            2 => "Whisper será usado ao iniciar",
            _ => "O TXT avançará pelos intervalos do vocal"
        };
        // An unchecked or indeterminate (null) checkbox gives the disabled text. Otherwise the
        // text is chosen by engine index, in the same 0/1/2 order as above.
        txtStatusSeparacaoVocal.Text = chkSepararVocalMusica.IsChecked != true
            ? "Separação desativada"
            : cmbMotorReconhecimentoMusica.SelectedIndex == 0
                ? "Não usada no gatilho por pausas (latência)"
                : (cmbMotorReconhecimentoMusica.SelectedIndex == 1
                    ? "Qwen usará o vocal separado (atraso ~6 s)"
                    : "Será carregada ao iniciar");
        AtualizarInterfaceComparacaoNemotronMusica();

        // The music start/stop buttons are reset only when no music session is running, so an
        // active session keeps its stop button.
        if (!modoMusicaAtivo)
        {
            btnIniciarMusica.IsEnabled = true;
            btnPararMusica.IsEnabled = false;
        }

        AtualizarDisponibilidadeAcoesArquivo();
    }

    private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialogo = new()
        {
            Title = "Selecione um arquivo WAV",
            Filter = "Arquivos WAV (*.wav)|*.wav",
            CheckFileExists = true
        };

        // A cancelled dialog leaves the current file selection unchanged.
        if (dialogo.ShowDialog() == true)
        {
            SelecionarArquivoAudio(dialogo.FileName);
        }
    }

    private async void BtnTranscrever_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently if anything is busy. The `== false` comparison on the nullable result
        // means that no pending initialization (null) does not block, while an unfinished one
        // does.
        if (transcricaoArquivoEmAndamento || captura != null || tarefaTempoReal != null ||
            inicializacaoCapturaConcluida?.Task.IsCompleted == false)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(arquivoAudio))
        {
            MessageBox.Show("Selecione primeiro um arquivo WAV.", TemaQuickPresentation, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The flag is set inside the try, so the finally block always clears it even if a
            // later step throws.
            transcricaoArquivoEmAndamento = true;
            cancelamentoTranscricaoArquivo?.Dispose();
            cancelamentoTranscricaoArquivo = new CancellationTokenSource();
            var cancellationToken = cancelamentoTranscricaoArquivo.Token;
            // RunContinuationsAsynchronously keeps code awaiting this completion, such as the
            // closing sequence, from resuming inline inside TrySetResult in the finally block.
            conclusaoTranscricaoArquivo = new(TaskCreationOptions.RunContinuationsAsynchronously);
            btnTranscrever.IsEnabled = false;
            btnSelecionar.IsEnabled = false;
            btnIniciarCaptura.IsEnabled = false;
            btnIniciarMusica.IsEnabled = false;
            cmbModeloWhisper.IsEnabled = false;
            btnGerenciarModelos.IsEnabled = false;
            cmbLinhasAoVivo.IsEnabled = false;
            cmbTraducaoAoVivo.IsEnabled = false;
            cmbProvedorTraducaoAoVivo.IsEnabled = false;
            chkDiagnosticoAoVivo.IsEnabled = false;
            txtTradutorAzureEndpoint.IsEnabled = false;
            txtTradutorAzureChave.IsEnabled = false;
            txtTradutorAzureRegiao.IsEnabled = false;
            AtualizarModeloWhisperSelecionado();
            AtualizarDisponibilidadeAcoesArquivo();

            // A cancellation surfaces as OperationCanceledException and is reported as Cancelado;
            // any other exception is reported as Erro.
            await ExecutarTranscricaoAsync(arquivoAudio, cancellationToken);
            AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Concluido, "Transcrição concluída.");
        }
        catch (OperationCanceledException)
        {
            AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Cancelado, "A transcrição foi interrompida com segurança.");
        }
        catch (Exception ex)
        {
            AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Erro, ex.Message);

            // While the window is closing, the error is only recorded in the state and no dialog
            // is shown.
            if (!fechamentoEmAndamento)
            {
                MessageBox.Show(ex.ToString(), "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            btnIniciarCaptura.IsEnabled = true;
            btnIniciarMusica.IsEnabled = true;
            cmbModeloWhisper.IsEnabled = true;
            btnGerenciarModelos.IsEnabled = true;
            cmbLinhasAoVivo.IsEnabled = true;
            cmbTraducaoAoVivo.IsEnabled = true;
            cmbProvedorTraducaoAoVivo.IsEnabled = true;
            chkDiagnosticoAoVivo.IsEnabled = true;
            txtTradutorAzureEndpoint.IsEnabled = true;
            txtTradutorAzureChave.IsEnabled = true;
            txtTradutorAzureRegiao.IsEnabled = true;

            // The flag is cleared before AtualizarDisponibilidadeAcoesArquivo runs, so the
            // availability check sees the idle state.
            transcricaoArquivoEmAndamento = false;
            cancelamentoTranscricaoArquivo?.Dispose();
            cancelamentoTranscricaoArquivo = null;
            AtualizarDisponibilidadeAcoesArquivo();
            // Signals anyone waiting for the transcription to end, then drops the reference so a
            // later run creates a new one.
            conclusaoTranscricaoArquivo?.TrySetResult(true);
            conclusaoTranscricaoArquivo = null;
        }
    }

    private async Task ExecutarTranscricaoAsync(string caminhoArquivo, CancellationToken cancellationToken = default)
    {
        // Clears the previous result first, so a failed or cancelled run never shows stale text.
        txtTranscricaoArquivo.Clear();
        AtualizarDisponibilidadeAcoesArquivo();
        cancellationToken.ThrowIfCancellationRequested();

        // The download happens only when the selected model is not already present, and it honours
        // the same cancellation token.
        if (!gerenciadorModelosWhisper.ModeloDisponivel(tipoModeloWhisperSelecionado))
        {
            AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Carregando, "Baixando o modelo Whisper selecionado...");
            await BaixarModelo(cancellationToken);
        }

        AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Preparando, "Convertendo o áudio para o formato de reconhecimento...");
        // The conversion runs on a worker thread so the UI stays responsive; the token is checked
        // before and after it, since a conversion in progress cannot be interrupted.
        TranscricaoArquivo transcricao = new()
        {
            cancellationToken = cancellationToken,
            janela = this,
            caminhoArquivo = caminhoArquivo
        };
        // If the token is already cancelled when Task.Run is called, the delegate never runs and
        // the await throws a cancellation exception.
        transcricao.wavConvertido = await Task.Run(transcricao.ConverterAudio, cancellationToken);

        AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Carregando, "Inicializando o mecanismo Whisper...");
        // Task.Run with an async delegate unwraps the inner task, so this await completes only
        // when TranscreverAsync has finished.
        await Task.Run(transcricao.TranscreverAsync, cancellationToken);

        AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Concluido, "Transcrição concluída.");
    }

    private async Task BaixarModelo(CancellationToken cancellationToken = default)
    {
        // The selection is copied into a local first, so the status text names the model that was
        // actually downloaded even if the selection changes during the await.
        var tipoSelecionado = tipoModeloWhisperSelecionado;
        await gerenciadorModelosWhisper.GarantirDisponivelAsync(tipoSelecionado, cancellationToken);
        txtStatus.Text = "Modelo Whisper baixado: " +
            CatalogoModelosWhisper.Obter(tipoSelecionado).NomeExibicao + ".";
    }

    /// <summary>
    /// Downloads the Silero VAD model into a .tmp file and moves it into place only after the copy
    /// succeeds, so the final path never holds a partial file.
    /// </summary>
    private async Task BaixarModeloVad(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(pastaModelos);
        string arquivoTemporario = caminhoModeloVad + ".tmp";
        try
        {
            // Removes a temporary file left behind by an earlier interrupted download before
            // writing a new one.
            if (File.Exists(arquivoTemporario))
                File.Delete(arquivoTemporario);
            await using var modelStream = await WhisperGgmlDownloader.Default
                .GetGgmlSileroVadModelAsync(SileroVadType.V6_2_0, default);
            cancellationToken.ThrowIfCancellationRequested();
            await using (var fileWriter = File.Create(arquivoTemporario))
            {
                await modelStream.CopyToAsync(fileWriter, cancellationToken);
            }
            // Overwrite is enabled, so an existing model file is replaced.
            File.Move(arquivoTemporario, caminhoModeloVad, true);
            txtStatus.Text = "Modelo VAD baixado.";
        }
        catch
        {
            if (File.Exists(arquivoTemporario))
                File.Delete(arquivoTemporario);
            throw;
        }
    }

    /// <summary>
    /// Decodes any file Media Foundation can read and resamples it to 16 kHz, 16-bit mono WAV in
    /// memory, header included. For example, 10 s of 44.1 kHz stereo becomes 16000 × 2 bytes × 10 =
    /// 320,000 bytes of samples plus the header.
    /// </summary>
    private byte[] ConverterAudioParaWhisper(string caminhoArquivo)
    {
        var formatoDestino = new WaveFormat(16000, 16, 1);

        using var leitorEntrada = new MediaFoundationReader(caminhoArquivo);
        using var resampler = new MediaFoundationResampler(leitorEntrada, formatoDestino);

        // NAudio accepts quality values from 1 (lowest) to 60 (highest); 60 requests the best
        // resampling.
        resampler.ResamplerQuality = 60;

        using var msSaida = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(msSaida, resampler);

        // The whole converted file is held in memory, so its size grows linearly with audio
        // length.
        return msSaida.ToArray();
    }

    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        fechamentoEmAndamento = true;
        // Stops live capture through the same handler as the stop button.
        if (captura != null)
            BtnPararCaptura_Click(this, new RoutedEventArgs());

        if (tarefaTempoReal != null)
        {
            try
            {
                // Cancellation and disposal exceptions are the expected result of stopping capture
                // and are ignored. Any other error only updates the status text.
                await tarefaTempoReal;
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Falha ao finalizar a captura em echo: " + ex.Message;
            }
        }

        // Cancels first and then waits, so the transcription's finally block has run before the
        // configuration is saved.
        CancelarTranscricaoArquivoEmAndamento();
        await AguardarTranscricaoArquivoFinalizarAsync();

        // The pattern binds the music task to a local only when it exists and has not yet
        // finished.
        if (tarefaAcompanhamentoContinuoMusica is { IsCompleted: false } tarefaMusica)
        {
            // Cancellation is started without awaiting it; the bounded wait below decides how long
            // to wait.
            _ = CancelarAcompanhamentoContinuoMusicaAsync();
            try
            {
                // Waits up to 2 seconds. On timeout, the status text explains the delay and the
                // handler then waits for the task with no limit.
                await tarefaMusica.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
                txtStatus.Text = "Processamento de música não encerrou a tempo; aguardando liberação dos arquivos.";
                await tarefaMusica;
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Falha ao finalizar o processamento de música: " + ex.Message;
            }
        }

        // The Nemotron comparison is shut down only after the music task has stopped, so it is not
        // disposed while still in use.
        await EncerrarNemotronShadowMusicaAsync(false, "fechamento-aplicacao", false);

        // The configuration is saved last, after every background task has been stopped or waited
        // on.
        SalvarConfiguracao();
    }
}
