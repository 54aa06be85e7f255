namespace RalveLix;

/// <summary>
/// Resultado da leitura da atividade vocal em um bloco de música.
/// <para>
/// <b>EvidenciaVocal</b>: indica se o bloco deve manter/abrir o ducking da música.
/// <br/><b>Score</b>: confiança relativa da evidência, de 0.0 a 1.0.
/// <br/><b>Razao</b>: motivo principal que produziu a decisão.
/// </para>
/// </summary>
public readonly record struct ResultadoAtividadeVocalMusica(
    bool EvidenciaVocal,
    double Score,
    RazaoAtividadeVocalMusica Razao,
    bool EmCalibracao,
    int BlocosPersistentes);

/// <summary>
/// Sinais que podem ser combinados no mesmo bloco de áudio.
/// <para>
/// <b>SileroDetectouVoz</b>: VAD semântico de voz humana no stem vocal.
/// <br/><b>StemVocalForte</b>: energia forte detectada no stem vocal isolado.
/// <br/><b>RmsDbfs</b>: nível RMS do bloco atual em dBFS.
/// <br/><b>ProporcaoEnergiaBandaVocal</b>: parcela da energia espectral do bloco situada
/// na faixa da voz humana.
/// </para>
/// </summary>
public readonly record struct AmostraAtividadeVocalMusica(
    bool SileroDetectouVoz,
    bool StemVocalForte,
    double RmsDbfs,
    double ProporcaoEnergiaBandaVocal);

/// <summary>
/// Opções do detector de atividade vocal dentro de uma música.
/// <para>
/// <b>BlocosCalibracao</b>: blocos usados para medir o patamar normal do áudio.
/// <br/><b>BlocosPersistenciaMix</b>: blocos consecutivos exigidos para aceitar
/// evidência vocal vinda apenas do mix.
/// <br/><b>BlocosRetencao</b>: blocos mantidos depois da última evidência para evitar
/// abertura e fechamento repetidos do ducking.
/// <br/><b>AumentoMinimoRmsDb</b>: aumento mínimo sobre o patamar calibrado.
/// <br/><b>AumentoMinimoBandaVocal</b>: aumento mínimo da proporção espectral vocal.
/// <br/><b>ProporcaoMinimaBandaVocal</b>: evita que bateria/volume sejam confundidos com voz.
/// <br/><b>TaxaAtualizacaoReferencia</b>: velocidade com que o patamar normal acompanha
/// partes instrumentais da música.
/// <br/><b>MaximoBlocosContinuosSomenteMix</b>: evita abrir ducking indefinidamente para
/// sons cruzados que elevam RMS e banda, mas não são voz.
/// </para>
/// </summary>
public sealed class OpcoesDetectorAtividadeVocalMusica
{
    public int BlocosCalibracao { get; init; } = 8;

    public int BlocosPersistenciaMix { get; init; } = 3;

    public int BlocosRetencao { get; init; } = 2;

    public double AumentoMinimoRmsDb { get; init; } = 5.0;

    public double AumentoMinimoBandaVocal { get; init; } = 0.07;

    public double ProporcaoMinimaBandaVocal { get; init; } = 0.22;

    public double TaxaAtualizacaoReferencia { get; init; } = 0.06;

    public int MaximoBlocosContinuosSomenteMix { get; init; } = 14;
}

/// <summary>
/// Detector leve dos pré-requisitos do ducking.
/// <para>
/// Um pico de bateria pode elevar bastante RMS e banda espectral
/// instantaneamente; por isso menos de <b><see cref="OpcoesDetectorAtividadeVocalMusica.BlocosPersistenciaMix"/></b>
/// blocos consecutivos não abrem o ducking.
/// <br/>Quando há stem vocal forte ou Silero, a evidência abre imediatamente, sem o atraso
/// usado para rejeitar batida/bateria/choque entre sons do mix.
/// </para>
/// </summary>
public sealed class DetectorAtividadeVocalMusica
{
    private readonly OpcoesDetectorAtividadeVocalMusica opcoes;
    private int blocosCalibrados;
    private double somaRmsCalibracao;
    private double somaBandaCalibracao;

    private double referenciaRmsDbfs;
    private double referenciaBandaVocal;
    private int blocosMixPersistentes;
    private int blocosRetencaoRestantes;
    private bool atividadeAtiva;
    private int blocosCooldownMix;
    private bool patamarMixSuprimido;

    public DetectorAtividadeVocalMusica(OpcoesDetectorAtividadeVocalMusica? opcoes = null)
    {
        this.opcoes = opcoes ?? new OpcoesDetectorAtividadeVocalMusica();
        ValidarOpcoes(this.opcoes);
    }

