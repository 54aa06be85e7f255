/*
 * Conditions consecutive blocks of interleaved music audio in place of the caller's format. It
 * decodes each sample to a double in [-1, 1], then steers a dB gain toward a target RMS at bounded
 * dB-per-second rates. A peak limiter with instant attack and exponential release follows, and the
 * result is re-encoded in the same format. The constructor validates the format and options once
 * and precomputes the limiter constants. Each span call makes an analysis pass over the whole
 * block and then a per-frame gain-and-limit pass. Both gains persist in fields between calls, so
 * one stream's blocks must pass through one instance in order, and Resetar restores the starting
 * values.
 */
using NAudio.Wave;

namespace RalveLix;

public sealed class CondicionadorAudioMusica
{
    /// <summary>
    /// Sample layouts that LerAmostra and EscreverAmostra switch on; the PCM width is read from
    /// Formato.BitsPerSample.
    /// </summary>
    private enum CodificacaoAmostra
    {
        Pcm,
        IeeeFloat32
    }

    /// <summary>
    /// ObterCodificacao compares an extensible format's SubFormat with these two values to treat it
    /// as PCM or IEEE float; any other subformat keeps the declared Encoding.
    /// </summary>
    private static readonly Guid SubtipoPcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtipoIeeeFloat = new("00000003-0000-0010-8000-00AA00389B71");

    private readonly OpcoesCondicionadorAudioMusica opcoes;
    private readonly CodificacaoAmostra codificacao;
    /// <summary>
    /// Size of one channel's sample. The constructor requires it times Channels to equal
    /// BlockAlign, so frames are packed with no padding.
    /// </summary>
    private readonly int bytesPorAmostra;
    /// <summary>
    /// Limiter ceiling as linear amplitude, e.g. -1 dBFS gives about 0.891.
    /// </summary>
    private readonly double tetoLimitadorLinear;
    /// <summary>
    /// Fraction of the remaining gap to 1.0 that the limiter recovers each frame. A 0.05 s release
    /// at 48000 Hz spans 2400 frames, giving 1 - exp(-1/2400) ≈ 0.000416.
    /// </summary>
    private readonly double coeficienteLiberacaoLimitador;

    /// <summary>
    /// Automatic gain in dB, carried across Processar calls so that adjacent blocks continue one
    /// ramp instead of restarting.
    /// </summary>
    private double ganhoAtualDb;

    /// <summary>
    /// Options are validated before any value is derived from them. ObterCodificacao must run
    /// before the BlockAlign check because it supplies bytesPorAmostra.
    /// </summary>
    public CondicionadorAudioMusica(
        WaveFormat formato,
        OpcoesCondicionadorAudioMusica? opcoes = null)
    {
        Formato = formato ?? throw new ArgumentNullException(nameof(formato));
        this.opcoes = opcoes ?? new OpcoesCondicionadorAudioMusica();
        ValidarOpcoes(this.opcoes);
        codificacao = ObterCodificacao(Formato, out bytesPorAmostra);

        var bytesPorFrame = checked(bytesPorAmostra * Formato.Channels);
        // Both processing loops step through samples back to back, so padded frames are rejected;
        // 16-bit stereo, for example, must have BlockAlign 4.
        if (Formato.BlockAlign != bytesPorFrame)
            throw new NotSupportedException(
                "O formato usa preenchimento ou alinhamento de quadro não suportado pelo condicionador.");

        tetoLimitadorLinear = ParaLinear(this.opcoes.TetoLimitadorDbFs);
        var dtSegundos = this.opcoes.LiberacaoLimitador.TotalSeconds;
        coeficienteLiberacaoLimitador = 1.0 - Math.Exp(-1.0 / (dtSegundos * Formato.SampleRate));
        ganhoAtualDb = this.opcoes.GanhoInicialDb;
    }

    public WaveFormat Formato { get; }

    public double GanhoAtualDb => ganhoAtualDb;

