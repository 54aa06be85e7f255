/*
 * Tests the worker's rules without starting a process: request parsing and its error ids, error
 * message shaping, language normalization, command-line parsing and model file validation.
 */
using RalveLix.M2M100Worker;

namespace RalveLix.Tests.Worker;

public sealed class WorkerM2M100RegrasTests
{
    private const string Valida =
        """{"type":"translate","protocol":1,"id":7,"text":"oi","sourceLanguage":"pt","targetLanguage":"en"}""";

    /// <summary>
    /// The expected id is 0 when the request can't yield one: bad JSON, a line over the protocol
    /// limit, or no id. It is 7 once the id was read. So a 70000-character line is refused before
    /// its id is parsed, while a 16385-character text is refused after.
    /// </summary>
    public static TheoryData<string, long, string> SolicitacoesRejeitadas => new()
    {
        { "{nao e json", 0, "JSON válido" },
        { Valida.Replace("\"oi\"", "\"" + new string('a', 70_000) + "\""), 0, "limite do protocolo" },
        { Valida.Replace("translate", "traduzir"), 7, "incompatível" },
        { Valida.Replace("\"id\":7,", string.Empty), 0, "'id'" },
        { Valida.Replace("\"oi\"", "\"" + new string('a', 16 * 1024 + 1) + "\""), 7, "excedeu 16384" },
        { Valida.Replace("\"en\"", "\"es\""), 7, "'pt' ou 'en'" },
    };

    [Theory]
    [MemberData(nameof(SolicitacoesRejeitadas))]
    public void LerSolicitacaoRejeitaComOIdConhecido(string linha, long idEsperado, string trecho)
    {
        var erro = Assert.Throws<ErroProtocoloWorkerM2M100>(() => ProtocoloWorkerM2M100.LerSolicitacao(linha));

        Assert.Equal(idEsperado, erro.Id);
        Assert.Contains(trecho, erro.Message);
    }

    /// <summary>
    /// Whitespace-only input gets the default message. Otherwise the text is trimmed and cut to 300
    /// characters, so the two leading spaces are dropped before the cut.
    /// </summary>
    public static TheoryData<string, string> Erros => new()
    {
        { " \t ", "A tradução local falhou." },
        { "  " + new string('x', 500), new string('x', 300) },
    };

    [Theory]
    [MemberData(nameof(Erros))]
    public void CriarErroUsaPadraoOuCortaEm300(string erro, string esperado)
    {
        var mensagem = ProtocoloWorkerM2M100.LerMensagemParaTeste(ProtocoloWorkerM2M100.CriarErro(5, erro));

        Assert.Equal(("error", 5L, esperado), (mensagem.Tipo, mensagem.Id, mensagem.Erro));
    }

    /// <summary>
    /// Input is trimmed and matched without regard to case, and anything after '-' or '_' is
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData(" PT_br ", "pt")]
    [InlineData("EN-gb", "en")]
    public void NormalizarAceitaAsVariantes(string idioma, string esperado)
    {
        Assert.Equal(esperado, IdiomaM2M100.Normalizar(idioma));
    }

    [Fact]
    public void AnalisarAceitaAsDuasFormasEResolvePastaRelativa()
    {
        var raiz = Path.GetTempPath();

        // Both --name=value and --name value are accepted. Only the first '=' splits, so
        // 'modelo=a' stays whole. A relative model folder is resolved against the root passed in.
        var opcoes = OpcoesWorkerM2M100.Analisar(
            ["--model-dir=modelo=a", "--max-output-tokens", "512", "--intra-op-threads=64"], raiz);

        Assert.Equal(new OpcoesWorkerM2M100(Path.Combine(raiz, "modelo=a"), 512, 64), opcoes);
    }

    /// <summary>
    /// Covers a repeated option, a missing or empty value, numbers outside 1–512 and 1–64, an
    /// unknown option, a bare positional argument, no model folder, and a path containing a NUL
    /// character.
    /// </summary>
    [Theory]
    [InlineData("mais de uma vez", "--model-dir=a", "--model-dir", "b")]
    [InlineData("exige um valor", "--model-dir")]
    [InlineData("exige um valor", "--model-dir=")]
    [InlineData("entre 1 e 512", "--model-dir", "a", "--max-output-tokens", "513")]
    [InlineData("entre 1 e 64", "--model-dir", "a", "--intra-op-threads", "0")]
    [InlineData("desconhecido", "--model-dir", "a", "--modelo", "b")]
    [InlineData("inválido", "modelo")]
    [InlineData("Informe a pasta", "--max-output-tokens", "5")]
    [InlineData("é inválida", "--model-dir=a\0b")]
    public void AnalisarRejeitaArgumentos(string trecho, params string[] argumentos)
    {
        var erro = Assert.Throws<ErroArgumentosWorkerM2M100>(() => OpcoesWorkerM2M100.Analisar(argumentos, "/"));

        Assert.Contains(trecho, erro.Message);
    }

    [Fact]
    public void ValidarListaTodosOsArquivosAusentes()
    {
        var pasta = Directory.CreateTempSubdirectory("ralvelix-worker-");
        try
        {
            var erro = Assert.Throws<FileNotFoundException>(() => ArquivosModeloM2M100.Validar(pasta.FullName));

            // Every missing file is named in a fixed order, with tokenizer.json offered as the
            // alternative to added_tokens.json.
            Assert.EndsWith(
                "encoder_model.onnx, decoder_model.onnx, sentencepiece.bpe.model, vocab.json, "
                + "added_tokens.json (ou tokenizer.json).",
                erro.Message);
            // A blank path raises ArgumentException, and a nonexistent folder raises
            // DirectoryNotFoundException.
            Assert.Throws<ArgumentException>(() => ArquivosModeloM2M100.Validar(" "));
            Assert.Throws<DirectoryNotFoundException>(
                () => ArquivosModeloM2M100.Validar(Path.Combine(pasta.FullName, "ausente")));
        }
        finally
        {
            pasta.Delete(recursive: true);
        }
    }

    /// <summary>
    /// tokenizer.json is always written. added_tokens.json is chosen whenever it is also present.
    /// </summary>
    [Theory]
    [InlineData(true, "added_tokens.json")]
    [InlineData(false, "tokenizer.json")]
    public void ValidarPrefereAddedTokensAoTokenizerJson(bool comAddedTokens, string esperado)
    {
        var pasta = Directory.CreateTempSubdirectory("ralvelix-worker-");
        try
        {
            var nomes = new List<string>
            {
                "encoder_model.onnx", "decoder_model.onnx", "sentencepiece.bpe.model", "vocab.json", "tokenizer.json",
            };
            if (comAddedTokens)
            {
                nomes.Add("added_tokens.json");
            }

            foreach (var nome in nomes)
            {
                File.WriteAllText(Path.Combine(pasta.FullName, nome), string.Empty);
            }

            // A path relative to the current directory still yields full paths inside the folder.
            var relativa = Path.GetRelativePath(Environment.CurrentDirectory, pasta.FullName);
            var arquivos = ArquivosModeloM2M100.Validar(relativa);

            Assert.Equal(Path.Combine(pasta.FullName, esperado), arquivos.ConfiguracaoTokens);
            Assert.Equal(Path.Combine(pasta.FullName, "encoder_model.onnx"), arquivos.Encoder);
        }
        finally
        {
            pasta.Delete(recursive: true);
        }
    }
}