    /// <summary>
    /// Direct vocal evidence from Silero or the vocal stem is checked before calibration, so it
    /// opens ducking at once even in the first blocks, and it never feeds the calibration averages.
    /// </summary>
    public ResultadoAtividadeVocalMusica Processar(AmostraAtividadeVocalMusica amostra)
    {
        var rms = NormalizarRms(amostra.RmsDbfs);
        var banda = NormalizarProporcao(amostra.ProporcaoEnergiaBandaVocal);

        if (amostra.SileroDetectouVoz || amostra.StemVocalForte)
        {
            patamarMixSuprimido = false;
            blocosMixPersistentes = 0;
            blocosRetencaoRestantes = opcoes.BlocosRetencao;
            atividadeAtiva = true;
            var (razao, score) = amostra.SileroDetectouVoz && amostra.StemVocalForte
                ? (RazaoAtividadeVocalMusica.SileroEStemVocal, 1.0)
                : amostra.SileroDetectouVoz
                    ? (RazaoAtividadeVocalMusica.Silero, 0.94)
                    : (RazaoAtividadeVocalMusica.StemVocal, 0.90);

            return CriarResultado(evidenciaVocal: true, score, razao);
        }

        // During calibration the mix is never used as evidence. Each non-vocal block goes into the
        // average, and only the retention left over from earlier direct evidence keeps ducking
        // open.
        if (blocosCalibrados < opcoes.BlocosCalibracao)
        {
            AdicionarCalibracao(rms, banda);
            if (atividadeAtiva && blocosRetencaoRestantes > 0)
            {
                blocosRetencaoRestantes--;
                return CriarResultado(true, 0.55, RazaoAtividadeVocalMusica.Histerese);
            }

            atividadeAtiva = false;
            return CriarResultado(false, 0.0, RazaoAtividadeVocalMusica.Calibracao);
        }

        var deltaRms = rms - referenciaRmsDbfs;
        var deltaBanda = banda - referenciaBandaVocal;
        var aumentoRelevante = deltaRms >= opcoes.AumentoMinimoRmsDb
            && deltaBanda >= opcoes.AumentoMinimoBandaVocal
            && banda >= opcoes.ProporcaoMinimaBandaVocal;

        // After a run longer than MaximoBlocosContinuosSomenteMix is rejected, the mix stays muted
        // while it sits at least half the normal thresholds above the reference. With the defaults
        // that is 2.5 dB and 0.035 of band share. The sustained plateau cannot reopen ducking
        // until it drops back.
        if (patamarMixSuprimido)
        {
            if (deltaRms >= opcoes.AumentoMinimoRmsDb * 0.5
                && deltaBanda >= opcoes.AumentoMinimoBandaVocal * 0.5)
            {
                return CriarResultado(false, 0.0, RazaoAtividadeVocalMusica.Nenhuma);
            }

            patamarMixSuprimido = false;
        }

        // The cooldown runs only once the suppressed plateau has ended. It then rejects
        // BlocosPersistenciaMix more blocks and clears retention, so a return to level does not
        // inherit the earlier activity.
        if (blocosCooldownMix > 0)
        {
            blocosCooldownMix--;
            blocosMixPersistentes = 0;
            atividadeAtiva = false;
            blocosRetencaoRestantes = 0;
            return CriarResultado(false, 0.0, RazaoAtividadeVocalMusica.Nenhuma);
        }

        if (aumentoRelevante)
        {
            blocosMixPersistentes++;
            // Strictly greater than: with the defaults, blocks 3 to 14 of a run report
            // MixPersistente and block 15 cuts the run. The validation keeps the maximum at least
            // equal to the persistence, so confirmation is always reachable.
            if (blocosMixPersistentes > opcoes.MaximoBlocosContinuosSomenteMix)
            {
                blocosMixPersistentes = 0;
                blocosRetencaoRestantes = 0;
                atividadeAtiva = false;
                blocosCooldownMix = opcoes.BlocosPersistenciaMix;
                patamarMixSuprimido = true;
                return CriarResultado(false, 0.0, RazaoAtividadeVocalMusica.Nenhuma);
            }

            var scoreMix = CalcularScoreMix(deltaRms, deltaBanda);

            if (blocosMixPersistentes >= opcoes.BlocosPersistenciaMix)
            {
                atividadeAtiva = true;
                blocosRetencaoRestantes = opcoes.BlocosRetencao;
                return CriarResultado(true, scoreMix, RazaoAtividadeVocalMusica.MixPersistente);
            }

            // This branch only runs while the run is still being confirmed after the activity was
            // already active, such as right after Silero or stem evidence. It keeps ducking open
            // with a score of at least 0.55 instead of dropping it while the count starts over.
            if (atividadeAtiva)
            {
                return CriarResultado(true, Math.Max(0.55, scoreMix), RazaoAtividadeVocalMusica.Histerese);
            }

            return CriarResultado(false, scoreMix, RazaoAtividadeVocalMusica.MixEmConfirmacao);
        }

        // Any block without a relevant rise resets the run, so the persistence counts strictly
        // consecutive blocks.
        blocosMixPersistentes = 0;

        if (atividadeAtiva && blocosRetencaoRestantes > 0)
        {
            blocosRetencaoRestantes--;
            return CriarResultado(true, 0.55, RazaoAtividadeVocalMusica.Histerese);
        }

        atividadeAtiva = false;
        blocosRetencaoRestantes = 0;
        // The reference only follows the audio in blocks that are quiet and outside retention.
        // Voice and peaks never pull the baseline up, which keeps later rises from being absorbed.
        AtualizarReferencia(rms, banda);

        return CriarResultado(false, 0.0, RazaoAtividadeVocalMusica.Nenhuma);
    }

