/*
 * Measures a block of interleaved audio for near silence and isolated transients, then turns that
 * measurement into a verdict on whether a separated vocal stem carries usable energy.
 * PoliticaQuaseSilencioQwenMusica.Avaliar resolves the sample encoding from the WaveFormat and
 * decodes every whole frame to a normalised double. It accumulates overall RMS, peak and per-100
 * ms frame activity into a ResultadoQuaseSilencioQwenMusica.
 * PoliticaQualidadeStemVocalMusica.Avaliar combines that result with conversion metrics and an
 * optional mix RMS to decide whether the stem counts as evidence, and picks one reason string.
 * Both classes are static and hold no mutable state.
 */
using System.Buffers.Binary;
using NAudio.Wave;

namespace RalveLix
{
    internal readonly record struct ResultadoQualidadeStemVocalMusica(
        bool TemEvidenciaUtil,
        bool ConversaoValida,
        bool EnergiaRelativaUtil,
        string Motivo);

    internal static class PoliticaQualidadeStemVocalMusica
    {
        /// <summary>
        /// Stem RMS below this absolute level is never useful, whatever the mix level.
        /// </summary>
        public const double LimiarRmsUtilDbFs = -55.0;
        /// <summary>
        /// With a mix at -20 dBFS the stem must reach -44 dBFS, so a stem at -50 dBFS passes the
        /// absolute floor but fails this relative check.
        /// </summary>
        public const double DiferencaMaximaAbaixoMixDb = 24.0;

        public static ResultadoQualidadeStemVocalMusica Avaliar(
            ResultadoQuaseSilencioQwenMusica acustica,
            MetricasConversaoStemVocal? conversao,
            double? rmsMixCondicionadoDbFs)
        {
            // A null conversion record, or a null or zero non-finite sample count, counts as a
            // valid conversion.
            bool conversaoValida = conversao?.AmostrasNaoFinitas is null or 0;
            // Requires a measured stem RMS; when no mix RMS is supplied, only the absolute floor
            // applies.
            bool energiaRelativaUtil = acustica.RmsDbFs is { } rmsStemDbFs
                && rmsStemDbFs >= LimiarRmsUtilDbFs
                && (!rmsMixCondicionadoDbFs.HasValue
                    || rmsStemDbFs >= rmsMixCondicionadoDbFs.Value - DiferencaMaximaAbaixoMixDb);
            // DeveIgnorar already covers both near silence and an isolated peak, so either one
            // vetoes evidence.
            bool temEvidencia = conversaoValida
                && energiaRelativaUtil
                && !acustica.DeveIgnorar;

            string motivo;
            // Reasons go from most to least specific. PicoIsolado is tested before DeveIgnorar
            // because an isolated peak also sets DeveIgnorar, and the energy reason is reached
            // only for stems that are not ignored.
            if (!conversaoValida)
            {
                motivo = "O separador produziu amostras não finitas.";
            }
            else if (acustica.PicoIsolado)
            {
                motivo = "O stem contém somente um transiente isolado.";
            }
            else if (acustica.DeveIgnorar)
            {
                motivo = "O stem está praticamente silencioso.";
            }
            else if (!energiaRelativaUtil)
            {
                motivo = "A energia do stem é baixa demais em relação ao mix.";
            }
            else
            {
                motivo = "O stem contém energia sustentada utilizável.";
            }

            return new ResultadoQualidadeStemVocalMusica(
                temEvidencia,
                conversaoValida,
                energiaRelativaUtil,
                motivo);
        }
    }

    /// <summary>
    /// Null dB values mean the level was zero or not finite; for empty input the defaulted fields
    /// keep their defaults.
    /// </summary>
    public readonly record struct ResultadoQuaseSilencioQwenMusica(
        bool DeveIgnorar,
        double? RmsDbFs,
        double? PicoDbFs,
        double? FatorCristaDb = null,
        double ProporcaoQuadrosAtivos = 0,
        bool PicoIsolado = false);

    public static class PoliticaQuaseSilencioQwenMusica
    {
        /// <summary>
        /// Near silence needs RMS at or below -70 dBFS and also peak at or below -50 dBFS; a null
        /// level passes its half of the test.
        /// </summary>
        public const double LimiarRmsDbFs = -70.0;
        public const double LimiarPicoDbFs = -50.0;
        /// <summary>
        /// An isolated peak needs RMS at or below this, a crest factor of at least 25 dB, and fewer
        /// than 8% of frames active.
        /// </summary>
        public const double LimiarRmsPicoIsoladoDbFs = -45.0;
        public const double LimiarFatorCristaPicoIsoladoDb = 25.0;
        /// <summary>
        /// A frame is active only when its RMS is strictly above -60 dBFS.
        /// </summary>
        public const double LimiarQuadroAtivoDbFs = -60.0;
        public const double ProporcaoMinimaQuadrosAtivos = 0.08;
        /// <summary>
        /// At 48000 Hz stereo a frame holds 4800 × 2 = 9600 interleaved samples.
        /// </summary>
        private const double DuracaoQuadroSegundos = 0.1;

