/*
 * Tests for the music accompaniment audio path: a gain conditioner with a limiter, plus two
 * continuous windowers, one fed the raw blocks and one fed the conditioned output. Helpers build
 * the three cores with fixed options, synthesize a 16-bit tone whose phase follows the absolute
 * frame, measure peaks, and read or write little-endian integer or float samples of any width. The
 * tests check that paired windows share timing and overlap, and that the gain ramps, the limiter
 * holds its ceiling and silence freezes the gain. They also check accepted and refused formats and
 * blocks with an incomplete frame.
 */
using NAudio.Wave;

namespace RalveLix.Tests.Musica;

public class AudioContinuoMusicaTests
{
    /// <summary>
    /// At 16 kHz, 16-bit mono, one frame is 2 bytes, so an 8000-frame block is 0.5 s of audio and
    /// 16000 bytes.
    /// </summary>
    private static readonly WaveFormat Formato = new(16000, 16, 1);
    private const int QuadrosPorBloco = 8000;
    /// <summary>
    /// The -1 dBFS limiter ceiling as a linear amplitude, 10^(-1/20) ≈ 0.891, comparable with
    /// Pico16 results.
    /// </summary>
    private static readonly double Teto = Math.Pow(10, -1 / 20.0);

    /// <summary>
    /// The three audio cores as CriarNucleosAudioAcompanhamentoContinuo builds them.
    /// </summary>
    private static (CondicionadorAudioMusica, JaneladorAudioContinuoMusica, JaneladorAudioContinuoMusica) CriarNucleos(WaveFormat formato)
    {
        // Gain starts at 12 dB and is capped at 42 dB, rises at most 12 dB/s and falls at most 24
        // dB/s; the RMS target is -20 dBFS.
        var condicionador = new CondicionadorAudioMusica(formato, new OpcoesCondicionadorAudioMusica
        {
            RmsAlvoDbFs = -20.0,
            LimiarSilencioDbFs = -78.0,
            GanhoMaximoDb = 42.0,
            GanhoInicialDb = 12.0,
            VelocidadeAumentoGanhoDbPorSegundo = 12.0,
            VelocidadeReducaoGanhoDbPorSegundo = 24.0,
            TetoLimitadorDbFs = -1.0
        });
        // Both windowers get the same options, so given equal byte counts they cut windows at the
        // same frames and their outputs can be paired by position.
        var opcoes = new OpcoesJaneladorAudioContinuoMusica
        {
            DuracaoJanela = TimeSpan.FromSeconds(6),
            IntervaloJanelas = TimeSpan.FromSeconds(1.25),
            DuracaoPrimeiraJanelaParcial = TimeSpan.FromSeconds(3)
        };
        // Separate windower instances, because each keeps its own count of received frames.
        return (condicionador, new JaneladorAudioContinuoMusica(formato, opcoes), new JaneladorAudioContinuoMusica(formato, opcoes));
    }

    /// <summary>
    /// 16-bit mono tone whose phase follows the absolute frame, so every window has distinct bytes.
    /// </summary>
    private static byte[] Tom(int quadroInicial, int quadros, double amplitude)
    {
        var audio = new byte[quadros * 2];
        // Using quadroInicial + i keeps the sine continuous across consecutive blocks instead of
        // restarting at zero on each one.
        for (int i = 0; i < quadros; i++)
            BitConverter.TryWriteBytes(audio.AsSpan(i * 2), (short)(Math.Sin((quadroInicial + i) * 0.0173) * amplitude * short.MaxValue));
        return audio;
    }

    /// <summary>
    /// Largest absolute 16-bit sample as a fraction of 32768, so full scale is about 1.0.
    /// </summary>
    private static double Pico16(byte[] audio)
    {
        double pico = 0;
        for (int i = 0; i < audio.Length; i += 2)
            pico = Math.Max(pico, Math.Abs(BitConverter.ToInt16(audio, i) / 32768.0));
        return pico;
    }

