namespace RalveLix.Tests.Musica;

public class ClassificadorFalaExtraMusicaTests
{
    private const string Linha = "Eu encontrei um tesouro precioso";
    private const string Proxima = "Derramo aos teus pés o meu louvor";

    [Theory]
    [InlineData("eu encontrei um tesouro precioso", 0.90, ClassificacaoIntervaloVocalMusica.Letra)]
    // Accents and punctuation are ignored, and the next line counts as lyrics too.
    [InlineData("Derramo, aos teus PÉS!", 0.90, ClassificacaoIntervaloVocalMusica.Letra)]
    [InlineData("por favor sentem igreja vamos orar juntos agora", 0.90, ClassificacaoIntervaloVocalMusica.FalaExtra)]
    // The same speech with a middling probability is not proof of extra speech.
    [InlineData("por favor sentem igreja vamos orar juntos agora", 0.70, ClassificacaoIntervaloVocalMusica.Incerto)]
    [InlineData("eu encontrei um tesouro precioso", 0.50, ClassificacaoIntervaloVocalMusica.Incerto)]
    // Religious interjections occur in lyrics and speech alike, so they never make extra speech.
    [InlineData("aleluia glória a deus amém senhor jesus", 0.95, ClassificacaoIntervaloVocalMusica.Incerto)]
    // Sharing over a third of its useful words with the lyric does not make extra speech.
    [InlineData("vamos orar tesouro precioso agora", 0.95, ClassificacaoIntervaloVocalMusica.Incerto)]
    [InlineData("", 0.95, ClassificacaoIntervaloVocalMusica.Incerto)]
    public void IntervaloEhLetraFalaExtraOuIncerto(string texto, double probabilidade, ClassificacaoIntervaloVocalMusica esperada)
    {
        var resultado = ClassificadorFalaExtraMusica.Classificar(texto, probabilidade, Linha, Proxima);

        Assert.Equal(esperada, resultado.Classificacao);
    }

    [Fact]
    public void SemLinhaDeReferenciaNadaEhVetado()
    {
        var resultado = ClassificadorFalaExtraMusica.Classificar("por favor sentem igreja vamos orar juntos agora", 0.99, "", null);

        Assert.Equal(ClassificacaoIntervaloVocalMusica.Incerto, resultado.Classificacao);
    }

    [Theory]
    [InlineData(-0.01)]
    public void ProbabilidadeForaDeZeroAUmEhRecusada(double probabilidade)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ClassificadorFalaExtraMusica.Classificar("texto", probabilidade, Linha));
    }
}
