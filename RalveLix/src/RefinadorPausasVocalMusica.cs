/*
 * Refines a per-block vocal decision by comparing each block's RMS level and vocal-band energy
 * share against a learned voiced reference, with hysteresis. Processar takes one block per call.
 * It first learns the reference from consecutive base-voiced blocks. After that it either detects
 * a drop and enters a pause, or keeps the evidence and slowly adapts the reference. While paused,
 * ProcessarDurantePausa measures rises from a separate pause floor and ends the pause only on a
 * stem flag, acoustic recovery or confirmed rise. All state lives in instance fields, so blocks
 * must arrive in order, and Resetar returns to learning.
 */
namespace RalveLix;

/// <summary>
/// Aplica histerese acústica sobre pausas do VAD/Silero para reduzir falsos
/// recuos de trilhas vocais. Esta classe permanece determinística e testável:
/// não lê áudio, não acessa modelos e não conhece a pipeline.
/// </summary>
public sealed class RefinadorPausasVocalMusica
{
    private readonly OpcoesRefinadorPausasVocalMusica opcoes;

    /// <summary>
    /// Voiced time collected so far while learning; the two sums are weighted by block duration, so
    /// sum divided by this time gives a time-weighted mean.
    /// </summary>
    private TimeSpan duracaoReferencia;
    private double somaRmsReferencia;
    private double somaBandaReferencia;
    /// <summary>
    /// Voiced reference level in dBFS, kept within [-120, 0] because inputs are clamped; every drop
    /// is measured as this reference minus the current block.
    /// </summary>
    private double referenciaRmsDbfs;
    private double referenciaBandaVocal;
    /// <summary>
    /// False until learning has gathered DuracaoMinimaReferenciaVocal of voiced time; while false,
    /// Processar only learns and passes the base evidence through.
    /// </summary>
    private bool referenciaDisponivel;

    /// <summary>
    /// True while a pause is active; the two pause reference fields hold the level at pause entry,
    /// which then follows the signal while the pause holds.
    /// </summary>
    private bool pausaAcustica;
    private double referenciaPausaRmsDbfs;
    private double referenciaPausaBandaVocal;
    /// <summary>
    /// Three separate streak timers: candidate recovery without Silero, consecutive partial drops
    /// before a pause, and Silero voice time during a pause.
    /// </summary>
    private TimeSpan duracaoRetomada;
    private TimeSpan duracaoQuedaParcial;
    private TimeSpan duracaoSileroDurantePausa;

    public RefinadorPausasVocalMusica(OpcoesRefinadorPausasVocalMusica? opcoes = null)
    {
        // Null options fall back to defaults, and validation runs once here, so bad thresholds
        // throw before any block is processed.
        this.opcoes = opcoes ?? new OpcoesRefinadorPausasVocalMusica();
        ValidarOpcoes(this.opcoes);
    }