    [Fact]
    public void BlocosPeriodicosSaemEmJanelasPareadasComSobreposicaoENivelCondicionado()
    {
        var (condicionador, original, condicionado) = CriarNucleos(Formato);
        var entrada = new List<byte>();
        var janelas = new List<(JanelaAudioContinuoMusica Original, JanelaAudioContinuoMusica Condicionada)>();

        // 20 blocks of 0.5 s give 10 s, or 160000 frames; an amplitude of 0.01 is about -40 dBFS
        // peak.
        for (int bloco = 0; bloco < 20; bloco++)
        {
            byte[] audio = Tom(bloco * QuadrosPorBloco, QuadrosPorBloco, 0.01);
            entrada.AddRange(audio);
            var resultado = condicionador.Processar(audio);
            var originais = original.Adicionar(audio);
            var condicionadas = condicionado.Adicionar(resultado.Audio);
            // Both windowers received the same number of bytes this call, so they must emit the
            // same number of windows.
            Assert.Equal(originais.Count, condicionadas.Count);
            janelas.AddRange(originais.Zip(condicionadas));
        }

        // 10 s received: the 3 s partial window, then 6 s windows every 1.25 s.
        Assert.Equal([0L, 0, 20000, 40000, 60000], janelas.Select(j => j.Original.QuadroInicial));
        // 48000 frames is 3 s and 96000 is 6 s. Trace: window 0..96000 is full at 6 s, then starts
        // 20000, 40000 and 60000 need frames up to 116000, 136000 and 156000, all within 160000,
        // while a start of 80000 would need 176000.
        Assert.Equal([48000L, 96000, 96000, 96000, 96000], janelas.Select(j => j.Original.QuadroFinalExclusivo - j.Original.QuadroInicial));
        Assert.Equal([true, false, false, false, false], janelas.Select(j => j.Condicionada.EhParcial));
        Assert.Equal([0L, 1, 2, 3, 4], janelas.Select(j => j.Condicionada.Sequencia));
        // Window 3 starts at frame 40000, which is 2.5 s at 16 kHz.
        Assert.Equal(TimeSpan.FromSeconds(2.5), janelas[3].Condicionada.Inicio);
        byte[] todos = [.. entrada];
        foreach (var (janelaOriginal, janelaCondicionada) in janelas)
        {
            // The raw window must be exactly the input bytes from its start frame, at 2 bytes per
            // frame.
            Assert.Equal(todos.AsSpan((int)janelaOriginal.QuadroInicial * 2, janelaOriginal.Audio.Length).ToArray(), janelaOriginal.Audio);
            // Conditioning must not change the length of the audio inside a window.
            Assert.Equal(janelaOriginal.Audio.Length, janelaCondicionada.Audio.Length);
            // At least the initial 12 dB of gain, and never above the -1 dBFS ceiling.
            Assert.InRange(Pico16(janelaCondicionada.Audio), Pico16(janelaOriginal.Audio) * 3.9, Teto);
        }
    }

    [Fact]
    public void GanhoSobeDevagarLimitadorContemPicoESilencioCongelaOGanho()
    {
        var (condicionador, _, _) = CriarNucleos(Formato);

        // A -43 dBFS RMS tone asks for +23 dB; at 12 dB/s half a second moves the gain from 12 to 18.
        var baixo = condicionador.Processar(Tom(0, QuadrosPorBloco, 0.01)).Metricas;
        Assert.False(baixo.Silencioso);
        // A sine of peak 0.01 has an RMS of 0.00707, about -43 dBFS, so reaching -20 dBFS needs
        // +23 dB.
        Assert.Equal(-43.0, baixo.RmsEntradaDbFs!.Value, 0.1);
        Assert.Equal(23.0, baixo.GanhoAlvoDb, 0.1);
        Assert.Equal(12.0, baixo.GanhoInicialDb, 6);
        // 0.5 s at 12 dB/s moves the gain up 6 dB, from 12 to 18.
        Assert.Equal(18.0, baixo.GanhoFinalDb, 3);
        Assert.Equal(0, baixo.FramesLimitados);

        // A loud block at +18 dB of gain: the limiter holds the peak at the ceiling while the gain falls at 24 dB/s.
        var alto = condicionador.Processar(Tom(QuadrosPorBloco, QuadrosPorBloco, 0.9)).Metricas;
        Assert.InRange(alto.PicoSaidaDbFs!.Value, -1.5, -1.0 + 1e-9);
        Assert.True(alto.FramesLimitados > 0);
        // At the start of the block, 0.9 × 10^(18/20) ≈ 7.1 against a ceiling of 0.89 needs about
        // 18 dB of reduction.
        Assert.True(alto.ReducaoMaximaLimitadorDb < -15);
        // 0.5 s at 24 dB/s drops the gain by 12 dB, from 18 to 6.
        Assert.Equal(6.0, alto.GanhoFinalDb, 3);

        // All-zero samples have no finite level, so RMS is null and the gain stays where the loud
        // block left it.
        var silencio = condicionador.Processar(new byte[QuadrosPorBloco * 2]).Metricas;
        Assert.True(silencio.Silencioso);
        Assert.Null(silencio.RmsEntradaDbFs);
        Assert.Equal(alto.GanhoFinalDb, silencio.GanhoFinalDb);
    }

    /// <summary>
    /// 24-bit stereo PCM, 32-bit float stereo, and an extensible 32-bit mono format.
    /// </summary>
    public static TheoryData<WaveFormat> FormatosAceitos => new()
    {
        new WaveFormat(48000, 24, 2),
        WaveFormat.CreateIeeeFloatWaveFormat(48000, 2),
        new WaveFormatExtensible(44100, 32, 1),
    };

