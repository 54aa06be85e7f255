/*
 * Converts between text and M2M100 token ids. The SentencePiece model only splits text into
 * pieces, while ids come from vocab.json and language tokens come from the tokenizer
 * configuration. Encoding yields the source-language id, then the piece ids, then EOS. Decoding
 * drops low special ids and language ids, joins the pieces and turns word-start markers into
 * spaces. Construction loads all three files and fails unless both the "pt" and "en" language
 * tokens exist.
 */
using System.Text.Json;
using Microsoft.ML.Tokenizers;

namespace RalveLix.M2M100Worker;

internal sealed class TokenizerM2M100 : IDisposable
{
    /// <summary>
    /// Fixed ids: Codificar ends every sequence with 2 and uses 3 for pieces missing from
    /// vocab.json.
    /// </summary>
    internal const long EosTokenId = 2;
    internal const long UnkTokenId = 3;
    /// <summary>
    /// SentencePiece marks the start of each word with this character (U+2581).
    /// </summary>
    private const char MarcadorInicioPalavra = '▁';

    private readonly SentencePieceTokenizer tokenizer;
    private readonly Dictionary<string, long> vocabulario;
    private readonly Dictionary<long, string> vocabularioReverso;
    private readonly Dictionary<string, long> idsIdioma;
    private readonly HashSet<long> idsTokensIdioma;

    internal TokenizerM2M100(ArquivosModeloM2M100 arquivos)
    {
        ArgumentNullException.ThrowIfNull(arquivos);

        using (var stream = File.OpenRead(arquivos.SentencePiece))
        {
            // Begin and end-of-sentence markers are turned off, because Codificar places the
            // language id and EOS itself.
            tokenizer = SentencePieceTokenizer.Create(stream, false, false);
        }

        idsIdioma = CarregarIdsIdioma(arquivos.ConfiguracaoTokens);
        // A set of all language ids, used by Decodificar to remove them from output.
        idsTokensIdioma = [.. idsIdioma.Values];
        (vocabulario, vocabularioReverso) = CarregarVocabulario(arquivos.Vocabulario);
        // Fails at construction, not at the first request, if either supported language token is
        // missing.
        _ = ObterIdIdioma("pt");
        _ = ObterIdIdioma("en");
    }

    internal long[] Codificar(string texto, string idiomaOrigem)
    {
        var idIdioma = ObterIdIdioma(idiomaOrigem);
        // The two false flags keep BOS and EOS out of the pieces, and the true flags apply
        // pre-tokenization and normalization. Only the piece strings are used; the model's own ids
        // are ignored.
        var tokens = tokenizer.EncodeToTokens(
            texto,
            out _,
            false,
            false,
            true,
            true);

        // Two extra slots for the language id and EOS. For example, 3 pieces give [lang, p1, p2,
        // p3, 2].
        var ids = new long[tokens.Count + 2];
        ids[0] = idIdioma;
        for (var indice = 0; indice < tokens.Count; indice++)
        {
            ids[indice + 1] = vocabulario.TryGetValue(tokens[indice].Value, out var id)
                ? id
                : UnkTokenId;
        }

        ids[^1] = EosTokenId;
        return ids;
    }

    internal string Decodificar(IEnumerable<long> idsTokens)
    {
        // Ids 0 to 3 are the special tokens, including EOS and unknown, and are removed along with
        // language ids. Ids missing from the reverse vocabulary map to empty strings and are then
        // dropped.
        var texto = idsTokens
            .Where(id => id >= 4 && !idsTokensIdioma.Contains(id))
            .Select(id => vocabularioReverso.TryGetValue(id, out var token) ? token : string.Empty)
            .Where(parte => parte.Length > 0);

        // For example, pieces "▁Olá" and "▁mundo" join to "▁Olá▁mundo", become " Olá mundo", and
        // trim to "Olá mundo".
        return string.Join(string.Empty, texto).Replace(MarcadorInicioPalavra, ' ').Trim();
    }