    /// <summary>
    /// Decide com base no estado anterior e depois atualiza esse estado.
    /// Isso evita que a decisão atual se julgue contra a própria referência.
    /// </summary>
    public ResultadoRefinamentoPausaVocalMusica Processar(
        AmostraAtividadeVocalMusica amostra,
        bool evidenciaVocalBase,
        TimeSpan duracaoBloco)
    {
        // Zero, negative and over-10-second blocks throw, because the time-based rates and streak
        // timers assume a positive, bounded duration.
        ValidarDuracaoBloco(duracaoBloco);

        // Clamping means NaN and infinities never reach the arithmetic below: RMS lands in [-120,
        // 0] and the band share in [0, 1].
        var rmsDbfs = NormalizarRms(amostra.RmsDbfs);
        var proporcaoBanda = NormalizarProporcao(amostra.ProporcaoEnergiaBandaVocal);

        if (!referenciaDisponivel)
        {
            AprenderReferencia(
                evidenciaVocalBase,
                rmsDbfs,
                proporcaoBanda,
                duracaoBloco);

            // Until a reference exists, the base evidence is returned unchanged, with zero
            // confidence and no pause.
            return CriarResultado(
                evidenciaVocalBase,
                false,
                0,
                0,
                0,
                RazaoRefinamentoPausaVocalMusica.SemReferencia,
                TimeSpan.Zero);
        }

        // Positive values mean the block is quieter or less vocal than the reference; for example,
        // a reference of -20 dBFS and a block at -32 give quedaRms 12.
        var quedaRms = referenciaRmsDbfs - rmsDbfs;
        var quedaBanda = referenciaBandaVocal - proporcaoBanda;

        // Once paused, only the pause logic decides, so the drop detection below runs only outside
        // a pause.
        if (pausaAcustica)
        {
            return ProcessarDurantePausa(
                amostra,
                evidenciaVocalBase,
                rmsDbfs,
                proporcaoBanda,
                quedaRms,
                quedaBanda,
                duracaoBloco);
        }

        // Three ways enter a pause at once: both drops reach their minimums; a strong RMS drop
        // while band share rises no more than its tolerance; or a strong band drop while RMS rises
        // no more than its tolerance.
        var quedaForteRelativa =
            quedaRms >= opcoes.QuedaMinimaRmsDb &&
            quedaBanda >= opcoes.QuedaMinimaBandaVocal;

        var quedaRmsForteComBandaNaoSubindo =
            quedaRms >= opcoes.QuedaForteRmsDb &&
            quedaBanda >= -opcoes.ToleranciaAumentoBandaNaQuedaRms;

        var quedaBandaForteComRmsNaoSubindo =
            quedaBanda >= opcoes.QuedaForteBandaVocal &&
            quedaRms >= -opcoes.ToleranciaAumentoRmsNaQuedaBanda;

        if (quedaForteRelativa ||
            quedaRmsForteComBandaNaoSubindo ||
            quedaBandaForteComRmsNaoSubindo)
        {
            // The pause floor starts at this block, so later rises are measured from the silence
            // level; the timers restart so no earlier streak carries into this pause.
            pausaAcustica = true;
            referenciaPausaRmsDbfs = rmsDbfs;
            referenciaPausaBandaVocal = proporcaoBanda;
            duracaoRetomada = TimeSpan.Zero;
            duracaoQuedaParcial = TimeSpan.Zero;
            duracaoSileroDurantePausa = TimeSpan.Zero;

            // Base evidence is overridden to false, and the pause credit is just this block's
            // duration.
            return CriarResultado(
                false,
                true,
                CalcularConfiancaQueda(quedaRms, quedaBanda),
                quedaRms,
                quedaBanda,
                RazaoRefinamentoPausaVocalMusica.QuedaRelativa,
                duracaoBloco);
        }

        // Partial drops need only one measure at its minimum, with tolerance on the other, so they
        // are weaker than the immediate conditions above.
        var quedaParcialRms =
            quedaRms >= opcoes.QuedaMinimaRmsDb &&
            quedaBanda >= -opcoes.ToleranciaAumentoBandaNaQuedaRms;

        var quedaParcialBanda =
            quedaBanda >= opcoes.QuedaMinimaBandaVocal &&
            quedaRms >= -opcoes.ToleranciaAumentoRmsNaQuedaBanda;

        var quedaParcial = quedaParcialRms || quedaParcialBanda;

        // Uma queda parcial apenas acumula evidência. Isso permite combinar
        // blocos ainda indecisos sem exigir uma queda forte de uma única vez.
        if (quedaParcial)
        {
            duracaoQuedaParcial += duracaoBloco;

            // For example, with 100 ms blocks and a 300 ms confirmation, the third consecutive
            // partial block enters the pause; the credit returned is the whole streak, so the
            // pause counts from where the drop began.
            if (duracaoQuedaParcial >= opcoes.DuracaoConfirmacaoQuedaParcial)
            {
                // Captured before the streak timer is cleared below.
                var duracaoConfirmada = duracaoQuedaParcial;
                pausaAcustica = true;
                referenciaPausaRmsDbfs = rmsDbfs;
                referenciaPausaBandaVocal = proporcaoBanda;
                duracaoRetomada = TimeSpan.Zero;
                duracaoSileroDurantePausa = TimeSpan.Zero;
                duracaoQuedaParcial = TimeSpan.Zero;

                return CriarResultado(
                    false,
                    true,
                    CalcularConfiancaQueda(quedaRms, quedaBanda),
                    quedaRms,
                    quedaBanda,
                    RazaoRefinamentoPausaVocalMusica.QuedaRelativa,
                    duracaoConfirmada);
            }
        }
        else
        {
            // Any block without a partial drop breaks the streak, so partial time has to be
            // consecutive.
            duracaoQuedaParcial = TimeSpan.Zero;
        }

        // The voice counts as continuing when either drop stays under its continuity margin, even
        // if the base detector says there is no voice.
        var vozMantemMargem =
            quedaRms < opcoes.MargemContinuidadeRmsDb ||
            quedaBanda < opcoes.MargemContinuidadeBandaVocal;

        var manterEvidencia = evidenciaVocalBase || vozMantemMargem;

        // The reference adapts only on blocks that keep evidence and show no partial drop, so a
        // fading tail cannot drag the reference toward the pause level.
        if ((evidenciaVocalBase || vozMantemMargem) && !quedaParcial)
        {
            AtualizarReferenciaVocal(rmsDbfs, proporcaoBanda, duracaoBloco);
        }

        // The reason tells apart evidence from the base detector and evidence kept only by
        // acoustic continuity.
        return CriarResultado(
            manterEvidencia,
            false,
            CalcularConfiancaQueda(quedaRms, quedaBanda),
            quedaRms,
            quedaBanda,
            evidenciaVocalBase
                ? RazaoRefinamentoPausaVocalMusica.EvidenciaVocalBase
                : RazaoRefinamentoPausaVocalMusica.ContinuidadeAcustica,
            TimeSpan.Zero);
    }

