/*
 * Runs TradutorAzure against a local HttpListener that answers one request with a given status and
 * body while recording what the client sent. The success test checks the whole request shape and
 * the parsed translation. The failure test checks how a service error surfaces to the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RalveLix.Tests.Traducao;

public sealed class TradutorAzureTests
{
    /// <summary>
    /// One captured request holds the method, the path, the api-version, from and to query values,
    /// the key and region headers, and the body as normalized JSON.
    /// </summary>
    private sealed record SolicitacaoRecebida(
        string Metodo,
        string Caminho,
        string? Versao,
        string? De,
        string? Para,
        string? Chave,
        string? Regiao,
        string Corpo);

    [Fact]
    public async Task TraduzPeloEndpointConfigurado()
    {
        using HttpListener servidor = IniciarServidor(out string endereco);
        var configuracao = new ConfiguracaoApp
        {
            TradutorAzureEndpoint = endereco,
            TradutorAzureChave = "chave-teste",
            TradutorAzureRegiao = "brazilsouth",
        };
        DescritorModoTraducaoAoVivo modo = CatalogoModosTraducaoAoVivo.Obter(ModoTraducaoAoVivo.PortuguesParaIngles);
        // Started before the client call so the listener is already waiting, and awaited only
        // after the client returns.
        Task<SolicitacaoRecebida> atendimento = AtenderAsync(
            servidor,
            200,
            """[{"translations":[{"text":"Good morning, world.","to":"en"}]}]""");

        await using var tradutor = new TradutorAzure(
            configuracao.TradutorAzureEndpoint,
            configuracao.TradutorAzureChave,
            configuracao.TradutorAzureRegiao);
        string traducao = await tradutor.TraduzirAsync("Bom dia, mundo.", modo.IdiomaOrigem, modo.IdiomaDestino, CancellationToken.None);

        Assert.Equal("Good morning, world.", traducao);
        // The client must POST to /translate with api-version 3.0, the mode's languages as pt and
        // en, both headers, and a one-element array of {Text}.
        Assert.Equal(
            new SolicitacaoRecebida("POST", "/translate", "3.0", "pt", "en", "chave-teste", "brazilsouth", """[{"Text":"Bom dia, mundo."}]"""),
            await atendimento);
    }

    [Fact]
    public async Task ErroDoServicoViraHttpRequestExceptionComStatus()
    {
        using HttpListener servidor = IniciarServidor(out string endereco);
        Task<SolicitacaoRecebida> atendimento = AtenderAsync(
            servidor,
            401,
            """{"error":{"code":401000,"message":"The request is not authorized because credentials are missing or invalid."}}""");

        await using var tradutor = new TradutorAzure(endereco, "chave-errada", "");
        HttpRequestException erro = await Assert.ThrowsAsync<HttpRequestException>(
            () => tradutor.TraduzirAsync("Bom dia", "pt", "en", CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, erro.StatusCode);
        Assert.Contains("401000", erro.Message);
        // An empty region means the region header is left out, so the listener reads null.
        Assert.Null((await atendimento).Regiao);
    }

    private static HttpListener IniciarServidor(out string endereco)
    {
        // Binding port 0 lets the OS choose a free port. The port is released and then claimed by
        // the HttpListener.
        var reserva = new TcpListener(IPAddress.Loopback, 0);
        reserva.Start();
        int porta = ((IPEndPoint)reserva.LocalEndpoint).Port;
        reserva.Stop();

        endereco = $"http://127.0.0.1:{porta}/";
        var servidor = new HttpListener();
        servidor.Prefixes.Add(endereco);
        servidor.Start();
        return servidor;
    }

    private static async Task<SolicitacaoRecebida> AtenderAsync(HttpListener servidor, int status, string resposta)
    {
        HttpListenerContext contexto = await servidor.GetContextAsync();
        HttpListenerRequest pedido = contexto.Request;
        using var leitor = new StreamReader(pedido.InputStream, Encoding.UTF8);
        string corpo = await leitor.ReadToEndAsync();
        // Parsing and reserializing the body drops formatting whitespace, so the body compares as
        // a string against the expected JSON.
        var recebida = new SolicitacaoRecebida(
            pedido.HttpMethod,
            pedido.Url!.AbsolutePath,
            pedido.QueryString["api-version"],
            pedido.QueryString["from"],
            pedido.QueryString["to"],
            pedido.Headers["Ocp-Apim-Subscription-Key"],
            pedido.Headers["Ocp-Apim-Subscription-Region"],
            JsonSerializer.Serialize(JsonDocument.Parse(corpo).RootElement));

        byte[] bytes = Encoding.UTF8.GetBytes(resposta);
        contexto.Response.StatusCode = status;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        await contexto.Response.OutputStream.WriteAsync(bytes);
        // Closing the response completes the exchange. Only this single request is served.
        contexto.Response.Close();
        return recebida;
    }
}