        private enum CodificacaoAmostra
        {
            Pcm,
            IeeeFloat32
        }

        /// <summary>
        /// Compared against WaveFormatExtensible.SubFormat so that extensible headers resolve to
        /// plain PCM or IEEE float.
        /// </summary>
        private static readonly Guid SubtipoPcm =
            new("00000001-0000-0010-8000-00AA00389B71");
        private static readonly Guid SubtipoIeeeFloat =
            new("00000003-0000-0010-8000-00AA00389B71");

        public static ResultadoQuaseSilencioQwenMusica Avaliar(ReadOnlySpan<byte> audio, WaveFormat formato)
        {
            ArgumentNullException.ThrowIfNull(formato);
            CodificacaoAmostra codificacao = ObterCodificacao(formato, out int bytesPorAmostra);
            // BlockAlign must equal one sample per channel, so stepping by bytesPorAmostra never
            // splits a sample.
            if (formato.BlockAlign <= 0 || formato.Channels <= 0 || formato.BlockAlign != bytesPorAmostra * formato.Channels)
            {
                throw new ArgumentException("O formato do audio possui alinhamento invalido.", nameof(formato));
            }

            // Drops a trailing partial frame: with BlockAlign 4 and 10 bytes, only 8 bytes are
            // read.
            int bytesCompletos = audio.Length - (audio.Length % formato.BlockAlign);
            // Input shorter than one frame yields DeveIgnorar true with no levels.
            if (bytesCompletos == 0)
            {
                return new ResultadoQuaseSilencioQwenMusica(true, null, null);
            }

            // Counts individual channel samples rather than frames, so the RMS averages all
            // channels together.
            long amostrasObservadas = bytesCompletos / bytesPorAmostra;
            double somaQuadrados = 0;
            double picoAmostrado = 0;
            // Math.Max keeps at least one sample per channel when the rate times 0.1 rounds to
            // zero.
            int amostrasPorQuadro = Math.Max(
                formato.Channels,
                (int)Math.Round(formato.SampleRate * DuracaoQuadroSegundos) * formato.Channels);
            double somaQuadradosQuadroAtual = 0;
            int amostrasQuadroAtual = 0;
            int totalQuadros = 0;
            int quadrosAtivos = 0;

            for (int indice = 0; indice < bytesCompletos; indice += bytesPorAmostra)
            {
                double amostra = LerAmostra(audio.Slice(indice, bytesPorAmostra), codificacao, bytesPorAmostra);
                somaQuadrados += amostra * amostra;
                picoAmostrado = Math.Max(picoAmostrado, Math.Abs(amostra));
                somaQuadradosQuadroAtual += amostra * amostra;
                amostrasQuadroAtual++;

                if (amostrasQuadroAtual >= amostrasPorQuadro)
                {
                    RegistrarQuadro(somaQuadradosQuadroAtual, amostrasQuadroAtual, ref totalQuadros, ref quadrosAtivos);
                    somaQuadradosQuadroAtual = 0;
                    amostrasQuadroAtual = 0;
                }
            }

            // The leftover tail becomes a shorter final frame and still counts toward the frame
            // total.
            if (amostrasQuadroAtual > 0)
            {
                RegistrarQuadro(somaQuadradosQuadroAtual, amostrasQuadroAtual, ref totalQuadros, ref quadrosAtivos);
            }

            double rms = Math.Sqrt(somaQuadrados / amostrasObservadas);
            double? rmsDb = ParaDbFs(rms);
            double? picoDb = ParaDbFs(picoAmostrado);
            bool quaseSilencio = rmsDb is null or <= LimiarRmsDbFs
                && picoDb is null or <= LimiarPicoDbFs;
            // Crest factor in dB: a peak of 0.5 over an RMS of 0.01 gives 20·log10(50) ≈ 34 dB.
            double? fatorCristaDb = rms > 0 && picoAmostrado > 0
                ? 20.0 * Math.Log10(picoAmostrado / rms)
                : null;
            double proporcaoQuadrosAtivos = totalQuadros > 0
                ? quadrosAtivos / (double)totalQuadros
                : 0;
            // Flags a loud transient in an otherwise quiet signal; for 10 s of audio (100 frames),
            // fewer than 8 frames may be active.
            bool picoIsolado = rmsDb is not null and <= LimiarRmsPicoIsoladoDbFs
                && fatorCristaDb is not null and >= LimiarFatorCristaPicoIsoladoDb
                && proporcaoQuadrosAtivos < ProporcaoMinimaQuadrosAtivos;

            // Either condition makes the block ignorable, and the detailed metrics are returned in
            // both cases.
            return new ResultadoQuaseSilencioQwenMusica(
                quaseSilencio || picoIsolado,
                rmsDb,
                picoDb,
                fatorCristaDb,
                proporcaoQuadrosAtivos,
                picoIsolado);
        }