    /// <summary>
    /// Restores every state field to its construction value while keeping the options; the next
    /// block starts learning again.
    /// </summary>
    public void Resetar()
    {
        duracaoReferencia = TimeSpan.Zero;
        somaRmsReferencia = 0;
        somaBandaReferencia = 0;
        referenciaRmsDbfs = 0;
        referenciaBandaVocal = 0;
        referenciaDisponivel = false;

        pausaAcustica = false;
        referenciaPausaRmsDbfs = 0;
        referenciaPausaBandaVocal = 0;
        duracaoRetomada = TimeSpan.Zero;
        duracaoQuedaParcial = TimeSpan.Zero;
        duracaoSileroDurantePausa = TimeSpan.Zero;
    }

    /// <summary>
    /// Checks exit routes in priority order: the stem flag first, then the Silero path, then
    /// acoustic or base-evidence recovery; if none applies, the pause holds and its floor adapts.
    /// </summary>
    private ResultadoRefinamentoPausaVocalMusica ProcessarDurantePausa(
        AmostraAtividadeVocalMusica amostra,
        bool evidenciaVocalBase,
        double rmsDbfs,
        double proporcaoBanda,
        double quedaRms,
        double quedaBanda,
        TimeSpan duracaoBloco)
    {
        // A strong vocal stem ends the pause at once, whatever the drops, and rebases the voiced
        // reference on this block.
        if (amostra.StemVocalForte)
        {
            ReiniciarReferenciaVocal(rmsDbfs, proporcaoBanda);

            return CriarResultado(
                true,
                false,
                0,
                quedaRms,
                quedaBanda,
                RazaoRefinamentoPausaVocalMusica.StemVocal,
                TimeSpan.Zero);
        }

        // Rises are measured from the pause floor, while quedaRms and quedaBanda still compare the
        // block with the voiced reference.
        var aumentoRms = rmsDbfs - referenciaPausaRmsDbfs;
        var aumentoBanda = proporcaoBanda - referenciaPausaBandaVocal;
        var aumentoComPresencaVocal =
            aumentoRms >= opcoes.AumentoRetomadaRmsDb ||
            aumentoBanda >= opcoes.AumentoRetomadaBandaVocal;

        // The Silero path uses its own timer and leaves duracaoRetomada and the pause floor
        // untouched.
        if (amostra.SileroDetectouVoz)
        {
            // Both drops within the recovery margins means the block is back near the voiced
            // level, so the pause ends immediately.
            var retomadaAcusticaForte =
                quedaRms <= opcoes.MargemRetomadaRmsDb &&
                quedaBanda <= opcoes.MargemRetomadaBandaVocal;

            if (retomadaAcusticaForte)
            {
                ReiniciarReferenciaVocal(rmsDbfs, proporcaoBanda);

                return CriarResultado(
                    true,
                    false,
                    0,
                    quedaRms,
                    quedaBanda,
                    RazaoRefinamentoPausaVocalMusica.RetomadaAcustica,
                    TimeSpan.Zero);
            }

            // Silero time adds up only while Silero keeps reporting voice; a block without Silero
            // clears it below.
            duracaoSileroDurantePausa += duracaoBloco;

            if (aumentoComPresencaVocal)
            {
                if (duracaoSileroDurantePausa >=
                    opcoes.DuracaoConfirmacaoRetomada)
                {
                    ReiniciarReferenciaVocal(rmsDbfs, proporcaoBanda);

                    return CriarResultado(
                        true,
                        false,
                        0,
                        quedaRms,
                        quedaBanda,
                        RazaoRefinamentoPausaVocalMusica.RetomadaAcustica,
                        TimeSpan.Zero);
                }

                // While confirming, evidence is reported true but the pause stays true, so callers
                // see tentative voice inside the pause.
                return CriarResultado(
                    true,
                    true,
                    CalcularConfiancaQueda(quedaRms, quedaBanda),
                    quedaRms,
                    quedaBanda,
                    RazaoRefinamentoPausaVocalMusica.RetomadaEmConfirmacao,
                    TimeSpan.Zero);
            }

            // O Silero pode manter uma franja curta após o fim aparente da voz;
            // sem aumento acústico próprio, esse tempo não é confiável.
            return CriarResultado(
                false,
                true,
                CalcularConfiancaQueda(quedaRms, quedaBanda),
                quedaRms,
                quedaBanda,
                RazaoRefinamentoPausaVocalMusica.RetomadaEmConfirmacao,
                TimeSpan.Zero);
        }

        duracaoSileroDurantePausa = TimeSpan.Zero;

        var retomadaAcustica =
            quedaRms <= opcoes.MargemRetomadaRmsDb &&
            quedaBanda <= opcoes.MargemRetomadaBandaVocal;

        // Unlike the Silero path, which accepts either rise, this path needs both RMS and band
        // share to rise above the pause floor.
        var confirmacaoPorCentroVocal =
            aumentoRms >= opcoes.AumentoRetomadaRmsDb &&
            aumentoBanda >= opcoes.AumentoRetomadaBandaVocal;

        // A candidate needs two of three signals: acoustic recovery, base evidence, and a rise
        // from the floor. For example, base evidence with no rise is not enough.
        var candidataARetomada =
            (retomadaAcustica && (evidenciaVocalBase || confirmacaoPorCentroVocal)) ||
            (evidenciaVocalBase && confirmacaoPorCentroVocal);

        if (candidataARetomada)
        {
            duracaoRetomada += duracaoBloco;

            // Acoustic recovery ends the pause at once; a candidate built on base evidence plus a
            // rise must last DuracaoConfirmacaoRetomada of consecutive candidate blocks.
            if (retomadaAcustica ||
                duracaoRetomada >= opcoes.DuracaoConfirmacaoRetomada)
            {
                ReiniciarReferenciaVocal(rmsDbfs, proporcaoBanda);

                return CriarResultado(
                    true,
                    false,
                    0,
                    quedaRms,
                    quedaBanda,
                    RazaoRefinamentoPausaVocalMusica.RetomadaAcustica,
                    TimeSpan.Zero);
            }

            return CriarResultado(
                false,
                true,
                CalcularConfiancaQueda(quedaRms, quedaBanda),
                quedaRms,
                quedaBanda,
                RazaoRefinamentoPausaVocalMusica.RetomadaEmConfirmacao,
                TimeSpan.Zero);
        }

        // A non-candidate block breaks the recovery streak, and the pause floor then follows the
        // current level, so later rises are judged against recent silence instead of the entry
        // level.
        duracaoRetomada = TimeSpan.Zero;
        AtualizarReferenciaPausa(rmsDbfs, proporcaoBanda, duracaoBloco);

        return CriarResultado(
            false,
            true,
            CalcularConfiancaQueda(quedaRms, quedaBanda),
            quedaRms,
            quedaBanda,
            RazaoRefinamentoPausaVocalMusica.PausaMantida,
            TimeSpan.Zero);
    }