    /// <summary>
    /// A near full-scale block in each accepted encoding comes back under the ceiling with its sign
    /// kept, so the per-encoding read and write agree.
    /// </summary>
    [Theory]
    [MemberData(nameof(FormatosAceitos))]
    public void OutrosFormatosAceitosVoltamLimitadosNoMesmoFormato(WaveFormat formato)
    {
        var (condicionador, _, _) = CriarNucleos(formato);
        int bytesAmostra = formato.BitsPerSample / 8;
        // Samples are treated as float either for the IeeeFloat tag or for an extensible format
        // whose SubFormat equals this GUID; all other formats are written as signed integers.
        bool flutuante = formato.Encoding == WaveFormatEncoding.IeeeFloat
            || formato is WaveFormatExtensible { SubFormat: var sub } && sub == new Guid("00000003-0000-0010-8000-00AA00389B71");
        // One tenth of a second of interleaved samples, for example 4800 × 2 = 9600 for 48 kHz
        // stereo.
        int amostras = formato.SampleRate / 10 * formato.Channels;
        var entrada = new byte[amostras * bytesAmostra];
        for (int i = 0; i < amostras; i++)
            Escrever(entrada.AsSpan(i * bytesAmostra, bytesAmostra), i % 2 == 0 ? 0.99 : -0.99, flutuante);

        var resultado = condicionador.Processar(entrada);

        // The result carries the very WaveFormat instance it was given.
        Assert.Same(formato, resultado.Formato);
        for (int i = 0; i < amostras; i++)
        {
            double valor = Ler(resultado.Audio.AsSpan(i * bytesAmostra, bytesAmostra), flutuante);
            // Each sample is pulled under the ceiling but stays above 0.5, so the limiter reduced
            // it without silencing it.
            Assert.InRange(Math.Abs(valor), 0.5, Teto + 1e-6);
            Assert.Equal(i % 2 == 0, valor > 0);
        }
    }

    private static void Escrever(Span<byte> destino, double valor, bool flutuante)
    {
        if (flutuante) { BitConverter.TryWriteBytes(destino, (float)valor); return; }
        // Scales to a signed integer of the slot width, for example 0.99 × 2^23 ≈ 8304721 for 3
        // bytes; the loop then writes the low byte first, so negative values keep their two's
        // complement bytes.
        long inteiro = (long)(valor * (1L << (destino.Length * 8 - 1)));
        for (int b = 0; b < destino.Length; b++)
            destino[b] = (byte)(inteiro >> (8 * b));
    }

    private static double Ler(ReadOnlySpan<byte> origem, bool flutuante)
    {
        if (flutuante) return BitConverter.ToSingle(origem);
        // Rebuilds the integer from little-endian bytes, low byte first.
        long inteiro = 0;
        for (int b = 0; b < origem.Length; b++)
            inteiro |= (long)origem[b] << (8 * b);
        int bits = origem.Length * 8;
        // Shifting left and then arithmetically right sign-extends from the slot width, so a
        // 24-bit 0xFFFFFF becomes -1 before scaling by 2^(bits-1).
        inteiro = inteiro << (64 - bits) >> (64 - bits);
        return inteiro / (double)(1L << (bits - 1));
    }

    /// <summary>
    /// A 24-bit stereo format whose 8-byte frames pad each sample to 4 bytes, and an A-law format.
    /// </summary>
    public static TheoryData<WaveFormat> FormatosRecusados => new()
    {
        // 24-bit samples padded into 32-bit slots.
        WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, 48000, 2, 48000 * 8, 8, 24),
        WaveFormat.CreateALawFormat(8000, 1),
    };

    [Theory]
    [MemberData(nameof(FormatosRecusados))]
    public void FormatoQueOCondicionadorNaoLeEhRecusadoNaCriacao(WaveFormat formato)
    {
        // The exception is raised while building the cores, before any audio is processed.
        Assert.Throws<NotSupportedException>(() => CriarNucleos(formato));
    }

    [Fact]
    public void BlocoComQuadroIncompletoEhRecusadoPorAmbosOsNucleos()
    {
        var (condicionador, original, _) = CriarNucleos(new WaveFormat(48000, 16, 2));
        // At 48 kHz 16-bit stereo a frame is 4 bytes, so 402 bytes is 100 frames plus half a
        // frame.
        var incompleto = new byte[4 * 100 + 2];

        Assert.Throws<ArgumentException>(() => condicionador.Processar(incompleto));
        Assert.Throws<ArgumentException>(() => original.Adicionar(incompleto));
        // The refused block must not be counted, so the windower's frame total stays at zero.
        Assert.Equal(0, original.TotalQuadrosRecebidos);
    }
}
