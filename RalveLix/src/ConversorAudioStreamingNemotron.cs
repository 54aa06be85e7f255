/*
 * Turns chunks of captured PCM or IEEE float audio, at any rate and channel count, into mono float
 * samples at a target rate (16000 by default) for streaming recognition. The constructor builds
 * one pipeline that stays alive between calls: a byte buffer in the normalized input format, a
 * float view of it, an averaging downmix when there is more than one channel, and a WDL resampler.
 * Each Adicionar call first checks that the chunk's format matches the one given at construction.
 * It then pushes whole frames into the buffer and reads the resampler until it returns nothing, so
 * resampler state carries across chunks.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalveLix;

/// <summary>
/// Converte captura PCM/float para o fluxo mono 16 kHz float usado pelo Nemotron.
/// </summary>
internal sealed class ConversorAudioStreamingNemotron
{
    /// <summary>
    /// Compared with the SubFormat of a WaveFormatExtensible to decide which plain format replaces
    /// it.
    /// </summary>
    private static readonly Guid SubtipoPcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtipoIeeeFloat = new("00000003-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Built from the format as passed in, not the normalized one, so every later chunk must match
    /// on every field, including the extensible subtype.
    /// </summary>
    private readonly AssinaturaFormato assinatura;
    private readonly BufferedWaveProvider bufferEntrada;
    private readonly WdlResamplingSampleProvider resampler;

    internal ConversorAudioStreamingNemotron(WaveFormat formato, int taxaDestino = 16000)
    {
        ArgumentNullException.ThrowIfNull(formato);
        if (taxaDestino <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(taxaDestino));
        }

        WaveFormat formatoEntrada = NormalizarFormatoExtensivel(formato);
        assinatura = AssinaturaFormato.Criar(formato);
        // With ReadFully false, reads return only what is buffered, which lets the read loop in
        // Adicionar end. The 3-second capacity bounds what one chunk may add, and overflow is not
        // silently discarded.
        bufferEntrada = new BufferedWaveProvider(formatoEntrada)
        {
            BufferDuration = TimeSpan.FromSeconds(3),
            DiscardOnBufferOverflow = false,
            ReadFully = false
        };

        ISampleProvider origem = bufferEntrada.ToSampleProvider();
        // Mono input goes straight to the resampler; any other channel count is averaged down
        // first.
        if (origem.WaveFormat.Channels != 1)
        {
            origem = new DownmixMonoSampleProvider(origem);
        }

        resampler = new WdlResamplingSampleProvider(origem, taxaDestino);
    }

    /// <summary>
    /// Converte os quadros completos fornecidos, descartando um quadro final parcial.
    /// </summary>
    internal float[] Adicionar(
        byte[] audio,
        WaveFormat formato,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentNullException.ThrowIfNull(formato);
        token.ThrowIfCancellationRequested();

        if (!assinatura.Equals(AssinaturaFormato.Criar(formato)))
        {
            throw new InvalidDataException(
                "O formato do fluxo Nemotron mudou sem reiniciar o cache.");
        }

        // A partial trailing frame is dropped, not kept for the next call: with BlockAlign 4, a
        // 4003-byte chunk adds 4000 bytes.
        int bytesDisponiveis = audio.Length - (audio.Length % formato.BlockAlign);
        // A chunk shorter than one frame yields an empty array and leaves the buffer untouched.
        if (bytesDisponiveis <= 0)
        {
            return [];
        }

        bufferEntrada.AddSamples(audio, 0, bytesDisponiveis);
        // Sizes the read array near the expected output plus a margin, with a floor of 1024. For
        // example, 19200 bytes at 192000 bytes per second with a 16000 target gives 0.1 × 16000 =
        // 1600, plus 512 = 2112. The loop reads repeatedly, so a low estimate only costs extra
        // passes.
        int capacidadeEsperada = Math.Max(
            1024,
            (int)Math.Ceiling(
                (double)bytesDisponiveis
                / formato.AverageBytesPerSecond
                * resampler.WaveFormat.SampleRate) + 512);

        float[] leitura = new float[capacidadeEsperada];
        List<float> saida = new(capacidadeEsperada);
        // Reads until the resampler reports no output, collecting every batch into one list.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int lidos = resampler.Read(leitura, 0, leitura.Length);
            if (lidos <= 0)
            {
                break;
            }

            for (int i = 0; i < lidos; i++)
            {
                float amostra = leitura[i];
                // NaN or infinite samples are replaced with silence so they never reach the
                // caller.
                saida.Add(float.IsFinite(amostra) ? amostra : 0f);
            }
        }

        return [.. saida];
    }

    /// <summary>
    /// Rejects formats with a non-positive rate, channel count, block alignment or byte rate, which
    /// keeps the later divisions by BlockAlign and AverageBytesPerSecond away from zero. Extensible
    /// formats are rewritten as the equivalent plain float or PCM format, and plain formats pass
    /// through unchanged.
    /// </summary>
    private static WaveFormat NormalizarFormatoExtensivel(WaveFormat formato)
    {
        if (formato.SampleRate <= 0 || formato.Channels <= 0 || formato.BlockAlign <= 0 || formato.AverageBytesPerSecond <= 0)
        {
            throw new ArgumentException("O formato do audio e invalido.", nameof(formato));
        }

        if (formato is not WaveFormatExtensible extensivel)
        {
            return formato;
        }

        if (extensivel.SubFormat == SubtipoIeeeFloat && formato.BitsPerSample == 32)
        {
            return WaveFormat.CreateIeeeFloatWaveFormat(formato.SampleRate, formato.Channels);
        }

        // Other extensible subtypes or bit depths, such as 64-bit float, end in
        // NotSupportedException.
        if (extensivel.SubFormat == SubtipoPcm &&
            formato.BitsPerSample is 8 or 16 or 24 or 32)
        {
            return new WaveFormat(formato.SampleRate, formato.BitsPerSample, formato.Channels);
        }

        throw new NotSupportedException(
            "O Nemotron aceita PCM 8/16/24/32-bit ou IEEE float 32-bit.");
    }

    /// <summary>
    /// Value equality of this record struct is how Adicionar detects a format change; Subtipo is
    /// null for non-extensible formats.
    /// </summary>
    private readonly record struct AssinaturaFormato(
        int Taxa,
        int Canais,
        int Bits,
        int Alinhamento,
        int BytesPorSegundo,
        WaveFormatEncoding Codificacao,
        Guid? Subtipo)
    {
        internal static AssinaturaFormato Criar(WaveFormat formato)
            => new(
                formato.SampleRate,
                formato.Channels,
                formato.BitsPerSample,
                formato.BlockAlign,
                formato.AverageBytesPerSecond,
                formato.Encoding,
                formato is WaveFormatExtensible extensivel ? extensivel.SubFormat : null);
    }

    /// <summary>
    /// Averages interleaved channels into one: stereo frames (0.2, 0.6) give 0.4. Its output is
    /// mono float at the source rate.
    /// </summary>
    private sealed class DownmixMonoSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider origem;
        private readonly int canais;
        private float[] bufferEntrada = Array.Empty<float>();

        internal DownmixMonoSampleProvider(ISampleProvider origem)
        {
            this.origem = origem ?? throw new ArgumentNullException(nameof(origem));
            canais = origem.WaveFormat.Channels;
            if (canais < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(origem));
            }

            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(origem.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Asks the source for count frames' worth of interleaved samples; checked turns an
            // overflowing product into an OverflowException. The scratch array only ever grows.
            int amostrasNecessarias = checked(count * canais);
            if (bufferEntrada.Length < amostrasNecessarias)
            {
                bufferEntrada = new float[amostrasNecessarias];
            }

            int lidos = origem.Read(bufferEntrada, 0, amostrasNecessarias);
            // Only whole frames are averaged, and the return value counts output frames, not
            // source samples.
            int quadros = lidos / canais;
            for (int frame = 0; frame < quadros; frame++)
            {
                double soma = 0;
                int indice = frame * canais;
                for (int canal = 0; canal < canais; canal++)
                {
                    soma += bufferEntrada[indice + canal];
                }

                buffer[offset + frame] = (float)(soma / canais);
            }

            return quadros;
        }
    }
}
