namespace RalveLix.Tests.Musica;

public class DeteccaoPausasVocalMusicaTests
{
    private static readonly TimeSpan Bloco = TimeSpan.FromMilliseconds(100);

    private static AmostraAtividadeVocalMusica Amostra(bool silero, double rms, double banda) => new(silero, false, rms, banda);

    /// <summary>
    /// The pause-mode chain of DetectarAtividadeVocalPausasMusica and ProcessarBlocoModoPausasMusicaAsync:
    /// base detector, pause refiner, then the tracker with the refiner's evidence and pause credit.
    /// </summary>
    [Fact]
    public void FalhaDoSileroComVozSustentadaNaoFechaAFraseMasQuedaRealFecha()
    {
        var detector = new DetectorAtividadeVocalMusica();
        var refinador = new RefinadorPausasVocalMusica();
        var rastreador = new RastreadorPausasMusica(2, new OpcoesRastreadorPausasMusica
        {
            DuracaoConfirmacaoInicio = TimeSpan.FromMilliseconds(800),
            DuracaoMinimaVocal = TimeSpan.FromMilliseconds(800),
            DuracaoConfirmacaoPausa = TimeSpan.FromSeconds(1.8),
        });
        var trechos = new (int Blocos, AmostraAtividadeVocalMusica Amostra)[]
        {
            (15, Amostra(true, -20, 0.40)),
            // Silero loses the voice for 2.5 s while level and vocal band stay put.
            (25, Amostra(false, -21, 0.39)),
            (20, Amostra(false, -32, 0.15)),
        };
        var fins = new List<int>();
        int indice = 0;

        foreach (var (blocos, amostra) in trechos)
        {
            for (int i = 0; i < blocos; i++, indice++)
            {
                var refinado = refinador.Processar(amostra, detector.Processar(amostra).EvidenciaVocal, Bloco);
                var duracao = !refinado.EvidenciaVocal && refinado.CreditoPausa > Bloco ? refinado.CreditoPausa : Bloco;
                if (rastreador.Processar(refinado.EvidenciaVocal, duracao).FimVocalConfirmado)
                    fins.Add(indice);
            }
        }

        // The end is confirmed 1.8 s into the real drop, never during the Silero gap.
        Assert.Equal([40 + 17], fins);
    }

    [Fact]
    public void SomenteOMixPrecisaDeTresBlocosSeguidosECorridaLongaDemaisEhCortada()
    {
        var detector = new DetectorAtividadeVocalMusica();
        var base_ = Amostra(false, -30, 0.15);
        var subida = Amostra(false, -20, 0.35);
        var entrada = Enumerable.Repeat(base_, 8)
            .Concat(Enumerable.Repeat(subida, 16))
            .Concat(Enumerable.Repeat(base_, 3))
            .Concat(Enumerable.Repeat(subida, 3));

        string evidencias = string.Concat(entrada.Select(a => detector.Processar(a).EvidenciaVocal ? '1' : '0'));

        // Calibration, a 12-block run opened on its 3rd block and cut on the 15th, the plateau kept
        // muted, a 3-block cooldown, and a new run that opens again on its 3rd block.
        Assert.Equal("00000000" + "00111111111111" + "00" + "000" + "001", evidencias);
        Assert.Equal(RazaoAtividadeVocalMusica.Silero, detector.Processar(Amostra(true, -60, 0)).Razao);
    }

    /// <summary>
    /// P is a partial drop (2.5 dB under the learned vocal level, same band), N is back at that level.
    /// </summary>
    [Theory]
    [InlineData("PPP", 2, 300)]
    [InlineData("PPNPP", -1, 0)]
    public void QuedaParcialSoViraPausaSeContinuaECreditaTodoOTrecho(string sequencia, int indicePausa, int creditoMs)
    {
        var refinador = new RefinadorPausasVocalMusica();
        for (int i = 0; i < 10; i++)
            refinador.Processar(Amostra(true, -20, 0.40), true, Bloco);

        var resultados = sequencia.Select(c => refinador.Processar(Amostra(false, c == 'P' ? -22.5 : -20, 0.40), false, Bloco)).ToList();

        Assert.Equal(indicePausa, resultados.FindIndex(r => r.PausaAcustica));
        if (indicePausa >= 0)
            Assert.Equal(TimeSpan.FromMilliseconds(creditoMs), resultados[indicePausa].CreditoPausa);
        Assert.All(resultados.Take(indicePausa < 0 ? resultados.Count : indicePausa), r => Assert.True(r.EvidenciaVocal));
    }
}
