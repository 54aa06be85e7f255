/*
 * Turns a stream of audio blocks, each flagged as vocal or not, into whole vocal phrases, then
 * transcribes each phrase, matches the text against the loaded song lyrics and moves the shown
 * lyric block to the matched line. ProcessarBlocoFraseMusicaAsync gathers blocks under
 * lockFraseMusica and hands a finished phrase to EnfileirarFraseMusicaAsync.
 * ProcessarFraseMusicaAsync transcribes and filters a phrase, and ProcessarTextoMusicaAsync runs
 * the matcher, feeds the temporal tracker under lockRastreadorMusica and applies an accepted
 * position on the dispatcher, which can schedule a Holyrics send. The counter geracaoAudioMusica
 * is read again after awaits, so results from an older audio generation are dropped. The button
 * handlers edit musicasCulto and keep indiceMusicaAtual on the same song when items move or are
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using NAudio.Wave;
using Whisper.net;
using Whisper.net.Ggml;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works as a two-state machine. Outside a phrase, vocal blocks are counted and held as
    /// pre-roll until the opening threshold is reached. Inside a phrase, every block is buffered
    /// until enough silent blocks in a row arrive or the duration cap is hit. For example, if the
    /// threshold is 2, a weak vocal block leaves the count at 1 and joins the pre-roll; the next
    /// vocal block brings it to 2, and both blocks open the phrase.
    /// </summary>
    private async Task ProcessarBlocoFraseMusicaAsync(byte[] audioBruto, WaveFormat formato, bool temVocal, bool evidenciaVocalForte = false)
    {
        // These flags are set inside the lock and acted on after it, because a C# lock body cannot
        // contain an await.
        byte[]? fraseCompleta = null;
        bool vocalAcabou = false;
        bool vocalComecou = false;

        lock (lockFraseMusica)
        {
            if (!fraseMusicaEmAndamento)
            {
                // A silent block replaces the pre-roll rather than adding to it, so the pre-roll
                // holds at most one silent block plus the vocal blocks that follow it.
                if (!temVocal)
                {
                    // Pausa: nao inicia frase, mas guarda o bloco como pre-roll
                    // da proxima frase.
                    blocosComVocalMusica = 0;
                    ultimoBlocoVocalForteMusica = false;
                    preRollMusica = audioBruto;
                    return;
                }

                blocosComVocalMusica++;

                // Frase so comeca quando ha evidencia suficiente de voz:
                // UM bloco forte ou dois blocos vocais consecutivos.
                if (evidenciaVocalForte && !ultimoBlocoVocalForteMusica)
                    blocosComVocalMusica = Math.Max(blocosComVocalMusica, BlocosComVocalParaAbrirFrase);

                // Remembers whether this block was strong, for the check on the next call; it is
                // cleared on a silent block and when a phrase closes.
                ultimoBlocoVocalForteMusica = evidenciaVocalForte;

                if (blocosComVocalMusica < BlocosComVocalParaAbrirFrase)
                {
                    // A vocal block that has not yet reached the threshold is kept, so it still
                    // lands in the phrase if the next block opens it.
                    preRollMusica = ConcatenarAudioMusica(preRollMusica, audioBruto);
                    return;
                }

                fraseMusicaEmAndamento = true;
                // The format is recorded when the phrase opens; the counters are zeroed so the
                // closing count starts fresh.
                formatoFraseMusicaAtual = formato;
                blocosSemVocalMusica = 0;
                blocosComVocalMusica = 0;

                // O pre-roll traz o audio anterior ao inicio do vocal, para o
                // Whisper nao cortar a primeira silaba.
                if (preRollMusica.Length > 0)
                    bufferFraseMusica.Write(preRollMusica, 0, preRollMusica.Length);

                bufferFraseMusica.Write(audioBruto, 0, audioBruto.Length);
                preRollMusica = Array.Empty<byte>();

                vocalComecou = true;
            }
            else
            {
                // Inside a phrase every block is written, silent ones included; the trailing
                // silence is trimmed only when the phrase closes.
                bufferFraseMusica.Write(audioBruto, 0, audioBruto.Length);

                if (temVocal)
                    blocosSemVocalMusica = 0;
                else
                    blocosSemVocalMusica++;

                // Length is in bytes, so dividing by bytes per second gives seconds: for 16 kHz
                // mono 16-bit PCM (32000 B/s), a 160000-byte buffer is 5 s.
                double duracaoAtual = (double)bufferFraseMusica.Length / formato.AverageBytesPerSecond;

                bool encerrarPorSilencio = blocosSemVocalMusica >= BlocosSemVocalParaFecharFrase;

                // The cap depends on the pipeline mode, so in continuous mode a phrase is also cut
                // at the interval length used there.
                bool encerrarPorDuracao = duracaoAtual >= (UsarPipelineContinuoMusica ? DuracaoMaximaIntervaloQwenSegundos : DuracaoMaximaFraseMusicaSegundos);

                if (encerrarPorSilencio || encerrarPorDuracao)
                {
                    // Apara o silêncio final, descartando 2 blocos calados.
                    if (encerrarPorSilencio)
                    {
                        // Uses the current block size as the block length. For example, with 96000
                        // bytes buffered and 16000-byte blocks, 64000 bytes remain; Math.Max keeps
                        // the result from going negative when the buffer is shorter than two
                        // blocks.
                        long extra = (long)2 * audioBruto.Length;
                        long cortar = Math.Max(0, bufferFraseMusica.Length - extra);
                        // Rounding down to BlockAlign keeps whole sample frames, so no channel or
                        // sample is split at the end.
                        cortar -= cortar % formato.BlockAlign;
                        bufferFraseMusica.SetLength(cortar);
                    }

                    // The finished phrase is copied out, then the buffer is emptied and rewound so
                    // the next phrase writes from the start.
                    fraseCompleta = bufferFraseMusica.ToArray();
                    bufferFraseMusica.SetLength(0);
                    bufferFraseMusica.Position = 0;

                    fraseMusicaEmAndamento = false;
                    formatoFraseMusicaAtual = null;
                    blocosSemVocalMusica = 0;
                    blocosComVocalMusica = 0;
                    ultimoBlocoVocalForteMusica = false;

                    vocalAcabou = true;

                    // O bloco silencioso que encerrou a frase vira pre-roll da proxima.
                    if (!temVocal)
                        preRollMusica = audioBruto;
                    else
                        preRollMusica = Array.Empty<byte>();
                }
            }
        }

        // <-- FORA DO lock

        if (vocalComecou)
        {
            // Runs only when a phrase has just opened, so the expected lyric block is on screen
            // before the status changes.
            await GarantirTextoEsperadoVisivelMusicaAsync();

            await Dispatcher.InvokeAsync(() =>
            {
                txtStatus.Text = "♫ Vocal detectado - acompanhando frase...";
            });
        }
        if (vocalAcabou && fraseCompleta != null)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                txtStatus.Text = "♫ Fim da frase vocal - reconhecendo...";
            });

            // The phrase is queued with the format of the closing block, not with the format
            // recorded when the phrase opened.
            await EnfileirarFraseMusicaAsync(fraseCompleta, formato);
        }
    }

    /// <summary>
    /// Always returns a new array, even when one input is empty, so the result never shares storage
    /// with the caller's buffers. For example, 3 and 5 bytes give an 8-byte array with the first
    /// input in front.
    /// </summary>
    private static byte[] ConcatenarAudioMusica(byte[] primeiro, byte[] segundo)
    {
        if (primeiro.Length == 0) return segundo.ToArray();
        if (segundo.Length == 0) return primeiro.ToArray();

        byte[] resultado = new byte[primeiro.Length + segundo.Length];
        Buffer.BlockCopy(primeiro, 0, resultado, 0, primeiro.Length);
        Buffer.BlockCopy(segundo, 0, resultado, primeiro.Length, segundo.Length);
        return resultado;
    }

    /// <summary>
    /// Checks the generation before transcribing and again after it, because the transcription
    /// await can outlast a stop or restart. A stale phrase is dropped without touching the UI.
    /// </summary>
    private async Task ProcessarFraseMusicaAsync(byte[] audioBruto, WaveFormat formato, long idObservacao, long geracaoAudio)
    {
        if (geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
            return;

        if (!MotorReconhecimentoMusicaDisponivel)
            return;

        if (audioBruto.Length == 0)
            return;

        // Phrases under 0.6 s are skipped; at 32000 B/s, a 16000-byte phrase is 0.5 s and never
        // reaches the transcriber.
        double duracao = (double)audioBruto.Length / formato.AverageBytesPerSecond;

        // Ignora frases muito curtas
        if (duracao < 0.6)
            return;

        // Picks which diagnostic record to write from the pipeline mode and the separation state;
        // in the first case the same raw audio is passed in all three audio slots.
        if (!UsarPipelineContinuoMusica && !DeveEncaminharParaSeparacaoVocal)
            RegistrarJanelaDiagnosticoMusica(audioBruto, audioBruto, audioBruto, formato, false, null, 0, new Dictionary<string, string> { ["separador"] = "desativado", ["janelaWhisper"] = "true" });
        else if (!UsarPipelineContinuoMusica && !separacaoVocalEmFallback && fonteWhisperMusicaSessao == "MixOriginal")
            RegistrarEventoJanelaReconhecedorDiagnosticoMusica(audioBruto, formato);

        Stopwatch cronometroReconhecimento = Stopwatch.StartNew();
        string textoWhisper = await TranscreverComMotorMusicaAsync(audioBruto, formato);

        // When the language filter blocks the text, TextoAceito comes back empty, and the filter
        // message is shown instead of the transcription.
        ResultadoFiltroIdiomaLetraMusica filtroIdioma = FiltrarIdiomaMusica(textoWhisper);
        string textoWhisperParaAlinhamento = filtroIdioma.TextoAceito;

        if (geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
            return;

        cronometroReconhecimento.Stop();

        if (string.IsNullOrWhiteSpace(textoWhisperParaAlinhamento))
        {
            if (geracaoAudio == Interlocked.Read(ref geracaoAudioMusica))
            {
                // A phrase with no usable text is still recorded as a vocal observation with no
                // position, and the logged before and after positions are the same.
                DecisaoRastreamentoMusica decisaoSemTexto = RegistrarObservacaoVocalSemCorrespondencia(idObservacao, null, null, geracaoAudio);
                RegistrarDecisaoWhisperDiagnosticoMusica(string.Empty, null, decisaoSemTexto, idObservacao, false,
                    indiceMusicaAtual, indiceSlideMusicaAtual, indiceInicioTelaMusica,
                    indiceMusicaAtual, indiceSlideMusicaAtual, indiceInicioTelaMusica, false, false, false);
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread, because the generation can change while the
                // invoke is waiting.
                if (geracaoAudio != Interlocked.Read(ref geracaoAudioMusica)) return;
                txtWhisperMusica.Text = filtroIdioma.FoiBloqueado ? filtroIdioma.Mensagem : "(nenhuma fala reconhecida neste intervalo)";
                txtCandidatoAlinhamentoMusica.Text = "Nenhuma linha compatível considerada no TXT.";
                txtStatus.Text = "♫ Aguardando próximo trecho...";
            });

            return;
        }

        // Only non-empty filtered text reaches the matcher; the elapsed transcription time is
        // passed on as the latency for diagnostics.
        await ProcessarTextoMusicaAsync(textoWhisperParaAlinhamento, cronometroReconhecimento.Elapsed, idObservacao, geracaoAudio);

        await Dispatcher.InvokeAsync(() =>
        {
            txtStatus.Text = "♫ Aguardando próximo trecho...";
        });
    }

    /// <summary>
    /// Updates only the expected-text box. With no song selected, it also clears the recognised
    /// text and the confidence display.
    /// </summary>
    private void AtualizarTrechoPrevistoMusica()
    {
        if (musicasCulto.Count == 0)
        {
            txtTrechoPrevisto.Text = "Nenhuma música carregada.";
            return;
        }

        if (indiceMusicaAtual < 0 || indiceMusicaAtual >= musicasCulto.Count)
        {
            // Nenhuma música selecionada: limpa o que foi reconhecido.
            txtWhisperMusica.Clear();
            txtLetraDetectada.Clear();
            txtTrechoPrevisto.Text = "Aguardando música...";
            prgConfiancaMusica.Value = 0;
            txtConfiancaMusica.Text = "0%";
            return;
        }

        MusicaItem musica = musicasCulto[indiceMusicaAtual];

        if (musica.Slides.Count == 0)
        {
            txtTrechoPrevisto.Text = "Letra não carregada.";
            return;
        }

        int indiceExibicao = Math.Clamp(indiceSlideMusicaAtual, 0, musica.Slides.Count - 1);
        txtTrechoPrevisto.Text = MontarTextoMusicaParaExibicao(musica, indiceExibicao);
    }

    /// <summary>
    /// Runs on the UI thread and holds lockRastreadorMusica, so the slide index cannot change while
    /// the block start is worked out and shown.
    /// </summary>
    private async Task GarantirTextoEsperadoVisivelMusicaAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            lock (lockRastreadorMusica)
            {
                if (musicasCulto.Count == 0 ||
                    indiceMusicaAtual < 0 ||
                    indiceMusicaAtual >= musicasCulto.Count)
                {
                    return;
                }

                MusicaItem musica = musicasCulto[indiceMusicaAtual];

                if (musica.Slides.Count == 0)
                    return;

                // O lock garante que o valor lido aqui seja o valor já
                // atualizado pelo alinhamento.
                int indiceAlvo = Math.Clamp(
                    indiceSlideMusicaAtual,
                    0,
                    musica.Slides.Count - 1);

                // The shown block begins at the start of the block that holds the current line,
                // not at the line itself.
                int indiceInicioBloco = ObterInicioBlocoLetraMusica(musica, indiceAlvo);
                string texto = MontarTextoMusicaParaExibicao(musica, indiceInicioBloco);

                if (string.IsNullOrWhiteSpace(texto))
                    return;

                // The block counts as shown only if the start index and both text boxes all match.
                // Returning here avoids redrawing the list and scheduling a repeated Holyrics
                // send.
                bool textoJaVisivel =
                    indiceInicioTelaMusica == indiceInicioBloco &&
                    string.Equals(txtLetraDetectada.Text, texto, StringComparison.Ordinal) &&
                    string.Equals(txtTrechoPrevisto.Text, texto, StringComparison.Ordinal);

                if (textoJaVisivel)
                    return;

                indiceInicioTelaMusica = indiceInicioBloco;
                txtLetraDetectada.Text = texto;
                txtTrechoPrevisto.Text = texto;
                txtTrechoAtual.Text = $"{indiceInicioBloco + 1} de {musica.Slides.Count}";

                AtualizarLinhaEntendidaListaLetraMusica(musica, indiceInicioBloco, false);
                AtualizarListaLetraMusica();

                if (holyricsAtivo)
                {
                    // Passes audio generation 0, so this send is not tied to the current audio
                    // generation check.
                    AgendarEnvioHolyricsMusica(texto, 0, ObterChaveBlocoLetraMusica(musica, indiceInicioBloco));
                }
            }
        });
    }

    private void InicializarAbaMusica()
    {
        lstMusicas.ItemsSource = musicasCulto;
        InicializarListaLetraMusica();
    }

    /// <summary>
    /// A line is on screen when it falls in the window that starts at indiceInicioTelaMusica; for
    /// example, a start of 4 with 4 lines covers 4 to 7. A start of -1 means no block is shown.
    /// </summary>
    private bool LinhaMusicaEstaNaTela(int indiceLinha)
    {
        if (indiceInicioTelaMusica < 0)
            return false;

        int quantidade = ObterQuantidadeLinhasMusica();
        int indiceFim = indiceInicioTelaMusica + quantidade - 1;

        return indiceLinha >= indiceInicioTelaMusica && indiceLinha <= indiceFim;
    }

    /// <summary>
    /// An async void event handler, so every exception is caught inside it and shown in a message
    /// box. Files are read and added one at a time, so songs read before a failing file stay in the
    /// list.
    /// </summary>
    private async void BtnAdicionarTxt_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecione as letras das músicas",
            Filter = "Letras de música (*.txt)|*.txt",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            foreach (string arquivo in dialog.FileNames)
            {
                MusicaItem musica = await TxtMusicaReader.LerAsync(arquivo);
                musicasCulto.Add(musica);
            }

            AtualizarOrdemMusicas();

            // Only selects the first song when nothing is selected yet, so adding more files keeps
            // the current selection.
            if (musicasCulto.Count > 0 && lstMusicas.SelectedIndex < 0)
            {
                SelecionarMusicaNaListaProgramaticamente(0);
                indiceMusicaAtual = 0;
                indiceSlideMusicaAtual = 0;
            }

            AtualizarTrechoPrevistoMusica();
            txtStatus.Text = $"{musicasCulto.Count} música(s) carregada(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível carregar a letra.\n\n" + ex.Message,
                "Erro ao importar TXT",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Keeps indiceMusicaAtual on the same song after removal. For example, removing index 1 while
    /// the current index is 3 moves it to 2; removing the current song sets it to -1 and clears the
    /// shown block; removing a later song leaves it unchanged.
    /// </summary>
    private void BtnRemoverMusica_Click(object sender, RoutedEventArgs e)
    {
        if (lstMusicas.SelectedItem is not MusicaItem musicaSelecionada)
            return;

        int indiceRemovido = musicasCulto.IndexOf(musicaSelecionada);
        musicasCulto.Remove(musicaSelecionada);

        if (indiceRemovido < indiceMusicaAtual)
        {
            indiceMusicaAtual--;
        }
        else if (indiceRemovido == indiceMusicaAtual)
        {
            indiceMusicaAtual = -1;
            indiceSlideMusicaAtual = 0;
            indiceInicioTelaMusica = -1;
            AtualizarTrechoPrevistoMusica();
        }

        AtualizarOrdemMusicas();
    }

    /// <summary>
    /// Moving up swaps the selected item with the one above it, so the current index follows
    /// whichever of the two it pointed at. For example, moving index 2 with the current index at 1
    /// makes it 2.
    /// </summary>
    private void BtnSubirMusica_Click(object sender, RoutedEventArgs e)
    {
        int index = lstMusicas.SelectedIndex;

        if (index <= 0)
            return;

        musicasCulto.Move(index, index - 1);

        if (indiceMusicaAtual == index)
            indiceMusicaAtual = index - 1;
        else if (indiceMusicaAtual == index - 1)
            indiceMusicaAtual = index;

        SelecionarMusicaNaListaProgramaticamente(index - 1);
        AtualizarOrdemMusicas();
    }

    /// <summary>
    /// Mirror of moving up; the last item cannot move down, and without a selection nothing
    /// happens.
    /// </summary>
    private void BtnDescerMusica_Click(object sender, RoutedEventArgs e)
    {
        int index = lstMusicas.SelectedIndex;

        if (index < 0 || index >= musicasCulto.Count - 1)
            return;

        musicasCulto.Move(index, index + 1);

        if (indiceMusicaAtual == index)
            indiceMusicaAtual = index + 1;
        else if (indiceMusicaAtual == index + 1)
            indiceMusicaAtual = index;

        SelecionarMusicaNaListaProgramaticamente(index + 1);
        AtualizarOrdemMusicas();
    }

    /// <summary>
    /// Resets the list and positions; indiceInicioTelaMusica = -1 marks that no lyric block is on
    /// screen.
    /// </summary>
    private void BtnLimparMusicas_Click(object sender, RoutedEventArgs e)
    {
        musicasCulto.Clear();
        blocoManualPendenteInicioMusica = false;
        indiceMusicaAtual = 0;
        indiceInicioTelaMusica = -1;
        indiceSlideMusicaAtual = 0;
        txtMusicaAtual.Text = "Nenhuma";
        txtTrechoAtual.Text = "-";
        txtWhisperMusica.Clear();
        txtLetraDetectada.Clear();
        prgConfiancaMusica.Value = 0;
        txtConfiancaMusica.Text = "0%";
        AtualizarListaLetraMusica();
    }

    /// <summary>
    /// Ordem is renumbered from 1 in list order after every change, and the list is refreshed so
    /// the new numbers are drawn.
    /// </summary>
    private void AtualizarOrdemMusicas()
    {
        for (int i = 0; i < musicasCulto.Count; i++)
            musicasCulto[i].Ordem = i + 1;

        lstMusicas.Items.Refresh();

        AtualizarListaLetraMusica();
    }
    
    /// <summary>
    /// Builds the transcription prompt from the lyrics near the current position; it returns an
    /// empty string when there is no valid song or no lines.
    /// </summary>
    private string CriarPromptMusica()
    {
        if (musicasCulto.Count == 0)
            return "";

        if (indiceMusicaAtual < 0 || indiceMusicaAtual >= musicasCulto.Count)
            return "";

        MusicaItem musica = musicasCulto[indiceMusicaAtual];

        if (musica.Slides.Count == 0)
            return "";

        // O prompt parte da linha anterior à atual e leva no máximo 4 linhas.
        int indiceInicio = Math.Clamp(indiceSlideMusicaAtual - 1, 0, musica.Slides.Count - 1);
        string prompt = string.Join("\n", musica.Slides.Skip(indiceInicio).Take(4));

        if (prompt.Length > 350)
            prompt = prompt.Substring(0, 350);

        return prompt;
    }



    /// <summary>
    /// A generation of 0 turns off the stale-result checks, so text that does not come from
    /// captured audio is always processed. The song list and positions are copied on the UI thread,
    /// so the matcher works on a stable snapshot away from the UI.
    /// </summary>
    private async Task ProcessarTextoMusicaAsync(
        string textoWhisper,
        TimeSpan? latenciaReconhecimento = null,
        long idObservacao = 0,
        long geracaoAudio = 0)
    {
        if (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
            return;

        if (string.IsNullOrWhiteSpace(textoWhisper))
            return;

        await Dispatcher.InvokeAsync(() =>
        {
            txtWhisperMusica.Text = textoWhisper;
        });

        (List<MusicaItem> musicas, int musicaAtual, int slideAtual, int paginaAtual) =
            await Dispatcher.InvokeAsync(() =>
                (musicasCulto.ToList(), indiceMusicaAtual, indiceSlideMusicaAtual, indiceInicioTelaMusica));

        // Depois de dois ou mais intervalos vocais sem alinhamento, a busca
        // usa o caminho de recuperação de posição.
        bool usarRecuperacao;

        lock (lockRastreadorMusica)
        {
            // The counter is read under the tracker lock because it is changed further down under
            // the same lock.
            usarRecuperacao = intervalosVocaisSemAlinhamentoMusica >= 2;
        }

        ResultadoMusica resultado = usarRecuperacao
            ? MusicaMatcher.EncontrarRecuperacao(textoWhisper, musicas, musicaAtual, slideAtual)
            : MusicaMatcher.EncontrarLocal(textoWhisper, musicas, musicaAtual, slideAtual);

        // Every match result is logged, including empty ones, before any decision is made.
        RegistrarReconhecimentoDiagnosticoMusica(textoWhisper, latenciaReconhecimento ?? TimeSpan.Zero, resultado);

        await Dispatcher.InvokeAsync(() =>
        {
            if (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                return;

            // This first candidate display shows the raw match, before the tracker has decided
            // anything.
            if (resultado.Musica == null)
            {
                txtCandidatoAlinhamentoMusica.Text = "Nenhuma linha compatível encontrada no TXT.";
            }
            else
            {
                txtCandidatoAlinhamentoMusica.Text =
                    resultado.Musica.Slides[resultado.IndiceSlide] +
                    "\nsimilaridade lexical " +
                    $"{resultado.ScoreLexical * MaiorPercentualCorrespondenciaPermitido:0.0}% · " +
                    $"margem {resultado.Margem * MaiorPercentualCorrespondenciaPermitido:0.0}%";
            }
        });

        if (resultado.Musica == null)
        {
            // With no matching line, the observation is recorded against the snapshot position,
            // and the before and after positions logged are the same.
            DecisaoRastreamentoMusica decisaoSemCorrespondencia =
                RegistrarObservacaoVocalSemCorrespondencia(
                    idObservacao,
                    musicaAtual,
                    slideAtual,
                    geracaoAudio);

            RegistrarDecisaoWhisperDiagnosticoMusica(
                textoWhisper, resultado, decisaoSemCorrespondencia, idObservacao, usarRecuperacao,
                musicaAtual, slideAtual, paginaAtual,
                musicaAtual, slideAtual, paginaAtual,
                false, false, false);

            return;
        }

        // The lexical score gates both resetting the failure counter and moving the position.
        bool evidenciaLexicalAceitavel = resultado.ScoreLexical >= LimiarCorrespondenciaMusicaSessao;

        DecisaoRastreamentoMusica decisao;

        lock (lockRastreadorMusica)
        {
            // The generation is checked again inside the lock, so a stop that raced with the
            // matcher does not feed the tracker.
            if (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                return;

            decisao = rastreadorTemporalMusica.Observar(
                resultado,
                musicaAtual,
                slideAtual,
                true,
                idObservacao,
                usarRecuperacao,
                true);

            // Uma posição reafirmada ou confirmada com evidência lexical
            // suficiente zera o contador de intervalos sem alinhamento.
            if (decisao.Estado is
                    EstadoRastreamentoMusica.Reafirmado or
                    EstadoRastreamentoMusica.Confirmado &&
                evidenciaLexicalAceitavel)
            {
                intervalosVocaisSemAlinhamentoMusica = 0;
            }
            // Caso contrário, hipóteses ainda não sustentadas contam como
            // intervalo sem alinhamento e acabam acionando a recuperação.
            else if (decisao.Estado is
                    EstadoRastreamentoMusica.Candidata or
                    EstadoRastreamentoMusica.Incompativel ||
                decisao.Estado == EstadoRastreamentoMusica.Pendente &&
                decisao.Confirmacoes <= 1 ||
                decisao.Estado == EstadoRastreamentoMusica.Reafirmado &&
                !evidenciaLexicalAceitavel)
            {
                // A pending position with two or more confirmations, and any state not listed
                // above, leaves the counter as it is.
                intervalosVocaisSemAlinhamentoMusica++;
            }
        }

        double percentual = resultado.ScoreLexical * MaiorPercentualCorrespondenciaPermitido;

        await Dispatcher.InvokeAsync(() =>
        {
            if (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                return;

            // The progress bar and text show the lexical score scaled to the on-screen percent,
            // together with the tracker state.
            prgConfiancaMusica.Value = percentual;

            txtConfiancaMusica.Text =
                $"similaridade {percentual:0.0}% | " +
                $"margem {resultado.Margem * MaiorPercentualCorrespondenciaPermitido:0.0}% | " +
                $"{(FormatarEstadoRastreamentoMusica(decisao))}" +
                (usarRecuperacao ? " · recuperando posição" : "");

            txtCandidatoAlinhamentoMusica.Text =
                resultado.Musica!.Slides[resultado.IndiceSlide] +
                $"\nsimilaridade lexical {percentual:0.0}% · " +
                $"margem {resultado.Margem * MaiorPercentualCorrespondenciaPermitido:0.0}%" +
                (Math.Abs(resultado.AjusteSequencial) >= 0.001
                    ? $" · ajuste de posição {resultado.AjusteSequencial * MaiorPercentualCorrespondenciaPermitido:+0.0;-0.0;0.0}%"
                    : string.Empty) +
                "\n" +
                FormatarEstadoRastreamentoMusica(decisao) +
                (string.IsNullOrWhiteSpace(decisao.Motivo) ? string.Empty : " · " + decisao.Motivo);
        });

        // Page anticipation runs only for an accepted score when the tracker moves or reaffirms
        // the position.
        if (evidenciaLexicalAceitavel &&
            (decisao.DeveAtualizarPosicao ||
             decisao.Estado == EstadoRastreamentoMusica.Reafirmado))
        {
            await AvaliarAntecipacaoPaginaWhisperMusicaAsync(resultado, geracaoAudio);
        }

        // When the position is not applied, diagnostics log the snapshot as both the before and
        // the after position.
        if (!evidenciaLexicalAceitavel || !decisao.DeveAtualizarPosicao)
        {
            RegistrarDecisaoWhisperDiagnosticoMusica(
                textoWhisper, resultado, decisao, idObservacao, usarRecuperacao,
                musicaAtual, slideAtual, paginaAtual,
                musicaAtual, slideAtual, paginaAtual,
                false, false, false);

            return;
        }

        bool agendouEnvioHolyricsNaAplicacao = false;

        (bool cancelado, bool somentePosicao, int paginaEnvioHolyrics, string textoHolyrics) resultadoAplicacao;

        // The position is applied on the UI thread under the tracker lock. Mode, stop, shutdown
        // and generation are checked first, and any of them cancels the change without touching
        // state.
        resultadoAplicacao = await Dispatcher.InvokeAsync(() =>
        {
            lock (lockRastreadorMusica)
            {
            if (!modoMusicaAtivo || paradaCapturaEmAndamento || fechamentoEmAndamento ||
                (geracaoAudio > 0 && geracaoAudio != Interlocked.Read(ref geracaoAudioMusica)))
            {
                return (true, false, indiceInicioTelaMusica, string.Empty);
            }

            // Compared with the live index, not the snapshot, because the current song may have
            // changed while the matcher ran.
            bool trocouMusica = resultado.IndiceMusica != indiceMusicaAtual;

            // Trocar a música redefine todo o rastro do alinhamento.
            if (trocouMusica)
                indiceInicioTelaMusica = -1;

            indiceMusicaAtual = resultado.IndiceMusica;
            indiceSlideMusicaAtual = resultado.IndiceSlide;

            if (trocouMusica)
                SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);

            txtMusicaAtual.Text = resultado.Musica!.Titulo;
            txtTrechoAtual.Text = $"{resultado.IndiceSlide + 1} " + $"de {resultado.Musica.Slides.Count}";

            AtualizarLinhaEntendidaListaLetraMusica(
                resultado.Musica,
                resultado.IndiceSlide,
                true);

            // A linha atual já está na tela: a posição é atualizada, mas o
            // bloco não é reenviado ao Holyrics.
            if (LinhaMusicaEstaNaTela(resultado.IndiceSlide))
            {
                AtualizarListaLetraMusica();

                // Returning somentePosicao tells the caller that only the position moved and no
                // block was sent.
                return (false, true, indiceInicioTelaMusica, string.Empty);
            }

            // O bloco é determinado pela linha já alinhada e somente troca
            // quando essa linha sai da janela de linhas visíveis.
            int indiceInicioBloco =
                ObterInicioBlocoLetraMusica(resultado.Musica, resultado.IndiceSlide);

            string textoHolyrics =
                MontarTextoMusicaParaExibicao(resultado.Musica, indiceInicioBloco);

            if (string.IsNullOrWhiteSpace(textoHolyrics))
            {
                AtualizarListaLetraMusica();

                // With empty block text the displayed block start is left unchanged, and no send
                // happens.
                return (false, false, indiceInicioBloco, string.Empty);
            }

            indiceInicioTelaMusica = indiceInicioBloco;
            txtLetraDetectada.Text = textoHolyrics;
            txtTrechoPrevisto.Text = textoHolyrics;
            AtualizarListaLetraMusica();

            if (holyricsAtivo)
            {
                AgendarEnvioHolyricsMusica(textoHolyrics, 0, ObterChaveBlocoLetraMusica(resultado.Musica, indiceInicioBloco));
                // This flag is set inside the UI closure and read after the await, so diagnostics
                // know whether this application scheduled the send.
                agendouEnvioHolyricsNaAplicacao = true;
            }

            return (false, false, indiceInicioBloco, textoHolyrics);
            }
        });

        // A cancelled application logs nothing further.
        if (resultadoAplicacao.cancelado)
            return;

        if (resultadoAplicacao.somentePosicao)
        {
            RegistrarDecisaoWhisperDiagnosticoMusica(
                textoWhisper, resultado, decisao, idObservacao, usarRecuperacao,
                musicaAtual, slideAtual, paginaAtual,
                resultado.IndiceMusica, resultado.IndiceSlide, resultadoAplicacao.paginaEnvioHolyrics,
                true, false, false);

            return;
        }

        // An empty block text ends here without a diagnostic entry.
        if (string.IsNullOrWhiteSpace(resultadoAplicacao.textoHolyrics))
            return;

        RegistrarDecisaoWhisperDiagnosticoMusica(
            textoWhisper, resultado, decisao, idObservacao, usarRecuperacao,
            musicaAtual, slideAtual, paginaAtual,
            resultado.IndiceMusica, resultado.IndiceSlide, resultadoAplicacao.paginaEnvioHolyrics,
            true, true, agendouEnvioHolyricsNaAplicacao);
    }

    /// <summary>
    /// Schedules a Holyrics send without waiting for it. The target block is resolved, a send
    /// signature is built, one of two gates checks that the send is still valid, and
    /// controleEnvioHolyricsMusica reserves a version or rejects it as a repeat.
    /// </summary>
    private void AgendarEnvioHolyricsMusica(
        string texto,
        long geracaoAudioEsperada = 0,
        ChaveBlocoLetraMusica? bloco = null,
        long geracaoPausasEsperada = 0,
        bool forcarReenvio = false,
        string origem = "automatico")
    {
        if (!holyricsAtivo || string.IsNullOrWhiteSpace(texto))
            return;

        // Resolving the current block reads UI state, so off the UI thread it is run through
        // Dispatcher.Invoke.
        bloco ??= Dispatcher.CheckAccess()
            ? ObterChaveBlocoAtualParaEnvioHolyrics()
            : Dispatcher.Invoke(ObterChaveBlocoAtualParaEnvioHolyrics);

        string assinaturaEnvio = CriarAssinaturaEnvioHolyricsMusica(texto, bloco);

        ReservaEnvioHolyricsMusica reserva;

        // A nonzero pause generation selects the pause gate; otherwise the audio gate is used,
        // where a generation of 0 skips the generation check.
        if (geracaoPausasEsperada > 0)
        {
            // Envios vindos de pausas só valem para a geração de pausas
            // esperada. O lock é mantido durante a decisão para impedir
            // corrida com um resultado concluindo simultaneamente.
            lock (lockPausasMusica)
            {
                if (geracaoPausasEsperada != Interlocked.Read(ref geracaoPausasMusica) ||
                    !aceitarAvancosPausasMusica ||
                    fechamentoEmAndamento ||
                    paradaCapturaEmAndamento)
                {
                    return;
                }

                reserva = controleEnvioHolyricsMusica.TentarReservar(assinaturaEnvio, forcarReenvio);
            }
        }
        else
        {
            lock (lockRastreadorMusica)
            {
                if ((geracaoAudioEsperada > 0 && geracaoAudioEsperada != Interlocked.Read(ref geracaoAudioMusica)) ||
                    fechamentoEmAndamento ||
                    paradaCapturaEmAndamento)
                {
                    return;
                }

                reserva = controleEnvioHolyricsMusica.TentarReservar(assinaturaEnvio, forcarReenvio);
            }
        }

        // A rejected reservation is only logged with its reason, and nothing is sent.
        if (!reserva.Aceita)
        {
            RegistrarEnvioHolyricsDiagnosticoMusica("deduplicado", bloco, reserva.Versao, reserva.MotivoSupressao);
            return;
        }

        Interlocked.Increment(ref geracaoPreflightHolyricsMusica);

        long versao = reserva.Versao;

        RegistrarEnvioHolyricsDiagnosticoMusica("agendado", bloco, versao, origem);

        AtualizarEstadoHolyricsMusica(
            forcarReenvio
                ? "Enviando bloco solicitado manualmente..."
                : "Enviando bloco localizado...",
            null,
            permitirReenvio: false);

        // The returned task is discarded, so the caller goes on at once; the send receives the
        // reserved version and the expected generations.
        _ = EnviarHolyricsMusicaSerialAsync(
            texto,
            assinaturaEnvio,
            versao,
            geracaoAudioEsperada,
            bloco,
            geracaoPausasEsperada);
    }

    /// <summary>
    /// Uses the start of the shown block when there is one, otherwise the current slide, and
    /// returns null when no valid song or no lines exist.
    /// </summary>
    private ChaveBlocoLetraMusica? ObterChaveBlocoAtualParaEnvioHolyrics()
    {
        if (indiceMusicaAtual < 0 ||
            indiceMusicaAtual >= musicasCulto.Count)
        {
            return null;
        }

        MusicaItem musica = musicasCulto[indiceMusicaAtual];

        if (musica.Slides.Count == 0)
            return null;

        int indiceInicioBloco =
            indiceInicioTelaMusica >= 0
                ? indiceInicioTelaMusica
                : indiceSlideMusicaAtual;

        return ObterChaveBlocoLetraMusica(musica, indiceInicioBloco);
    }
}
