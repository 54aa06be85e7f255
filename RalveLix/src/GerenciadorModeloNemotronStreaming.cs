/*
 * Downloads, verifies and installs a fixed speech model package into a models folder, and answers
 * whether an installed copy is intact. GarantirModeloAsync checks for a valid install three times:
 * without any lock, after the in-process semaphore, and after a cross-process lock file. Only then
 * does it check disk space and run the download, extract and swap steps. Every file is checked for
 * byte length and SHA-256: the archive while it streams to disk, each extracted entry while it is
 * copied, and the installed files when availability is checked. Temporary names carry a fresh GUID
 * so concurrent or abandoned runs never collide.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace RalveLix;

/// <summary>
/// Instala o pacote int8 oficial do Nemotron Speech Streaming usado pelo
/// sherpa-onnx. A verificacao usa o tamanho e o SHA-256 do pacote e de cada
/// arquivo extraido.
/// </summary>
internal static class GerenciadorModeloNemotronStreaming
{
    /// <summary>
    /// Both the installed folder name and the top-level folder prefix stripped from archive entry
    /// paths.
    /// </summary>
    internal const string NomePastaModelo = "sherpa-onnx-nemotron-3.5-asr-streaming-0.6b-560ms-int8-2026-06-11";
    /// <summary>
    /// Exact archive length; it must match Content-Length and the streamed byte count, and it
    /// scales download progress.
    /// </summary>
    internal const long TamanhoPacoteBytes = 475_271_763;

    private const string NomePacote = NomePastaModelo + ".tar.bz2";
    private const string UrlPacote =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" + NomePacote;
    private const string Sha256Pacote = "C6BF5E0DF765F9D5B43BC9E0536D4B4B3E7D40BDF5ECF13E45F134C51C05AE3A";

    /// <summary>
    /// 256 MiB of headroom added to the space estimate on top of the package and extracted sizes.
    /// </summary>
    private const long MargemEspacoLivre = 256L * 1024 * 1024;
    /// <summary>
    /// Hard cap on downloaded bytes, applied while streaming even when the server sends no
    /// Content-Length.
    /// </summary>
    private const long TamanhoMaximoPacote = 600L * 1024 * 1024;

    /// <summary>
    /// The only archive entries that are extracted; anything else in the archive is skipped, and
    /// all four must be present.
    /// </summary>
    private static readonly ArquivoModelo[] ArquivosEsperados =
    [
        new("encoder.int8.onnx", 657_601_403, "012E9321373AF99021415E0B0EB3EC827B4BE3153BE6F30D9B448FE65E896E68"),
        new("decoder.int8.onnx", 14_978_075, "19F9C98FC6D0A2C33A65A43B36FDB2E914C26C0AA9764BE3AEBC502A1E982FB0"),
        new("joiner.int8.onnx", 9_504_438, "4101C7C679A0BC30483794B27A059E34E79232AA2068D78D51231A22C8B0D7CE"),
        new("tokens.txt", 131_440, "729CC103155BAFA785F9CD45746CD41CABE97EAB7182FC04D594129587958F8A")
    ];

    /// <summary>
    /// Case-insensitive lookup from a normalized entry path to its expected length and hash.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ArquivoModelo> ArquivoPorCaminho =
        ArquivosEsperados.ToDictionary(arquivo => arquivo.CaminhoRelativo, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 657,601,403 + 14,978,075 + 9,504,438 + 131,440 = 682,215,356 bytes, used for extraction
    /// progress and the space estimate.
    /// </summary>
    private static readonly long TamanhoTotalExtraido = ArquivosEsperados.Sum(arquivo => arquivo.Tamanho);
    /// <summary>
    /// Shared for the life of the process; the two-hour timeout has to cover the whole large
    /// download.
    /// </summary>
    private static readonly HttpClient ClienteHttp = CriarClienteHttp();

    /// <summary>
    /// Serializes installs within this process; the lock file below covers other processes.
    /// </summary>
    private static readonly SemaphoreSlim TravaInstalacao = new(1, 1);

    internal static string ObterPastaModelo(string pastaModelos) =>
        Path.Combine(NormalizarPastaModelos(pastaModelos), NomePastaModelo);

    internal static string ObterCaminhoEncoder(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "encoder.int8.onnx");

    internal static string ObterCaminhoDecoder(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "decoder.int8.onnx");

    internal static string ObterCaminhoJoiner(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "joiner.int8.onnx");

    internal static string ObterCaminhoTokens(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "tokens.txt");

    /// <summary>
    /// Synchronous check that cannot be cancelled; any exception, including a bad folder argument,
    /// is reported as false.
    /// </summary>
    internal static bool ModeloDisponivel(string pastaModelos)
    {
        try
        {
            string pastaModelo = ObterPastaModelo(pastaModelos);
            return ArquivosEsperados.All(arquivo =>
                ArquivoValido(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo), arquivo, CancellationToken.None));
        }
        catch
        {
            return false;
        }
    }

    internal static async Task GarantirModeloAsync(
        string pastaModelos,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        string raizModelos = NormalizarPastaModelos(pastaModelos);

        // Fast path: an intact install returns at 100% without taking either lock.
        if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
        {
            progresso?.Report(100);
            return;
        }

        // Lock order is semaphore first, then the file lock; the file lock is disposed on leaving
        // the try block, before the semaphore is released.
        await TravaInstalacao.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
            {
                progresso?.Report(100);
                return;
            }

            Directory.CreateDirectory(raizModelos);
            // Blocks, polling, until no other process holds the install lock file.
            await using FileStream travaEntreProcessos =
                await AdquirirTravaEntreProcessosAsync(raizModelos, token).ConfigureAwait(false);

            // Checked again under the file lock because another process may have finished
            // installing while this one waited.
            if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
            {
                progresso?.Report(100);
                return;
            }

            VerificarEspacoLivre(raizModelos);
            await BaixarExtrairEInstalarAsync(raizModelos, progresso, token).ConfigureAwait(false);
        }
        finally
        {
            TravaInstalacao.Release();
        }
    }

    /// <summary>
    /// Hashing several hundred megabytes is synchronous, so it runs on the thread pool to keep the
    /// caller responsive.
    /// </summary>
    private static async Task<bool> ModeloDisponivelAsync(
        string pastaModelos,
        CancellationToken token)
    {
        return await Task.Run(() => ModeloDisponivelComCancelamento(pastaModelos, token), token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike ModeloDisponivel, cancellation is rethrown so a cancelled check is not mistaken for a
    /// missing model.
    /// </summary>
    private static bool ModeloDisponivelComCancelamento(string pastaModelos, CancellationToken token)
    {
        try
        {
            string pastaModelo = ObterPastaModelo(pastaModelos);
            foreach (ArquivoModelo arquivo in ArquivosEsperados)
            {
                token.ThrowIfCancellationRequested();
                if (!ArquivoValido(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo), arquivo, token))
                {
                    return false;
                }
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Progress runs 0 to 75 for the download, 75 to 98 for extraction, then 100 once the folder is
    /// in place.
    /// </summary>
    private static async Task BaixarExtrairEInstalarAsync(
        string raizModelos,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        // A per-run GUID keeps the download file, extraction folder and backup folder of separate
        // runs distinct.
        string operacao = Guid.NewGuid().ToString("N");
        string arquivoTemporario = Path.Combine(raizModelos, "nemotron-" + operacao + ".tar.bz2.download");
        string pastaExtracao = Path.Combine(raizModelos, "nemotron-" + operacao + ".extracting");
        string pastaBackup = Path.Combine(raizModelos, "nemotron-" + operacao + ".old");
        progresso?.Report(0);

        try
        {
            await BaixarPacoteAsync(arquivoTemporario, progresso, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            Directory.CreateDirectory(pastaExtracao);
            await ExtrairArquivosEsperadosAsync(arquivoTemporario, pastaExtracao, progresso, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            // Reached only after the archive and every extracted file passed their size and hash
            // checks.
            InstalarPastaAtomica(raizModelos, pastaExtracao, pastaBackup);
            progresso?.Report(100);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation; after a successful swap this also
            // deletes the previous install held in the backup folder.
            ExcluirArquivoTemporarioSilenciosamente(arquivoTemporario, raizModelos);
            ExcluirPastaTemporariaSilenciosamente(pastaExtracao, raizModelos);
            ExcluirPastaTemporariaSilenciosamente(pastaBackup, raizModelos);
        }
    }

    /// <summary>
    /// Streams the archive to disk while hashing it, so the bytes are read only once.
    /// </summary>
    private static async Task BaixarPacoteAsync(
        string caminhoDestino,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        using HttpResponseMessage resposta = await ClienteHttp.GetAsync(
            UrlPacote,
            HttpCompletionOption.ResponseHeadersRead,
            token).ConfigureAwait(false);
        // Headers-only completion means the body is not buffered in memory; status is checked
        // before any file is created.
        resposta.EnsureSuccessStatusCode();

        long? tamanhoRemoto = resposta.Content.Headers.ContentLength;
        // A missing Content-Length is accepted, and the length is then enforced by the byte count
        // in the loop and the final comparison.
        if (tamanhoRemoto is > TamanhoMaximoPacote || tamanhoRemoto is not null and not TamanhoPacoteBytes)
        {
            throw new InvalidDataException("O tamanho do pacote Nemotron nao corresponde a versao validada pelo aplicativo.");
        }

        await using Stream origem = await resposta.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // CreateNew fails if the file exists, so a leftover file is never appended to or silently
        // reused.
        await using FileStream destino = new(
            caminhoDestino,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        byte[] buffer = new byte[128 * 1024];
        long totalBaixado = 0;
        int ultimoPercentual = -1;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (true)
        {
            int lidos = await origem.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (lidos == 0)
            {
                break;
            }

            totalBaixado += lidos;
            // Checked before writing, so at most one buffer past the cap is ever read before
            // aborting.
            if (totalBaixado > TamanhoMaximoPacote)
            {
                throw new InvalidDataException("O download do Nemotron excedeu o limite permitido.");
            }

            await destino.WriteAsync(buffer.AsMemory(0, lidos), token).ConfigureAwait(false);
            hash.AppendData(buffer, 0, lidos);

            // Download maps to 0 to 75%. At 237,635,881 of 475,271,763 bytes: 237,635,881 × 75 /
            // 475,271,763 = 37.5, cast to 37, reported only when the integer changes.
            int percentual = (int)Math.Clamp((totalBaixado * 75.0) / TamanhoPacoteBytes, 0, 75);
            if (percentual != ultimoPercentual)
            {
                ultimoPercentual = percentual;
                progresso?.Report(percentual);
            }
        }

        await destino.FlushAsync(token).ConfigureAwait(false);
        string sha256 = Convert.ToHexString(hash.GetHashAndReset());
        // Both the total length and the hash must match, which catches truncated streams and
        // corrupted content.
        if (totalBaixado != TamanhoPacoteBytes ||
            !string.Equals(sha256, Sha256Pacote, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("O pacote Nemotron foi baixado parcialmente ou falhou na verificacao SHA-256.");
        }
    }

    /// <summary>
    /// Reads the archive as a forward-only stream of entries, copying only the expected files and
    /// requiring each exactly once.
    /// </summary>
    private static async Task ExtrairArquivosEsperadosAsync(
        string caminhoPacote,
        string pastaExtracao,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        HashSet<string> encontrados = new(StringComparer.OrdinalIgnoreCase);
        long totalExtraido = 0;

        using FileStream fluxoPacote = new(
            caminhoPacote,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            options: FileOptions.SequentialScan);
        using IReader leitor = ReaderFactory.OpenReader(fluxoPacote, new ReaderOptions());

        while (leitor.MoveToNextEntry())
        {
            token.ThrowIfCancellationRequested();
            IEntry entrada = leitor.Entry;

            // Directories and unknown paths are skipped rather than rejected, so extra files in
            // the archive do no harm.
            if (entrada.IsDirectory || !TentarObterArquivoEsperado(entrada.Key, out ArquivoModelo? arquivo))
            {
                continue;
            }

            // A repeated name, an encrypted entry or a declared size that differs from the
            // expected length aborts the whole install.
            if (!encontrados.Add(arquivo!.CaminhoRelativo) || entrada.IsEncrypted || entrada.Size != arquivo.Tamanho)
            {
                throw new InvalidDataException(
                    $"A entrada Nemotron '{arquivo.CaminhoRelativo}' esta duplicada, criptografada ou possui tamanho inesperado.");
            }

            // The local path is built from the table's own relative path, never from the archive
            // key, so entry names cannot choose where files are written.
            string caminho = ObterCaminhoLocal(pastaExtracao, arquivo.CaminhoRelativo);
            string? pastaDoArquivo = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(pastaDoArquivo))
            {
                Directory.CreateDirectory(pastaDoArquivo);
            }

            using Stream origem = leitor.OpenEntryStream();
            // The entry stream has to be fully consumed or disposed before the reader can move to
            // the next entry.
            await CopiarEValidarArquivoAsync(origem, caminho, arquivo, token).ConfigureAwait(false);

            totalExtraido += arquivo.Tamanho;
            // Extraction maps to 75 to 98%. If the encoder entry comes first: 657,601,403 × 23 /
            // 682,215,356 ≈ 22.17, so 97.17 is reported.
            progresso?.Report(75 + Math.Clamp(totalExtraido * 23.0 / TamanhoTotalExtraido, 0, 23));
        }

        // Lists by name any expected file that never appeared.
        if (encontrados.Count != ArquivosEsperados.Length)
        {
            string ausentes = string.Join(", ", ArquivosEsperados
                .Where(arquivo => !encontrados.Contains(arquivo.CaminhoRelativo))
                .Select(arquivo => arquivo.CaminhoRelativo));
            throw new InvalidDataException($"O pacote Nemotron nao contem todos os arquivos esperados. Ausentes: {ausentes}.");
        }
    }

    /// <summary>
    /// Same length-cap and hash pattern as the download, applied per file against that file's own
    /// expected values.
    /// </summary>
    private static async Task CopiarEValidarArquivoAsync(
        Stream origem,
        string destinoArquivo,
        ArquivoModelo arquivo,
        CancellationToken token)
    {
        await using FileStream destino = new(
            destinoArquivo,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        byte[] buffer = new byte[128 * 1024];
        long total = 0;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (true)
        {
            int lidos = await origem.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (lidos == 0)
            {
                break;
            }

            total += lidos;
            // Stops as soon as the stream runs past the expected length, before the extra bytes
            // are written.
            if (total > arquivo.Tamanho)
            {
                throw new InvalidDataException($"A entrada '{arquivo.CaminhoRelativo}' excedeu o tamanho esperado.");
            }

            await destino.WriteAsync(buffer.AsMemory(0, lidos), token).ConfigureAwait(false);
            hash.AppendData(buffer, 0, lidos);
        }

        await destino.FlushAsync(token).ConfigureAwait(false);
        string sha256 = Convert.ToHexString(hash.GetHashAndReset());
        if (total != arquivo.Tamanho || !string.Equals(sha256, arquivo.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"A entrada '{arquivo.CaminhoRelativo}' falhou na verificacao SHA-256.");
        }
    }

    /// <summary>
    /// Swaps folders by rename: the current install becomes the backup, the extracted folder takes
    /// its name, and on any failure the backup is moved back.
    /// </summary>
    private static void InstalarPastaAtomica(string raizModelos, string pastaExtracao, string pastaBackup)
    {
        string pastaModelo = ObterPastaModelo(raizModelos);
        bool temBackup = false;

        try
        {
            // Without an existing install there is no backup, and a failure leaves no model folder
            // behind.
            if (Directory.Exists(pastaModelo))
            {
                Directory.Move(pastaModelo, pastaBackup);
                temBackup = true;
            }

            Directory.Move(pastaExtracao, pastaModelo);

            // O hash ja foi validado ao copiar. Esta conferencia final confirma
            // que o rename deixou todos os arquivos esperados no destino.
            if (!ArquivosPresentesComTamanhoEsperado(pastaModelo))
            {
                throw new InvalidDataException("A instalacao do Nemotron nao pode ser validada.");
            }
        }
        catch
        {
            // Restoring deletes whatever was moved into place first, so the old install returns
            // under its name; the original exception is then rethrown.
            if (temBackup && Directory.Exists(pastaBackup))
            {
                if (Directory.Exists(pastaModelo))
                {
                    Directory.Delete(pastaModelo, recursive: true);
                }
                Directory.Move(pastaBackup, pastaModelo);
            }
            throw;
        }
    }

    /// <summary>
    /// False for a missing file, a wrong length, a wrong hash or any I/O error; only cancellation
    /// escapes.
    /// </summary>
    private static bool ArquivoValido(string caminho, ArquivoModelo arquivo, CancellationToken token)
    {
        try
        {
            FileInfo info = new(caminho);
            // The length check comes first, so a wrong-sized file is rejected without reading it.
            if (!info.Exists || info.Length != arquivo.Tamanho)
            {
                return false;
            }

            using FileStream stream = new(
                caminho,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                options: FileOptions.SequentialScan);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[128 * 1024];

            while (true)
            {
                token.ThrowIfCancellationRequested();
                int lidos = stream.Read(buffer, 0, buffer.Length);
                if (lidos == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, lidos);
            }

            string sha256 = Convert.ToHexString(hash.GetHashAndReset());
            return string.Equals(sha256, arquivo.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks existence and length only, since the hashes were checked during the copy just before
    /// the rename.
    /// </summary>
    private static bool ArquivosPresentesComTamanhoEsperado(string pastaModelo)
    {
        try
        {
            return ArquivosEsperados.All(arquivo =>
            {
                FileInfo info = new(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo));
                return info.Exists && info.Length == arquivo.Tamanho;
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps an archive key to an expected file after normalizing it. Example:
    /// ".\folder\encoder.int8.onnx" becomes "./folder/encoder.int8.onnx", then
    /// "folder/encoder.int8.onnx", then "encoder.int8.onnx" once the folder prefix is removed.
    /// </summary>
    private static bool TentarObterArquivoEsperado(string caminhoEntrada, out ArquivoModelo? arquivo)
    {
        arquivo = null;
        if (string.IsNullOrWhiteSpace(caminhoEntrada))
        {
            return false;
        }

        // Backslashes become slashes, and slashes at either end are trimmed.
        string normalizado = caminhoEntrada.Replace('\\', '/').Trim('/');
        while (normalizado.StartsWith("./", StringComparison.Ordinal))
        {
            normalizado = normalizado[2..];
        }

        // Only the package's own top-level folder is removed; files under any other folder are not
        // matched.
        string prefixo = NomePastaModelo + "/";
        if (normalizado.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
        {
            normalizado = normalizado[prefixo.Length..];
        }

        if (ArquivoPorCaminho.TryGetValue(normalizado, out ArquivoModelo? correspondente) && correspondente is not null)
        {
            arquivo = correspondente;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the open stream, which holds the lock until the caller disposes it.
    /// </summary>
    private static async Task<FileStream> AdquirirTravaEntreProcessosAsync(
        string raizModelos,
        CancellationToken token)
    {
        string caminhoTrava = Path.Combine(raizModelos, "." + NomePastaModelo + ".install.lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail with an IOException while another process
                // holds the file.
                return new FileStream(
                    caminhoTrava,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    options: FileOptions.Asynchronous);
            }
            catch (IOException)
            {
                // Retries every 250 ms until the lock is free or the token is cancelled.
                await Task.Delay(250, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Estimates the peak space needed for a download and extraction that exist at the same time.
    /// </summary>
    private static void VerificarEspacoLivre(string raizModelos)
    {
        try
        {
            string? raiz = Path.GetPathRoot(raizModelos);
            if (string.IsNullOrEmpty(raiz))
            {
                return;
            }

            // 475,271,763 + 682,215,356 + 268,435,456 = 1,425,922,575 bytes, shown as "1.3 GB";
            // adding another 682,215,356 for an existing install gives 2,108,137,931 bytes, shown
            // as "2.0 GB".
            long necessario = TamanhoPacoteBytes + TamanhoTotalExtraido + MargemEspacoLivre;
            string pastaModelo = ObterPastaModelo(raizModelos);
            if (Directory.Exists(pastaModelo))
            {
                // A substituicao mantem o modelo atual ate a nova versao concluir.
                necessario += TamanhoTotalExtraido;
            }

            DriveInfo unidade = new(raiz);
            if (unidade.AvailableFreeSpace < necessario)
            {
                throw new IOException(
                    "Espaco insuficiente para instalar o Nemotron. " +
                    $"Sao necessarios pelo menos {necessario / 1_073_741_824.0:F1} GB livres durante a instalacao.");
            }
        }
        catch (IOException)
        {
            // Only the out-of-space IOException, or another IOException, reaches the caller; other
            // errors from reading the volume are ignored.
            throw;
        }
        catch
        {
            // Se a plataforma nao expuser o volume, o download/extracao ainda
            // validam falhas reais de IO e o diretorio final sera escrito.
        }
    }

    private static string ObterCaminhoArquivo(string pastaModelos, string caminhoRelativo) =>
        ObterCaminhoLocal(ObterPastaModelo(pastaModelos), caminhoRelativo);

    /// <summary>
    /// Relative paths in the table use '/', which is converted to the platform separator.
    /// </summary>
    private static string ObterCaminhoLocal(string pastaBase, string caminhoRelativo) =>
        Path.Combine(
            pastaBase,
            caminhoRelativo.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Resolves to an absolute path so the prefix and parent-folder comparisons work on one form;
    /// null, empty or blank input throws.
    /// </summary>
    private static string NormalizarPastaModelos(string pastaModelos)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pastaModelos);
        return Path.GetFullPath(pastaModelos);
    }

    private static HttpClient CriarClienteHttp()
    {
        var cliente = new HttpClient
        {
            Timeout = TimeSpan.FromHours(2)
        };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("Scribelyrics");
        return cliente;
    }

    /// <summary>
    /// Errors are swallowed so cleanup never hides the exception that caused it.
    /// </summary>
    private static void ExcluirArquivoTemporarioSilenciosamente(string caminho, string raizPermitida)
    {
        try
        {
            if (EhFilhoDireto(caminho, raizPermitida) && File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }
        catch
        {
        }
    }

    private static void ExcluirPastaTemporariaSilenciosamente(string caminho, string raizPermitida)
    {
        try
        {
            if (EhFilhoDireto(caminho, raizPermitida) && Directory.Exists(caminho))
            {
                Directory.Delete(caminho, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletion is limited to paths whose parent folder is the models root itself, compared
    /// case-insensitively after making both paths absolute.
    /// </summary>
    private static bool EhFilhoDireto(string caminho, string raizPermitida) =>
        string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(caminho)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(raizPermitida)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expected relative path, exact byte length and uppercase hex SHA-256 of one installed file.
    /// </summary>
    private sealed record ArquivoModelo(string CaminhoRelativo, long Tamanho, string Sha256);
}
