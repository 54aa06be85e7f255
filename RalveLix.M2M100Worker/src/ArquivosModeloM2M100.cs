/*
 * Resolves a model folder to an absolute path and checks that the encoder, decoder, SentencePiece
 * model, vocabulary and a token configuration file exist in it. It returns a record that holds the
 * full path of each file. Validar only reads the file system and never changes it. It collects
 * every missing name first, so a single FileNotFoundException lists all of them.
 */
namespace RalveLix.M2M100Worker;

/// <summary>
/// Valida a pasta do modelo de forma determinística e não mutável. Os dois
/// formatos aceitos para a configuração de tokens correspondem ao layout padrão M2M100
/// (<c>added_tokens.json</c>) e ao layout do tokenizers (<c>tokenizer.json</c>).
/// </summary>
internal sealed record ArquivosModeloM2M100(
    string Diretorio,
    string Encoder,
    string Decoder,
    string SentencePiece,
    string ConfiguracaoTokens,
    string Vocabulario)
{
    /// <summary>
    /// These bare file names are joined to the resolved folder, and the same names appear in the
    /// missing-files message.
    /// </summary>
    private const string NomeEncoder = "encoder_model.onnx";
    private const string NomeDecoder = "decoder_model.onnx";
    private const string NomeSentencePiece = "sentencepiece.bpe.model";
    private const string NomeAddedTokens = "added_tokens.json";
    private const string NomeTokenizerJson = "tokenizer.json";
    private const string NomeVocabulario = "vocab.json";

    internal static ArquivosModeloM2M100 Validar(string diretorio)
    {
        if (string.IsNullOrWhiteSpace(diretorio))
        {
            throw new ArgumentException("A pasta do modelo está vazia.");
        }

        // GetFullPath resolves a relative folder against the process current directory, so the
        // record and the error messages carry absolute paths.
        var caminho = Path.GetFullPath(diretorio);
        if (!Directory.Exists(caminho))
        {
            throw new DirectoryNotFoundException($"A pasta do modelo não existe: '{caminho}'.");
        }

        var encoder = Path.Combine(caminho, NomeEncoder);
        var decoder = Path.Combine(caminho, NomeDecoder);
        var sentencePiece = Path.Combine(caminho, NomeSentencePiece);
        var addedTokens = Path.Combine(caminho, NomeAddedTokens);
        var tokenizerJson = Path.Combine(caminho, NomeTokenizerJson);
        var vocabulario = Path.Combine(caminho, NomeVocabulario);

        // Misses are collected instead of thrown one at a time. For example, a folder holding only
        // vocab.json reports encoder, decoder, SentencePiece and the token configuration in one
        // message.
        var ausentes = new List<string>();
        AdicionarSeAusente(encoder, NomeEncoder, ausentes);
        AdicionarSeAusente(decoder, NomeDecoder, ausentes);
        AdicionarSeAusente(sentencePiece, NomeSentencePiece, ausentes);
        AdicionarSeAusente(vocabulario, NomeVocabulario, ausentes);

        // When both token files exist, added_tokens.json wins. When neither exists, the variable
        // still gets the added_tokens.json path so it is assigned, and a combined name is reported
        // as missing.
        string configuracaoTokens;
        if (File.Exists(addedTokens))
        {
            configuracaoTokens = addedTokens;
        }
        else if (File.Exists(tokenizerJson))
        {
            configuracaoTokens = tokenizerJson;
        }
        else
        {
            configuracaoTokens = addedTokens;
            ausentes.Add("added_tokens.json (ou tokenizer.json)");
        }

        if (ausentes.Count > 0)
        {
            throw new FileNotFoundException(
                "A pasta não contém todos os arquivos do modelo M2M100 418M: "
                + string.Join(", ", ausentes) + ".");
        }

        return new ArquivosModeloM2M100(
            caminho,
            encoder,
            decoder,
            sentencePiece,
            configuracaoTokens,
            vocabulario);
    }

    /// <summary>
    /// Records the short file name, not the full path, so the error message stays readable.
    /// </summary>
    private static void AdicionarSeAusente(
        string caminho,
        string nome,
        ICollection<string> ausentes)
    {
        if (!File.Exists(caminho))
        {
            ausentes.Add(nome);
        }
    }
}
