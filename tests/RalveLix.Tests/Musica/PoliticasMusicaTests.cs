using NAudio.Wave;

namespace RalveLix.Tests.Musica;

public class PoliticasMusicaTests
{
    [Theory]
    // Outside Whisper mode both controls come back untouched.
    [InlineData(false, true, 2, "CarregamentoPreferencias", "MixOriginal", true)]
    // A saved Original Mix unchecks separation on load; any other saved source checks it.
    [InlineData(true, true, 2, "CarregamentoPreferencias", "MixOriginal", false)]
    [InlineData(true, false, 1, "CarregamentoPreferencias", "Vocal", true)]
    [InlineData(true, false, -1, "CarregamentoPreferencias", "Automatico", true)]
    // Enabling the list with separation checked does not keep Original Mix.
    [InlineData(true, true, 2, "FonteHabilitada", "Automatico", true)]
    // Unchecking separation moves the source to Original Mix.
    [InlineData(true, false, 1, "SeparacaoDesmarcada", "MixOriginal", false)]
    public void FonteWhisperESeparacaoSaemCoerentes(
        bool modoWhisper, bool separacao, int indice, string alteracao, string fonteEsperada, bool separacaoEsperada)
    {
        var estado = PoliticaFonteWhisperMusica.SincronizarInterface(
            modoWhisper, separacao, indice, Enum.Parse<AlteracaoFonteWhisperMusica>(alteracao));

        Assert.Equal(Enum.Parse<FonteWhisperMusica>(fonteEsperada), estado.Fonte);
        Assert.Equal(separacaoEsperada, estado.SeparacaoMarcada);
        Assert.Equal(estado.Fonte, PoliticaFonteWhisperMusica.ObterFonte(PoliticaFonteWhisperMusica.ObterIndice(estado.Fonte)));
    }

    /// <summary>
    /// Engine index as PrepararMotorReconhecimentoMusicaAsync reads it: 0 pauses, 1 continuous, 2 Whisper.
    /// </summary>
    [Theory]
    [InlineData(0, true, "Vocal", false)]
    [InlineData(2, false, "Vocal", true)]
    [InlineData(2, false, "Automatico", true)]
    [InlineData(2, false, "MixOriginal", false)]
    [InlineData(2, true, "MixOriginal", true)]
    [InlineData(1, false, "Vocal", false)]
    [InlineData(1, true, "MixOriginal", true)]
    public void SeparacaoRodaSoQuandoMarcadaOuQuandoAFonteWhisperPrecisa(int motor, bool separacao, string fonte, bool esperado)
    {
        bool pausas = motor == 0, continuo = motor == 1;

        Assert.Equal(esperado, PoliticaFonteWhisperMusica.DeveExecutarSeparacao(
            !continuo && !pausas, pausas, continuo, false, separacao, Enum.Parse<FonteWhisperMusica>(fonte)));
    }

    [Theory]
    [InlineData("the love", "pt", true)]
    [InlineData("in the", "pt", false)]
    [InlineData("Don\u2019t stop", "pt", true)]
    [InlineData("  você é meu tesouro  ", "pt", false)]
    [InlineData("você é meu tesouro", "en", true)]
    [InlineData("eu te amo", "en", false)]
    [InlineData("you are my love", " EN ", false)]
    [InlineData("you are my love", "es", true)]
    [InlineData("   ", "pt", false)]
    public void TextoQueContradizOIdiomaDaLetraEhDescartado(string texto, string idioma, bool bloqueado)
    {
        var resultado = PoliticaIdiomaLetraMusica.Aplicar(texto, idioma);

        Assert.Equal(bloqueado, resultado.FoiBloqueado);
        Assert.Equal(bloqueado ? string.Empty : texto.Trim(), resultado.TextoAceito);
        Assert.Equal(bloqueado, resultado.Mensagem.Length > 0);
    }

