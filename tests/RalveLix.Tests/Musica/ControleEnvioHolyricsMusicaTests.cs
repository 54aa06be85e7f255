/*
 * Tests a send control that reserves lyric blocks by content and version. A block is refused while
 * it is pending or already delivered unless the send is forced, and a newer reservation supersedes
 * older versions. Invalidation can clear the record of the last delivery, and only a JSON status
 * of "ok" confirms delivery.
 */
namespace RalveLix.Tests.Musica;

public class ControleEnvioHolyricsMusicaTests
{
    [Fact]
    public void BlocoPendenteOuJaEntregueNaoSaiDuasVezesSalvoReenvioForcadoOuInvalidacao()
    {
        var controle = new ControleEnvioHolyricsMusica();

        var a = controle.TentarReservar("A", false);
        Assert.True(a.Aceita);
        Assert.False(controle.TentarReservar("A", true).Aceita);

        // A newer block supersedes the pending one; the older send still counts as delivered when it lands.
        var b = controle.TentarReservar("B", false);
        Assert.True(b.Aceita);
        Assert.False(controle.EhVersaoAtual(a.Versao));
        controle.Concluir(a.Versao, "A", entregue: true);
        // B is still pending, so a second unforced reservation of it is refused.
        Assert.False(controle.TentarReservar("B", false).Aceita);
        controle.Concluir(b.Versao, "B", entregue: true);

        Assert.False(controle.TentarReservar("B", false).Aceita);
        var forcado = controle.TentarReservar("B", true);
        Assert.True(forcado.Aceita);
        // A forced send that was not delivered is not recorded as a delivery.
        controle.Concluir(forcado.Versao, "B", entregue: false);

        long versao = controle.Invalidar(limparUltimaEntrega: true);
        Assert.True(controle.EhVersaoAtual(versao));
        // Clearing the last delivery during invalidation lets B be reserved again without forcing.
        Assert.True(controle.TentarReservar("B", false).Aceita);
    }

    [Theory]
    [InlineData("{\"status\":\"ok\"}", true)]
    [InlineData("{\"status\":\"error\"}", false)]
    [InlineData("{\"status\":true}", false)]
    [InlineData("[\"ok\"]", false)]
    [InlineData("<html>ok</html>", false)]
    [InlineData("", false)]
    public void SoStatusOkConfirmaAEntrega(string resposta, bool entregue)
    {
        // Only a JSON object whose status is the string "ok" counts; other types, arrays, HTML and
        // empty text do not.
        Assert.Equal(entregue, ControleEnvioHolyricsMusica.RespostaConfirmaEntrega(resposta));
    }
}
