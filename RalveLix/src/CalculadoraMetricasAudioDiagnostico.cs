/*
 * Computes diagnostic figures over raw interleaved audio bytes. Calcular decodes every sample of
 * every channel and accumulates RMS, peak, clipping count and DC offset.
 * CalcularProporcaoEnergiaBandaVocal mixes the channels down to mono, runs overlapping
 * Hamming-windowed FFTs and measures how much spectral energy falls in a vocal band. Both methods
 * decode through LerAmostraNormalizada. It maps PCM and float samples to roughly -1..1 and counts
 * non-finite floats as invalid.
 */
using System.Buffers.Binary;

namespace RalveLix;

internal static class CalculadoraMetricasAudioDiagnostico
{
    private const double LimiarClipping = 0.999;
    private const int TamanhoFftMusica = 2048;
    /// <summary>
    /// The window is built once and shared read-only by every FFT call, and its length matches the
    /// FFT size.
    /// </summary>
    private static readonly float[] JanelaHammingMusica = Enumerable
        .Range(0, TamanhoFftMusica)
        .Select(indice => (float)NAudio.Dsp.FastFourierTransform.HammingWindow(indice, TamanhoFftMusica))
        .ToArray();

    public static MetricasAudioDiagnostico Calcular(
        ReadOnlySpan<byte> audio,
        FormatoAudioDiagnostico formato)
    {
        var bytesPorAmostra = formato.BitsPorAmostra / 8;
        // Trailing bytes that do not fill a whole frame are ignored and reported as
        // BytesIgnoradosNoFim.
        var bytesCompletos = audio.Length - (audio.Length % formato.AlinhamentoBloco);
        // For 16-bit stereo (block align 4) and 1001 bytes, the complete bytes are 1000, giving
        // 250 frames and 500 samples, with 1 byte reported as ignored.
        long frames = bytesCompletos / formato.AlinhamentoBloco;
        long totalAmostras = bytesCompletos / bytesPorAmostra;
        var somaQuadrados = 0.0;
        var somaValores = 0.0;
        var maximo = 0.0;
        long clipping = 0;
        long invalidas = 0;

        // Channels are not separated here, so the statistics cover all channels pooled together.
        for (var indice = 0; indice + bytesPorAmostra <= bytesCompletos; indice += bytesPorAmostra)
        {
            var valor = LerAmostraNormalizada(
                audio.Slice(indice, bytesPorAmostra),
                formato,
                ref invalidas);
            var absoluto = Math.Abs(valor);
            somaValores += valor;
            somaQuadrados += valor * valor;
            maximo = Math.Max(maximo, absoluto);
            // The threshold sits just below full scale, so a 16-bit sample of 32767 (about
            // 0.99997) counts as clipped.
            if (absoluto >= LimiarClipping)
            {
                clipping++;
            }
        }

        // With no complete samples, these figures are 0 instead of being divided by zero.
        var rms = totalAmostras == 0 ? 0 : Math.Sqrt(somaQuadrados / totalAmostras);
        var media = totalAmostras == 0 ? 0 : somaValores / totalAmostras;
        var percentualClipping = totalAmostras == 0 ? 0 : clipping * 100.0 / totalAmostras;

        // Duration is frames over rate, so 250 frames at 48000 Hz give about 5.2 ms.
        return new MetricasAudioDiagnostico(
            Quadros: frames,
            Amostras: totalAmostras,
            DuracaoMs: frames * 1000.0 / formato.TaxaAmostragem,
            RmsLinear: rms,
            RmsDbFs: ParaDbFs(rms),
            PicoLinear: maximo,
            PicoDbFs: ParaDbFs(maximo),
            AmostrasClipadas: clipping,
            PercentualClipado: percentualClipping,
            OffsetDc: media,
            AmostrasInvalidas: invalidas,
            BytesIgnoradosNoFim: audio.Length - bytesCompletos);
    }

