/*
 * Records a music-tracking diagnostic session: audio windows, recognition results and decision
 * events go into a shared SessaoDiagnosticoMusica, and the on-screen status reports its limits and
 * outcome. Every recorder copies the session, and usually its elapsed time, under
 * lockDiagnosticoMusica, then calls the session outside the lock. Event recorders stop once
 * elapsed time reaches DuracaoDiagnosticoDecisoesMusica and post a one-time status message; audio
 * windows stop when the session reports they fall outside its configured duration.
 * FinalizarDiagnosticoMusicaAsync flushes the buffered pause audio, detaches the session and saves
 * it. The file also starts the bounded channel that feeds the phrase-processing worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;

namespace RalveLix;

public partial class MainWindow
{
    #region Métodos do Diagnóstico de Pausas

    /// <summary>
    /// Turns one pause-detection result into a flat string map for the diagnostic log. Numbers use
    /// InvariantCulture, so the decimal separator is always "." even under a Portuguese locale, and
    /// booleans and enums use their plain ToString text. The "0.###" format keeps at most three
    /// decimals and drops trailing zeros, so a credit of 1250.5 ms is written as "1250.5".
    /// </summary>
    private static IReadOnlyDictionary<string, string> CriarDetalhesAmostraPausas(
        ResultadoDeteccaoPausasMusica deteccao,
        double pausaConfiguradaSegundos)
    {
        return new Dictionary<string, string>
        {
            ["fluxo"] = "pausas-mix-direto",
            ["sileroDetectou"] = deteccao.Amostra.SileroDetectouVoz.ToString(),
            ["rmsDbfs"] = deteccao.Amostra.RmsDbfs.ToString("0.000", CultureInfo.InvariantCulture),
            ["proporcaoBandaVocal"] = deteccao.Amostra.ProporcaoEnergiaBandaVocal.ToString("0.000000", CultureInfo.InvariantCulture),
            ["evidenciaDetectorBase"] = deteccao.DetectorBase.EvidenciaVocal.ToString(),
            ["razaoDetectorBase"] = deteccao.DetectorBase.Razao.ToString(),
            ["scoreDetectorBase"] = deteccao.DetectorBase.Score.ToString("0.000", CultureInfo.InvariantCulture),
            ["emCalibracao"] = deteccao.DetectorBase.EmCalibracao.ToString(),
            ["blocosMixPersistentes"] = deteccao.DetectorBase.BlocosPersistentes.ToString(CultureInfo.InvariantCulture),
            ["evidenciaVocalRefinada"] = deteccao.Refinado.EvidenciaVocal.ToString(),
            ["pausaAcustica"] = deteccao.Refinado.PausaAcustica.ToString(),
            ["razaoRefinamento"] = deteccao.Refinado.Razao.ToString(),
            ["quedaRmsDb"] = deteccao.Refinado.QuedaRmsDb.ToString("0.000", CultureInfo.InvariantCulture),
            ["quedaBandaVocal"] = deteccao.Refinado.QuedaBandaVocal.ToString("0.000000", CultureInfo.InvariantCulture),
            ["confiancaQueda"] = deteccao.Refinado.ConfiancaQueda.ToString("0.000", CultureInfo.InvariantCulture),
            ["creditoPausaMs"] = deteccao.Refinado.CreditoPausa.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
            ["pausaConfiguradaSegundos"] = pausaConfiguradaSegundos.ToString("0.###", CultureInfo.InvariantCulture)
        };
    }

    #endregion

    #region Métodos do Diagnóstico de Áudio

    /// <summary>
    /// Takes a sequence number and a start offset on the session timeline under the lock, then
    /// hands the window to the session outside it. Each window moves the shared cursor forward by
    /// its audio length minus the seconds dropped at its start, so consecutive windows line up on
    /// one timeline.
    /// </summary>
    private void RegistrarJanelaDiagnosticoMusica(
        byte[] audioMix,
        byte[] audioVocal,
        byte[]? audioReconhecedor,
        WaveFormat formato,
        bool vocalFoiIsolado,
        double? fatorTempoRealSeparacao,
        double segundosDescartadosInicio,
        IReadOnlyDictionary<string, string>? detalhes = null)
    {
        // Declared outside the lock so the values copied inside it can still be used after the
        // lock is released.
        SessaoDiagnosticoMusica? sessao;
        long sequencia;
        TimeSpan inicio;
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            // Returns before incrementing, so windows that arrive with no active session do not
            // use up sequence numbers.
            if (sessao == null || !sessao.EstaAtiva)
                return;
            sequencia = ++sequenciaDiagnosticoMusica;
            inicio = cursorDiagnosticoMusica;
            // Duration is bytes divided by AverageBytesPerSecond. For example, 96000 bytes at
            // 32000 bytes/s is 3 s; with 0.5 s dropped, the cursor moves 2.5 s. Math.Max keeps the
            // cursor from moving backwards when more is dropped than the window holds.
            cursorDiagnosticoMusica += TimeSpan.FromSeconds(
                Math.Max(0d, audioMix.Length / (double)formato.AverageBytesPerSecond - segundosDescartadosInicio));
        }

        // Labels where the vocal audio came from. In the continuous pipeline this is the
        // separation model's source when the vocal was isolated, or "mix-original" when it was
        // not. Otherwise it is the session's Whisper source.
        string origemPipeline = UsarPipelineContinuoMusica
            ? vocalFoiIsolado
                ? ObterFonteModeloSeparacaoVocal(modeloSeparacaoVocalMusicaSessao)
                : "mix-original"
            : fonteWhisperMusicaSessao;
        // One WaveFormat describes both the mix and the vocal buffers. The recognizer format is
        // passed only when recognizer audio exists, so that slot is null whenever the audio is
        // null.
        ResultadoEnfileiramentoDiagnostico resultado = sessao.TentarRegistrarJanela(
            sequencia,
            inicio,
            audioMix,
            formato,
            audioVocal,
            formato,
            vocalFoiIsolado,
            origemPipeline,
            audioReconhecedor,
            audioReconhecedor == null ? null : formato,
            fatorTempoRealSeparacao,
            segundosDescartadosInicio,
            detalhes);

        // Only the out-of-duration outcome reaches the status update; every other outcome returns
        // here quietly.
        if (resultado != ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada)
            return;

        // Checking and setting the flag in one locked step means only the first window past the
        // limit posts the message, even when several threads hit it together. This follows the
        // same pattern as InformarLimiteAudioDiagnosticoMusica.
        lock (lockDiagnosticoMusica)
        {
            if (limiteAudioDiagnosticoMusicaInformado)
                return;
            limiteAudioDiagnosticoMusicaInformado = true;
        }

        // InvokeAsync moves the text change onto the UI thread. The result is discarded, so the
        // audio thread does not wait for the UI.
        _ = Dispatcher.InvokeAsync(() =>
        {
            txtStatusDiagnosticoMusica.Text = "Áudio A/B concluído · decisões até 5 min";
        });
    }

    #endregion

    #region Métodos do Diagnóstico de Reconhecimento

    /// <summary>
    /// Logs one recognized transcript with its latency and, when a match result is given, its song,
    /// line and score fields. With no result those fields stay null. A missing session is handled
    /// the same way as passing the decision time limit: the limit message is posted and nothing is
    /// recorded. This check does not look at EstaAtiva.
    /// </summary>
    private void RegistrarReconhecimentoDiagnosticoMusica(
        string texto,
        TimeSpan latencia,
        ResultadoMusica? resultado = null,
        string? fonteAudioEfetiva = null)
    {
        SessaoDiagnosticoMusica? sessao;
        TimeSpan agora;
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            agora = sessao?.TempoDecorrido ?? TimeSpan.Zero;
        }

        if (sessao == null || agora >= DuracaoDiagnosticoDecisoesMusica)
        {
            InformarLimiteDecisoesDiagnosticoMusica();
            return;
        }

        // An explicit source from the caller wins. Otherwise the default depends on which pipeline
        // the session uses.
        string fonte = fonteAudioEfetiva ?? (
            UsarPipelineContinuoMusica
                ? "mix-normalizado-continuo"
                : fonteWhisperMusicaSessao);
        // The raw text is sent together with its MusicaMatcher.Normalizar form, so the log shows
        // the exact string the matcher compared.
        sessao.TentarRegistrarReconhecimento(
            NomeMotorReconhecimentoMusica,
            fonte,
            texto,
            latencia,
            agora,
            null,
            MusicaMatcher.Normalizar(texto),
            resultado?.IndiceMusica,
            resultado?.IndiceSlide,
            resultado?.ScoreLexical,
            resultado?.Margem,
            resultado?.ScoreLexical,
            resultado?.Confianca,
            resultado?.AjusteSequencial,
            LimiarCorrespondenciaMusicaSessao);
    }

    /// <summary>
    /// Logs what the tracker decided for one Whisper segment, with the song, line and page
    /// positions before and after. A missing decision is recorded as SemCorrespondencia with zero
    /// confirmations and a fixed reason. A missing match result leaves the candidate fields null.
    /// The observation id is attached only when it is positive.
    /// </summary>
    private void RegistrarDecisaoWhisperDiagnosticoMusica(
        string texto,
        ResultadoMusica? resultado,
        DecisaoRastreamentoMusica? decisao,
        long idObservacao,
        bool usouRecuperacao,
        int indiceMusicaAntes,
        int indiceSlideAntes,
        int indicePaginaAntes,
        int indiceMusicaDepois,
        int indiceSlideDepois,
        int indicePaginaDepois,
        bool atualizouPosicao,
        bool atualizouPagina,
        bool agendouEnvioHolyrics)
    {
        // Stops here when there is no active session or the decision window has ended. In that
        // case the helper has already posted the limit message if needed.
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "decisao-whisper-musica",
            instante,
            idObservacao > 0 ? idObservacao : null,
            new Dictionary<string, string>
            {
                ["pipeline"] = "frases-vad",
                ["segmentoVocalCompleto"] = "True",
                ["textoAsr"] = texto,
                ["estado"] = decisao?.Estado.ToString() ?? EstadoRastreamentoMusica.SemCorrespondencia.ToString(),
                ["motivo"] = decisao?.Motivo ?? "nenhuma decisão temporal disponível",
                ["confirmacoes"] = (decisao?.Confirmacoes ?? 0).ToString(CultureInfo.InvariantCulture),
                ["confirmacoesNecessarias"] = (decisao?.ConfirmacoesNecessarias ?? 0).ToString(CultureInfo.InvariantCulture),
                ["confirmacaoUnicaPorSegmento"] = (decisao?.ConfirmacaoUnicaPorSegmento ?? false).ToString(),
                ["cadeiaDeSegmentos"] = (decisao?.CadeiaDeSegmentos ?? false).ToString(),
                ["usouRecuperacao"] = usouRecuperacao.ToString(),
                ["indiceMusicaCandidata"] = resultado?.IndiceMusica.ToString(CultureInfo.InvariantCulture),
                ["indiceLinhaCandidata"] = resultado?.IndiceSlide.ToString(CultureInfo.InvariantCulture),
                ["indiceInicioJanela"] = resultado?.IndiceInicioJanela.ToString(CultureInfo.InvariantCulture),
                ["indiceFimJanela"] = resultado?.IndiceSlideFim.ToString(CultureInfo.InvariantCulture),
                ["scoreLexical"] = resultado?.ScoreLexical.ToString("0.000000", CultureInfo.InvariantCulture),
                ["margem"] = resultado?.Margem.ToString("0.000000", CultureInfo.InvariantCulture),
                ["similaridadeOrdem"] = resultado?.SimilaridadeOrdem.ToString("0.000000", CultureInfo.InvariantCulture),
                ["pesoInformativoCorrespondente"] = resultado?.PesoInformativoCorrespondente.ToString("0.000000", CultureInfo.InvariantCulture),
                ["candidatoRepetido"] = (resultado?.MelhorCandidato?.EhRepeticao == true).ToString(),
                ["indiceMusicaAntes"] = indiceMusicaAntes.ToString(CultureInfo.InvariantCulture),
                ["indiceLinhaAntes"] = indiceSlideAntes.ToString(CultureInfo.InvariantCulture),
                ["indicePaginaAntes"] = indicePaginaAntes.ToString(CultureInfo.InvariantCulture),
                ["indiceMusicaDepois"] = indiceMusicaDepois.ToString(CultureInfo.InvariantCulture),
                ["indiceLinhaDepois"] = indiceSlideDepois.ToString(CultureInfo.InvariantCulture),
                ["indicePaginaDepois"] = indicePaginaDepois.ToString(CultureInfo.InvariantCulture),
                ["atualizouPosicao"] = atualizouPosicao.ToString(),
                ["atualizouPagina"] = atualizouPagina.ToString(),
                ["holyricsAtivo"] = holyricsAtivo.ToString(),
                ["agendouEnvioHolyrics"] = agendouEnvioHolyrics.ToString()
            });
    }

    /// <summary>
    /// Logs one anticipation attempt, where the page may be moved ahead of the singing. The version
    /// is used as the event id only when it is positive. Optional scores stay null when the caller
    /// does not supply them.
    /// </summary>
    private void RegistrarAntecipacaoWhisperDiagnosticoMusica(
        string estado,
        string motivo,
        MusicaItem? musica,
        long versao,
        long geracaoAudioEsperada,
        int indiceLinhaGatilho,
        int indicePaginaAntes,
        int indicePaginaDepois,
        bool atualizouPagina,
        bool agendouEnvioHolyrics,
        double? scoreLexical = null,
        double? margem = null,
        bool? evidenciaConflitanteForte = null)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "antecipacao-whisper-musica",
            instante,
            versao > 0 ? versao : null,
            new Dictionary<string, string>
            {
                ["pipeline"] = "frases-vad",
                ["estado"] = estado,
                ["motivo"] = motivo,
                ["musica"] = musica?.Titulo,
                ["versaoAntecipacao"] = versao.ToString(CultureInfo.InvariantCulture),
                ["geracaoAudioEsperada"] = geracaoAudioEsperada.ToString(CultureInfo.InvariantCulture),
                ["geracaoAudioAtual"] = Interlocked.Read(ref geracaoAudioMusica).ToString(CultureInfo.InvariantCulture),
                ["indiceLinhaGatilho"] = indiceLinhaGatilho.ToString(CultureInfo.InvariantCulture),
                ["indicePaginaAntes"] = indicePaginaAntes.ToString(CultureInfo.InvariantCulture),
                ["indicePaginaDepois"] = indicePaginaDepois.ToString(CultureInfo.InvariantCulture),
                ["scoreLexical"] = scoreLexical?.ToString("0.000000", CultureInfo.InvariantCulture),
                ["margem"] = margem?.ToString("0.000000", CultureInfo.InvariantCulture),
                ["evidenciaConflitanteForte"] = evidenciaConflitanteForte?.ToString(),
                ["atualizouPagina"] = atualizouPagina.ToString(),
                ["holyricsAtivo"] = holyricsAtivo.ToString(),
                ["agendouEnvioHolyrics"] = agendouEnvioHolyrics.ToString()
            });
    }

    /// <summary>
    /// Posts the "audio finished" status at most once per flag. The flag is checked and set under
    /// the lock, and the UI update is queued after the lock is released.
    /// </summary>
    private void InformarLimiteAudioDiagnosticoMusica()
    {
        lock (lockDiagnosticoMusica)
        {
            if (limiteAudioDiagnosticoMusicaInformado)
                return;
            limiteAudioDiagnosticoMusicaInformado = true;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            txtStatusDiagnosticoMusica.Text = "Áudio A/B concluído · decisões até 5 min";
        });
    }

    /// <summary>
    /// Same once-only pattern for the end of the decision window, using its own flag, so the audio
    /// and decision messages are each shown at most once.
    /// </summary>
    private void InformarLimiteDecisoesDiagnosticoMusica()
    {
        lock (lockDiagnosticoMusica)
        {
            if (limiteDecisoesDiagnosticoMusicaInformado)
                return;
            limiteDecisoesDiagnosticoMusicaInformado = true;
        }

        _ = Dispatcher.InvokeAsync(() =>
            txtStatusDiagnosticoMusica.Text = "Diagnóstico de 5 min concluído; salva ao parar");
    }

    /// <summary>
    /// Shared guard for the event recorders. It returns true only when a session exists, is active,
    /// and has run for less than DuracaoDiagnosticoDecisoesMusica. At or past that limit it posts
    /// the limit message once and returns false. When it returns true, sessao is non-null.
    /// </summary>
    private bool TentarObterInstanteEventoDiagnosticoMusica(
        out SessaoDiagnosticoMusica? sessao,
        out TimeSpan instante)
    {
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            instante = sessao?.TempoDecorrido ?? TimeSpan.Zero;
        }

        if (sessao == null || !sessao.EstaAtiva)
            return false;
        if (instante < DuracaoDiagnosticoDecisoesMusica)
            return true;

        InformarLimiteDecisoesDiagnosticoMusica();
        return false;
    }

    /// <summary>
    /// Logs each pause-tracker decision under the interval id. Like the recognition recorder, it
    /// treats a missing session the same as an ended decision window and does not check EstaAtiva.
    /// </summary>
    private void RegistrarDecisaoPausasDiagnosticoMusica(DecisaoRastreadorPausasMusica decisao, long idIntervalo)
    {
        SessaoDiagnosticoMusica? sessao;
        TimeSpan agora;
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            agora = sessao?.TempoDecorrido ?? TimeSpan.Zero;
        }

        if (sessao == null || agora >= DuracaoDiagnosticoDecisoesMusica)
        {
            InformarLimiteDecisoesDiagnosticoMusica();
            return;
        }

        sessao.TentarRegistrarEvento(
            "decisao-pausas",
            agora,
            idIntervalo,
            new Dictionary<string, string>
            {
                ["estado"] = decisao.Estado.ToString(),
                ["inicioVocalConfirmado"] = decisao.InicioVocalConfirmado.ToString(),
                ["fimVocalConfirmado"] = decisao.FimVocalConfirmado.ToString(),
                ["intervaloCurtoDescartado"] = decisao.IntervaloCurtoDescartado.ToString(),
                ["intervaloExtraDescartado"] = decisao.IntervaloExtraDescartado.ToString(),
                ["deveAvancarTela"] = decisao.DeveAvancarTela.ToString(),
                ["frasesConcluidasNaTela"] = decisao.FrasesConcluidasNaTela.ToString(CultureInfo.InvariantCulture),
                ["linhasPorTela"] = decisao.LinhasPorTela.ToString(CultureInfo.InvariantCulture),
                ["avancoArmado"] = decisao.AvancoArmado.ToString(),
                ["quantidadeLinhasAvanco"] = decisao.QuantidadeLinhasAvanco.ToString(CultureInfo.InvariantCulture),
                ["aguardandoClassificacao"] = decisao.AguardandoClassificacaoParaAvanco.ToString(),
                ["intervaloMarcadoComoExtra"] = decisao.IntervaloAtualMarcadoComoExtra.ToString()
            });
    }

    /// <summary>
    /// Throws away the buffered pause audio and its format, then logs a discontinuity. The event is
    /// stamped with instanteDecisaoPausasDiagnosticoMusica rather than the session's current
    /// elapsed time. There is no active-session or time-limit check; the null-conditional call only
    /// skips the log when no session exists.
    /// </summary>
    private void ResetarBufferDiagnosticoPausasMusica(string motivo)
    {
        SessaoDiagnosticoMusica? sessao;
        TimeSpan instante;
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            instante = instanteDecisaoPausasDiagnosticoMusica;
            // SetLength(0) together with Position = 0 empties the stream but keeps it for reuse.
            // Clearing the format means the flush step ignores the buffer until a new format is
            // set.
            bufferDiagnosticoPausasMusica.SetLength(0);
            bufferDiagnosticoPausasMusica.Position = 0;
            formatoDiagnosticoPausasMusica = null;
        }

        sessao?.TentarRegistrarEvento(
            "descontinuidade-pausas",
            instante,
            null,
            new Dictionary<string, string> { ["motivo"] = motivo });
    }

    /// <summary>
    /// Logs how one vocal interval was classified against the expected lyrics, with the ASR
    /// probability and the overlap measures, keyed by interval id and attempt number.
    /// </summary>
    private void RegistrarClassificacaoPausasDiagnosticoMusica(
        long idIntervalo,
        int tentativa,
        string texto,
        double probabilidadeAsr,
        ResultadoClassificacaoIntervaloVocalMusica classificacao,
        string origem)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "classificacao-fala-extra",
            instante,
            idIntervalo,
            new Dictionary<string, string>
            {
                ["tentativa"] = tentativa.ToString(CultureInfo.InvariantCulture),
                ["origem"] = origem,
                ["texto"] = texto,
                ["probabilidadeAsr"] = probabilidadeAsr.ToString("0.000000", CultureInfo.InvariantCulture),
                ["classificacao"] = classificacao.Classificacao.ToString(),
                ["similaridade"] = classificacao.Similaridade.ToString("0.000000", CultureInfo.InvariantCulture),
                ["f1"] = classificacao.F1.ToString("0.000000", CultureInfo.InvariantCulture),
                ["jaccard"] = classificacao.Jaccard.ToString("0.000000", CultureInfo.InvariantCulture),
                ["similaridadeOrdem"] = classificacao.SimilaridadeOrdem.ToString("0.000000", CultureInfo.InvariantCulture)
            });
    }

    /// <summary>
    /// Records only metadata about a recognizer window, not the audio itself. The audio is kept in
    /// the separator's A/B windows, as the observation text says.
    /// </summary>
    private void RegistrarEventoJanelaReconhecedorDiagnosticoMusica(
        byte[] audio,
        WaveFormat formato)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "janela-reconhecedor",
            instante,
            null,
            new Dictionary<string, string>
            {
                ["motor"] = NomeMotorReconhecimentoMusica,
                ["fonte"] = "mix-original",
                ["duracaoMs"] = (audio.Length * 1000d / formato.AverageBytesPerSecond)
                    .ToString("0.###", CultureInfo.InvariantCulture),
                ["bytes"] = audio.Length.ToString(CultureInfo.InvariantCulture),
                ["observacao"] = "A/B de áudio salvo nas janelas do separador " +
                                 ObterNomeModeloSeparacaoVocal(modeloSeparacaoVocalMusicaSessao)
            });
    }

    /// <summary>
    /// Logs a state change in sending a lyric block to Holyrics, with the send version as the event
    /// id. A null block leaves the song and range fields null.
    /// </summary>
    private void RegistrarEnvioHolyricsDiagnosticoMusica(
        string estado,
        ChaveBlocoLetraMusica? bloco,
        long versao,
        string? detalhe = null)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "envio-holyrics-musica",
            instante,
            versao,
            new Dictionary<string, string>
            {
                ["estado"] = estado,
                ["musica"] = bloco?.Musica.Titulo,
                ["indiceInicio"] = bloco?.IndiceInicio.ToString(CultureInfo.InvariantCulture),
                ["quantidadeLinhas"] = bloco?.QuantidadeLinhas.ToString(CultureInfo.InvariantCulture),
                ["detalhe"] = detalhe
            });
    }

    /// <summary>
    /// Uses the same event name as the send log, with the fixed state "suprimido-antes-agendar".
    /// The id is the expected audio generation, not a send version. The current generation and the
    /// stop/close flags are captured so the log shows why the request was dropped.
    /// </summary>
    private void RegistrarPedidoHolyricsSuprimidoDiagnosticoMusica(
        ChaveBlocoLetraMusica? bloco,
        long geracaoAudioEsperada,
        string motivo)
    {
        if (!TentarObterInstanteEventoDiagnosticoMusica(out var sessao, out var instante))
            return;

        sessao.TentarRegistrarEvento(
            "envio-holyrics-musica",
            instante,
            geracaoAudioEsperada,
            new Dictionary<string, string>
            {
                ["estado"] = "suprimido-antes-agendar",
                ["musica"] = bloco?.Musica.Titulo,
                ["indiceInicio"] = bloco?.IndiceInicio.ToString(CultureInfo.InvariantCulture),
                ["quantidadeLinhas"] = bloco?.QuantidadeLinhas.ToString(CultureInfo.InvariantCulture),
                ["detalhe"] = motivo,
                ["geracaoAudioEsperada"] = geracaoAudioEsperada.ToString(CultureInfo.InvariantCulture),
                ["geracaoAudioAtual"] = Interlocked.Read(ref geracaoAudioMusica).ToString(CultureInfo.InvariantCulture),
                ["holyricsAtivo"] = holyricsAtivo.ToString(),
                ["paradaCapturaEmAndamento"] = paradaCapturaEmAndamento.ToString(),
                ["fechamentoEmAndamento"] = fechamentoEmAndamento.ToString()
            });
    }

    /// <summary>
    /// Closes the session in a fixed order. First the pending pause audio is flushed, then the
    /// session is detached under the lock, and then it is saved asynchronously. Any exception from
    /// saving is shown in the status text instead of being thrown.
    /// </summary>
    private async Task FinalizarDiagnosticoMusicaAsync()
    {
        // This must run before the session is detached, because the flush only records audio while
        // sessaoDiagnosticoMusica is still set and active.
        FlushBufferDiagnosticoPausasMusica();
        SessaoDiagnosticoMusica? sessao;
        lock (lockDiagnosticoMusica)
        {
            sessao = sessaoDiagnosticoMusica;
            // Once this is null, every recorder above sees no session and returns, so nothing
            // reaches a session that is being saved.
            sessaoDiagnosticoMusica = null;
            bufferDiagnosticoPausasMusica.SetLength(0);
            bufferDiagnosticoPausasMusica.Position = 0;
            formatoDiagnosticoPausasMusica = null;
            instanteDecisaoPausasDiagnosticoMusica = TimeSpan.Zero;
        }

        // Nothing was running, so there is nothing to save or report.
        if (sessao == null)
            return;

        try
        {
            ResultadoSessaoDiagnosticoMusica resultado = await sessao.FinalizarAsync();
            // The directory is kept whatever the value of Sucesso, so the open-folder button can
            // go to this session's folder.
            ultimoDiretorioDiagnosticoMusica = resultado.DiretorioSessao;
            // Awaited here so the status is updated before the method completes.
            await Dispatcher.InvokeAsync(() =>
            {
                txtStatusDiagnosticoMusica.Text = resultado.Sucesso
                    ? $"Replay salvo: {resultado.JanelasGravadas} janela(s) A/B"
                    : "Falha ao salvar: " + (resultado.Erro ?? "erro desconhecido");
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
                txtStatusDiagnosticoMusica.Text = "Falha ao salvar: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes whatever pause audio is buffered and records it as one final window. The buffer and
    /// format are always cleared, even when nothing qualified. Audio is copied only when the
    /// session is active, the buffer is non-empty and its format is known.
    /// </summary>
    private void FlushBufferDiagnosticoPausasMusica()
    {
        byte[]? audio = null;
        WaveFormat? formato = null;
        lock (lockDiagnosticoMusica)
        {
            if (sessaoDiagnosticoMusica?.EstaAtiva == true &&
                bufferDiagnosticoPausasMusica.Length > 0 &&
                formatoDiagnosticoPausasMusica != null)
            {
                audio = bufferDiagnosticoPausasMusica.ToArray();
                formato = formatoDiagnosticoPausasMusica;
            }

            bufferDiagnosticoPausasMusica.SetLength(0);
            bufferDiagnosticoPausasMusica.Position = 0;
            formatoDiagnosticoPausasMusica = null;
        }

        // The window is recorded after the lock is released; RegistrarJanelaDiagnosticoMusica
        // takes lockDiagnosticoMusica itself.
        if (audio != null && audio.Length > 0 && formato != null)
        {
            // The same array is passed as both mix and vocal, marked as not isolated, with no
            // recognizer audio and no seconds dropped. The "pausas-mix-final" tag sets it apart
            // from ordinary pause windows.
            RegistrarJanelaDiagnosticoMusica(
                audio,
                audio,
                null,
                formato,
                false,
                null,
                0,
                new Dictionary<string, string> { ["fluxo"] = "pausas-mix-final" });
        }
    }

    /// <summary>
    /// Opens the last saved session folder if its path is non-empty and the folder still exists.
    /// Otherwise it opens the base diagnostics folder.
    /// </summary>
    private void BtnAbrirDiagnosticosMusica_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string diretorio = ultimoDiretorioDiagnosticoMusica is { Length: > 0 } ultimoDiretorio &&
            Directory.Exists(ultimoDiretorio)
                ? ultimoDiretorio
                : DiretorioBaseDiagnosticosMusica;
        // Creates the folder if it does not exist yet, so the shell has something to open.
        Directory.CreateDirectory(diretorio);

        try
        {
            // With UseShellExecute, a folder path is opened by the operating system's file browser
            // rather than run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = diretorio,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Não foi possível abrir a pasta: " + ex.Message,
                "Diagnóstico musical",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    #endregion

    #region Métodos da Fila de Música

    /// <summary>
    /// Starts the phrase queue and its background consumer. While a previous consumer task is still
    /// running, the call does nothing, so calling it twice is harmless.
    /// </summary>
    private void IniciarFilaFrasesMusica()
    {
        lock (lockFilaFrasesMusica)
        {
            if (tarefaFilaFrasesMusica != null && !tarefaFilaFrasesMusica.IsCompleted)
                return;

            // Reached only when there is no consumer task or it has finished, so the old token
            // source can be disposed before it is replaced.
            cancelamentoFilaFrasesMusica?.Dispose();
            // Bounded with FullMode.Wait, so when CapacidadeFilaFrasesMusica items are waiting,
            // writers wait instead of dropping phrases. Several readers and writers are allowed.
            var opcoes = new BoundedChannelOptions(CapacidadeFilaFrasesMusica)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            };
            filaFrasesMusica = Channel.CreateBounded<FraseMusicaPendente>(opcoes);
            cancelamentoFilaFrasesMusica = new CancellationTokenSource();
            // A new queue starts open for writing, with its pending and dropped counters back at
            // zero.
            filaFrasesMusicaAceitando = true;
            frasesMusicaPendentes = 0;
            frasesMusicaDescartadas = 0;
            // The consumer runs on the thread pool with this channel's reader and the new
            // cancellation token.
            tarefaFilaFrasesMusica = Task.Run(() => ProcessarFilaFrasesMusicaAsync(filaFrasesMusica.Reader, cancelamentoFilaFrasesMusica.Token));
        }
    }

    #endregion
}