    /// <summary>
    /// Current limiter attenuation as a negative dB value, or 0 when not limiting; a limiter gain
    /// of exactly 0 reports negative infinity because ParaDb returns null.
    /// </summary>
    public double ReducaoAtualLimitadorDb => ganhoAtualLimitador < 1.0
        ? ParaDb(ganhoAtualLimitador) ?? double.NegativeInfinity
        : 0.0;

    /// <summary>
    /// Allocates output of the same length and delegates; the span overload throws unless the
    /// length is a whole number of frames.
    /// </summary>
    public ResultadoCondicionamentoAudioMusica Processar(byte[] audio)
    {
        ArgumentNullException.ThrowIfNull(audio);

        var saida = new byte[audio.Length];
        var metricas = Processar(audio.AsSpan(), saida.AsSpan());
        return new ResultadoCondicionamentoAudioMusica(saida, Formato, metricas);
    }

    /// <summary>
    /// entrada and saida must have equal length in whole frames. The first pass measures the entire
    /// block before any gain is chosen, so one target gain applies to every frame of the block.
    /// </summary>
    public MetricasCondicionamentoAudioMusica Processar(
        ReadOnlySpan<byte> entrada,
        Span<byte> saida)
    {
        ValidarBuffers(entrada, saida);

        // Empty input returns metrics without touching either gain.
        if (entrada.IsEmpty)
            return CriarMetricasVazias();

        var frames = entrada.Length / Formato.BlockAlign;
        var amostrasAnalisadas = checked((long)frames * Formato.Channels);

        double energiaEntrada = 0;
        double picoEntrada = 0;
        long amostrasEntradaInvalidas = 0;
        // Walks every sample of every channel; non-finite float samples are counted and contribute
        // zero to energy and peak.
        for (var offset = 0; offset < entrada.Length; offset += bytesPorAmostra)
        {
            var amostra = LerAmostra(entrada.Slice(offset, bytesPorAmostra), out var invalida);
            if (invalida)
                amostrasEntradaInvalidas++;

            energiaEntrada += amostra * amostra;
            picoEntrada = Math.Max(picoEntrada, Math.Abs(amostra));
        }

        // RMS is taken over all channels together. All-zero input gives 0, which ParaDb turns into
        // null, and this counts as silent.
        var rmsEntradaDb = ParaDb(Math.Sqrt(energiaEntrada / amostrasAnalisadas));
        var silencioso = rmsEntradaDb is null
            || rmsEntradaDb.Value <= opcoes.LimiarSilencioDbFs;

        // Target = target RMS minus measured RMS, e.g. -18 dBFS target and -30 dBFS measured gives
        // +12 dB, then clamped to the option bounds. A silent block keeps the current gain, so
        // silence never pushes the gain up.
        var ganhoAlvoDb = silencioso
            ? ganhoAtualDb
            : Math.Clamp(
                opcoes.RmsAlvoDbFs - rmsEntradaDb!.Value,
                opcoes.GanhoMinimoDb,
                opcoes.GanhoMaximoDb);

        var ganhoInicial = ganhoAtualDb;
        // Rates become dB per frame, e.g. 6 dB/s at 48000 Hz is 0.000125 dB per frame. Stepping
        // per frame keeps all channels on one shared gain.
        var passoAumento = opcoes.VelocidadeAumentoGanhoDbPorSegundo / Formato.SampleRate;
        var passoReducao = opcoes.VelocidadeReducaoGanhoDbPorSegundo / Formato.SampleRate;

        double energiaSaida = 0;
        double picoSaida = 0;
        double ganhoDbSoma = 0;
        // Lowest limiter gain reached in the block, reported as the deepest reduction in dB.
        double ganhoLinearMinimo = 1.0;
        long framesLimitados = 0;
        // Holds one frame's decoded samples so the frame peak can be found before the limiter gain
        // is settled and then reused for writing.
        var amostrasFrame = new double[Formato.Channels];

        for (var frame = 0; frame < frames; frame++)
        {
            // Moves one step toward the target, using the rise rate when the target is at or above
            // the current gain and the fall rate otherwise; silent blocks hold the gain fixed.
            if (!silencioso)
                ganhoAtualDb = Aproximar(ganhoAtualDb, ganhoAlvoDb,
                    ganhoAlvoDb >= ganhoAtualDb ? passoAumento : passoReducao);

            ganhoDbSoma += ganhoAtualDb;
            var ganhoLinearAutomacao = ParaLinear(ganhoAtualDb);
            double picoPotencialFrame = 0;
            var offsetFrame = frame * Formato.BlockAlign;

            // Finds the frame's largest magnitude after automatic gain but before limiting; this
            // is what the limiter must bring under the ceiling.
            for (var canal = 0; canal < Formato.Channels; canal++)
            {
                var offset = offsetFrame + canal * bytesPorAmostra;
                var amostra = LerAmostra(entrada.Slice(offset, bytesPorAmostra), out _);
                amostrasFrame[canal] = amostra;
                picoPotencialFrame = Math.Max(
                    picoPotencialFrame,
                    Math.Abs(amostra * ganhoLinearAutomacao));
            }

            // Release runs every frame before the peak check, so the limiter gain drifts back
            // toward 1.0 whenever no new peak forces it down.
            ganhoAtualLimitador +=
                (1.0 - ganhoAtualLimitador) * coeficienteLiberacaoLimitador;

            // Attack is immediate: the gain drops at once to ceiling over peak, e.g. 0.891 / 1.2 ≈
            // 0.743. Math.Min keeps a deeper reduction that is still releasing.
            if (picoPotencialFrame > tetoLimitadorLinear)
            {
                var ganhoNecessario = tetoLimitadorLinear / picoPotencialFrame;
                ganhoAtualLimitador = Math.Min(
                    ganhoAtualLimitador,
                    ganhoNecessario);
            }

            ganhoAtualLimitador = Math.Clamp(ganhoAtualLimitador, 0.0, 1.0);
            // Frames count as limited below 0.999999, so a release that has nearly reached 1.0 no
            // longer counts.
            if (ganhoAtualLimitador < 0.999999)
                framesLimitados++;

            ganhoLinearMinimo = Math.Min(ganhoLinearMinimo, ganhoAtualLimitador);
            // One combined gain for all channels of the frame preserves the balance between them.
            var ganhoLinearSaida = ganhoLinearAutomacao * ganhoAtualLimitador;

            for (var canal = 0; canal < Formato.Channels; canal++)
            {
                // Clamping at the ceiling bounds every written sample, even if the limiter gain
                // alone leaves a value slightly above it.
                var amostra = Math.Clamp(
                    amostrasFrame[canal] * ganhoLinearSaida,
                    -tetoLimitadorLinear,
                    tetoLimitadorLinear);
                var offset = offsetFrame + canal * bytesPorAmostra;
                EscreverAmostra(saida.Slice(offset, bytesPorAmostra), amostra);

                // Output metrics use the clamped values before encoding, so encoding rounding is
                // not reflected.
                energiaSaida += amostra * amostra;
                picoSaida = Math.Max(picoSaida, Math.Abs(amostra));
            }
        }

        var rmsSaidaDb = ParaDb(Math.Sqrt(energiaSaida / amostrasAnalisadas));
        // frames is at least 1 here, because empty input returned early and partial frames were
        // rejected.
        var ganhoMedioDb = ganhoDbSoma / frames;
        return new MetricasCondicionamentoAudioMusica(
            frames,
            amostrasAnalisadas,
            TimeSpan.FromSeconds(frames / (double)Formato.SampleRate),
            rmsEntradaDb,
            ParaDb(picoEntrada),
            rmsSaidaDb,
            ParaDb(picoSaida),
            ganhoAlvoDb,
            ganhoInicial,
            ganhoMedioDb,
            ganhoAtualDb,
            ParaDb(ganhoLinearMinimo) ?? 0.0,
            framesLimitados,
            amostrasEntradaInvalidas,
            silencioso);
    }

