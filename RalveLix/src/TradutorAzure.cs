/*
 * Sends one text per call to the Microsoft Translator v3 translate operation and returns the first
 * translation of the first result. The constructor normalises endpoint, key and region once. Each
 * call builds a POST with a one-item JSON array and adds the key header, plus the region header
 * when a region is set. On a non-success status, DescreverErro folds the service's error code and
 * message into the exception text. The instance owns its HttpClient, which DisposeAsync releases.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RalveLix;

/// <summary>
/// Cliente do Microsoft Translator v3 (endpoint, chave e região das configurações).
/// Respostas de erro do serviço viram <see cref="HttpRequestException"/> com o status HTTP.
/// </summary>
internal sealed class TradutorAzure : ITradutorTextoAoVivo
{
    private readonly HttpClient clienteHttp = new();
    private readonly string endpoint;
    private readonly string chave;
    private readonly string regiao;

    internal TradutorAzure(string endpoint, string chave, string regiao)
    {
        // A null, blank or relative endpoint fails TryCreate, so the null-forgiving Trim below
        // never runs on null.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out _))
            throw new ArgumentException("O endpoint do Microsoft Translator é inválido.", nameof(endpoint));

        // Trailing slashes are removed so that appending "/translate" never produces a double
        // slash.
        this.endpoint = endpoint!.Trim().TrimEnd('/');
        // A null key or region becomes empty; an empty region keeps the region header out of the
        // request in TraduzirAsync.
        this.chave = chave?.Trim() ?? "";
        this.regiao = regiao?.Trim() ?? "";
    }

    public async Task<string> TraduzirAsync(
        string texto,
        string idiomaOrigem,
        string idiomaDestino,
        CancellationToken cancellationToken)
    {
        // The language codes are escaped but otherwise sent as given; the text itself travels in
        // the JSON body, not in the query.
        string url = endpoint + "/translate?api-version=3.0" +
            "&from=" + Uri.EscapeDataString(idiomaOrigem) +
            "&to=" + Uri.EscapeDataString(idiomaDestino);
        using var solicitacao = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new[] { new { Text = texto } }),
                Encoding.UTF8,
                "application/json"),
        };
        solicitacao.Headers.Add("Ocp-Apim-Subscription-Key", chave);
        // Recursos globais dispensam a região; os regionais exigem o cabeçalho.
        if (regiao.Length > 0)
            solicitacao.Headers.Add("Ocp-Apim-Subscription-Region", regiao);

        using HttpResponseMessage resposta = await clienteHttp
            .SendAsync(solicitacao, cancellationToken)
            .ConfigureAwait(false);
        // The body is read before the status check so that an error response can still be
        // described by DescreverErro.
        string corpo = await resposta.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!resposta.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"O Microsoft Translator recusou a tradução (HTTP {(int)resposta.StatusCode}{DescreverErro(corpo)}).",
                null,
                resposta.StatusCode);

        // Resposta: [{"translations":[{"text":"...","to":"en"}]}].
        using JsonDocument documento = JsonDocument.Parse(corpo);
        // Only the first translation of the first input is used, and a JSON null text gives an
        // empty string; any other shape throws from JsonDocument or GetProperty.
        return documento.RootElement[0].GetProperty("translations")[0].GetProperty("text").GetString() ?? "";
    }

    public ValueTask DisposeAsync()
    {
        clienteHttp.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Extrai <c>{"error":{"code":...,"message":...}}</c>; o corpo pode vir vazio.
    /// </summary>
    private static string DescreverErro(string corpo)
    {
        // An empty body, non-JSON, a root that is not an object, or a missing error, code or
        // message gives an empty suffix, so only the status is reported;
        // {"error":{"code":401000,"message":"x"}} gives "; 401000: x".
        try
        {
            using JsonDocument documento = JsonDocument.Parse(corpo);
            JsonElement erro = documento.RootElement.GetProperty("error");
            return $"; {erro.GetProperty("code")}: {erro.GetProperty("message").GetString()}";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "";
        }
    }
}
