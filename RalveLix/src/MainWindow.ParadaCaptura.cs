/*
 * Stops a running caption session from the stop button and tears the pipeline down stage by stage.
 * It waits out any pending capture start-up, stops recording, drains real-time transcription and
 * the last buffered audio, and then closes either the live output or the music-mode stages before
 * clearing and hiding the external caption. The finally block repeats the teardown with the
 * cancellations first, so resources are released even after an error, and then resets the meter,
 * the music buttons and the interface. ConcluirFilaFrasesMusicaAsync closes the music phrase
 * channel, waits for its consumer, and clears the shared queue fields under lockFilaFrasesMusica.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
namespace RalveLix
{
    public partial class MainWindow
    {
        private async void BtnPararCaptura_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so another click can arrive while it awaits; the flag
            // rejects it, and a window close in progress owns the teardown itself.
            if (paradaCapturaEmAndamento || fechamentoEmAndamento)
                return;

            paradaCapturaEmAndamento = true;

            // Pause-mode advances are suspended first so no new segment is pushed while the
            // session stops.
            if (modoMusicaAtivo && UsarModoPausasMusica)
                SuspenderAvancosModoPausasMusica();

            btnPararCaptura.IsEnabled = false;
            btnAnteriorTrechoMusica.IsEnabled = false;
            btnProximoTrechoMusica.IsEnabled = false;
            txtStatus.Text = "Finalizando legendas...";

            // This is declared outside the try so the finally block knows whether this stop waited
            // on a start-up and must reset its fields.
            Task? inicializacaoPendente = null;
            try
            {
                inicializacaoPendente = inicializacaoCapturaConcluida?.Task;
                if (inicializacaoPendente is not null)
                {
                    // Marks that the stop arrived mid start-up, then cancels and awaits the
                    // start-up so the stop does not race a half-initialized capture.
                    paradaSolicitadaDuranteInicializacao = true;
                    cancelamentoInicializacaoCaptura?.Cancel();
                    CancelarSeparacaoVocalSessao();

                    await inicializacaoPendente;
                }

                if (captura != null)
                {
                    captura.StopRecording();

                    // Waits for the recording-stopped signal before the buffer is examined below.
                    if (capturaParada != null)
                        await capturaParada.Task;
                }

                // Cancellation is expected to end the task with OperationCanceledException, which
                // is swallowed; any other exception reaches the outer catch.
                cancelamentoTempoReal?.Cancel();
                if (tarefaTempoReal != null)
                {
                    try
                    {
                        await tarefaTempoReal;
                    }
                    catch (OperationCanceledException)
                    {
                        // Tarefa cancelada durante a parada.
                    }
                }

                // In pause mode the leftover audio is discarded under bufferLock; otherwise it is
                // processed on the thread pool, away from the UI thread.
                if (BufferPossuiAudio())
                {
                    if (modoMusicaAtivo && UsarModoPausasMusica)
                    {
                        // Nao agenda trecho inteiro na finalizacao do modo Pausas.
                        lock (bufferLock)
                        {
                            bufferAudioAoVivo.SetLength(0);
                            bufferAudioAoVivo.Position = 0;
                        }
                    }
                    else
                    {
                        txtStatus.Text = "Processando último trecho...";
                        await Task.Run(() => ProcessarAudio());
                    }
                }

                if (modoMusicaAtivo)
                    await EncerrarNemotronShadowMusicaAsync(
                        sufixoGeracao: true,
                        motivo: "parada-normal",
                        aguardarDiagnostico: false);
                else
                {
                    txtStatus.Text = "Finalizando tradução e envio Ao Vivo...";
                    await EncerrarSaidaAoVivoAsync(aguardarPendencias: true);
                }

                if (modoMusicaAtivo)
                {
                    txtStatus.Text = "Finalizando separação vocal...";
                    await ConcluirSeparacaoVocalSessaoAsync();
                    if (UsarPipelineContinuoMusica)
                    {
                        txtStatus.Text = "Finalizando acompanhamento continuo...";
                        await ConcluirAcompanhamentoContinuoMusicaAsync();
                    }
                    else
                    {
                        txtStatus.Text = "Processando ultima frase musical...";
                        await FinalizarFraseMusicaPendenteAsync();
                        await ConcluirFilaFrasesMusicaAsync();
                    }
                    await CancelarFilaVetoFalaExtraMusicaAsync();
                }

                // The caption version is bumped atomically and the pending text is emptied under
                // its lock before sends are cancelled and the caption is hidden.
                Interlocked.Increment(ref versaoLegendaHolyrics);
                lock (legendaHolyricsLock)
                {
                    bufferLegendaHolyrics = "";
                }

                await CancelarEAguardarEnviosHolyricsMusicaAsync();
                await OcultarLegendaHolyricsAsync();

                if (modoMusicaAtivo)
                    await FinalizarDiagnosticoMusicaAsync();

                txtStatus.Text = "Legendas encerradas.";
            }
            catch (Exception ex)
            {
                // The full exception text is shown, and the finally block still runs the cleanup.
                txtStatus.Text = "Erro ao finalizar.";
                System.Windows.MessageBox.Show(ex.ToString(), "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // The cancellations come before the Concluir and Encerrar waits so those waits do
                // not drain pending work; after a normal stop these calls run a second time.
                CancelarSeparacaoVocalSessao();
                CancelarFilaFrasesMusica();
                await CancelarAcompanhamentoContinuoMusicaAsync();
                await CancelarFilaVetoFalaExtraMusicaAsync();
                EncerrarModoPausasMusicaSessao();
                await ConcluirSeparacaoVocalSessaoAsync();
                await ConcluirFilaFrasesMusicaAsync();
                await EncerrarNemotronShadowMusicaAsync(
                    sufixoGeracao: false,
                    motivo: "limpeza-final",
                    aguardarDiagnostico: false);
                await EncerrarSaidaAoVivoAsync(aguardarPendencias: false);

                // A failure while hiding the caption is swallowed so the rest of the cleanup still
                // runs.
                try
                {
                    await CancelarEAguardarEnviosHolyricsMusicaAsync();
                    await OcultarLegendaHolyricsAsync();
                }
                catch
                {
                    // Falha ao enviar ocultação não impede a parada.
                }

                await FinalizarDiagnosticoMusicaAsync();

                EncerrarWhisperTempoReal();

                prgNivelAudio.Value = 0;
                txtNivelAudio.Text = "0%";

                if (modoMusicaAtivo)
                {
                    modoMusicaAtivo = false;
                    btnIniciarMusica.IsEnabled = true;
                    btnPararMusica.IsEnabled = false;
                }

                // Start-up fields are reset only when this stop actually waited on a start-up.
                if (inicializacaoPendente is not null)
                {
                    inicializacaoCapturaConcluida = null;
                    paradaSolicitadaDuranteInicializacao = false;
                }

                // The guard is cleared last, and the interface is restored only when the window is
                // not closing.
                paradaCapturaEmAndamento = false;
                if (!fechamentoEmAndamento)
                    RestaurarInterface();
            }
        }

        /// <summary>
        /// Marks the queue as not accepting and completes the writer inside the lock, so no
        /// producer can write after completion, and then awaits the consumer outside the lock.
        /// </summary>
        private async Task ConcluirFilaFrasesMusicaAsync()
        {
            Channel<FraseMusicaPendente>? fila;
            Task? tarefa;
            CancellationTokenSource? cancelamento;

            lock (lockFilaFrasesMusica)
            {
                fila = filaFrasesMusica;
                tarefa = tarefaFilaFrasesMusica;
                cancelamento = cancelamentoFilaFrasesMusica;
                filaFrasesMusicaAceitando = false;
                fila?.Writer.TryComplete();
            }

            if (tarefa != null)
            {
                try
                {
                    await tarefa;
                }
                catch (OperationCanceledException)
                {
                    // Fila cancelada antes de concluir.
                }
                catch (Exception ex)
                {
                    // Consumer errors other than cancellation are reported instead of rethrown.
                    await MostrarErroFilaFrasesMusicaAsync(ex);
                }
            }

            lock (lockFilaFrasesMusica)
            {
                // If a new queue replaced this one during the await, the reference check fails and
                // the newer queue's fields, count included, are left untouched.
                if (ReferenceEquals(filaFrasesMusica, fila))
                {
                    filaFrasesMusica = null;
                    tarefaFilaFrasesMusica = null;
                    cancelamentoFilaFrasesMusica = null;
                    filaFrasesMusicaAceitando = false;
                    frasesMusicaPendentes = 0;
                }
            }

            // The token source is disposed only after its consumer has finished.
            cancelamento?.Dispose();
        }
    }
}