    /// <summary>
    /// The code is normalized first, and the map itself ignores case.
    /// </summary>
    internal long ObterIdIdioma(string idioma)
    {
        var codigo = IdiomaM2M100.Normalizar(idioma);
        if (idsIdioma.TryGetValue(codigo, out var id))
        {
            return id;
        }

        throw new InvalidDataException(
            "O arquivo de tokens do modelo não contém '__" + codigo + "__'.");
    }

    private static (Dictionary<string, long> Ids, Dictionary<long, string> Tokens) CarregarVocabulario(
        string caminho)
    {
        using var stream = File.OpenRead(caminho);
        using var documento = JsonDocument.Parse(stream);
        if (documento.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("O arquivo vocab.json do M2M100 deve conter um objeto JSON.");
        }

        // If two names share an id, the later entry wins in the reverse map, so decoding returns
        // that name.
        var ids = new Dictionary<string, long>(StringComparer.Ordinal);
        var tokens = new Dictionary<long, string>();
        foreach (var entrada in documento.RootElement.EnumerateObject())
        {
            if (!entrada.Value.TryGetInt64(out var id))
            {
                throw new InvalidDataException($"O token '{entrada.Name}' possui ID inválido em vocab.json.");
            }

            ids[entrada.Name] = id;
            tokens[id] = entrada.Name;
        }

        if (ids.Count == 0)
        {
            throw new InvalidDataException("O arquivo vocab.json do M2M100 está vazio.");
        }

        return (ids, tokens);
    }

    private static Dictionary<string, long> CarregarIdsIdioma(string caminho)
    {
        using var stream = File.OpenRead(caminho);
        using var documento = JsonDocument.Parse(stream);
        var idsIdioma = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var raiz = documento.RootElement;

        // Two layouts are accepted: an "added_tokens" array of {content, id} objects, or a flat
        // object mapping token names to ids.
        if (raiz.ValueKind == JsonValueKind.Object
            && raiz.TryGetProperty("added_tokens", out var added)
            && added.ValueKind == JsonValueKind.Array)
        {
            foreach (var token in added.EnumerateArray())
            {
                // Entries without content or id, or whose id is not an integer, are skipped rather
                // than rejected.
                if (!token.TryGetProperty("content", out var conteudoElemento)
                    || !token.TryGetProperty("id", out var idElemento)
                    || !idElemento.TryGetInt64(out var id))
                {
                    continue;
                }

                var conteudo = conteudoElemento.GetString() ?? string.Empty;
                if (TentarExtrairCodigoIdioma(conteudo, out var codigo))
                {
                    idsIdioma[codigo] = id;
                }
            }
        }
        else if (raiz.ValueKind == JsonValueKind.Object)
        {
            foreach (var entrada in raiz.EnumerateObject())
            {
                if (!TentarExtrairCodigoIdioma(entrada.Name, out var codigo))
                {
                    continue;
                }

                if (entrada.Value.TryGetInt64(out var id))
                {
                    idsIdioma[codigo] = id;
                }
            }
        }

        // An empty result from either layout is rejected, as is a root that is not an object.
        if (idsIdioma.Count == 0)
        {
            throw new InvalidDataException(
                "A configuração do tokenizer não contém tokens de idioma M2M100.");
        }

        return idsIdioma;
    }

    /// <summary>
    /// Accepts "__code__" between 5 and 10 characters long, which gives codes of 1 to 6 characters.
    /// For example, "__pt__" (6 characters) yields "pt", while "____" (4 characters) is rejected.
    /// </summary>
    private static bool TentarExtrairCodigoIdioma(string conteudo, out string codigo)
    {
        if (conteudo.StartsWith("__", StringComparison.Ordinal)
            && conteudo.EndsWith("__", StringComparison.Ordinal)
            && conteudo.Length is > 4 and <= 10)
        {
            codigo = conteudo[2..^2];
            return true;
        }

        codigo = string.Empty;
        return false;
    }

    public void Dispose()
    {
    }
}