        private static void RegistrarQuadro(double somaQuadrados, int quantidadeAmostras, ref int quadros, ref int quadrosAtivos)
        {
            if (quantidadeAmostras <= 0)
            {
                return;
            }

            // A silent frame gives a null dB value, so it counts toward the total but never as
            // active.
            double? rmsQuadroDb = ParaDbFs(Math.Sqrt(somaQuadrados / quantidadeAmostras));
            quadros++;
            if (rmsQuadroDb is not null and > LimiarQuadroAtivoDbFs)
            {
                quadrosAtivos++;
            }
        }

        private static CodificacaoAmostra ObterCodificacao(WaveFormat formato, out int bytesPorAmostra)
        {
            WaveFormatEncoding formatTag = formato.Encoding;
            // An extensible header's recognised SubFormat overrides its Encoding tag; an
            // unrecognised one leaves the original tag in place.
            if (formato is WaveFormatExtensible extensivel)
            {
                if (extensivel.SubFormat == SubtipoPcm)
                {
                    formatTag = WaveFormatEncoding.Pcm;
                }
                else if (extensivel.SubFormat == SubtipoIeeeFloat)
                {
                    formatTag = WaveFormatEncoding.IeeeFloat;
                }
            }

            // Float is accepted only at 32 bits; any other float width falls through to the
            // exception.
            if (formatTag == WaveFormatEncoding.IeeeFloat && formato.BitsPerSample == 32)
            {
                bytesPorAmostra = 4;
                return CodificacaoAmostra.IeeeFloat32;
            }

            bool pcm = formatTag == WaveFormatEncoding.Pcm
                && formato.BitsPerSample is 8 or 16 or 24 or 32;
            if (pcm)
            {
                bytesPorAmostra = formato.BitsPerSample / 8;
                return CodificacaoAmostra.Pcm;
            }

            throw new NotSupportedException(
                $"Formato de audio nao suportado pelo gate: {formato.Encoding}, {formato.BitsPerSample} bits.");
        }

        /// <summary>
        /// Returns samples scaled to roughly -1..1. Non-finite floats read as 0, so NaN or infinity
        /// cannot corrupt the sums.
        /// </summary>
        private static double LerAmostra(ReadOnlySpan<byte> bytes, CodificacaoAmostra codificacao, int bytesPorAmostra)
        {
            if (codificacao == CodificacaoAmostra.IeeeFloat32)
            {
                float valor = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(bytes));
                return float.IsFinite(valor) ? valor : 0f;
            }

            // 8-bit PCM is unsigned and centred on 128. Wider PCM is signed little-endian divided
            // by its full-scale magnitude, so the most negative value maps to exactly -1.
            return bytesPorAmostra switch
            {
                1 => (bytes[0] - 128) / 128.0,
                2 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768.0,
                3 => LerPcm24(bytes) / 8388608.0,
                4 => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648.0,
                _ => 0
            };
        }

        private static int LerPcm24(ReadOnlySpan<byte> bytes)
        {
            int valor = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);
            // Sign-extends from bit 23: the bytes 00 00 80 give 0x800000, which becomes -8388608
            // and reads as -1.0.
            if ((valor & 0x800000) != 0)
            {
                valor |= unchecked((int)0xFF000000);
            }
            return valor;
        }

        /// <summary>
        /// Zero, negative or non-finite input gives null rather than negative infinity; an input of
        /// 0.5 gives about -6.02 dBFS.
        /// </summary>
        private static double? ParaDbFs(double valor)
        {
            return valor > 0 && double.IsFinite(valor) ? 20.0 * Math.Log10(valor) : null;
        }
    }
}