    /// <summary>
    /// A block without base evidence discards all progress. For example, 0.5 s at -20 and 0.5 s at
    /// -24 with a 1 s minimum give (-10 - 12) / 1 = -22 dBFS.
    /// </summary>
    private void AprenderReferencia(
        bool evidenciaVocalBase,
        double rmsDbfs,
        double proporcaoBanda,
        TimeSpan duracaoBloco)
    {
        if (!evidenciaVocalBase)
        {
            duracaoReferencia = TimeSpan.Zero;
            somaRmsReferencia = 0;
            somaBandaReferencia = 0;
            return;
        }

        var segundos = duracaoBloco.TotalSeconds;
        somaRmsReferencia += rmsDbfs * segundos;
        somaBandaReferencia += proporcaoBanda * segundos;
        duracaoReferencia += duracaoBloco;

        // The sums keep growing until the minimum is reached; the reference becomes available on
        // the block that reaches it.
        if (duracaoReferencia < opcoes.DuracaoMinimaReferenciaVocal)
        {
            return;
        }

        referenciaRmsDbfs =
            somaRmsReferencia / duracaoReferencia.TotalSeconds;

        referenciaBandaVocal =
            somaBandaReferencia / duracaoReferencia.TotalSeconds;

        referenciaDisponivel = true;
    }