    /// <summary>
    /// Restores both the automatic and limiter gains so the next stream starts without the previous
    /// stream's state.
    /// </summary>
    public void Resetar()
    {
        ganhoAtualDb = opcoes.GanhoInicialDb;
        ganhoAtualLimitador = 1.0;
    }

    /// <summary>
    /// Limiter gain as a linear factor in [0, 1], where 1.0 means no reduction; it persists across
    /// calls like ganhoAtualDb.
    /// </summary>
    private double ganhoAtualLimitador = 1.0;

    /// <summary>
    /// Reports every gain figure as the unchanged current gain, all levels as null, no limiting,
    /// and silence.
    /// </summary>
    private MetricasCondicionamentoAudioMusica CriarMetricasVazias() => new(
        0,
        0,
        TimeSpan.Zero,
        null,
        null,
        null,
        null,
        ganhoAtualDb,
        ganhoAtualDb,
        ganhoAtualDb,
        ganhoAtualDb,
        0.0,
        0,
        0,
        true);

    private void ValidarBuffers(
        ReadOnlySpan<byte> entrada,
        Span<byte> saida)
    {
        if (saida.Length != entrada.Length)
            throw new ArgumentException(
                "Entrada e saída devem ter o mesmo comprimento.",
                nameof(saida));

        if (entrada.Length % Formato.BlockAlign != 0)
            throw new ArgumentException(
                "O áudio deve conter somente quadros completos.",
                nameof(entrada));
    }

