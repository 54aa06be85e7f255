using NAudio.Wave;

namespace RalveLix.Tests.Musica;

public class RastreadorPausasMusicaTests
{
    private static readonly WaveFormat Formato = new(16000, 16, 1);
    private static readonly TimeSpan Bloco = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// 16-bit mono PCM: a 440 Hz tone when <paramref name="tom"/> is true, digital silence otherwise.
    /// </summary>
    private static byte[] GerarBloco(bool tom, int indiceBloco)
    {
        int amostras = (int)(Formato.SampleRate * Bloco.TotalSeconds);
        var audio = new byte[amostras * 2];
        for (int i = 0; tom && i < amostras; i++)
        {
            double t = (indiceBloco * amostras + i) / (double)Formato.SampleRate;
            BitConverter.TryWriteBytes(audio.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 440 * t) * 0.3 * short.MaxValue));
        }
        return audio;
    }

    /// <summary>
    /// Feeds the blocks as the pause mode does: voice is whatever the near-silence policy does not
    /// ignore, and each block counts for its own audio length.
    /// </summary>
    private static List<DecisaoRastreadorPausasMusica> Alimentar(RastreadorPausasMusica rastreador, params (bool Tom, int Blocos)[] trechos)
    {
        var decisoes = new List<DecisaoRastreadorPausasMusica>();
        int indice = 0;
        foreach (var (tom, blocos) in trechos)
        {
            for (int i = 0; i < blocos; i++, indice++)
            {
                byte[] audio = GerarBloco(tom, indice);
                bool haVocal = !PoliticaQuaseSilencioQwenMusica.Avaliar(audio, Formato).DeveIgnorar;
                decisoes.Add(rastreador.Processar(haVocal, TimeSpan.FromSeconds(audio.Length / (double)Formato.AverageBytesPerSecond)));
            }
        }
        return decisoes;
    }

    private static RastreadorPausasMusica CriarComoModoPausas(int linhasPorTela) => new(linhasPorTela, new OpcoesRastreadorPausasMusica
    {
        DuracaoConfirmacaoInicio = TimeSpan.FromMilliseconds(800),
        DuracaoMinimaVocal = TimeSpan.FromMilliseconds(800),
        DuracaoConfirmacaoPausa = TimeSpan.FromSeconds(1.8),
    });

    [Fact]
    public void TomSeguidoDeSilencioConfirmaAPausaEAProximaFraseAvancaATela()
    {
        var rastreador = CriarComoModoPausas(linhasPorTela: 1);

        var decisoes = Alimentar(rastreador, (true, 20), (false, 20), (true, 10));

        Assert.Equal(1, decisoes.Count(d => d.InicioVocalConfirmado && !d.DeveAvancarTela));
        var fim = Assert.Single(decisoes, d => d.FimVocalConfirmado);
        Assert.Equal(EstadoRastreadorPausasMusica.PausaConfirmada, fim.Estado);
        Assert.True(fim.AvancoArmado);
        var avanco = Assert.Single(decisoes, d => d.DeveAvancarTela);
        Assert.Equal(1, avanco.QuantidadeLinhasAvanco);
        Assert.Equal(EstadoRastreadorPausasMusica.VocalAtivo, decisoes[^1].Estado);
    }

    [Theory]
    // A start shorter than its confirmation falls back to waiting for voice.
    [InlineData(5, 20, 0, EstadoRastreadorPausasMusica.AguardandoVocal)]
    // Voice that resumes before the pause is confirmed keeps the same line open.
    [InlineData(20, 10, 1, EstadoRastreadorPausasMusica.VocalAtivo)]
    public void SomCurtoOuSilencioCurtoNaoFechaUmaFrase(int blocosTom, int blocosSilencio, int blocosRetomada, EstadoRastreadorPausasMusica estadoFinal)
    {
        var rastreador = CriarComoModoPausas(linhasPorTela: 2);

        var decisoes = Alimentar(rastreador, (true, blocosTom), (false, blocosSilencio), (true, blocosRetomada));

        Assert.Equal(estadoFinal, decisoes[^1].Estado);
        Assert.DoesNotContain(decisoes, d => d.FimVocalConfirmado);
        Assert.Equal(0, rastreador.FrasesConcluidasNaTela);
    }
}
