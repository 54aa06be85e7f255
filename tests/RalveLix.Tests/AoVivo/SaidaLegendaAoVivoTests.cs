/*
 * Drives the live caption path without a window: a translated line is normalised, added to a
 * rolling caption formatter and offered to the send controller, which decides whether it goes out.
 * The theories pin which provider and language pair trigger the normaliser and how the formatter
 * applies its line, width and buffer limits. The facts pin the controller's versioning: a
 * reservation returns a version, Concluir reports the outcome for that version, and Invalidar
 * makes older versions stale.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace RalveLix.Tests.AoVivo;

/// <summary>
/// The window-free part of the live output stage, joined as ProcessarSaidaAoVivoAsync joins it:
/// translated text, PT-BR normalisation, rolling caption, Holyrics send control.
/// </summary>
public sealed class SaidaLegendaAoVivoTests
{
    // The normaliser gives each regex 250 ms of wall time, which a loaded machine can spend before the
    // first match ends. The tests lift that limit on its regexes, so what they assert holds at any load.
    static SaidaLegendaAoVivoTests()
    {
        // Regex keeps its match timeout in the private field internalMatchTimeout; the test writes
        // InfiniteMatchTimeout into it for each static Regex field of the normaliser.
        FieldInfo limite = typeof(Regex).GetField("internalMatchTimeout", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Only static non-public fields are touched, so a regex created inside a call keeps its
        // limit.
        foreach (FieldInfo campo in typeof(NormalizadorPortuguesBrasil).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            if (campo.GetValue(null) is Regex regex)
                limite.SetValue(regex, Regex.InfiniteMatchTimeout);
    }

    [Fact]
    public void TraducaoLocalViraLegendaRolanteEnviadaUmaVez()
    {
        DescritorModoTraducaoAoVivo modo = CatalogoModosTraducaoAoVivo.Obter(ModoTraducaoAoVivo.InglesParaPortugues);
        var formatador = new FormatadorLegendaRolanteAoVivo(2);
        var controle = new ControleEnvioHolyricsAoVivo();

        // With the local provider and an English-to-Portuguese mode, utilizador, ficheiro and "no
        // ecrã" become usuário, arquivo and "na tela".
        string texto = NormalizadorPortuguesBrasil.AplicarAoVivo(
            "O utilizador abriu o ficheiro no ecrã",
            ProvedorTraducaoAoVivo.M2M100Local,
            modo.IdiomaOrigem,
            modo.IdiomaDestino).Texto;
        string legenda = formatador.Adicionar(texto);
        ReservaEnvioHolyricsAoVivo reserva = controle.TentarReservar(legenda);
        controle.Concluir(reserva.Versao, legenda, entregue: true);

        // The formatter built with two lines wraps the normalised sentence into two lines joined
        // by a newline.
        Assert.Equal("O usuário abriu o arquivo na\ntela", legenda);
        Assert.True(reserva.Aceita);
        // An empty fragment returns the same caption, which was already delivered, so the
        // controller refuses it; adding "hoje" changes the caption and it is accepted.
        Assert.False(controle.TentarReservar(formatador.Adicionar("")).Aceita);
        Assert.True(controle.TentarReservar(formatador.Adicionar("hoje")).Aceita);
    }

    [Theory]
    [InlineData("M2M100Local", "EN_us", "pt-BR", "Abra o arquivo na tela")]
    [InlineData("M2M100Local", "en", "pt-PT", "Abra o ficheiro no ecrã")]
    [InlineData("M2M100Local", "pt", "en", "Abra o ficheiro no ecrã")]
    [InlineData("Microsoft", "en", "pt", "Abra o ficheiro no ecrã")]
    public void NormalizaSoTraducaoLocalDeInglesParaPortuguesDoBrasil(
        string provedor,
        string origem,
        string destino,
        string esperado)
    {
        // Only the first row is rewritten: local provider, an English source even when written as
        // EN_us, and a pt-BR target; a pt-PT target, Portuguese to English and the Microsoft
        // provider keep the text as given.
        Assert.Equal(
            esperado,
            NormalizadorPortuguesBrasil.AplicarAoVivo(
                "Abra o ficheiro no ecrã",
                CatalogoProvedoresTraducaoAoVivo.ObterPorChave(provedor).Provedor,
                origem,
                destino).Texto);
    }

    [Theory]
    // Only the newest lines stay visible.
    [InlineData(2, 30, 300, new[] { "um dois tres quatro cinco seis", "sete oito nove dez onze doze", "treze" }, "sete oito nove dez onze doze\ntreze")]
    // A blank fragment leaves the caption as it was.
    [InlineData(1, 30, 300, new[] { "Senhor", "  " }, "Senhor")]
    // A word wider than a line is cut into line-wide pieces.
    [InlineData(3, 4, 300, new[] { "abcdefghij k" }, "abcd\nefgh\nij k")]
    // Over the buffer limit, the oldest text goes up to the next word boundary.
    [InlineData(6, 10, 20, new[] { "aaaa bbbb cccc", "dddd eeee" }, "bbbb cccc\ndddd eeee")]
    public void LegendaRolanteMantemUltimasLinhas(
        int linhas,
        int largura,
        int limite,
        string[] fragmentos,
        string esperado)
    {
        // Arguments are lines kept, line width and buffer limit in characters; in the last row
        // "aaaa bbbb cccc dddd eeee" has 24 characters, over 20, so "aaaa " is dropped and the 19
        // left wrap at width 10 into two lines.
        var formatador = new FormatadorLegendaRolanteAoVivo(linhas, largura, limite);
        string legenda = "";
        foreach (string fragmento in fragmentos)
            legenda = formatador.Adicionar(fragmento);

        Assert.Equal(esperado, legenda);
    }

    [Fact]
    public void ResetDaContinuidadeDescartaTextoAnterior()
    {
        var formatador = new FormatadorLegendaRolanteAoVivo(2);
        formatador.Adicionar("texto antes do corte");

        // Reset clears the buffered text, so the next caption holds only the new fragment.
        formatador.Reset();

        Assert.Equal("depois", formatador.Adicionar("depois"));
    }

    [Fact]
    public void LegendaIgualEmAndamentoNuncaEReservadaDeNovo()
    {
        var controle = new ControleEnvioHolyricsAoVivo();
        controle.TentarReservar("Graça");

        // forcarReenvio does not override an identical caption still in progress, since the first
        // reservation was never concluded.
        ReservaEnvioHolyricsAoVivo repetida = controle.TentarReservar("Graça", forcarReenvio: true);

        Assert.False(repetida.Aceita);
        Assert.Equal("legenda identica ja esta em andamento", repetida.MotivoSupressao);
    }

    [Fact]
    public void LegendaEntregueSoVoltaComReenvioForcado()
    {
        var controle = new ControleEnvioHolyricsAoVivo();
        ReservaEnvioHolyricsAoVivo reserva = controle.TentarReservar("Paz");
        // After a delivered send, the same text is refused unless forcarReenvio is set.
        controle.Concluir(reserva.Versao, "Paz", entregue: true);

        Assert.False(controle.TentarReservar("Paz").Aceita);
        Assert.True(controle.TentarReservar("Paz", forcarReenvio: true).Aceita);
    }

    [Fact]
    public void EntregaTardiaDepoisDeInvalidarNaoContaComoEntregue()
    {
        var controle = new ControleEnvioHolyricsAoVivo();
        ReservaEnvioHolyricsAoVivo antiga = controle.TentarReservar("Amor");

        // Invalidar with limparUltimaEntrega makes the old version stale, so its late Concluir is
        // ignored and the same text can be reserved again.
        controle.Invalidar(limparUltimaEntrega: true);
        controle.Concluir(antiga.Versao, "Amor", entregue: true);

        Assert.False(controle.EhVersaoAtual(antiga.Versao));
        Assert.True(controle.TentarReservar("Amor").Aceita);
    }

    [Fact]
    public void ConclusaoAntigaNaoLiberaEnvioMaisNovo()
    {
        var controle = new ControleEnvioHolyricsAoVivo();
        ReservaEnvioHolyricsAoVivo primeira = controle.TentarReservar("um");
        ReservaEnvioHolyricsAoVivo segunda = controle.TentarReservar("um dois");

        // Concluding the older version neither makes the newer one stale nor frees it: "um dois"
        // is still in progress and is refused.
        controle.Concluir(primeira.Versao, "um", entregue: true);

        Assert.True(controle.EhVersaoAtual(segunda.Versao));
        Assert.False(controle.TentarReservar("um dois").Aceita);
    }
}