    /// <summary>
    /// Float samples that are non-finite become 0 and are flagged; finite ones are clamped to [-1,
    /// 1]. PCM is divided by the magnitude of its most negative code, e.g. 16-bit -32768 → -1.0 and
    /// 32767 → about 0.99997. 8-bit is unsigned and centred on 128.
    /// </summary>
    private double LerAmostra(
        ReadOnlySpan<byte> bytes,
        out bool invalida)
    {
        invalida = false;
        if (codificacao == CodificacaoAmostra.IeeeFloat32)
        {
            var valor = BitConverter.Int32BitsToSingle(
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes));
            if (!float.IsFinite(valor))
            {
                invalida = true;
                return 0;
            }

            return Math.Clamp(valor, -1f, 1f);
        }

        // The constructor only admits 8, 16, 24 and 32 bits for PCM, so the default arm is not
        // reached with a validated format.
        return Formato.BitsPerSample switch
        {
            8 => (bytes[0] - 128) / 128.0,
            16 => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768.0,
            24 => LerPcm24(bytes) / 8388608.0,
            32 => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648.0,
            _ => throw new InvalidOperationException("Formato validado ficou inconsistente.")
        };
    }

    /// <summary>
    /// Inverse of LerAmostra: clamps to [-1, 1] and then encodes in the same layout, always writing
    /// exactly bytesPorAmostra bytes.
    /// </summary>
    private void EscreverAmostra(Span<byte> destino, double amostra)
    {
        amostra = Math.Clamp(amostra, -1.0, 1.0);

        if (codificacao == CodificacaoAmostra.IeeeFloat32)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
                destino,
                BitConverter.SingleToInt32Bits((float)amostra));
            return;
        }

        switch (Formato.BitsPerSample)
        {
            case 8:
                // Unsigned offset encoding, e.g. 0 → 128, -1 → 0, and 1 → 256, which is clamped to
                // 255.
                destino[0] = (byte)Math.Clamp(
                    (int)Math.Round(amostra * 128.0 + 128.0),
                    0,
                    255);
                break;
            case 16:
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
                    destino,
                    (short)ConverterPcmAssinado(amostra, 32767, 32768));
                break;
            case 24:
            {
                // Writes three bytes low byte first; shifting a negative int keeps its
                // two's-complement bytes, so the sign carries into the top byte.
                var valor = ConverterPcmAssinado(amostra, 8388607, 8388608);
                destino[0] = (byte)valor;
                destino[1] = (byte)(valor >> 8);
                destino[2] = (byte)(valor >> 16);
                break;
            }
            case 32:
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
                    destino,
                    ConverterPcmAssinadoLongo(amostra));
                break;
            default:
                throw new InvalidOperationException("Formato validado ficou inconsistente.");
        }
    }

    /// <summary>
    /// Positives scale by the largest positive code and negatives by the magnitude of the smallest,
    /// so each endpoint hits its own extreme: 16-bit 1.0 → 32767 and -1.0 → -32768.
    /// </summary>
    private static int ConverterPcmAssinado(
        double amostra,
        int maximoPositivo,
        int moduloMinimoNegativo)
    {
        if (amostra >= 1.0)
            return maximoPositivo;
        if (amostra <= -1.0)
            return -moduloMinimoNegativo;

        var escolhido = amostra >= 0
            ? amostra * maximoPositivo
            : amostra * moduloMinimoNegativo;
        return (int)Math.Round(escolhido);
    }

    /// <summary>
    /// Same asymmetric scaling for 32-bit, done in double because the negative multiplier
    /// 2147483648 does not fit in an int.
    /// </summary>
    private static int ConverterPcmAssinadoLongo(double amostra)
    {
        if (amostra >= 1.0)
            return int.MaxValue;
        if (amostra <= -1.0)
            return int.MinValue;

        var multiplicador = amostra >= 0
            ? 2147483647.0
            : 2147483648.0;

        return checked((int)Math.Round(amostra * multiplicador));
    }

    /// <summary>
    /// Assembles a little-endian 24-bit value and sign-extends bit 23, e.g. bytes 00 00 80 give
    /// 0x800000 → -8388608, which reads as -1.0.
    /// </summary>
    private static int LerPcm24(ReadOnlySpan<byte> bytes)
    {
        var valor = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);
        if ((valor & 0x0080_0000) != 0)
            valor |= unchecked((int)0xFF00_0000);
        return valor;
    }

    private static CodificacaoAmostra ObterCodificacao(
        WaveFormat formato,
        out int bytesPorAmostra)
    {
        if (formato.SampleRate <= 0 || formato.Channels <= 0 || formato.BlockAlign <= 0)
            throw new ArgumentException("O WaveFormat é inválido.", nameof(formato));

        var encoding = formato.Encoding;
        // An extensible format's subformat overrides its Encoding only when it matches one of the
        // two known values.
        if (formato is WaveFormatExtensible extensible)
        {
            if (extensible.SubFormat == SubtipoPcm)
                encoding = WaveFormatEncoding.Pcm;
            else if (extensible.SubFormat == SubtipoIeeeFloat)
                encoding = WaveFormatEncoding.IeeeFloat;
        }

        if (encoding == WaveFormatEncoding.IeeeFloat && formato.BitsPerSample == 32)
        {
            bytesPorAmostra = 4;
            return CodificacaoAmostra.IeeeFloat32;
        }

        if (encoding == WaveFormatEncoding.Pcm
            && formato.BitsPerSample is 8 or 16 or 24 or 32)
        {
            bytesPorAmostra = formato.BitsPerSample / 8;
            return CodificacaoAmostra.Pcm;
        }

        throw new NotSupportedException(
            "O condicionador aceita PCM 8/16/24/32-bit e IEEE float 32-bit.");
    }

    /// <summary>
    /// Rejects non-finite or out-of-range options. The silence threshold must be strictly below the
    /// target RMS, and the initial gain must lie within min..max. Errors on the min/max pair are
    /// reported under GanhoMaximoDb, and errors on either speed under
    /// VelocidadeAumentoGanhoDbPorSegundo.
    /// </summary>
    private static void ValidarOpcoes(OpcoesCondicionadorAudioMusica opcoes)
    {
        if (!double.IsFinite(opcoes.RmsAlvoDbFs)
            || opcoes.RmsAlvoDbFs < -60.0
            || opcoes.RmsAlvoDbFs > -3.0)
            throw new ArgumentOutOfRangeException(nameof(opcoes.RmsAlvoDbFs));

        if (!double.IsFinite(opcoes.LimiarSilencioDbFs)
            || opcoes.LimiarSilencioDbFs >= opcoes.RmsAlvoDbFs
            || opcoes.LimiarSilencioDbFs < -120.0)
            throw new ArgumentOutOfRangeException(nameof(opcoes.LimiarSilencioDbFs));

        if (!double.IsFinite(opcoes.GanhoMinimoDb)
            || !double.IsFinite(opcoes.GanhoMaximoDb)
            || opcoes.GanhoMinimoDb > opcoes.GanhoMaximoDb
            || opcoes.GanhoMinimoDb < -60.0
            || opcoes.GanhoMaximoDb > 48.0)
            throw new ArgumentOutOfRangeException(nameof(opcoes.GanhoMaximoDb));

        if (!double.IsFinite(opcoes.GanhoInicialDb)
            || opcoes.GanhoInicialDb < opcoes.GanhoMinimoDb
            || opcoes.GanhoInicialDb > opcoes.GanhoMaximoDb)
            throw new ArgumentOutOfRangeException(nameof(opcoes.GanhoInicialDb));

        if (!double.IsFinite(opcoes.VelocidadeAumentoGanhoDbPorSegundo)
            || opcoes.VelocidadeAumentoGanhoDbPorSegundo <= 0
            || !double.IsFinite(opcoes.VelocidadeReducaoGanhoDbPorSegundo)
            || opcoes.VelocidadeReducaoGanhoDbPorSegundo <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(opcoes.VelocidadeAumentoGanhoDbPorSegundo));

        if (!double.IsFinite(opcoes.TetoLimitadorDbFs)
            || opcoes.TetoLimitadorDbFs < -12.0
            || opcoes.TetoLimitadorDbFs >= 0.0)
            throw new ArgumentOutOfRangeException(nameof(opcoes.TetoLimitadorDbFs));

        // Release must be in (0, 5 s], which keeps the coefficient formula's denominator positive.
        if (opcoes.LiberacaoLimitador <= TimeSpan.Zero
            || opcoes.LiberacaoLimitador > TimeSpan.FromSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(opcoes.LiberacaoLimitador));
    }

    /// <summary>
    /// Moves by at most passoMaximo and never past the target, e.g. current 2.0, target 2.0001 and
    /// step 0.000125 gives exactly 2.0001.
    /// </summary>
    private static double Aproximar(
        double atual,
        double alvo,
        double passoMaximo)
    {
        if (atual < alvo)
            return Math.Min(alvo, atual + passoMaximo);
        if (atual > alvo)
            return Math.Max(alvo, atual - passoMaximo);
        return atual;
    }

    private static double ParaLinear(double db) => Math.Pow(10.0, db / 20.0);

    /// <summary>
    /// Returns null for zero, negative or non-finite input so silence can be reported as null; e.g.
    /// 0.5 → about -6.02 dB.
    /// </summary>
    private static double? ParaDb(double ganho)
    {
        if (ganho <= 0 || !double.IsFinite(ganho))
            return null;
        return 20.0 * Math.Log10(ganho);
    }
}

/// <summary>
/// Levels of one conditioned block, in dBFS (null where the block was silent or empty) and dB.
/// </summary>
public sealed record MetricasCondicionamentoAudioMusica(
    int Frames,
    long AmostrasAnalisadas,
    TimeSpan Duracao,
    double? RmsEntradaDbFs,
    double? PicoEntradaDbFs,
    double? RmsSaidaDbFs,
    double? PicoSaidaDbFs,
    double GanhoAlvoDb,
    double GanhoInicialDb,
    double GanhoMedioDb,
    double GanhoFinalDb,
    double ReducaoMaximaLimitadorDb,
    long FramesLimitados,
    long AmostrasEntradaInvalidas,
    bool Silencioso);

/// <summary>
/// The conditioned copy of a block, in the conditioner's format, with its metrics.
/// </summary>
public sealed record ResultadoCondicionamentoAudioMusica(
    byte[] Audio,
    WaveFormat Formato,
    MetricasCondicionamentoAudioMusica Metricas);