    [Theory]
    [InlineData(true, 2.0, 0.0)]
    [InlineData(false, 2.0, 2.0)]
    [InlineData(false, double.NaN, -1.0)]
    [InlineData(true, -0.5, -1.0)]
    public void SoOPrimeiroStemUtilMantemASobreposicao(bool primeiro, double sobreposicao, double esperado)
    {
        if (esperado < 0)
            Assert.Throws<ArgumentOutOfRangeException>(() => PoliticaContinuidadeStemVocalMusica.ObterSegundosDescartarNoInicio(primeiro, sobreposicao));
        else
            Assert.Equal(esperado, PoliticaContinuidadeStemVocalMusica.ObterSegundosDescartarNoInicio(primeiro, sobreposicao));
    }

    private static readonly WaveFormat Formato = new(16000, 16, 1);

    /// <summary>3 s of 16-bit mono: a sustained 440 Hz tone at the amplitude given, plus an optional single click.</summary>
    private static byte[] Audio(double amplitudeTom, double clique = 0)
    {
        var audio = new byte[48000 * 2];
        for (int i = 0; i < 48000; i++)
            BitConverter.TryWriteBytes(audio.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 440 * i / 16000.0) * amplitudeTom * short.MaxValue));
        if (clique > 0)
            BitConverter.TryWriteBytes(audio.AsSpan(24000 * 2), (short)(clique * short.MaxValue));
        return audio;
    }

    [Theory]
    [InlineData(0.0, 0.0, true, false)]
    [InlineData(0.0001, 0.0, true, false)]
    // One loud click in silence is an isolated transient, not voice.
    [InlineData(0.0, 0.5, true, true)]
    [InlineData(0.02, 0.0, false, false)]
    [InlineData(0.02, 0.5, false, false)]
    public void QuaseSilencioEPicoIsoladoSaoIgnoradosVozSustentadaNao(double tom, double clique, bool ignorar, bool picoIsolado)
    {
        var resultado = PoliticaQuaseSilencioQwenMusica.Avaliar(Audio(tom, clique), Formato);

        Assert.Equal(ignorar, resultado.DeveIgnorar);
        Assert.Equal(picoIsolado, resultado.PicoIsolado);
    }

    [Fact]
    public void AmostrasNaoFinitasContamComoSilencioEFormatoAcolchoadoEhRecusado()
    {
        var flutuante = WaveFormat.CreateIeeeFloatWaveFormat(16000, 1);
        var audio = new byte[16000 * 4];
        for (int i = 0; i < 16000; i++)
            BitConverter.TryWriteBytes(audio.AsSpan(i * 4), i % 2 == 0 ? float.NaN : float.PositiveInfinity);

        Assert.True(PoliticaQuaseSilencioQwenMusica.Avaliar(audio, flutuante).DeveIgnorar);
        Assert.Throws<ArgumentException>(() => PoliticaQuaseSilencioQwenMusica.Avaliar(
            audio, WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, 16000, 1, 64000, 4, 24)));
    }

    [Theory]
    // Sustained stem near the mix level: useful.
    [InlineData(0.1, -20.0, 0L, true)]
    // Stem at about -50 dBFS is more than 24 dB under a -20 dBFS mix, but fine when the mix level is unknown.
    [InlineData(0.0045, -20.0, 0L, false)]
    [InlineData(0.0045, double.NaN, 0L, true)]
    // Non-finite samples from the separator void the stem whatever its level.
    [InlineData(0.1, -20.0, 3L, false)]
    // A lone click is not usable evidence.
    [InlineData(0.0, -20.0, 0L, false)]
    public void StemVocalSoServeComEnergiaSustentadaConversaoValidaENivelPertoDoMix(
        double tom, double rmsMix, long naoFinitas, bool util)
    {
        var acustica = PoliticaQuaseSilencioQwenMusica.Avaliar(Audio(tom, tom == 0 ? 0.5 : 0), Formato);
        var conversao = new MetricasConversaoStemVocal(48000, naoFinitas, 0, 0, 0, 0, 0, 0, 0, 0);

        var resultado = PoliticaQualidadeStemVocalMusica.Avaliar(acustica, conversao, double.IsNaN(rmsMix) ? null : rmsMix);

        Assert.Equal(util, resultado.TemEvidenciaUtil);
        Assert.Equal(naoFinitas == 0, resultado.ConversaoValida);
    }
}
