using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace RalveLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Closing is cancelled on the first pass so the async shutdown can run, then Close() is
        /// called again. The second pass sees fechamentoConcluido and lets the window close.
        /// </summary>
        private async void JanelaPrincipal_Closing(object? sender, CancelEventArgs e)
        {
            if (fechamentoConcluido)
            {
                return;
            }

            // This must be set before the first await. WPF reads e.Cancel as soon as the handler
            // returns control at that await.
            e.Cancel = true;
            // Further close requests while shutdown is running are cancelled and ignored.
            if (fechamentoEmAndamento)
            {
                return;
            }

            fechamentoEmAndamento = true;
            if (modoMusicaAtivo && UsarModoPausasMusica)
            {
                SuspenderAvancosModoPausasMusica();
            }
            SalvarConfiguracao();

            // A capture stop is already in progress, so only wait for it to finish and release the
            // model registry. The full teardown below is skipped.
            if (paradaCapturaEmAndamento)
            {
                // Mantém a Janela viva apenas até nenhum loop/callback poder escrever
                // em queues, streams ou arrays que serão liberados após Close().
                while (paradaCapturaEmAndamento)
                {
                    await Task.Delay(50);
                }

                await registroUsoArmazenamentoModelos.DisposeAsync();

                // Set before Close() so the re-entrant Closing returns early without cancelling.
                fechamentoConcluido = true;
                fechamentoEmAndamento = false;
                Close();
                return;
            }

            try
            {
                cancelamentoInicializacaoCaptura?.Cancel();
                CancelarTranscricaoArquivoEmAndamento();
                CancelarSeparacaoVocalSessao();
                if (inicializacaoCapturaConcluida is not null)
                {
                    // Initialization is awaited after cancelling it, so it cannot create capture
                    // objects after they have been disposed below.
                    await inicializacaoCapturaConcluida.Task;
                }
                await AguardarTranscricaoArquivoFinalizarAsync();
            }
            catch
            {
                // A janela está sendo encerrada; o fechamento tem prioridade.
            }

            try
            {
                cancelamentoTempoReal?.Cancel();
            }
            catch
            {
                // Nunca bloquear o encerramento do processo por falha de cancelamento.
            }

            try
            {
                if (captura is not null)
                {
                    captura.StopRecording();
                    if (capturaParada is not null)
                    {
                        // Wait for the stopped signal so no recording callback is still writing
                        // when buffers and devices are released.
                        await capturaParada.Task;
                    }
                }
            }
            catch
            {
                // O dispositivo pode já ter desaparecido.
            }

            if (tarefaTempoReal is not null)
            {
                try
                {
                    // The realtime loop must end before the Whisper instance and the live buffer
                    // are released.
                    await tarefaTempoReal;
                }
                catch (OperationCanceledException)
                {
                    // Shutdown intencional.
                }
                catch
                {
                    // A falha do loop não pode impedir o fechamento limpo.
                }
            }

            await EncerrarNemotronShadowMusicaAsync(false, "fechamento-aplicacao", false);
            await EncerrarSaidaAoVivoAsync(false);
            CancelarSeparacaoVocalSessao();
            CancelarFilaFrasesMusica();
            await CancelarAcompanhamentoContinuoMusicaAsync();
            await CancelarFilaVetoFalaExtraMusicaAsync();
            EncerrarModoPausasMusicaSessao();
            try
            {
                await ConcluirSeparacaoVocalSessaoAsync();
                await ConcluirFilaFrasesMusicaAsync();
            }
            catch
            {
                // O fechamento prioriza o encerramento; falha aqui
                // não pode impedir a liberação dos handles finais.
            }
            try
            {
                await CancelarEAguardarEnviosHolyricsMusicaAsync();
                await OcultarLegendaHolyricsAsync();
            }
            catch
            {
                // A liberação dos recursos mantém prioridade sobre o aviso final.
            }
            await FinalizarDiagnosticoMusicaAsync();

            EncerrarWhisperTempoReal();
            // Taken under bufferLock so a callback holding the lock never writes into a disposed
            // buffer.
            lock (bufferLock)
            {
                try
                {
                    bufferAudioAoVivo.Dispose();
                }
                catch
                {
                    // Nunca bloquear o encerramento do processo.
                }
            }

            foreach (var dispositivo in dispositivosEntrada)
            {
                try
                {
                    dispositivo.Dispose();
                }
                catch
                {
                    // Nunca bloquear o encerramento do processo.
                }
            }
            // Clearing the list leaves no disposed devices reachable from it.
            dispositivosEntrada.Clear();

            try
            {
                enumeradorAudio?.Dispose();
            }
            catch
            {
                // Nunca bloquear o encerramento do processo.
            }

            await registroUsoArmazenamentoModelos.DisposeAsync();

            fechamentoConcluido = true;
            fechamentoEmAndamento = false;
            Close();
        }
    }
}
