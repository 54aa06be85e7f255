/*
 * Records each continuous-pipeline alignment decision into an active diagnostic session and arms
 * or cancels page anticipation on the Whisper path. Diagnostic registration reads the shared
 * session under lockDiagnosticoMusica and takes a sequence number there. It then builds a string
 * map of the window, filters, alignment and page decisions, logs it as an event and queues the
 * window audio while still inside the audio duration. Page anticipation checks UI state on the
 * dispatcher, then stores the pending block, audio generation and a bumped version under
 * lockAntecipacaoWhisperMusica before starting the delayed execution. Cancellation clears that
 * pending state and also bumps the version, so a plan armed earlier no longer holds the current
 * version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using Whisper.net;

namespace RalveLix
{
    /// <summary>
    /// Diagnostico do pipeline Qwen continuo e antecipacao de pagina do caminho Whisper.
    /// RegistrarJanelaAcompanhamentoContinuoDiagnosticoMusica monta e persiste o
    /// snapshot de cada decisao quando ha uma sessao de diagnostico ativa.
    /// CancelarAntecipacaoPaginaWhisperMusica e AvaliarAntecipacaoPaginaWhisperMusicaAsync
    /// sao auxiliares do caminho Whisper.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Writes one decision event per window and, while inside the audio limit, the window audio
        /// with the same detail map. Two separate limits apply: DuracaoDiagnosticoDecisoesMusica
        /// stops everything, DuracaoDiagnosticoAudioMusica stops only the audio. If the audio limit
        /// is the smaller one, windows between the two limits still log events but no audio.
        /// </summary>
        private void RegistrarJanelaAcompanhamentoContinuoDiagnosticoMusica(
            JanelaPendenteAcompanhamentoContinuo janela,
            string textoBruto,
            ResultadoFiltroIdiomaLetraMusica filtroIdioma,
            ResultadoEstabilizacaoLexicalMusica estabilizacaoLexical,
            ResultadoQuaseSilencioQwenMusica quaseSilencio,
            ResultadoAlinhamentoIncrementalMusica decisao,
            ResultadoAntecipacaoPaginaMusica decisaoPagina,
            PosicaoLetraAcompanhamentoContinuo? confirmada,
            PosicaoLetraAcompanhamentoContinuo? candidata,
            AvaliacaoCandidataPaginaContinuo avaliacaoCandidataPagina,
            TimeSpan esperaFila,
            TimeSpan processamento)
        {
            // These are declared outside the lock so the values read inside it stay usable after
            // the lock is released. The dictionary building and session writes then run without
            // holding the lock.
            SessaoDiagnosticoMusica? sessao;
            long sequenciaDiagnostico;
            TimeSpan tempoDecorrido;
            // Reading the session, checking the elapsed time and taking the sequence number happen
            // as one step. Two windows arriving together therefore get distinct, increasing
            // numbers, both judged against the same session.
            lock (lockDiagnosticoMusica)
            {
                sessao = sessaoDiagnosticoMusica;
                // With no session or an inactive one, nothing is recorded and the sequence counter
                // is left untouched.
                if (sessao == null || !sessao.EstaAtiva)
                    return;

                tempoDecorrido = sessao.TempoDecorrido;
                // Past the decision limit the method only reports the limit. It returns before
                // incrementing, so rejected windows consume no sequence numbers.
                if (tempoDecorrido >= DuracaoDiagnosticoDecisoesMusica)
                {
                    InformarLimiteDecisoesDiagnosticoMusica();
                    return;
                }

                // Pre-increment makes the stored counter and the number used for this window the
                // same value. It numbers only recorded decisions, unlike janela.Sequencia, which
                // counts every window the pipeline produced.
                sequenciaDiagnostico = ++sequenciaDiagnosticoMusica;
            }

            // Thresholds and the token limit are read from the near-silence and decoding constants,
            // so each snapshot carries the values it was judged against. Numbers use invariant
            // culture so logs parse the same under any system locale.
            Dictionary<string, string?> detalhes = new Dictionary<string, string?>
            {
                ["fluxo"] = "qwen-continuo-rolling",
                ["fonteAudioEfetiva"] = janela.VocalFoiIsolado
                    ? ObterFonteModeloSeparacaoVocal(janela.ModeloSeparacao)
                    : "mix-original",
                ["vocalFoiIsolado"] = janela.VocalFoiIsolado.ToString(),
                ["modeloSeparacaoVocal"] = janela.ModeloSeparacao?.ToString(),
                ["sequenciaJanela"] = janela.Sequencia.ToString(CultureInfo.InvariantCulture),
                ["inicioMs"] = janela.Inicio.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                ["fimMs"] = janela.Fim.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                ["parcialInicial"] = janela.EhParcial.ToString(),
                ["vadGate"] = "false",
                ["qwenIgnoradoPorQuaseSilencio"] = quaseSilencio.DeveIgnorar.ToString(),
                ["rmsJanelaOriginalDbfs"] = quaseSilencio.RmsDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                ["picoJanelaOriginalDbfs"] = quaseSilencio.PicoDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                ["fatorCristaJanelaDb"] = quaseSilencio.FatorCristaDb?.ToString("0.###", CultureInfo.InvariantCulture),
                ["proporcaoQuadrosAtivos"] = quaseSilencio.ProporcaoQuadrosAtivos.ToString(
                    "0.000",
                    CultureInfo.InvariantCulture),
                ["picoIsolado"] = quaseSilencio.PicoIsolado.ToString(),
                ["limiarQuaseSilencioRmsDbfs"] = PoliticaQuaseSilencioQwenMusica.LimiarRmsDbFs.ToString("0.###", CultureInfo.InvariantCulture),
                ["limiarQuaseSilencioPicoDbfs"] = PoliticaQuaseSilencioQwenMusica.LimiarPicoDbFs.ToString("0.###", CultureInfo.InvariantCulture),
                ["limiarFatorCristaPicoIsoladoDb"] = PoliticaQuaseSilencioQwenMusica.LimiarFatorCristaPicoIsoladoDb.ToString("0.###", CultureInfo.InvariantCulture),
                ["proporcaoMinimaQuadrosAtivos"] = PoliticaQuaseSilencioQwenMusica.ProporcaoMinimaQuadrosAtivos.ToString("0.000", CultureInfo.InvariantCulture),
                ["maximoNovosTokensQwen"] = OpcoesMotorQwen3Asr.MaximoNovosTokensPadrao.ToString(CultureInfo.InvariantCulture),
                ["rmsEntradaDbfs"] = janela.Metricas.RmsEntradaDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                ["rmsSaidaDbfs"] = janela.Metricas.RmsSaidaDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                ["ganhoFinalDb"] = janela.Metricas.GanhoFinalDb.ToString("0.###", CultureInfo.InvariantCulture),
                ["picoSaidaDbfs"] = janela.Metricas.PicoSaidaDbFs?.ToString("0.###", CultureInfo.InvariantCulture),
                ["esperaFilaMs"] = esperaFila.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                ["processamentoMs"] = processamento.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                ["janelasDescartadas"] = Interlocked.Read(
                    ref janelasDescartadasAcompanhamentoContinuo).ToString(CultureInfo.InvariantCulture),
                ["textoAsr"] = textoBruto,
                ["textoAsrBruto"] = textoBruto,
                ["textoAceitoIdioma"] = filtroIdioma.TextoAceito,
                ["textoEstabilizado"] = estabilizacaoLexical.TextoEstabilizado,
                ["textoUsadoAlinhador"] = estabilizacaoLexical.TextoEstabilizado,
                ["evidenciaLexicalEstabilizada"] = (
                    !string.IsNullOrWhiteSpace(
                        estabilizacaoLexical.TextoEstabilizado)).ToString(),
                ["segmentoConsensoLexical"] = estabilizacaoLexical.SegmentoId.ToString(
                    CultureInfo.InvariantCulture),
                ["motivoConsensoLexical"] = estabilizacaoLexical.Motivo.ToString(),
                ["detalheConsensoLexical"] = estabilizacaoLexical.Detalhe,
                ["hipotesesConsideradasConsenso"] = estabilizacaoLexical.HipotesesConsideradas
                    .ToString(CultureInfo.InvariantCulture),
                ["janelaConsensoCompleta"] = estabilizacaoLexical.JanelaCompleta.ToString(),
                ["tokensEstabilizados"] = FormatarTokensEstabilizadosDiagnostico(estabilizacaoLexical),
                ["evidenciasTokensConsenso"] = FormatarEvidenciasEstabilizacaoDiagnostico(
                    estabilizacaoLexical),
                ["idiomaSelecionado"] = idiomaLetraMusicaSessao,
                ["hipoteseBloqueadaIdioma"] = filtroIdioma.FoiBloqueado.ToString(),
                ["evidenciaPortugues"] = filtroIdioma.EvidenciaPortugues.ToString(
                    "0.###",
                    CultureInfo.InvariantCulture),
                ["evidenciaIngles"] = filtroIdioma.EvidenciaIngles.ToString("0.###", CultureInfo.InvariantCulture),
                ["estadoAlinhamento"] = decisao.Estado.ToString(),
                ["relocalizouParaTras"] = decisao.RelocalizouParaTras.ToString(),
                ["reidentificouMusica"] = decisao.ReidentificouMusica.ToString(),
                ["antecipouProximaMusicaPorConclusao"] = decisao.AntecipouProximaMusicaPorConclusao.ToString(),
                ["reidentificacaoMusicaAtiva"] = decisao.ReidentificacaoMusicaAtiva.ToString(),
                ["reidentificacaoMusicaAmbigua"] = decisao.ReidentificacaoMusicaAmbigua.ToString(),
                ["identificadorMusicaAtual"] = decisao.IdentificadorMusicaAtual.ToString(CultureInfo.InvariantCulture),
                ["identificadorMusicaCandidata"] = decisao.IdentificadorMusicaCandidata.ToString(
                    CultureInfo.InvariantCulture),
                ["linhasConsecutivasReidentificacao"] = decisao.LinhasConsecutivasReidentificacao.ToString(
                    CultureInfo.InvariantCulture),
                ["linhasNecessariasReidentificacao"] = decisao.LinhasNecessariasReidentificacao.ToString(
                    CultureInfo.InvariantCulture),
                ["relocalizacaoParaTrasAtiva"] = decisao.RelocalizacaoParaTrasAtiva.ToString(),
                ["indiceAncoraRelocalizacaoParaTras"] = decisao.IndiceAncoraRelocalizacaoParaTras.ToString(
                    CultureInfo.InvariantCulture),
                ["inicioBuscaRelocalizacaoParaTras"] = decisao.InicioBuscaRelocalizacaoParaTras.ToString(
                    CultureInfo.InvariantCulture),
                ["fimBuscaRelocalizacaoParaTras"] = decisao.FimBuscaRelocalizacaoParaTras.ToString(
                    CultureInfo.InvariantCulture),
                ["indiceLinhaConfirmada"] = decisao.IndiceLinhaAtual.ToString(CultureInfo.InvariantCulture),
                ["musicaCursorConfirmado"] = confirmada?.Musica.Titulo,
                ["indiceMusicaCursorConfirmado"] = confirmada?.IndiceMusica.ToString(
                    CultureInfo.InvariantCulture),
                ["indiceSlideCursorConfirmado"] = confirmada?.IndiceSlide.ToString(
                    CultureInfo.InvariantCulture),
                ["indiceLinhaCandidata"] = decisao.IndiceLinhaCandidata.ToString(CultureInfo.InvariantCulture),
                ["musicaCandidata"] = candidata?.Musica.Titulo,
                ["indiceMusicaCandidata"] = candidata?.IndiceMusica.ToString(CultureInfo.InvariantCulture),
                ["indiceSlideCandidata"] = candidata?.IndiceSlide.ToString(CultureInfo.InvariantCulture),
                ["evidenciasAlinhamento"] = decisao.Evidencias.ToString(CultureInfo.InvariantCulture),
                ["evidenciasNecessarias"] = decisao.EvidenciasNecessarias.ToString(CultureInfo.InvariantCulture),
                ["scoreAlinhamento"] = decisao.ScoreLinhaAlvo.ToString("0.000000", CultureInfo.InvariantCulture),
                ["scoreLinhaAlvo"] = decisao.ScoreLinhaAlvo.ToString("0.000000", CultureInfo.InvariantCulture),
                ["scoreContexto"] = decisao.ScoreContexto.ToString("0.000000", CultureInfo.InvariantCulture),
                ["scoreTransicao"] = decisao.ScoreTransicao.ToString("0.000000", CultureInfo.InvariantCulture),
                ["indiceWatermarkAutomatico"] = decisao.IndiceWatermarkAutomatico.ToString(CultureInfo.InvariantCulture),
                ["falhasConsecutivasAlinhamento"] = decisao.FalhasConsecutivas.ToString(CultureInfo.InvariantCulture),
                ["recuperacaoAtiva"] = decisao.RecuperacaoAtiva.ToString(),
                ["inicioBuscaRecuperacao"] = decisao.InicioBuscaRecuperacao.ToString(CultureInfo.InvariantCulture),
                ["fimBuscaRecuperacao"] = decisao.FimBuscaRecuperacao.ToString(CultureInfo.InvariantCulture),
                ["limiarAceitacao"] = LimiarCorrespondenciaMusicaSessao.ToString("0.000000", CultureInfo.InvariantCulture),
                ["margemAlinhamento"] = decisao.Margem.ToString("0.000000", CultureInfo.InvariantCulture),
                ["usouAncoraLexical"] = decisao.UsouAncoraLexical.ToString(),
                ["palavrasAncoraDetectadas"] = string.Join("|", decisao.PalavrasAncoraDetectadas),
                ["indiceLinhaAncora"] = decisao.IndiceLinhaAncora.ToString(CultureInfo.InvariantCulture),
                ["votosAncora"] = decisao.VotosAncora.ToString(CultureInfo.InvariantCulture),
                ["votosAncoraNecessarios"] = decisao.VotosAncoraNecessarios.ToString(CultureInfo.InvariantCulture),
                ["motivoAncoraLexical"] = decisao.MotivoAncoraLexical,
                ["motivoAlinhamento"] = decisao.Motivo,
                ["estadoAntecipacaoPagina"] = decisaoPagina.Estado.ToString(),
                ["deveAtualizarPagina"] = decisaoPagina.DeveAtualizarPagina.ToString(),
                ["inicioPaginaAntecipada"] = decisaoPagina.InicioPagina.ToString(CultureInfo.InvariantCulture),
                ["ultimaLinhaVisivel"] = decisaoPagina.IndiceUltimaLinhaVisivel.ToString(CultureInfo.InvariantCulture),
                ["indiceLinhaGatilho"] = decisaoPagina.IndiceLinhaGatilho.ToString(CultureInfo.InvariantCulture),
                ["tempoRestanteAntecipacaoMs"] = decisaoPagina.TempoRestante.TotalMilliseconds.ToString(
                    "0.###",
                    CultureInfo.InvariantCulture),
                ["motivoAntecipacaoPagina"] = decisaoPagina.Motivo,
                ["candidataPendente"] = avaliacaoCandidataPagina.EhPendente.ToString(),
                ["candidataForaBlocoControlador"] = avaliacaoCandidataPagina.ForaDoBlocoAtual.ToString(),
                ["candidataNoProximoBloco"] = avaliacaoCandidataPagina.EstaNoProximoBloco.ToString(),
                ["candidataMotivoAmbiguo"] = avaliacaoCandidataPagina.MotivoAmbiguo.ToString(),
                ["candidataElegivelAntecipacao"] = avaliacaoCandidataPagina.Elegivel.ToString(),
                ["motivoElegibilidadeCandidata"] = avaliacaoCandidataPagina.Motivo,
                ["inicioBlocoControladorPagina"] = decisaoPagina.InicioPagina.ToString(CultureInfo.InvariantCulture)
            };

            // The event is keyed by the pipeline's window sequence, while the audio entry below
            // uses the diagnostic sequence taken under the lock. The two numbers can differ once
            // windows have been skipped or rejected.
            sessao.TentarRegistrarEvento(
                "decisao-qwen-continuo",
                tempoDecorrido,
                janela.Sequencia,
                detalhes);

            // The same elapsed time captured under the lock is reused here, so a window is judged
            // against both limits at one instant.
            if (tempoDecorrido >= DuracaoDiagnosticoAudioMusica)
            {
                InformarLimiteAudioDiagnosticoMusica();
                return;
            }

            // The original audio and its format fill two argument slots. The conditioned audio is
            // labelled by its source: an isolated vocal gives the separation model's source name
            // plus "-normalizado-continuo", and otherwise the label is "mix-normalizado-continuo".
            // Passing the detail map again ties the stored audio to the fields of its event.
            ResultadoEnfileiramentoDiagnostico resultadoAudio =
                sessao.TentarRegistrarJanela(
                    sequenciaDiagnostico,
                    tempoDecorrido,
                    janela.AudioOriginal,
                    janela.Formato,
                    janela.AudioOriginal,
                    janela.Formato,
                    janela.VocalFoiIsolado,
                    janela.VocalFoiIsolado
                        ? ObterFonteModeloSeparacaoVocal(janela.ModeloSeparacao) + "-normalizado-continuo"
                        : "mix-normalizado-continuo",
                    janela.AudioCondicionado,
                    janela.Formato,
                    null,
                    0d,
                    detalhes);

            // The session can still reject the window by its own duration check. That case gets
            // the same limit notice, and other results are not reported here.
            if (resultadoAudio == ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada)
                InformarLimiteAudioDiagnosticoMusica();
        }

        /// <summary>
        /// Formats count as compatible only when sample rate, channels, bit depth, block align and
        /// encoding all match. Example: 16000 Hz mono 16-bit PCM has BlockAlign 2. The same rate in
        /// stereo has Channels 2 and BlockAlign 4, so the result is false. No other WaveFormat
        /// field is compared.
        /// </summary>
        private static bool FormatosAcompanhamentoContinuoCompativeis(
            WaveFormat primeiro,
            WaveFormat segundo)
        {
            return primeiro.SampleRate == segundo.SampleRate
                && primeiro.Channels == segundo.Channels
                && primeiro.BitsPerSample == segundo.BitsPerSample
                && primeiro.BlockAlign == segundo.BlockAlign
                && primeiro.Encoding == segundo.Encoding;
        }

        /// <summary>
        /// Clears any pending Whisper anticipation and bumps the version even when nothing was
        /// pending. A diagnostic entry is written only when a block had actually been pending.
        /// </summary>
        private void CancelarAntecipacaoPaginaWhisperMusica(
            string motivo = "plano invalidado ou evidencia forte incompatível")
        {
            ChaveBlocoLetraMusica? blocoCancelado;
            long geracaoCancelada;
            long versaoCancelada;
            // Snapshot and reset happen together under the lock. An arming step running at the
            // same time therefore sees either the old pending block or the cleared state, never a
            // mix.
            lock (lockAntecipacaoWhisperMusica)
            {
                blocoCancelado = blocoPendenteAntecipacaoWhisperMusica;
                geracaoCancelada = geracaoPendenteAntecipacaoWhisperMusica;
                // The version is bumped before clearing, so the logged version is the one that
                // supersedes the cancelled plan.
                versaoCancelada = ++versaoAntecipacaoWhisperMusica;
                blocoPendenteAntecipacaoWhisperMusica = null;
                geracaoPendenteAntecipacaoWhisperMusica = 0;
            }

            // The last-line argument is the block's final index, start plus count minus one. For
            // example, a block starting at 4 with 4 lines gives 7.
            if (blocoCancelado is ChaveBlocoLetraMusica bloco)
            {
                RegistrarAntecipacaoWhisperDiagnosticoMusica(
                    "cancelada",
                    motivo,
                    bloco.Musica,
                    versaoCancelada,
                    geracaoCancelada,
                    bloco.IndiceInicio + bloco.QuantidadeLinhas - 1,
                    bloco.IndiceInicio,
                    bloco.IndiceInicio,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Only the plain Whisper path uses this; the continuous pipeline and pause mode return at
        /// once. The checks run through Dispatcher.InvokeAsync because they read window fields and
        /// append to txtCandidatoAlinhamentoMusica, which belong to the UI thread.
        /// </summary>
        private async Task AvaliarAntecipacaoPaginaWhisperMusicaAsync(
            ResultadoMusica resultado,
            long geracaoAudio)
        {
            if (UsarPipelineContinuoMusica || UsarModoPausasMusica)
                return;

            PlanoAntecipacaoWhisperMusica? plano = await Dispatcher.InvokeAsync(() =>
            {
                // The result is stale or unusable when music mode is off, capture is stopping, the
                // window is closing, or the audio generation moved on since the result was made.
                // The same applies when the result names no song or a song other than the current
                // one. ElementAtOrDefault yields null for an out-of-range index, so a bad index
                // also fails the match. Each of these cancels any pending plan.
                if (!modoMusicaAtivo
                    || paradaCapturaEmAndamento
                    || fechamentoEmAndamento
                    || geracaoAudio != Interlocked.Read(ref geracaoAudioMusica)
                    || resultado.Musica == null
                    || resultado.Musica != musicasCulto.ElementAtOrDefault(indiceMusicaAtual))
                {
                    CancelarAntecipacaoPaginaWhisperMusica();
                    return null;
                }

                MusicaItem musica = resultado.Musica;
                // A negative on-screen start means none is recorded. The block is then derived
                // from the current slide instead.
                int inicioAtual = indiceInicioTelaMusica >= 0
                    ? indiceInicioTelaMusica
                    : ObterInicioBlocoLetraMusica(musica, indiceSlideMusicaAtual);
                ChaveBlocoLetraMusica blocoAtual = ObterChaveBlocoLetraMusica(
                    musica,
                    inicioAtual);
                int ultimaLinhaVisivel = blocoAtual.IndiceInicio
                    + blocoAtual.QuantidadeLinhas
                    - 1;
                // Only a confirmation of that last visible line arms anticipation. In the example,
                // slide 11 continues and slide 10 cancels any pending plan.
                if (resultado.IndiceSlide != ultimaLinhaVisivel)
                {
                    CancelarAntecipacaoPaginaWhisperMusica();
                    return null;
                }

                // The next page starts right after the block, at 12 in the example. If the song
                // has 12 slides, there is no next page and anticipation is cancelled.
                int inicioProximo = blocoAtual.IndiceInicio + blocoAtual.QuantidadeLinhas;
                if (inicioProximo >= musica.Slides.Count)
                {
                    CancelarAntecipacaoPaginaWhisperMusica();
                    return null;
                }

                lock (lockAntecipacaoWhisperMusica)
                {
                    // The same block already pending for the same audio generation means repeated
                    // confirmations of that line neither re-arm nor log again. A new generation
                    // for the same block re-arms with a fresh version.
                    if (blocoPendenteAntecipacaoWhisperMusica is ChaveBlocoLetraMusica pendente
                        && pendente.Equals(blocoAtual)
                        && geracaoPendenteAntecipacaoWhisperMusica == geracaoAudio)
                        return null;

                    // The new version supersedes any earlier plan. The pending block, generation
                    // and the UI notice are all updated inside the lock, on the dispatcher thread.
                    long versao = ++versaoAntecipacaoWhisperMusica;
                    blocoPendenteAntecipacaoWhisperMusica = blocoAtual;
                    geracaoPendenteAntecipacaoWhisperMusica = geracaoAudio;
                    txtCandidatoAlinhamentoMusica.Text +=
                        "\nUltima linha do bloco confirmada · proxima tela em 1,25 s";
                    return new PlanoAntecipacaoWhisperMusica(
                        musica,
                        blocoAtual,
                        inicioProximo,
                        geracaoAudio,
                        versao);
                }
            });

            // Null covers every rejection above as well as an already pending plan.
            if (plano == null)
                return;

            // The armed plan is logged after the dispatcher call returns, with the same last-line
            // and start values the plan was built from.
            RegistrarAntecipacaoWhisperDiagnosticoMusica(
                "armada",
                "ultima linha forte confirmada; aguardando 1,25 s",
                plano.Musica,
                plano.Versao,
                plano.GeracaoAudio,
                plano.BlocoAtual.IndiceInicio + plano.BlocoAtual.QuantidadeLinhas - 1,
                plano.BlocoAtual.IndiceInicio,
                plano.BlocoAtual.IndiceInicio,
                false,
                false);

            // The execution task is discarded, so this method returns without awaiting the delay
            // and does not observe that task's exceptions. The plan carries the version and
            // generation captured at arming.
            _ = ExecutarAntecipacaoPaginaWhisperMusicaAsync(plano);
        }
    }
}
