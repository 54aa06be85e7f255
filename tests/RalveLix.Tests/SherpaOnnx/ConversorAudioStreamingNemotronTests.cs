/*
 * Feeds 0.2 s blocks of 16-bit stereo at 48 kHz to ConversorAudioStreamingNemotron and expects 16
 * kHz mono floats. A block whose format differs from the constructor's throws
 * InvalidDataException.
 */
using System.IO;
using NAudio.Wave;

namespace RalveLix.Tests;

public class ConversorAudioStreamingNemotronTests
{
    [Fact]
    public void ReamostraEstereo48kParaMono16kERejeitaOutroFormato()
    {
        WaveFormat formato = new(48_000, 16, 2);
        var conversor = new ConversorAudioStreamingNemotron(formato);
        // 0,2 s com esquerda 0,5 e direita 0,25: a média mono é 0,375.
        byte[] bloco = new byte[9600 * 4];
        for (int i = 0; i < bloco.Length; i += 4)
        {
            BitConverter.TryWriteBytes(bloco.AsSpan(i), (short)16384);
            BitConverter.TryWriteBytes(bloco.AsSpan(i + 2), (short)8192);
        }

        // 9600 frames divided by 3 gives 3200 samples. Sample values are checked on the second
        // block.
        Assert.Equal(3200, conversor.Adicionar(bloco, formato).Length);
        float[] segundo = conversor.Adicionar(bloco, formato);

        Assert.Equal(3200, segundo.Length);
        Assert.All(segundo, amostra => Assert.Equal(0.375f, amostra, 0.001f));
        Assert.Throws<InvalidDataException>(() => conversor.Adicionar(bloco, new WaveFormat(44_100, 16, 2)));
    }
}