    /// <summary>
    /// Calcula a fração da energia espectral entre 180 Hz e 5 kHz dentro da faixa de 80 Hz a 8 kHz.
    /// Usa janelas de Hamming de 2048 amostras e média entre canais.
    /// </summary>
    public static double CalcularProporcaoEnergiaBandaVocal(
        ReadOnlySpan<byte> audio,
        FormatoAudioDiagnostico formato)
    {
        const int tamanhoFft = TamanhoFftMusica;
        var bytesPorAmostra = formato.BitsPorAmostra / 8;
        var alinhamentoBloco = formato.AlinhamentoBloco;
        var frames = audio.Length / alinhamentoBloco;
        // At least one full 2048-frame window is needed, and unknown sample sizes also give 0.
        if (bytesPorAmostra <= 0 || frames < tamanhoFft)
        {
            return 0d;
        }

        // A hop of half the FFT size makes consecutive windows overlap by 50%.
        const int passo = tamanhoFft / 2;
        var energiaBanda = 0d;
        var energiaTotal = 0d;
        var janelas = 0;
        var complexos = new NAudio.Dsp.Complex[tamanhoFft];
        for (var inicio = 0; inicio + tamanhoFft <= frames; inicio += passo)
        {
            long invalidasJanela = 0;
            for (var indice = 0; indice < tamanhoFft; indice++)
            {
                var frame = inicio + indice;
                var desloc = frame * alinhamentoBloco;
                double valor = 0;
                for (var canal = 0; canal < formato.Canais; canal++)
                {
                    var o = desloc + canal * bytesPorAmostra;
                    valor += LerAmostraNormalizada(audio.Slice(o, bytesPorAmostra), formato, ref invalidasJanela);
                }
                // The channels of a frame are averaged to mono before the window weight is
                // applied.
                valor /= formato.Canais;
                complexos[indice].X = (float)(valor * JanelaHammingMusica[indice]);
                complexos[indice].Y = 0;
            }

            // The second argument is log2 of the size (2^11 = 2048), and true requests the forward
            // transform.
            NAudio.Dsp.FastFourierTransform.FFT(true, 11, complexos);
            // Bin width is rate/TamanhoFftMusica, e.g. about 23.4 Hz at 48 kHz.
            var resolucaoHz = formato.TaxaAmostragem / (double)tamanhoFft;
            // The upper limit is 8 kHz or the Nyquist frequency, whichever is lower; at 11025 Hz
            // it becomes 5512.5 Hz.
            var frequenciaMaxima = Math.Min(8000d, formato.TaxaAmostragem / 2d);
            // Bins run from 1 up to just below half the size, which skips the DC bin and the
            // mirrored upper half.
            for (var bin = 1; bin < tamanhoFft / 2; bin++)
            {
                var frequencia = bin * resolucaoHz;
                if (frequencia < 80d || frequencia > frequenciaMaxima)
                {
                    continue;
                }
                var c = complexos[bin];
                // Power is the squared magnitude. Energy accumulates over all windows, so the
                // result is a ratio of totals, not an average of per-window ratios.
                var potencia = c.X * c.X + c.Y * c.Y;
                energiaTotal += potencia;
                if (frequencia >= 180d && frequencia <= 5000d)
                {
                    energiaBanda += potencia;
                }
            }
            janelas++;
        }

        // Silence or no usable bins yields 0 rather than a division by zero.
        if (janelas == 0 || energiaTotal <= 0)
        {
            return 0d;
        }
        return Math.Clamp(energiaBanda / energiaTotal, 0d, 1d);
    }

    private static double LerAmostraNormalizada(
        ReadOnlySpan<byte> bytes,
        FormatoAudioDiagnostico formato,
        ref long invalidas)
    {
        // Float data is read as 32-bit little-endian. NaN or infinity is counted in invalidas and
        // contributes 0.
        if (formato.EhFloat)
        {
            var valor = BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(bytes));
            if (!float.IsFinite(valor))
            {
                invalidas++;
                return 0;
            }
            return valor;
        }

        // 8-bit PCM is unsigned around 128. The other depths are signed and divided by 2^(bits-1),
        // so a 16-bit -32768 becomes exactly -1.0. Any other depth yields 0.
        return formato.BitsPorAmostra switch
        {
            8 => (bytes[0] - 128) / 128.0,
            16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768.0,
            24 => LerPcm24(bytes) / 8388608.0,
            32 => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648.0,
            _ => 0
        };
    }

    private static int LerPcm24(ReadOnlySpan<byte> bytes)
    {
        // Assembles three little-endian bytes and sign-extends bit 23, so bytes 00 00 80 give
        // -8388608, which normalizes to -1.0.
        var valor = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);
        if ((valor & 0x0080_0000) != 0)
        {
            valor |= unchecked((int)0xFF00_0000);
        }
        return valor;
    }

    /// <summary>
    /// Converts to decibels relative to full scale, e.g. 0.5 gives about -6.02 dBFS. Zero or
    /// non-finite input yields null because its logarithm is undefined.
    /// </summary>
    private static double? ParaDbFs(double valor)
        => valor <= 0 || !double.IsFinite(valor)
            ? null
            : 20 * Math.Log10(valor);
}
