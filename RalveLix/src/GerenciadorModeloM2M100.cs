/*
 * Keeps the five files of a quantized M2M100 translation model in one folder, and pins each file
 * in a catalog by local name, HTTPS URL at a fixed commit, exact size and SHA-256. The catalog is
 * checked and sorted by artifact type when an instance is built, so ObterArtefato can index it by
 * enum value. ValidarModeloAsync only reports on the local files. GarantirDisponivelAsync, under a
 * per-instance lock, downloads again each file that fails the same validation. Each download
 * streams through StreamEscritaValidada into a uniquely named temporary file, which is flushed to
 * disk before it is moved or replaced onto the final name.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace RalveLix;

/// <summary>
/// Catálogo pinado, validação SHA-256 e download atômico do M2M100 INT8.
/// </summary>
internal sealed class GerenciadorModeloM2M100
{
    /// <summary>
    /// ResolverPastaModelo appends this folder name to the models root passed to Criar.
    /// </summary>
    internal const string NomePastaModelo = "m2m100-418m-int8";
    /// <summary>
    /// Commit in the URLs of the encoder, decoder and SentencePiece files; UrlUsaCommitPinado
    /// accepts such a segment only when it has exactly 40 hex digits.
    /// </summary>
    internal const string CommitOnnx = "9c374f0b7aca709787cea97b047bfbbd1559d177";
    /// <summary>
    /// Commit in the URLs of the vocabulary and added-tokens files, under the same 40-hex-digit
    /// rule.
    /// </summary>
    internal const string CommitTokenizer = "2d3dd17b5da848e6f5786e4348070b8368d28c53";

    /// <summary>
    /// 128 KiB (131 072 bytes), used both as the FileStream buffer and as the copy chunk in
    /// BaixarArquivoPadraoAsync.
    /// </summary>
    private const int TamanhoBuffer = 128 * 1024;

    /// <summary>
    /// One client is shared by every instance and every default download; it is declared before the
    /// catalog because static initializers run in textual order.
    /// </summary>
    private static readonly HttpClient clienteHttp = CriarClienteHttp();
    /// <summary>
    /// The official catalog goes through ValidarECopiarCatalogo during type initialization, so a
    /// bad entry fails the first use of the class rather than a later download.
    /// </summary>
    private static readonly IReadOnlyList<ArtefatoModeloM2M100> artefatosOficiais =
        CriarArtefatosOficiais();

    /// <summary>
    /// Lets only one GarantirDisponivelAsync run at a time per instance; two instances pointing at
    /// the same folder are not serialized by it.
    /// </summary>
    private readonly SemaphoreSlim travaDownload = new(1, 1);
    private readonly string pastaModelo;
    private readonly IReadOnlyList<ArtefatoModeloM2M100> artefatos;
    /// <summary>
    /// Writes the body found at a URL into the given stream; Criar supplies
    /// BaixarArquivoPadraoAsync, and tests inject their own.
    /// </summary>
    private readonly Func<Uri, Stream, CancellationToken, Task> baixarArquivo;

    internal static IReadOnlyList<ArtefatoModeloM2M100> ArtefatosOficiais => artefatosOficiais;

    private GerenciadorModeloM2M100(
        string pastaModelo,
        IReadOnlyList<ArtefatoModeloM2M100> artefatos,
        Func<Uri, Stream, CancellationToken, Task> baixarArquivo)
    {
        if (string.IsNullOrWhiteSpace(pastaModelo))
            throw new ArgumentException("A pasta do modelo M2M100 deve ser informada.", nameof(pastaModelo));
        ArgumentNullException.ThrowIfNull(artefatos);
        ArgumentNullException.ThrowIfNull(baixarArquivo);

        // The path is made absolute once, so every path derived from it (artifacts, temporaries,
        // sidecar argument) is absolute and ignores later changes of the current directory.
        this.pastaModelo = Path.GetFullPath(pastaModelo);
        // Keeps a new sorted array instead of the caller's list, so indexing by type holds even
        // when the input came in another order.
        this.artefatos = ValidarECopiarCatalogo(artefatos);
        this.baixarArquivo = baixarArquivo;
    }

    /// <summary>
    /// Cria a instância do app em <c>pastaModelos/m2m100-418m-int8</c>, com o catálogo oficial e
    /// download HTTP próprio.
    /// </summary>
    internal static GerenciadorModeloM2M100 Criar(string pastaModelos)
    {
        // The constructor checks the official catalog again; it is already sorted, so this yields
        // an equal copy.
        return new GerenciadorModeloM2M100(
            ResolverPastaModelo(pastaModelos),
            artefatosOficiais,
            BaixarArquivoPadraoAsync);
    }

    /// <summary>
    /// Cria uma instância para testes com um catálogo e downloader falsos.
    /// </summary>
    internal static GerenciadorModeloM2M100 CriarParaTestes(
        string pastaModelo,
        IReadOnlyList<ArtefatoModeloM2M100> artefatos,
        Func<Uri, Stream, CancellationToken, Task> baixarArquivo)
    {
        // Test instances get the same validation: a fake catalog must still cover every type with
        // HTTPS pinned URLs, positive sizes and 64-hex hashes.
        return new GerenciadorModeloM2M100(pastaModelo, artefatos, baixarArquivo);
    }

    /// <summary>
    /// Obtém caminho da pasta do modelo M2M100.
    /// </summary>
    public string ObterPastaModelo()
    {
        return pastaModelo;
    }

    /// <summary>
    /// Obtém caminho completo de artefato M2M100.
    /// </summary>
    public string ObterCaminho(TipoArtefatoModeloM2M100 tipo)
    {
        // Only builds the path; a tipo outside the catalog range fails with an out-of-range index
        // in ObterArtefato.
        return Path.Combine(pastaModelo, ObterArtefato(tipo).NomeArquivo);
    }

    /// <summary>
    /// Obtém configuração de caminhos de artefatos M2M100.
    /// </summary>
    public ConfiguracaoArtefatosM2M100 ObterConfiguracaoArtefatos()
    {
        // Paths are built, not checked; only ValidarModeloAsync or GarantirDisponivelAsync show
        // that the files are present and intact.
        return new ConfiguracaoArtefatosM2M100(
            pastaModelo,
            CaminhoEncoder: ObterCaminho(TipoArtefatoModeloM2M100.Encoder),
            CaminhoDecoder: ObterCaminho(TipoArtefatoModeloM2M100.Decoder),
            CaminhoSentencePiece: ObterCaminho(TipoArtefatoModeloM2M100.SentencePiece),
            CaminhoVocabulario: ObterCaminho(TipoArtefatoModeloM2M100.Vocabulario),
            CaminhoTokensAdicionados: ObterCaminho(TipoArtefatoModeloM2M100.TokensAdicionados));
    }

    /// <summary>
    /// Cria a configuração testável de tradutor local via sidecar.
    /// O sidecar real deve usar esta pasta como diretório de modelo.
    /// </summary>
    public ConfiguracaoTradutorLocalSidecar CriarConfiguracaoSidecar(
        string caminhoExecutavel,
        TimeSpan? tempoLimiteInicializacao = null,
        TimeSpan? tempoLimiteTraducao = null)
    {
        // The sidecar gets the model folder as two separate arguments, "--model-dir" and the
        // absolute path.
        return new ConfiguracaoTradutorLocalSidecar(
            caminhoExecutavel,
            argumentos: ["--model-dir", pastaModelo],
            tempoLimiteInicializacao: tempoLimiteInicializacao,
            tempoLimiteTraducao: tempoLimiteTraducao);
    }

    /// <summary>
    /// Valida existência, tamanho e SHA-256 dos cinco artefatos locais.
    /// </summary>
    public async Task<ResultadoValidacaoModeloM2M100> ValidarModeloAsync(
        CancellationToken cancellationToken = default)
    {
        // Does not take travaDownload, so it can run while a download is writing temporaries;
        // those have other names and are never read here.
        var resultados = new List<ResultadoValidacaoArtefatoM2M100>(artefatos.Count);
        // Artifacts are checked one after another in type order, and each yields a result instead
        // of ending the loop, so a missing encoder still lets the rest be reported.
        foreach (ArtefatoModeloM2M100 artefato in artefatos)
        {
            // Cancellation is checked between files; within a file the hash read observes the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            resultados.Add(await ValidarArtefatoAsync(
                artefato,
                ObterCaminho(artefato.Tipo),
                cancellationToken).ConfigureAwait(false));
        }

        return new ResultadoValidacaoModeloM2M100(resultados);
    }

    /// <summary>
    /// Baixa pela conexão configurada apenas artefatos locais sem validação íntegra.
    /// </summary>
    public async Task<ConfiguracaoArtefatosM2M100> GarantirDisponivelAsync(
        CancellationToken cancellationToken = default)
    {
        // The wait honours the token; if it is cancelled here the lock was never taken, and the
        // finally below, which releases it, is not reached.
        await travaDownload.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creates the folder and any missing parents, and does nothing when it already exists.
            Directory.CreateDirectory(pastaModelo);

            foreach (ArtefatoModeloM2M100 artefato in artefatos)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each file is validated first, so a complete and intact folder costs only reads
                // and hashes, with no network access.
                string caminhoDestino = ObterCaminho(artefato.Tipo);
                ResultadoValidacaoArtefatoM2M100 validacao = await ValidarArtefatoAsync(
                    artefato,
                    caminhoDestino,
                    cancellationToken).ConfigureAwait(false);

                // Only failing files are downloaded; an exception ends the loop, and files already
                // published during this call stay in place.
                if (!validacao.Valido)
                    await BaixarEPublicarAsync(artefato, caminhoDestino, cancellationToken)
                        .ConfigureAwait(false);
            }

            // The returned paths point to files that either passed validation or were just
            // downloaded and checked.
            return ObterConfiguracaoArtefatos();
        }
        finally
        {
            // Released in finally so a failed or cancelled download does not block later calls.
            travaDownload.Release();
        }
    }

    /// <summary>
    /// Downloads one artifact into a temporary file beside the destination and publishes it only
    /// after size and hash match the catalog; the temporary is removed on every exit.
    /// </summary>
    private async Task BaixarEPublicarAsync(
        ArtefatoModeloM2M100 artefato,
        string caminhoDestino,
        CancellationToken cancellationToken)
    {
        // The GUID in "N" format adds 32 hex digits, so leftover or concurrent temporaries cannot
        // collide; encoder_model.onnx becomes encoder_model.onnx.<guid>.download in the same
        // folder, which keeps the later move on one volume.
        string caminhoTemporario = Path.Combine(
            pastaModelo,
            artefato.NomeArquivo + "." + Guid.NewGuid().ToString("N") + ".download");

        try
        {
            // CreateNew throws if the name already exists instead of truncating another file, and
            // FileShare.None keeps other handles off the partial content.
            await using (var destino = new FileStream(
                caminhoTemporario,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                TamanhoBuffer,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // The wrapper counts and hashes every byte on its way to the file and rejects any
                // write past the expected size; disposing it leaves destino open for the flush
                // below.
                using (var destinoValidado = new StreamEscritaValidada(
                    destino,
                    artefato.TamanhoEsperado))
                {
                    // The downloader receives only the wrapper, never the file, so every byte
                    // passes the size limit and the hash.
                    await baixarArquivo(
                            artefato.Url,
                            destinoValidado,
                            cancellationToken)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Se o servidor alterou o pino no fim do stream, os bytes
                    // temporários falham na validação abaixo e não são publicados.
                    destinoValidado.ValidarConclusao(artefato.Sha256Esperado);
                }

                // This runs after the wrapper is disposed: FlushAsync empties the FileStream
                // buffer, and Flush(flushToDisk: true) asks the OS to write its cache to the
                // device, so the published name does not point at unwritten data.
                cancellationToken.ThrowIfCancellationRequested();
                await destino.FlushAsync(cancellationToken).ConfigureAwait(false);
                destino.Flush(flushToDisk: true);
            }

            // Last check after the temporary file is closed, where cancellation can still prevent
            // publishing.
            cancellationToken.ThrowIfCancellationRequested();
            // Runs only after the outer using has closed the temporary file.
            PublicarAtomicamente(caminhoTemporario, caminhoDestino);
        }
        finally
        {
            // After a successful publish the temporary is gone from its name, so this only removes
            // what a failure left behind.
            TentarExcluir(caminhoTemporario);
        }
    }

    /// <summary>
    /// Usual file errors become a failed result instead of an exception, so callers treat them as
    /// "not valid" and download again; cancellation is rethrown.
    /// </summary>
    private static async Task<ResultadoValidacaoArtefatoM2M100> ValidarArtefatoAsync(
        ArtefatoModeloM2M100 artefato,
        string caminho,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing file, the first-run case, is reported without opening anything.
            if (!File.Exists(caminho))
            {
                return Falha(artefato, caminho, "arquivo ausente");
            }

            // FileShare.Read allows other readers but blocks writers while the file is hashed.
            await using var arquivo = new FileStream(
                caminho,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                TamanhoBuffer,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // Size is compared before hashing, so a wrong-size file costs no full read; an
            // added_tokens.json of 2 000 bytes fails here with "tamanho 2000, esperado 2006".
            if (arquivo.Length != artefato.TamanhoEsperado)
            {
                return Falha(
                    artefato,
                    caminho,
                    $"tamanho {arquivo.Length}, esperado {artefato.TamanhoEsperado}");
            }

            byte[] hash = await SHA256
                .HashDataAsync(arquivo, cancellationToken)
                .ConfigureAwait(false);
            // The lowercase hex is compared ignoring case, so a catalog hash in either case
            // matches.
            string sha256 = Convert.ToHexString(hash).ToLowerInvariant();
            if (!string.Equals(
                    sha256,
                    artefato.Sha256Esperado,
                    StringComparison.OrdinalIgnoreCase))
            {
                return Falha(artefato, caminho, "SHA-256 divergente");
            }

            return new ResultadoValidacaoArtefatoM2M100(artefato, caminho, true, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return Falha(artefato, caminho, ex.Message);
        }
    }

    private ArtefatoModeloM2M100 ObterArtefato(TipoArtefatoModeloM2M100 tipo)
    {
        // Correct only because ValidarECopiarCatalogo left type value 0 at index 0, value 1 at
        // index 1, and so on.
        return artefatos[(int)tipo];
    }


    private static ResultadoValidacaoArtefatoM2M100 Falha(
        ArtefatoModeloM2M100 artefato,
        string caminho,
        string erro)
    {
        return new ResultadoValidacaoArtefatoM2M100(artefato, caminho, false, erro);
    }

    private static string ResolverPastaModelo(string pastaModelos)
    {
        // Rejects an empty or blank root before GetFullPath; the model folder is the absolute root
        // plus NomePastaModelo.
        if (string.IsNullOrWhiteSpace(pastaModelos))
            throw new ArgumentException("A pasta raiz dos modelos deve ser informada.", nameof(pastaModelos));

        return Path.Combine(Path.GetFullPath(pastaModelos), NomePastaModelo);
    }

    private static IReadOnlyList<ArtefatoModeloM2M100> CriarArtefatosOficiais()
    {
        // Goes through the same checks as a test catalog; the local names differ from the remote
        // ones for the ONNX files, so the quantized encoder and decoder are stored as
        // encoder_model.onnx and decoder_model.onnx.
        return ValidarECopiarCatalogo([
            new ArtefatoModeloM2M100(
                TipoArtefatoModeloM2M100.Encoder,
                "encoder_model.onnx",
                new Uri(
                    "https://huggingface.co/Xenova/m2m100_418M/resolve/" +
                    CommitOnnx + "/onnx/encoder_model_quantized.onnx?download=true"),
                287_856_370,
                "13a94e354a9140764eb81102d77d3ec6952d796e6f113c651eeb3c3443da0386"),
            new ArtefatoModeloM2M100(
                TipoArtefatoModeloM2M100.Decoder,
                "decoder_model.onnx",
                new Uri(
                    "https://huggingface.co/Xenova/m2m100_418M/resolve/" +
                    CommitOnnx + "/onnx/decoder_model_quantized.onnx?download=true"),
                339_181_945,
                "6015e31c8976659aedb06058c4dadf0f400d087a3f9830f838e68f220d79bcb6"),
            new ArtefatoModeloM2M100(
                TipoArtefatoModeloM2M100.SentencePiece,
                "sentencepiece.bpe.model",
                new Uri(
                    "https://huggingface.co/Xenova/m2m100_418M/resolve/" +
                    CommitOnnx + "/sentencepiece.bpe.model?download=true"),
                2_423_393,
                "d8f7c76ed2a5e0822be39f0a4f95a55eb19c78f4593ce609e2edbc2aea4d380a"),
            new ArtefatoModeloM2M100(
                TipoArtefatoModeloM2M100.Vocabulario,
                "vocab.json",
                new Uri(
                    "https://huggingface.co/optimum/m2m100_418M/resolve/" +
                    CommitTokenizer + "/vocab.json?download=true"),
                3_708_092,
                "b6e77e474aeea8f441363aca7614317c06381f3eacfe10fb9856d5081d1074cc"),
            new ArtefatoModeloM2M100(
                TipoArtefatoModeloM2M100.TokensAdicionados,
                "added_tokens.json",
                new Uri(
                    "https://huggingface.co/optimum/m2m100_418M/resolve/" +
                    CommitTokenizer + "/added_tokens.json?download=true"),
                2_006,
                "d90c37708272ca7f5b2b10a4635697f57c163a5e01bb3ae1a872f8b29e45e873"),
        ]);
    }

    private static IReadOnlyList<ArtefatoModeloM2M100> ValidarECopiarCatalogo(
        IReadOnlyList<ArtefatoModeloM2M100> catalogo)
    {
        // The catalog must hold exactly as many entries as the enum has values; together with the
        // uniqueness check below, this makes the mapping one to one.
        if (catalogo.Count != Enum.GetValues<TipoArtefatoModeloM2M100>().Length)
            throw new ArgumentException(
                "O catalogo M2M100 deve conter todos os artefatos.",
                nameof(catalogo));

        var tipos = new HashSet<TipoArtefatoModeloM2M100>();
        // Names are compared ignoring case, so two names that differ only in case count as a
        // repeat.
        var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ArtefatoModeloM2M100 artefato in catalogo)
        {
            ArgumentNullException.ThrowIfNull(artefato);
            // IsDefined rejects a cast number that is not an enum member, and a false Add rejects
            // a second entry of the same type.
            if (!Enum.IsDefined(artefato.Tipo) || !tipos.Add(artefato.Tipo))
                throw new ArgumentException(
                    "O catalogo M2M100 contem um tipo invalido ou duplicado.",
                    nameof(catalogo));
            // Runs before the name enters the set, so a path-like name fails as unsafe rather than
            // as a duplicate.
            ValidarNomeArquivo(artefato.NomeArquivo, catalogo);
            if (!nomes.Add(artefato.NomeArquivo))
                throw new ArgumentException(
                    "O catalogo M2M100 repete um nome de arquivo.",
                    nameof(catalogo));
            // A relative URL, plain HTTP, or a branch name such as main after "resolve" all fail
            // here.
            if (!artefato.Url.IsAbsoluteUri ||
                !string.Equals(artefato.Url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !UrlUsaCommitPinado(artefato.Url))
                throw new ArgumentException(
                    "Cada URL M2M100 deve usar HTTPS e um commit imutavel.",
                    nameof(catalogo));
            // A positive size is required because StreamEscritaValidada rejects a limit of zero or
            // less and uses the size as the exact byte count.
            if (artefato.TamanhoEsperado <= 0)
                throw new ArgumentException(
                    "Todo artefato M2M100 precisa de tamanho exato.",
                    nameof(catalogo));
            // Needs exactly 64 hex digits; separators or a prefix make the check fail.
            if (!Sha256Valido(artefato.Sha256Esperado))
                throw new ArgumentException(
                    "Todo artefato M2M100 precisa de SHA-256 valido.",
                    nameof(catalogo));
        }

        // Sorting by enum value makes the input order irrelevant.
        ArtefatoModeloM2M100[] ordenado = catalogo
            .OrderBy(artefato => (int)artefato.Tipo)
            .ToArray();
        // With five unique defined types, values 0,1,2,3,4 pass, while values 0,1,2,3,5 would fail
        // at index 4.
        for (int indice = 0; indice < ordenado.Length; indice++)
        {
            // A ordem do enum é o índice de ObterArtefato; lacunas deixariam
            // esse acesso direto no artefato errado ou fora dos limites.
            if ((int)ordenado[indice].Tipo != indice)
                throw new ArgumentException(
                    "Os tipos do catalogo M2M100 nao sao contiguos.",
                    nameof(catalogo));
        }

        // Read-only wrapper around the private sorted array, so holders of the list cannot change
        // it.
        return Array.AsReadOnly(ordenado);
    }

    private static void ValidarNomeArquivo(
        string nomeArquivo,
        object parametro)
    {
        // "../vocab.json" and "sub/vocab.json" fail because GetFileName returns only "vocab.json";
        // "." and ".." are listed because they pass the other tests.
        bool inseguro =
            string.IsNullOrWhiteSpace(nomeArquivo) ||
            !string.Equals(
                Path.GetFileName(nomeArquivo),
                nomeArquivo,
                StringComparison.Ordinal) ||
            nomeArquivo.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            nomeArquivo is "." or "..";
        if (inseguro)
            throw new ArgumentException(
                "O nome local de um artefato M2M100 e inseguro.",
                nameof(parametro));
    }

    /// <summary>
    /// Hex digits may be upper or lower case; null, 63 or 65 characters fail.
    /// </summary>
    private static bool Sha256Valido(string? valor)
        => valor is not null &&
            valor.Length == 64 &&
            valor.All(Uri.IsHexDigit);

    private static bool UrlUsaCommitPinado(Uri url)
    {
        // HuggingFace usa ".../resolve/{commit}/arquivo"; aceita apenas um
        // identificador hexadecimal de revisão imutável de 40 caracteres.
        string[] partes = url.AbsolutePath.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        // The loop stops one segment short of the end, so a trailing "resolve" with no next
        // segment gives false; only the first "resolve" segment is examined.
        for (int indice = 0; indice < partes.Length - 1; indice++)
        {
            if (string.Equals(
                    partes[indice],
                    "resolve",
                    StringComparison.OrdinalIgnoreCase))
            {
                string commit = partes[indice + 1];
                // "/org/model/resolve/main/vocab.json" yields "main", 4 characters, so false; a
                // 40-hex commit segment yields true.
                return commit.Length == 40 &&
                    commit.All(Uri.IsHexDigit);
            }
        }

        // With no "resolve" segment the URL is not in pinned form and is refused.
        return false;
    }

    /// <summary>
    /// Publica o temporário sobrescrevendo arquivo anterior apenas com hash já validado.
    /// </summary>
    private static void PublicarAtomicamente(string caminhoTemporario, string caminhoDestino)
    {
        // An existing destination has already failed validation; it is replaced in one step and no
        // backup is kept.
        if (File.Exists(caminhoDestino))
        {
            File.Replace(caminhoTemporario, caminhoDestino, destinationBackupFileName: null, ignoreMetadataErrors: true);
            return;
        }

        try
        {
            // Move throws rather than overwrite when the destination exists.
            File.Move(caminhoTemporario, caminhoDestino);
        }
        catch (IOException) when (File.Exists(caminhoDestino))
        {
            // Reached when the destination appeared between the existence check and the move; it
            // is then replaced as above.
            File.Replace(caminhoTemporario, caminhoDestino, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
    }

    /// <summary>
    /// Best-effort removal called from finally, so it must not throw over the download's own
    /// exception.
    /// </summary>
    private static void TentarExcluir(string caminho)
    {
        try
        {
            if (File.Exists(caminho))
                File.Delete(caminho);
        }
        catch
        {
            // Temporário antigo não bloqueia download; validação futura só aceita o final.
        }
    }

    private static HttpClient CriarClienteHttp()
    {
        // An infinite timeout lets downloads of hundreds of megabytes run past HttpClient's
        // default of 100 seconds; only the cancellation token stops them.
        var cliente = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // Every request from the shared client carries this User-Agent.
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("Scribelyrics");
        return cliente;
    }

    private static async Task BaixarArquivoPadraoAsync(
        Uri url,
        Stream destino,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
        // buffered in memory first.
        using var solicitacao = new HttpRequestMessage(HttpMethod.Get, url);
        using HttpResponseMessage resposta = await clienteHttp
            .SendAsync(solicitacao, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws before any byte reaches the destination.
        resposta.EnsureSuccessStatusCode();

        await using Stream origem = await resposta.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // Copies in 128 KiB chunks into destino, which in BaixarEPublicarAsync is the validating
        // wrapper.
        await origem.CopyToAsync(destino, TamanhoBuffer, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Write-only, non-seekable wrapper: each write is checked against the expected size, written
    /// to the inner stream, then added to a running SHA-256.
    /// </summary>
    private sealed class StreamEscritaValidada : Stream
    {
        private readonly Stream destino;
        /// <summary>
        /// Exact byte count expected: writes beyond it are rejected, and a shorter total fails
        /// ValidarConclusao.
        /// </summary>
        private readonly long limite;
        private readonly IncrementalHash hash =
            IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long bytesEscritos;
        /// <summary>
        /// Set by ValidarConclusao or Dispose; after that, writes and a second ValidarConclusao
        /// throw ObjectDisposedException.
        /// </summary>
        private bool finalizado;

        internal StreamEscritaValidada(Stream destino, long limite)
        {
            this.destino = destino ?? throw new ArgumentNullException(nameof(destino));
            if (!destino.CanWrite)
                throw new ArgumentException(
                    "O stream de destino nao permite escrita.",
                    nameof(destino));
            if (limite <= 0)
                throw new ArgumentOutOfRangeException(nameof(limite));

            this.limite = limite;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        /// <summary>
        /// Turns false once finished, matching the check in ValidarEscrita.
        /// </summary>
        public override bool CanWrite => !finalizado;

        /// <summary>
        /// Length and Position both report the bytes written so far.
        /// </summary>
        public override long Length => bytesEscritos;

        public override long Position
        {
            get => bytesEscritos;
            set => throw new NotSupportedException();
        }

        internal void ValidarConclusao(string sha256Esperado)
        {
            ObjectDisposedException.ThrowIf(finalizado, this);

            // On a count mismatch the stream is not marked finished and the hash is not taken.
            if (bytesEscritos != limite)
                throw new InvalidDataException(
                    $"O download terminou com {bytesEscritos} bytes; " +
                    $"eram esperados {limite} bytes.");

            // The hash covers every accepted byte, which after the count check is exactly limite
            // bytes; finalizado is set before the comparison, so even a mismatch ends the stream.
            string sha256 = Convert.ToHexString(hash.GetHashAndReset())
                .ToLowerInvariant();
            finalizado = true;
            if (!string.Equals(sha256, sha256Esperado, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "O download terminou com SHA-256 divergente.");
        }

        public override void Flush()
        {
            destino.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return destino.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Checks the range, then calls the span overload so both paths share one limit check.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            if (buffer.Length - offset < count)
                throw new ArgumentException("Intervalo invalido.");

            Write(buffer.AsSpan(offset, count));
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Order is limit check, write, hash, count; if the inner write throws, hash and count
            // stay at the last successful block.
            ValidarEscrita(buffer.Length);
            destino.Write(buffer);
            hash.AppendData(buffer);
            bytesEscritos += buffer.Length;
        }

        public override async Task WriteAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            if (buffer.Length - offset < count)
                throw new ArgumentException("Intervalo invalido.");

            // Same range checks as the synchronous overload, then the memory overload does the
            // work.
            await WriteAsync(buffer.AsMemory(offset, count), cancellationToken)
                .ConfigureAwait(false);
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            // Valida e limita cada bloco como stream; não lê
            // o stream de origem nem retém o body inteiro.
            ValidarEscrita(buffer.Length);
            await destino.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            hash.AppendData(buffer.Span);
            bytesEscritos += buffer.Length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Marks the stream finished and frees the hash but leaves destino open; its owner closes
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                finalizado = true;
                hash.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// With limite 2006 and 2000 bytes written, a block of 10 gives 2000 &gt; 1996 and throws
        /// before anything is written; a block of 6 gives 2000 &gt; 2000, false, and passes.
        /// </summary>
        private void ValidarEscrita(int quantidade)
        {
            ObjectDisposedException.ThrowIf(finalizado, this);
            // Subtração evita overflow com quantidade grande.
            if (quantidade < 0 ||
                bytesEscritos > limite - quantidade)
                throw new InvalidDataException(
                    "O servidor enviou mais bytes que o tamanho " +
                    "declarado no manifesto M2M100.");
        }
    }
}