    public void Resetar()
    {
        blocosCalibrados = 0;
        somaRmsCalibracao = 0;
        somaBandaCalibracao = 0;
        referenciaRmsDbfs = 0;
        referenciaBandaVocal = 0;
        blocosMixPersistentes = 0;
        blocosRetencaoRestantes = 0;
        atividadeAtiva = false;
        blocosCooldownMix = 0;
        patamarMixSuprimido = false;
    }

    private void AdicionarCalibracao(double rmsDbfs, double proporcaoBanda)
    {
        somaRmsCalibracao += rmsDbfs;
        somaBandaCalibracao += proporcaoBanda;
        blocosCalibrados++;
        // The reference is the running mean of the blocks added so far. For example, -20 dB and
        // -24 dB give -22 dB, so the baseline is usable even before calibration ends.
        referenciaRmsDbfs = somaRmsCalibracao / blocosCalibrados;
        referenciaBandaVocal = somaBandaCalibracao / blocosCalibrados;
    }

    private void AtualizarReferencia(double rmsDbfs, double proporcaoBanda)
    {
        var taxa = opcoes.TaxaAtualizacaoReferencia;
        // This is an exponential average. With a rate of 0.06, a reference of -20 dB and a block
        // at -10 dB, the result is -19.4 dB. A rate of 0 freezes the baseline and a rate of 1
        // replaces it.
        referenciaRmsDbfs = (referenciaRmsDbfs * (1.0 - taxa)) + (rmsDbfs * taxa);
        referenciaBandaVocal = (referenciaBandaVocal * (1.0 - taxa)) + (proporcaoBanda * taxa);
    }

    private double CalcularScoreMix(double aumentoRms, double aumentoBanda)
    {
        // Each component saturates at twice its minimum threshold. With the defaults, a rise of
        // 7.5 dB gives 0.75 and a band rise of 0.14 gives 1.0. The total is 0.35 plus 0.25 times
        // each component, for a range of 0.35 to 0.85. So mix evidence always scores below Silero
        // at 0.94 and the stem at 0.90.
        var scoreRms = Math.Clamp(aumentoRms / (opcoes.AumentoMinimoRmsDb * 2.0), 0.0, 1.0);
        var scoreBanda = Math.Clamp(aumentoBanda / (opcoes.AumentoMinimoBandaVocal * 2.0), 0.0, 1.0);
        return Math.Clamp(0.35 + (scoreRms * 0.25) + (scoreBanda * 0.25), 0.0, 0.85);
    }

    private ResultadoAtividadeVocalMusica CriarResultado(
        bool evidenciaVocal,
        double score,
        RazaoAtividadeVocalMusica razao) => new(
            evidenciaVocal,
            Math.Clamp(score, 0.0, 1.0),
            razao,
            EmCalibracao: blocosCalibrados < opcoes.BlocosCalibracao,
            BlocosPersistentes: blocosMixPersistentes);

    private static double NormalizarRms(double valor)
    {
        // Silence, whether NaN or negative infinity, maps to the -120 dB floor and saturation maps
        // to 0 dB, so the averages never take NaN or infinity.
        if (double.IsNaN(valor) || double.IsNegativeInfinity(valor))
        {
            return -120.0;
        }

        if (double.IsPositiveInfinity(valor))
        {
            return 0.0;
        }

        return Math.Clamp(valor, -120.0, 0.0);
    }

    private static double NormalizarProporcao(double valor)
    {
        if (!double.IsFinite(valor))
        {
            return 0.0;
        }

        return Math.Clamp(valor, 0.0, 1.0);
    }

    private static void ValidarOpcoes(OpcoesDetectorAtividadeVocalMusica opcoes)
    {
        if (opcoes.BlocosCalibracao < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(opcoes.BlocosCalibracao));
        }

        if (opcoes.BlocosPersistenciaMix < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(opcoes.BlocosPersistenciaMix));
        }

        if (opcoes.BlocosRetencao < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(opcoes.BlocosRetencao));
        }

        // If the maximum were below the persistence, the run would be cut before it was ever
        // confirmed.
        if (opcoes.MaximoBlocosContinuosSomenteMix < opcoes.BlocosPersistenciaMix)
        {
            throw new ArgumentOutOfRangeException(nameof(opcoes.MaximoBlocosContinuosSomenteMix));
        }

        if (opcoes.AumentoMinimoRmsDb <= 0
            || opcoes.AumentoMinimoBandaVocal <= 0
            || opcoes.ProporcaoMinimaBandaVocal < 0
            || opcoes.ProporcaoMinimaBandaVocal > 1
            || opcoes.TaxaAtualizacaoReferencia < 0
            || opcoes.TaxaAtualizacaoReferencia > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(opcoes), "Os limiares do detector são inválidos.");
        }
    }
}

public enum RazaoAtividadeVocalMusica
{
    Nenhuma,
    Calibracao,
    Silero,
    StemVocal,
    SileroEStemVocal,
    MixEmConfirmacao,
    MixPersistente,
    Histerese
}