    /// <summary>
    /// Rises follow exponential smoothing with TempoRespostaSubida; falls are capped by a
    /// per-second rate scaled to the block length.
    /// </summary>
    private void AtualizarReferenciaVocal(
        double rmsDbfs,
        double proporcaoBanda,
        TimeSpan duracaoBloco)
    {
        var segundos = duracaoBloco.TotalSeconds;
        var taxaSubida = CalcularTaxaTemporal(
            duracaoBloco,
            opcoes.TempoRespostaSubida);

        referenciaRmsDbfs = AtualizarComDescidaLimitada(
            referenciaRmsDbfs,
            rmsDbfs,
            opcoes.MaximaDescidaRmsDbPorSegundo * segundos,
            taxaSubida);

        referenciaBandaVocal = AtualizarComDescidaLimitada(
            referenciaBandaVocal,
            proporcaoBanda,
            opcoes.MaximaDescidaBandaPorSegundo * segundos,
            taxaSubida);
    }

    /// <summary>
    /// Example: reference -20, value -30, 6 dB/s limit and 0.5 s block give maximaDescida 3, so the
    /// result is -23; a value of -21 is within the limit and is taken directly. A rise to -10 with
    /// rate 0.2 gives -18.
    /// </summary>
    private double AtualizarComDescidaLimitada(
        double referencia,
        double valor,
        double maximaDescida,
        double taxaSubida)
    {
        if (valor >= referencia)
        {
            return referencia + ((valor - referencia) * taxaSubida);
        }

        // Voz sustentada caindo lentamente é aprendizado gradual; um passe
        // instrumental não pode rebaixar a referência de uma vez.
        return Math.Max(valor, referencia - maximaDescida);
    }

    /// <summary>
    /// Plain exponential following in both directions, unlike the voiced reference, whose falls are
    /// rate-limited.
    /// </summary>
    private void AtualizarReferenciaPausa(
        double rmsDbfs,
        double proporcaoBanda,
        TimeSpan duracaoBloco)
    {
        var taxa = CalcularTaxaTemporal(
            duracaoBloco,
            opcoes.TempoRespostaReferenciaPausa);

        referenciaPausaRmsDbfs +=
            (rmsDbfs - referenciaPausaRmsDbfs) * taxa;

        referenciaPausaBandaVocal +=
            (proporcaoBanda - referenciaPausaBandaVocal) * taxa;
    }

    /// <summary>
    /// Runs on every exit from a pause: this block becomes the voiced reference and all pause state
    /// is cleared.
    /// </summary>
    private void ReiniciarReferenciaVocal(
        double rmsDbfs,
        double proporcaoBanda)
    {
        referenciaRmsDbfs = rmsDbfs;
        referenciaBandaVocal = proporcaoBanda;
        referenciaDisponivel = true;

        pausaAcustica = false;
        duracaoRetomada = TimeSpan.Zero;
        duracaoQuedaParcial = TimeSpan.Zero;
        duracaoSileroDurantePausa = TimeSpan.Zero;

        // The learning sums are seeded as if a full minimum-length learning had happened at this
        // level, so they agree with the new reference.
        duracaoReferencia = opcoes.DuracaoMinimaReferenciaVocal;
        somaRmsReferencia = rmsDbfs * duracaoReferencia.TotalSeconds;
        somaBandaReferencia = proporcaoBanda * duracaoReferencia.TotalSeconds;
    }

    /// <summary>
    /// Each drop is scaled by its strong threshold, capped to [0, 1] and averaged. For example,
    /// quedaRms 6 with a strong threshold of 12 gives 0.5, and a band drop at its threshold gives
    /// 1, so confidence is 0.75. Validation keeps both divisors positive.
    /// </summary>
    private double CalcularConfiancaQueda(
        double quedaRms,
        double quedaBanda)
    {
        var rms = Math.Clamp(quedaRms / opcoes.QuedaForteRmsDb, 0, 1);
        var banda = Math.Clamp(quedaBanda / opcoes.QuedaForteBandaVocal, 0, 1);

        return Math.Clamp((rms * 0.5) + (banda * 0.5), 0, 1);
    }

