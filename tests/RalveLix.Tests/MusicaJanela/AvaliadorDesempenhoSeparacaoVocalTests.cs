namespace RalveLix.Tests.MusicaJanela;

/// <summary>
/// The rule ProcessarJanelaSeparacaoVocalAsync follows to drop vocal separation for the rest of
/// the session: two slow windows in a row (real-time factor above 0.85, or not finite).
/// </summary>
public sealed class AvaliadorDesempenhoSeparacaoVocalTests
{
    [Theory]
    [InlineData(new[] { 0.9, 1.1 }, true)]
    [InlineData(new[] { 0.9, 0.5, 0.9 }, false)]
    [InlineData(new[] { 0.85, 0.85, 0.85 }, false)]
    [InlineData(new[] { 0.4, double.PositiveInfinity, double.NaN }, true)]
    public void FallbackSoAposDuasJanelasLentasSeguidas(double[] fatores, bool fallbackEsperado)
    {
        var avaliador = new AvaliadorDesempenhoSeparacaoVocal(0.85);

        ResultadoDesempenhoSeparacaoVocal ultimo = default;
        foreach (var fator in fatores)
            ultimo = avaliador.Observar(fator);

        Assert.Equal(fallbackEsperado, ultimo.DeveAtivarFallback);
        Assert.Equal(fatores[^1] is > 0.85 or double.NaN, ultimo.MedicaoLenta);
    }
}
