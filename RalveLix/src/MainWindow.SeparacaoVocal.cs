/*
 * Takes one audio window for music transcription, converts it to 16-bit stereo 44.1 kHz PCM, and
 * then either skips vocal separation and passes the mix on, or runs the vocal separator on a
 * background task. After separation it grades the vocal stem and routes either the stem or the mix
 * to the continuous accompaniment path or to block processing. The shared fields
 * separacaoVocalEmFallback, pipelineSeparacaoVocalAtivo and separacaoVocalValidadaParaQwen, along
 * with the generation counter geracaoAudioMusica, decide whether a finished result is still
 * wanted. Every completed path writes a diagnostic entry through RegistrarJanelaDiagnosticoMusica,
 * and any failure other than requested cancellation switches the session to fallback.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RalveLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once per window. The awaits let other windows change the shared flags in the
        /// meantime, so those flags are checked again after separation and again under the lock.
        /// </summary>
        private async Task ProcessarJanelaSeparacaoVocalAsync(JanelaSeparacaoVocal janela, CancellationToken token)
        {
            // Every later buffer is measured against audioPcm, so formatoPadrao must describe this
            // same target format: 44100 Hz, 16 bits, 2 channels, which gives a BlockAlign of 4
            // bytes.
            byte[] audioPcm = ConverterParaPcm16Estereo44100(janela.AudioMix, janela.Formato);
            var formatoPadrao = new WaveFormat(44100, 16, 2);

            // Bypass path. It is taken when fallback is already active or when the window forces
            // the original mix, which the diagnostics record as janelaFinalCurta. The separator is
            // never called here.
            if (separacaoVocalEmFallback || janela.ForcarMixOriginal)
            {
                ResultadoCondicionamentoAudioMusica? condicionamento = null;
                byte[] audioWhisper = audioPcm;
                // Gain conditioning applies only in block mode. The continuous pipeline and the
                // pause mode both receive the raw PCM.
                if (!UsarPipelineContinuoMusica && !UsarModoPausasMusica)
                {
                    condicionamento = CondicionarEntradaParaWhisper(audioPcm, formatoPadrao);
                    audioWhisper = condicionamento.Audio;
                }

                // The mix fills both the original and the vocal argument, and the separation flag
                // is false with no real-time factor, so the diagnostics show that no stem existed.
                RegistrarJanelaDiagnosticoMusica(
                    audioPcm,
                    audioPcm,
                    audioWhisper,
                    formatoPadrao,
                    false,
                    null,
                    janela.SegundosDescartarNoInicio,
                    new Dictionary<string, string>
                    {
                        ["separador"] = "bypass-mix",
                        ["janelaFinalCurta"] = janela.ForcarMixOriginal.ToString(),
                        ["entradaCondicionada"] = (condicionamento != null).ToString(),
                        ["ganhoEntradaDb"] = condicionamento?.Metricas.GanhoFinalDb.ToString("0.###", CultureInfo.InvariantCulture)
                    });

                // In continuous mode the bypass only records diagnostics and enqueues nothing from
                // this window.
                if (!UsarPipelineContinuoMusica)
                {
                    await ProcessarAudioSeparadoEmBlocosAsync(audioPcm, audioWhisper, formatoPadrao, janela.SegundosDescartarNoInicio, false, token).ConfigureAwait(false);
                }
                return;
            }

            try
            {
                // A missing separator throws here, and the generic catch below turns it into
                // fallback.
                var separador = separadorVocal ?? throw new InvalidOperationException("O separador vocal não foi inicializado.");
                // Levels the mix toward -28 dBFS RMS. Gain is held between -12 and +30 dB, starts
                // at 0 dB, moves at 180 dB per second in either direction, and is limited at -3
                // dBFS, so the separator gets a steady input level whatever the source loudness.
                var condicionador = new CondicionadorAudioMusica(formatoPadrao, new OpcoesCondicionadorAudioMusica
                {
                    RmsAlvoDbFs = -28d,
                    LimiarSilencioDbFs = -82d,
                    GanhoMinimoDb = -12d,
                    GanhoMaximoDb = 30d,
                    GanhoInicialDb = 0d,
                    VelocidadeAumentoGanhoDbPorSegundo = 180d,
                    VelocidadeReducaoGanhoDbPorSegundo = 180d,
                    TetoLimitadorDbFs = -3d
                });
                var entradaSeparador = condicionador.Processar(audioPcm);

                var pendente = new SeparacaoVocalPendente { formatoPadrao = formatoPadrao, separador = separador, entradaSeparador = entradaSeparador };
                // Separation runs on the thread pool. The token only stops the task from starting;
                // once running, ExecutarSeparacao finishes, and cancellation is seen afterwards.
                ResultadoSeparacaoVocal resultado = await Task.Run(pendente.ExecutarSeparacao, token).ConfigureAwait(false);

                // The performance tracker sees every finished separation, including ones that the
                // checks below then discard, so the count of consecutive slow measurements keeps
                // growing across dropped windows.
                var desempenho = avaliadorDesempenhoSeparacaoVocal.Observar(resultado.FatorTempoReal);
                token.ThrowIfCancellationRequested();

                // A generation mismatch means the continuous stream restarted while this window
                // was being separated, so the result is stale and is dropped without diagnostics.
                if (UsarPipelineContinuoMusica && janela.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                {
                    return;
                }
                // Another window may have turned fallback on, or the pipeline may have been turned
                // off, during the await.
                if (separacaoVocalEmFallback || !pipelineSeparacaoVocalAtivo)
                {
                    return;
                }

                byte[] audioVocal = ConverterParaPcm16Estereo44100(resultado.AudioVocal, resultado.Formato);
                // The separator's output format can differ from the mix. It is converted and then
                // brought to audioPcm.Length with the 4-byte block alignment, so stem and mix line
                // up byte for byte in later processing.
                audioVocal = AjustarComprimentoAudio(audioVocal, audioPcm.Length, formatoPadrao.BlockAlign);

                var quaseSilencio = PoliticaQuaseSilencioQwenMusica.Avaliar(audioVocal, formatoPadrao);
                double? rmsMixCondicionado = entradaSeparador.Metricas.RmsSaidaDbFs;
                // Whether the stem counts as voice combines near-silence analysis, conversion
                // metrics and the RMS of the conditioned mix that was fed to the separator.
                var qualidadeStem = PoliticaQualidadeStemVocalMusica.Avaliar(quaseSilencio, resultado.MetricasConversao, rmsMixCondicionado);
                bool stemAceitoComoVoz = qualidadeStem.TemEvidenciaUtil;

                ResultadoCondicionamentoAudioMusica? condicionamentoWhisper = null;
                // && binds tighter than ||, so the mix is used in pause mode, or in block mode
                // when the session source is "MixOriginal". The continuous mode without pauses
                // always uses the stem.
                bool usarMixParaWhisper = UsarModoPausasMusica || !UsarPipelineContinuoMusica && fonteWhisperMusicaSessao == "MixOriginal";
                byte[] audioWhisper = usarMixParaWhisper ? audioPcm : audioVocal;
                if (!UsarPipelineContinuoMusica && !UsarModoPausasMusica)
                {
                    condicionamentoWhisper = CondicionarEntradaParaWhisper(audioWhisper, formatoPadrao);
                    audioWhisper = condicionamentoWhisper.Audio;
                }

                // The null-conditional formatting below stores null for any metric the separator
                // or the policies did not produce.
                RegistrarJanelaDiagnosticoMusica(
                    audioPcm,
                    audioVocal,
                    audioWhisper,
                    formatoPadrao,
                    true,
                    resultado.FatorTempoReal,
                    janela.SegundosDescartarNoInicio,
                    new Dictionary<string, string>
                    {
                        ["separador"] = ObterNomeModeloSeparacaoVocal(resultado.Modelo),
                        ["modeloSeparacao"] = resultado.Modelo.ToString(),
                        ["providerSeparacao"] = separador.ProviderEfetivo,
                        ["diagnosticoAceleracaoSeparacao"] = separador.DiagnosticoAceleracao.Mensagem,
                        ["gpuSeparacao"] = separador.DiagnosticoAceleracao.NomeGpu,
                        ["fallback"] = "false",
                        ["separacaoLenta"] = desempenho.MedicaoLenta.ToString(),
                        ["medicoesLentasConsecutivas"] = desempenho.MedicoesLentasConsecutivas.ToString(CultureInfo.InvariantCulture),
                        ["medicoesLentasParaFallback"] = desempenho.MedicoesNecessariasParaFallback.ToString(CultureInfo.InvariantCulture),
                        ["stemAceitoComoVoz"] = stemAceitoComoVoz.ToString(),
                        ["conversaoStemValida"] = qualidadeStem.ConversaoValida.ToString(),
                        ["energiaStemUtil"] = qualidadeStem.EnergiaRelativaUtil.ToString(),
                        ["motivoQualidadeStem"] = qualidadeStem.Motivo,
                        ["rmsMixCondicionadoDbFs"] = rmsMixCondicionado?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["limiarRmsUtilStemDbFs"] = PoliticaQualidadeStemVocalMusica.LimiarRmsUtilDbFs.ToString("0.###", CultureInfo.InvariantCulture),
                        ["diferencaMaximaStemAbaixoMixDb"] = PoliticaQualidadeStemVocalMusica.DiferencaMaximaAbaixoMixDb.ToString("0.###", CultureInfo.InvariantCulture),
                        ["stemPicoIsolado"] = quaseSilencio.PicoIsolado.ToString(),
                        ["stemRmsDbFs"] = quaseSilencio.RmsDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["stemPicoDbFs"] = quaseSilencio.PicoDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["stemFatorCristaDb"] = quaseSilencio.FatorCristaDb?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["stemQuadrosAtivos"] = quaseSilencio.ProporcaoQuadrosAtivos.ToString("0.000", CultureInfo.InvariantCulture),
                        ["picoStemAntesDbFs"] = resultado.MetricasConversao?.PicoAntesDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["picoRobustoStemAntesDbFs"] = resultado.MetricasConversao?.PicoRobustoAntesDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["picoStemDepoisDbFs"] = resultado.MetricasConversao?.PicoDepoisDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["rmsStemAntesDbFs"] = resultado.MetricasConversao?.RmsAntesDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["rmsStemDepoisDbFs"] = resultado.MetricasConversao?.RmsDepoisDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["ganhoHeadroomStemDb"] = resultado.MetricasConversao?.GanhoHeadroomDb.ToString("0.###", CultureInfo.InvariantCulture),
                        ["amostrasNaoFinitasStem"] = resultado.MetricasConversao?.AmostrasNaoFinitas.ToString(CultureInfo.InvariantCulture),
                        ["proporcaoStemAcimaPcm"] = resultado.MetricasConversao?.ProporcaoAmostrasQueExcediamPcm.ToString("0.000000", CultureInfo.InvariantCulture),
                        ["proporcaoStemLimitadaSuavemente"] = resultado.MetricasConversao?.ProporcaoAmostrasLimitadasSuavemente.ToString("0.000000", CultureInfo.InvariantCulture),
                        ["fatorCristaStemAntesDb"] = resultado.MetricasConversao?.FatorCristaAntesDb?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["rmsAntesSeparadorDbFs"] = entradaSeparador.Metricas.RmsEntradaDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                        ["ganhoAntesSeparadorDb"] = entradaSeparador.Metricas.GanhoFinalDb.ToString("0.###", CultureInfo.InvariantCulture),
                        ["fonteWhisperEfetiva"] = fonteWhisperMusicaSessao,
                        ["entradaCondicionada"] = (condicionamentoWhisper != null).ToString(),
                        ["ganhoEntradaDb"] = condicionamentoWhisper?.Metricas.GanhoFinalDb.ToString("0.###", CultureInfo.InvariantCulture)
                    });

                if (UsarPipelineContinuoMusica)
                {
                    // In continuous mode a fallback decision ends the window after logging, and
                    // its stem is not enqueued.
                    if (desempenho.DeveAtivarFallback)
                    {
                        AtivarFallbackSeparacaoVocal($"separação lenta ({resultado.FatorTempoReal:0.00}x); retomando pelo mix atual");
                        return;
                    }

                    // A single slow measurement only warns. Fallback waits for the tracker's count
                    // of consecutive slow windows.
                    if (desempenho.MedicaoLenta)
                    {
                        await MostrarStatusSeparacaoVocalAsync(
                            $"{ObterNomeModeloSeparacaoVocal(resultado.Modelo)} aquecendo ({resultado.FatorTempoReal:0.00}x) - confirmando velocidade na proxima janela").ConfigureAwait(false);
                    }

                    // Until some stem has been accepted, windows without usable voice only update
                    // the status and feed nothing downstream.
                    if (!separacaoVocalValidadaParaQwen && !stemAceitoComoVoz)
                    {
                        await MostrarStatusSeparacaoVocalAsync(
                            ObterNomeModeloSeparacaoVocal(resultado.Modelo) + " ativo - aguardando voz util no stem").ConfigureAwait(false);
                        return;
                    }

                    bool primeiraValidacao = false;
                    long geracao = janela.GeracaoAudio;
                    // The flags are checked again under the lock because the status awaits above
                    // give up control. Only the window that sets separacaoVocalValidadaParaQwen
                    // from false to true gets primeiraValidacao.
                    lock (lockSeparacaoVocal)
                    {
                        if (separacaoVocalEmFallback || !pipelineSeparacaoVocalAtivo || janela.GeracaoAudio != Interlocked.Read(ref geracaoAudioMusica))
                        {
                            return;
                        }
                        if (!separacaoVocalValidadaParaQwen)
                        {
                            separacaoVocalValidadaParaQwen = true;
                            primeiraValidacao = true;
                        }
                    }

                    // How much of the start is discarded depends on whether this is the first
                    // validated window.
                    double segundosDescartar = PoliticaContinuidadeStemVocalMusica.ObterSegundosDescartarNoInicio(primeiraValidacao, janela.SegundosDescartarNoInicio);
                    // In this branch audioWhisper is the stem unless pause mode is on.
                    byte[] blocoAcompanhamento = RemoverInicioAudio(audioWhisper, formatoPadrao, segundosDescartar);
                    if (!stemAceitoComoVoz)
                    {
                        // After validation a rejected stem still produces a block, zeroed to
                        // silence, so the continuous timeline keeps advancing without feeding
                        // noise.
                        Array.Clear(blocoAcompanhamento);
                    }

                    // geracao was captured before the lock and is the same value that was just
                    // checked against geracaoAudioMusica.
                    AdicionarBlocoAcompanhamentoContinuoMusica(blocoAcompanhamento, formatoPadrao, geracao, true, resultado.Modelo);

                    if (primeiraValidacao)
                    {
                        await MostrarStatusSeparacaoVocalAsync("Vocal validado - acompanhamento pelo stem").ConfigureAwait(false);
                        return;
                    }

                    await MostrarStatusSeparacaoVocalAsync(
                        $"{ObterNomeModeloSeparacaoVocal(resultado.Modelo)} alimentando o Qwen - {resultado.FatorTempoReal:0.00}x - janela 6 s + processamento").ConfigureAwait(false);
                    return;
                }

                // Block mode: the stem and the Whisper input go to block processing, with the flag
                // marking the audio as separated.
                await ProcessarAudioSeparadoEmBlocosAsync(audioVocal, audioWhisper, formatoPadrao, janela.SegundosDescartarNoInicio, true, token).ConfigureAwait(false);

                // Example: conditioned vocal input with a gain of 6.5 dB gives "vocal +6.5 dB",
                // and a gain of exactly 0 gives "vocal 0 dB". Without conditioning, as in pause
                // mode, the text is "mix original".
                string descricaoEntrada = condicionamentoWhisper != null
                    ? $"{(usarMixParaWhisper ? "mix" : "vocal")} {condicionamentoWhisper.Metricas.GanhoFinalDb:+0.#;-0.#;0} dB"
                    : "mix original";

                await MostrarStatusSeparacaoVocalAsync($"Ativa - {descricaoEntrada} - {resultado.FatorTempoReal:0.00}x tempo real").ConfigureAwait(false);

                // In block mode a slow separator triggers fallback only after this window has been
                // processed, and never when the session source is "Vocal".
                if (fonteWhisperMusicaSessao != "Vocal" && desempenho.DeveAtivarFallback)
                {
                    AtivarFallbackSeparacaoVocal($"separação lenta ({resultado.FatorTempoReal:0.00}x); usando o mix original");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation requested through this token propagates. Any other
                // OperationCanceledException falls through to the fallback handler.
                throw;
            }
            catch (Exception ex)
            {
                // Any failure, including an uninitialized separator, puts the session in fallback,
                // so later windows take the bypass path at the top.
                AtivarFallbackSeparacaoVocal(ex.Message);

                ResultadoCondicionamentoAudioMusica? condicionamento = null;
                byte[] audioWhisper = audioPcm;
                if (!UsarPipelineContinuoMusica && !UsarModoPausasMusica)
                {
                    // Conditioning follows the same mode rule as the bypass path, so the
                    // diagnostics entry reports the gain that block mode would have applied.
                    condicionamento = CondicionarEntradaParaWhisper(audioPcm, formatoPadrao);
                    audioWhisper = condicionamento.Audio;
                }

                // The diagnostics record the exception message under "erro", with the mix standing
                // in for the stem.
                RegistrarJanelaDiagnosticoMusica(
                    audioPcm,
                    audioPcm,
                    audioWhisper,
                    formatoPadrao,
                    false,
                    null,
                    janela.SegundosDescartarNoInicio,
                    new Dictionary<string, string>
                    {
                        ["separador"] = "fallback-mix",
                        ["erro"] = ex.Message,
                        ["entradaCondicionada"] = (condicionamento != null).ToString(),
                        ["ganhoEntradaDb"] = condicionamento?.Metricas.GanhoFinalDb.ToString("0.###", CultureInfo.InvariantCulture)
                    });
            }
        }
    }
}
