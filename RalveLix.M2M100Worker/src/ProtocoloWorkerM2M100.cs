/*
 * Defines the line-based JSON protocol between the worker and its host. A single message class
 * serves both requests and replies, and null properties are left out when writing. LerSolicitacao
 * turns one input line into a validated request. On failure it throws ErroProtocoloWorkerM2M100
 * with the request id once the JSON has parsed, and 0 before that, so an error reply can still be
 * addressed. The Criar methods build the ready, result and error reply lines, each stamped with
 * protocol version 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveLix.M2M100Worker;

/// <summary>
/// A request that has passed validation: a positive id, trimmed non-empty text, and language codes
/// already normalized.
/// </summary>
internal sealed record SolicitacaoTraducaoM2M100(
    long Id,
    string Texto,
    string IdiomaOrigem,
    string IdiomaDestino);

/// <summary>
/// Id and Protocolo are value types, so missing JSON fields read as 0. They are also always
/// written, so a "ready" message carries "id":0.
/// </summary>
internal sealed class MensagemWorkerM2M100
{
    [JsonPropertyName("type")]
    public string? Tipo { get; init; }

    [JsonPropertyName("protocol")]
    public int Protocolo { get; init; }

    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("text")]
    public string? Texto { get; init; }

    [JsonPropertyName("sourceLanguage")]
    public string? IdiomaOrigem { get; init; }

    [JsonPropertyName("targetLanguage")]
    public string? IdiomaDestino { get; init; }

    [JsonPropertyName("backend")]
    public string? Backend { get; init; }

    /// <summary>
    /// Nullable so that it is omitted from every message except "result".
    /// </summary>
    [JsonPropertyName("elapsedMilliseconds")]
    public long? DuracaoMilissegundos { get; init; }

    [JsonPropertyName("error")]
    public string? Erro { get; init; }
}

internal static class ProtocoloWorkerM2M100
{
    internal const int Versao = 1;
    /// <summary>
    /// The limit applies to the text after trimming: 16384 characters.
    /// </summary>
    internal const int MaximoCaracteresTexto = 16 * 1024;
    /// <summary>
    /// The whole input line is capped at 65536 characters, and this is checked before any JSON
    /// parsing.
    /// </summary>
    internal const int MaximoCaracteresMensagem = 64 * 1024;

    private static readonly JsonSerializerOptions OpcoesJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal static SolicitacaoTraducaoM2M100 LerSolicitacao(string linha)
    {
        if (string.IsNullOrWhiteSpace(linha))
        {
            throw new ErroProtocoloWorkerM2M100(0, "A solicitação está vazia.");
        }

        if (linha.Length > MaximoCaracteresMensagem)
        {
            throw new ErroProtocoloWorkerM2M100(0, "A solicitação excedeu o limite do protocolo.");
        }

        MensagemWorkerM2M100? mensagem;
        try
        {
            mensagem = JsonSerializer.Deserialize<MensagemWorkerM2M100>(linha, OpcoesJson);
        }
        catch (JsonException erro)
        {
            throw new ErroProtocoloWorkerM2M100(0, "A solicitação não contém JSON válido.", erro);
        }

        // The id is captured before the type and version checks, so a well-formed but incompatible
        // message still gets an error tied to its id. A line containing only the literal null
        // deserializes to null, which gives id 0.
        var id = mensagem?.Id ?? 0;
        if (mensagem is null
            || mensagem.Protocolo != Versao
            || !string.Equals(mensagem.Tipo, "translate", StringComparison.Ordinal))
        {
            throw new ErroProtocoloWorkerM2M100(id, "Tipo ou versão de protocolo incompatível.");
        }

        // A request without an "id" field deserializes with 0 and is rejected here.
        if (id <= 0)
        {
            throw new ErroProtocoloWorkerM2M100(id, "O campo 'id' deve ser maior que zero.");
        }

        // Trimming happens before both length checks, so whitespace-only text counts as empty.
        var texto = mensagem.Texto?.Trim() ?? string.Empty;
        if (texto.Length == 0)
        {
            throw new ErroProtocoloWorkerM2M100(id, "O campo 'text' está vazio.");
        }

        if (texto.Length > MaximoCaracteresTexto)
        {
            throw new ErroProtocoloWorkerM2M100(
                id,
                $"O campo 'text' excedeu {MaximoCaracteresTexto} caracteres.");
        }

        try
        {
            return new SolicitacaoTraducaoM2M100(
                id,
                texto,
                IdiomaM2M100.Normalizar(mensagem.IdiomaOrigem),
                IdiomaM2M100.Normalizar(mensagem.IdiomaDestino));
        }
        catch (ArgumentOutOfRangeException erro)
        {
            throw new ErroProtocoloWorkerM2M100(id, "Os idiomas devem ser 'pt' ou 'en'.", erro);
        }
    }

    internal static string CriarPronto(string backend)
    {
        return Serializar(new MensagemWorkerM2M100
        {
            Tipo = "ready",
            Protocolo = Versao,
            Backend = backend
        });
    }

    internal static string CriarResultado(long id, string texto, long duracaoMilissegundos)
    {
        return Serializar(new MensagemWorkerM2M100
        {
            Tipo = "result",
            Protocolo = Versao,
            Id = id,
            Texto = texto,
            DuracaoMilissegundos = duracaoMilissegundos
        });
    }

    /// <summary>
    /// Blank error text is replaced by a generic message, and other text is trimmed and cut to 300
    /// characters. For example, a 450-character message keeps only its first 300.
    /// </summary>
    internal static string CriarErro(long id, string erro)
    {
        var mensagemErro = string.IsNullOrWhiteSpace(erro)
            ? "A tradução local falhou."
            : erro.Trim();
        if (mensagemErro.Length > 300)
        {
            mensagemErro = mensagemErro[..300];
        }

        return Serializar(new MensagemWorkerM2M100
        {
            Tipo = "error",
            Protocolo = Versao,
            Id = id,
            Erro = mensagemErro
        });
    }

    /// <summary>
    /// Applies none of LerSolicitacao's checks. It throws only when the line deserializes to null.
    /// </summary>
    internal static MensagemWorkerM2M100 LerMensagemParaTeste(string linha)
    {
        return JsonSerializer.Deserialize<MensagemWorkerM2M100>(linha, OpcoesJson)
            ?? throw new InvalidDataException("Mensagem NDJSON inválida.");
    }

    private static string Serializar(MensagemWorkerM2M100 mensagem)
    {
        return JsonSerializer.Serialize(mensagem, OpcoesJson);
    }
}

/// <summary>
/// Id is 0 when the failing request had no readable id.
/// </summary>
internal sealed class ErroProtocoloWorkerM2M100 : Exception
{
    internal long Id { get; }

    internal ErroProtocoloWorkerM2M100(long id, string mensagem)
        : base(mensagem)
    {
        Id = id;
    }

    internal ErroProtocoloWorkerM2M100(long id, string mensagem, Exception innerException)
        : base(mensagem, innerException)
    {
        Id = id;
    }
}