    /// <summary>
    /// Turns a time constant into a per-block factor in (0, 1); a block as long as the time
    /// constant gives 1 - e^-1 ≈ 0.632. The total response over a stretch of time is the same
    /// however it is split into blocks.
    /// </summary>
    private static double CalcularTaxaTemporal(
        TimeSpan duracaoBloco,
        TimeSpan tempoResposta)
    {
        return 1 - Math.Exp(-duracaoBloco.TotalSeconds / tempoResposta.TotalSeconds);
    }

    private static void ValidarDuracaoBloco(TimeSpan duracaoBloco)
    {
        if (duracaoBloco <= TimeSpan.Zero || duracaoBloco > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentOutOfRangeException(nameof(duracaoBloco));
        }
    }

    /// <summary>
    /// Drops are reported floored at zero, so a block louder than the reference shows 0 rather than
    /// a negative drop; confidence is clamped to [0, 1].
    /// </summary>
    private static ResultadoRefinamentoPausaVocalMusica CriarResultado(
        bool evidenciaVocal,
        bool pausa,
        double confianca,
        double quedaRms,
        double quedaBanda,
        RazaoRefinamentoPausaVocalMusica razao,
        TimeSpan creditoPausa)
    {
        return new ResultadoRefinamentoPausaVocalMusica(
            evidenciaVocal,
            pausa,
            Math.Clamp(confianca, 0, 1),
            Math.Max(0, quedaRms),
            Math.Max(0, quedaBanda),
            razao,
            creditoPausa < TimeSpan.Zero ? TimeSpan.Zero : creditoPausa);
    }

    /// <summary>
    /// NaN and negative infinity are treated as silence at -120 dBFS, and positive infinity as full
    /// scale.
    /// </summary>
    private static double NormalizarRms(double valor)
    {
        if (double.IsNaN(valor) ||
            double.IsNegativeInfinity(valor))
        {
            return -120;
        }

        if (double.IsPositiveInfinity(valor))
        {
            return 0;
        }

        return Math.Clamp(valor, -120, 0);
    }

    /// <summary>
    /// A non-finite share counts as no vocal-band energy.
    /// </summary>
    private static double NormalizarProporcao(double valor)
    {
        if (!double.IsFinite(valor))
        {
            return 0;
        }

        return Math.Clamp(valor, 0, 1);
    }

    /// <summary>
    /// Durations, time constants, minimum drops, descent rates, continuity margins and rise
    /// thresholds must be positive. Tolerances and recovery margins may be zero. Each strong drop
    /// must be at least its minimum, which also keeps the divisors in CalcularConfiancaQueda
    /// positive.
    /// </summary>
    private static void ValidarOpcoes(
        OpcoesRefinadorPausasVocalMusica opcoes)
    {
        var invalido =
            opcoes.DuracaoMinimaReferenciaVocal <= TimeSpan.Zero ||
            opcoes.DuracaoConfirmacaoQuedaParcial <= TimeSpan.Zero ||
            opcoes.DuracaoConfirmacaoRetomada <= TimeSpan.Zero ||
            opcoes.QuedaMinimaRmsDb <= 0 ||
            opcoes.QuedaMinimaBandaVocal <= 0 ||
            opcoes.QuedaForteRmsDb < opcoes.QuedaMinimaRmsDb ||
            opcoes.QuedaForteBandaVocal < opcoes.QuedaMinimaBandaVocal ||
            opcoes.MaximaDescidaRmsDbPorSegundo <= 0 ||
            opcoes.MaximaDescidaBandaPorSegundo <= 0 ||
            opcoes.TempoRespostaSubida <= TimeSpan.Zero ||
            opcoes.TempoRespostaReferenciaPausa <= TimeSpan.Zero ||
            opcoes.ToleranciaAumentoRmsNaQuedaBanda < 0 ||
            opcoes.ToleranciaAumentoBandaNaQuedaRms < 0 ||
            opcoes.MargemContinuidadeRmsDb <= 0 ||
            opcoes.MargemContinuidadeBandaVocal <= 0 ||
            opcoes.MargemRetomadaRmsDb < 0 ||
            opcoes.MargemRetomadaBandaVocal < 0 ||
            opcoes.AumentoRetomadaRmsDb <= 0 ||
            opcoes.AumentoRetomadaBandaVocal <= 0;

        if (invalido)
        {
            throw new ArgumentOutOfRangeException(
                nameof(opcoes),
                "Os limiares do refinador de pausas são inválidos.");
        }
    }
}
