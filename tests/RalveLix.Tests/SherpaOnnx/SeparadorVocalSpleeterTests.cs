/*
 * Checks float-stem to interleaved PCM16 conversion and its metrics. A quiet stem is scaled
 * linearly, and a stem above full scale gets headroom. Spikes are softly limited and NaN becomes
 * silence.
 */
namespace RalveLix.Tests;

public class SeparadorVocalSpleeterTests
{
    [Theory]
    [InlineData(0.5f, 16384, false)]
    [InlineData(2.0f, 27570, true)]
    public void ConverteStemFloatEmPcm16ComMetricas(float nivel, short pcmEsperado, bool aplicouHeadroom)
    {
        float[][] canais = [Enumerable.Repeat(nivel, 1000).ToArray(), Enumerable.Repeat(-nivel, 1000).ToArray()];
        canais[0][10] = 4f;
        canais[0][20] = -4f;
        canais[1][30] = float.NaN;

        (byte[] dados, MetricasConversaoStemVocal m) =
            SeparadorVocalSpleeter.ConverterFloatParaPcm16Intercalado(canais);

        // Two channels of 1000 samples at 2 bytes each. The NaN at channel 1, frame 30 lands at
        // byte (30·2+1)·2 = 122.
        Assert.Equal(4000, dados.Length);
        Assert.Equal(pcmEsperado, BitConverter.ToInt16(dados, 0));
        Assert.Equal(-pcmEsperado, BitConverter.ToInt16(dados, 2));
        Assert.Equal(0, BitConverter.ToInt16(dados, (30 * 2 + 1) * 2));
        Assert.InRange(BitConverter.ToInt16(dados, 10 * 4), 27571, 29204);
        Assert.Equal(2000, m.TotalAmostras);
        Assert.Equal(1, m.AmostrasNaoFinitas);
        // At level 2 every finite sample exceeds full scale, 1000 plus 999. At 0.5 only the two ±4
        // spikes do.
        Assert.Equal(nivel > 1 ? 1999 : 2, m.AmostrasQueExcediamPcm);
        Assert.Equal(2, m.AmostrasLimitadasSuavemente);
        Assert.Equal(4, m.PicoAntesLinear);
        Assert.Equal(nivel, m.PicoRobustoAntesLinear);
        Assert.InRange(m.PicoDepoisLinear, 0.8414, 0.8913);
        Assert.Equal(aplicouHeadroom, m.AplicouHeadroom);
    }
}
