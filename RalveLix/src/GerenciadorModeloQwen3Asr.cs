/*
 * Downloads, verifies and installs a fixed set of six model files into a subfolder of a
 * caller-supplied models root, and reports whether that set is already present and intact.
 * GarantirModeloAsync is the entry point. It checks the installed files by size and SHA-256, then
 * serializes installers with a semaphore inside the process and an exclusively opened lock file
 * across processes, rechecking after each wait. A missing or damaged install then goes through a
 * free-space check and a streamed download hashed against a pinned digest. Only the expected
 * archive entries are extracted, into a uniquely named staging folder. That folder is moved into
 * place while the previous folder is kept as a backup until the new one passes a size check.
 * Progress runs 0–85 for the download, 85–98 for extraction and ends at 100.
 */
namespace RalveLix;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using SharpCompress.Readers;

/// <summary>
/// Instala sob demanda o snapshot INT8 do modelo Qwen3-ASR da sherpa-onnx.
/// Os pesos so sao baixados quando a transcricao com Qwen3-ASR e necessaria.
/// </summary>
internal static class GerenciadorModeloQwen3Asr
{
    internal const string NomePastaModelo = "sherpa-onnx-qwen3-asr-0.6B-int8-2026-03-25";
    /// <summary>
    /// Exact byte count the download must match; it also scales download progress and feeds the
    /// free-space estimate.
    /// </summary>
    internal const long TamanhoPacoteBytes = 878702423L;
    private const string NomePacote = NomePastaModelo + ".tar.bz2";
    private const string UrlPacote =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" +
        NomePacote;
    private const string Sha256Pacote = "393F8A14E2F5FB96746AAAB342997A40641001FBD5BF9592A080A8329178EE96";
    /// <summary>
    /// Extra headroom added to the free-space requirement: 256 MiB, that is 268,435,456 bytes.
    /// </summary>
    private const long MargemEspacoLivre = 256L * 1024 * 1024;
    /// <summary>
    /// Hard cap of 1 GiB on the download, enforced against Content-Length and against the running
    /// byte count, so a server that omits or misreports the length cannot make the write grow past
    /// it.
    /// </summary>
    private const long TamanhoMaximoPacote = 1024L * 1024 * 1024;

    /// <summary>
    /// One expected file: its path relative to the model folder with forward slashes, its exact
    /// length and its hex SHA-256.
    /// </summary>
    private sealed record ArquivoModelo(string CaminhoRelativo, long Tamanho, string Sha256);

    /// <summary>
    /// The complete manifest. An install counts as available only when every entry exists with
    /// matching size and hash, and extraction fails unless the archive supplies each entry exactly
    /// once.
    /// </summary>
    private static readonly ArquivoModelo[] ArquivosEsperados =
    [
        new("conv_frontend.onnx", 44_148_281,
            "D22DC4423E0940E49884E903D2EA2F7E5567C14FC1AED97E4E26D6B8F208EF9E"),
        new("encoder.int8.onnx", 182_491_662,
            "60748D3E6744A57C9C91E1B17424A6C2990567E8ADCEB0783940C03ED98FA9D9"),
        new("decoder.int8.onnx", 755_914_231,
            "4F6885BE5959AE26AF3089D38EE7972C5FAFBEEB1CF8D5E76EAB6D8B61CA5771"),
        new("tokenizer/merges.txt", 1_671_853,
            "8831E4F1A044471340F7C0A83D7BD71306A5B867E95FD870F74D0C5308A904D5"),
        new("tokenizer/tokenizer_config.json", 12_487,
            "4942D005604266809309CABC9F4E9CB89CE855D59B14681FDC0E1CC62EA26C4C"),
        new("tokenizer/vocab.json", 2_776_833,
            "CA10D7E9FB3ED18575DD1E277A2579C16D108E32F27439684AFA0E10B1440910"),
    ];

    /// <summary>
    /// Case-insensitive lookup used to match normalized archive entry keys; ToDictionary would
    /// throw at type initialization if two entries shared a path.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ArquivoModelo> ArquivoPorCaminho =
        ArquivosEsperados.ToDictionary(arquivo => arquivo.CaminhoRelativo,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sum of the six expected sizes, 987,015,347 bytes; used for extraction progress and the
    /// disk-space estimate.
    /// </summary>
    private static readonly long TamanhoTotalExtraido = ArquivosEsperados.Sum(arquivo => arquivo.Tamanho);

    /// <summary>
    /// Shared client with a two-hour timeout, since one request streams the whole package.
    /// </summary>
    private static readonly HttpClient ClienteHttp = CriarClienteHttp();
    /// <summary>
    /// Serializes installs within this process; the lock file covers other processes.
    /// </summary>
    private static readonly SemaphoreSlim TravaInstalacao = new(1, 1);

    /// <summary>
    /// Resolves the root to an absolute path before appending the fixed folder name, so a relative
    /// root and its absolute form give the same folder.
    /// </summary>
    internal static string ObterPastaModelo(string pastaModelos) =>
        Path.Combine(NormalizarPastaModelos(pastaModelos), NomePastaModelo);

    /// <summary>
    /// These getters only compose paths and do not check that the files exist; ModeloDisponivel or
    /// GarantirModeloAsync do that.
    /// </summary>
    internal static string ObterCaminhoConvFrontend(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "conv_frontend.onnx");

    internal static string ObterCaminhoEncoder(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "encoder.int8.onnx");

    internal static string ObterCaminhoDecoder(string pastaModelos) =>
        ObterCaminhoArquivo(pastaModelos, "decoder.int8.onnx");

    internal static string ObterPastaTokenizer(string pastaModelos) =>
        Path.Combine(ObterPastaModelo(pastaModelos), "tokenizer");

    /// <summary>
    /// Synchronous full check that rehashes every file on disk, nearly a gigabyte, so it blocks the
    /// calling thread and cannot be cancelled.
    /// </summary>
    internal static bool ModeloDisponivel(string pastaModelos)
    {
        try
        {
            var pastaModelo = ObterPastaModelo(pastaModelos);
            return ArquivosEsperados.All(arquivo =>
                ArquivoValido(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo), arquivo,
                    CancellationToken.None));
        }
        catch
        {
            // Any failure, including a null or blank root rejected by NormalizarPastaModelos,
            // reads as not available instead of throwing.
            return false;
        }
    }

    internal static async Task GarantirModeloAsync(
        string pastaModelos,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        // Normalizing up front makes an invalid root throw ArgumentException here, before any
        // waiting or I/O.
        var raizModelos = NormalizarPastaModelos(pastaModelos);

        // Caso comum: nao bloqueia a UI nem adquire trava se o modelo ja existe.
        if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
        {
            progresso?.Report(100);
            return;
        }

        // The availability check repeats after each wait because the state may change meanwhile;
        // the semaphore is released in finally even when the check or the install throws.
        await TravaInstalacao.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Outro fluxo da UI pode ter terminado a instalacao enquanto aguardava.
            if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
            {
                progresso?.Report(100);
                return;
            }

            Directory.CreateDirectory(raizModelos);
            // Disposing this stream when the try block ends releases the cross-process lock, also
            // on failure or cancellation.
            await using var travaEntreProcessos =
                await AdquirirTravaEntreProcessosAsync(raizModelos, token).ConfigureAwait(false);

            // Outro processo pode ter completado a instalacao enquanto aguardava.
            if (await ModeloDisponivelAsync(raizModelos, token).ConfigureAwait(false))
            {
                progresso?.Report(100);
                return;
            }

            // Runs only after both locks are held and the model is confirmed missing or damaged,
            // so the estimate reflects the folder the install will replace.
            VerificarEspacoLivre(raizModelos);
            await BaixarExtrairEInstalarAsync(raizModelos, progresso, token).ConfigureAwait(false);
        }
        finally
        {
            TravaInstalacao.Release();
        }
    }

    private static async Task<bool> ModeloDisponivelAsync(
        string pastaModelos,
        CancellationToken token)
    {
        // Hashing runs on a thread-pool thread so a UI caller stays responsive; the token also
        // stops the hash loop between buffers.
        return await Task.Run(() =>
            ModeloDisponivelComCancelamento(pastaModelos, token), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike ModeloDisponivel, this variant stops at the first bad file and lets cancellation
    /// propagate, while other errors still map to false.
    /// </summary>
    private static bool ModeloDisponivelComCancelamento(string pastaModelos, CancellationToken token)
    {
        try
        {
            var pastaModelo = ObterPastaModelo(pastaModelos);
            foreach (var arquivo in ArquivosEsperados)
            {
                token.ThrowIfCancellationRequested();
                if (!ArquivoValido(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo),
                        arquivo, token))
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

    private static async Task BaixarExtrairEInstalarAsync(
        string raizModelos,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        // A fresh GUID suffix keeps concurrent or leftover attempts from sharing temporary names;
        // the download's FileMode.CreateNew would throw if the name already existed.
        var sufixo = Guid.NewGuid().ToString("N");
        var arquivoTemporario = Path.Combine(raizModelos, $"qwen3-asr-{sufixo}.tar.bz2.download");
        var pastaExtracao = Path.Combine(raizModelos, $"qwen3-asr-{sufixo}.extracting");
        var pastaBackup = Path.Combine(raizModelos, $"qwen3-asr-{sufixo}.old");

        progresso?.Report(0);

        try
        {
            await BaixarPacoteAsync(arquivoTemporario, progresso, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(pastaExtracao);
            await ExtrairArquivosEsperadosAsync(arquivoTemporario, pastaExtracao,
                progresso, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Reached only after the package hash and every extracted file's size and hash have
            // passed.
            InstalarPastaAtomica(raizModelos, pastaExtracao, pastaBackup);
            progresso?.Report(100);
        }
        finally
        {
            // Cleanup runs on success and on failure. After a successful install the staging
            // folder has already been moved away, so only the package remains to delete; the
            // backup folder is handled by InstalarPastaAtomica.
            ExcluirArquivoTemporarioSilenciosamente(arquivoTemporario, raizModelos);
            ExcluirPastaTemporariaSilenciosamente(pastaExtracao, raizModelos);
        }
    }

    private static async Task BaixarPacoteAsync(
        string caminhoDestino,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        // ResponseHeadersRead lets the length be checked and the body be streamed to disk without
        // buffering the whole package in memory.
        using var resposta = await ClienteHttp.GetAsync(
            UrlPacote,
            HttpCompletionOption.ResponseHeadersRead,
            token).ConfigureAwait(false);
        resposta.EnsureSuccessStatusCode();

        var tamanhoInformado = resposta.Content.Headers.ContentLength;
        // A null Content-Length makes both comparisons false, so an unknown length passes here and
        // is caught later by the running-total checks.
        if (tamanhoInformado > TamanhoMaximoPacote)
            throw new InvalidDataException(
                "O pacote Qwen3-ASR informado pelo servidor excede o limite permitido.");
        if (tamanhoInformado.HasValue && tamanhoInformado.Value != TamanhoPacoteBytes)
            throw new InvalidDataException(
                "O tamanho do pacote Qwen3-ASR nao corresponde a versao validada pelo aplicativo.");

        await using var origem = await resposta.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var destino = new FileStream(caminhoDestino, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1024 * 128, FileOptions.Asynchronous | FileOptions.SequentialScan);

        var buffer = new byte[1024 * 128];
        long totalBaixado = 0;
        int ultimoPercentual = -1;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (true)
        {
            var lidos = await origem.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (lidos <= 0) break;

            totalBaixado += lidos;
            if (totalBaixado > TamanhoMaximoPacote)
                throw new InvalidDataException("O download do Qwen3-ASR excedeu o limite permitido.");

            await destino.WriteAsync(buffer.AsMemory(0, lidos), token).ConfigureAwait(false);
            hash.AppendData(buffer, 0, lidos);

            // The download fills 0–85 of the scale; at half the expected bytes this gives 85 × 0.5
            // = 42.5, truncated to 42. A report is sent only when the integer changes, so there
            // are at most 86 callbacks.
            var percentual = (int)Math.Clamp(
                totalBaixado * 85.0 / TamanhoPacoteBytes, 0, 85);
            if (percentual != ultimoPercentual)
            {
                ultimoPercentual = percentual;
                progresso?.Report(percentual);
            }
        }

        // A short stream simply ends early without error, so the final count must equal the
        // expected size before the hash is considered.
        if (totalBaixado != TamanhoPacoteBytes)
            throw new InvalidDataException("O pacote Qwen3-ASR foi baixado parcialmente.");

        await destino.FlushAsync(token).ConfigureAwait(false);
        var sha256 = Convert.ToHexString(hash.GetHashAndReset());
        // The downloaded file stays on disk when this throws; the caller's finally deletes it.
        if (!string.Equals(sha256, Sha256Pacote, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A verificacao SHA-256 do pacote Qwen3-ASR falhou.");
    }

    private static async Task ExtrairArquivosEsperadosAsync(
        string caminhoPacote,
        string pastaExtracao,
        IProgress<double>? progresso,
        CancellationToken token)
    {
        // Records which expected paths have been seen, so a duplicate entry fails instead of
        // silently overwriting.
        var encontrados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalExtraido = 0;

        using var fluxoPacote = new FileStream(
            caminhoPacote,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 128,
            FileOptions.SequentialScan);
        // The reader detects the archive format from the stream and moves forward only, so each
        // entry must be consumed when it is reached.
        using var leitor = ReaderFactory.OpenReader(fluxoPacote, new ReaderOptions());

        while (leitor.MoveToNextEntry())
        {
            token.ThrowIfCancellationRequested();

            var entrada = leitor.Entry;
            // Directories and entries not in the manifest are skipped and never written, so only
            // the six known paths can land in the staging folder.
            if (entrada.IsDirectory || !TentarObterArquivoEsperado(entrada.Key, out var arquivo))
                continue;
            if (!encontrados.Add(arquivo.CaminhoRelativo))
                throw new InvalidDataException(
                    $"O pacote Qwen3-ASR contem mais de uma entrada '{arquivo.CaminhoRelativo}'.");
            // The header size is checked before anything is written; CopiarEValidarArquivoAsync
            // then enforces the same limit on the bytes actually read.
            if (entrada.IsEncrypted || entrada.Size != arquivo.Tamanho)
                throw new InvalidDataException(
                    $"A entrada '{arquivo.CaminhoRelativo}' possui tamanho inesperado ou esta criptografada.");

            var destinoArquivo = ObterCaminhoLocal(pastaExtracao, arquivo.CaminhoRelativo);
            var pastaDestino = Path.GetDirectoryName(destinoArquivo);
            if (!string.IsNullOrEmpty(pastaDestino))
                Directory.CreateDirectory(pastaDestino);

            using var origem = leitor.OpenEntryStream();
            await CopiarEValidarArquivoAsync(origem, destinoArquivo, arquivo, token).ConfigureAwait(false);
            totalExtraido += arquivo.Tamanho;
            // Extraction fills 85–98 by bytes. After conv_frontend.onnx alone, 44,148,281 × 13 /
            // 987,015,347 ≈ 0.58, so about 85.58 is reported; the last two points come after
            // installation.
            progresso?.Report(85 + Math.Clamp(
                totalExtraido * 13.0 / TamanhoTotalExtraido, 0, 13));
        }

        // Duplicates throw and only manifest paths are counted, so a count below six means at
        // least one file was absent; the message lists which ones.
        if (encontrados.Count != ArquivosEsperados.Length)
        {
            var ausentes = string.Join(", ",
                ArquivosEsperados.Where(arquivo => !encontrados.Contains(arquivo.CaminhoRelativo))
                    .Select(arquivo => arquivo.CaminhoRelativo));
            throw new InvalidDataException(
                $"O pacote Qwen3-ASR nao contem todos os arquivos esperados. Ausentes: {ausentes}.");
        }
    }

    /// <summary>
    /// CreateNew makes the write fail if the destination already exists, so each staging file is
    /// written once.
    /// </summary>
    private static async Task CopiarEValidarArquivoAsync(
        Stream origem,
        string destinoArquivo,
        ArquivoModelo arquivo,
        CancellationToken token)
    {
        await using var destino = new FileStream(
            destinoArquivo,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 128,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var buffer = new byte[1024 * 128];
        long total = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (true)
        {
            var lidos = await origem.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (lidos <= 0) break;

            total += lidos;
            // Checked per buffer, so an entry that streams more than its declared size is stopped
            // as soon as it passes the limit.
            if (total > arquivo.Tamanho)
                throw new InvalidDataException(
                    $"A entrada '{arquivo.CaminhoRelativo}' excedeu o tamanho esperado.");

            await destino.WriteAsync(buffer.AsMemory(0, lidos), token).ConfigureAwait(false);
            hash.AppendData(buffer, 0, lidos);
        }

        await destino.FlushAsync(token).ConfigureAwait(false);

        var sha256 = Convert.ToHexString(hash.GetHashAndReset());
        // A stream shorter than declared is rejected here as well; both cases share one message.
        if (total != arquivo.Tamanho ||
            !string.Equals(sha256, arquivo.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"A entrada '{arquivo.CaminhoRelativo}' falhou na validacao SHA-256.");
        }
    }

    private static void InstalarPastaAtomica(
        string raizModelos,
        string pastaExtracao,
        string pastaBackup)
    {
        // The final folder sits beside the staging folder under the same root, so both moves stay
        // within one directory.
        var pastaFinal = ObterPastaModelo(raizModelos);
        bool modeloAnteriorMovido = false;

        try
        {
            // An existing install is moved aside instead of deleted, so it can be restored if the
            // new folder cannot be moved or validated.
            if (Directory.Exists(pastaFinal))
            {
                Directory.Move(pastaFinal, pastaBackup);
                modeloAnteriorMovido = true;
            }

            Directory.Move(pastaExtracao, pastaFinal);

            // Only sizes are checked here because every file's hash was already verified during
            // extraction.
            if (!ArquivosPresentesComTamanhoEsperado(pastaFinal))
                throw new InvalidDataException("A instalacao do Qwen3-ASR nao pode ser validada.");
        }
        catch
        {
            // Restores the previous install: the new folder, if it got into place, is removed and
            // the backup moved back before the original exception is rethrown.
            if (modeloAnteriorMovido && Directory.Exists(pastaBackup))
            {
                if (Directory.Exists(pastaFinal)) Directory.Delete(pastaFinal, recursive: true);
                Directory.Move(pastaBackup, pastaFinal);
            }

            throw;
        }

        // The backup is deleted only after success; a leftover .old folder does not stop the call,
        // and availability checks never look at it.
        if (modeloAnteriorMovido && Directory.Exists(pastaBackup))
        {
            try
            {
                Directory.Delete(pastaBackup, recursive: true);
            }
            catch
            {
                // O modelo novo ja foi instalado; um backup residual nao deve derrubar a transcricao.
            }
        }
    }

    /// <summary>
    /// Returns false for a missing file or a size mismatch without reading it, which keeps the
    /// common failure cheap; otherwise it hashes the whole file in 128 KiB blocks.
    /// </summary>
    private static bool ArquivoValido(
        string caminho,
        ArquivoModelo arquivo,
        CancellationToken token)
    {
        try
        {
            var info = new FileInfo(caminho);
            if (!info.Exists || info.Length != arquivo.Tamanho) return false;

            using var fluxo = new FileStream(
                caminho,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 128,
                FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 128];
            while (true)
            {
                // Cancellation is checked once per block and rethrown below, while every other
                // error becomes false.
                token.ThrowIfCancellationRequested();
                var lidos = fluxo.Read(buffer, 0, buffer.Length);
                if (lidos <= 0) break;
                hash.AppendData(buffer, 0, lidos);
            }

            var sha256 = Convert.ToHexString(hash.GetHashAndReset());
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

    private static bool ArquivosPresentesComTamanhoEsperado(string pastaModelo)
    {
        try
        {
            return ArquivosEsperados.All(arquivo =>
            {
                var info = new FileInfo(ObterCaminhoLocal(pastaModelo, arquivo.CaminhoRelativo));
                return info.Exists && info.Length == arquivo.Tamanho;
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps an archive entry key to its manifest entry, or returns false with arquivo left null.
    /// </summary>
    private static bool TentarObterArquivoEsperado(
        string caminhoEntrada,
        out ArquivoModelo arquivo)
    {
        arquivo = null!;
        if (string.IsNullOrWhiteSpace(caminhoEntrada)) return false;

        // Normaliza caminhos gerados no Windows e remove o diretorio raiz do
        // release, mantendo apenas caminhos relativos ao modelo.
        var relativo = caminhoEntrada.Replace('\\', '/').Trim('/');
        // Example: "./<NomePastaModelo>/tokenizer\vocab.json" becomes "tokenizer/vocab.json" after
        // the slash conversion, the removal of the leading "./" and the removal of the release
        // folder prefix; only one folder prefix is removed.
        while (relativo.StartsWith("./", StringComparison.Ordinal))
            relativo = relativo[2..];

        var prefixoPasta = NomePastaModelo + "/";
        if (relativo.StartsWith(prefixoPasta, StringComparison.OrdinalIgnoreCase))
            relativo = relativo[prefixoPasta.Length..];

        // Keys that keep other directories or ".." segments miss the lookup and are ignored, so no
        // entry can be written outside the manifest paths.
        if (ArquivoPorCaminho.TryGetValue(relativo, out var correspondente))
        {
            arquivo = correspondente;
            return true;
        }

        return false;
    }

    private static async Task<FileStream> AdquirirTravaEntreProcessosAsync(
        string raizModelos,
        CancellationToken token)
    {
        // The lock file sits in the models root itself and is only opened, never deleted, so later
        // installs reuse it.
        var caminhoTrava = Path.Combine(
            raizModelos, $".{NomePastaModelo}.install.lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail with IOException while another handle exists,
                // which makes this an exclusive lock; ownership passes to the caller, who must
                // dispose the stream.
                return new FileStream(
                    caminhoTrava,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.Asynchronous);
            }
            catch (IOException)
            {
                // Outro processo esta instalando. Aguarda e tenta reutilizar
                // o mesmo arquivo quando ele terminar.
                await Task.Delay(250, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Requires space for the package, the extracted files and the margin: 878,702,423 +
    /// 987,015,347 + 268,435,456 = 2,134,153,226 bytes, shown as 2.0 GB. An existing install adds
    /// another 987,015,347 bytes, giving 2.9 GB.
    /// </summary>
    private static void VerificarEspacoLivre(string raizModelos)
    {
        try
        {
            var raiz = Path.GetPathRoot(raizModelos);
            // A path without a root returns early and skips the check.
            if (string.IsNullOrEmpty(raiz)) return;

            var disco = new DriveInfo(raiz);
            var necessario = TamanhoPacoteBytes + TamanhoTotalExtraido + MargemEspacoLivre;
            if (Directory.Exists(ObterPastaModelo(raizModelos)))
            {
                // Durante a troca atomica, o modelo anterior pode permanecer
                // temporariamente como backup.
                necessario += TamanhoTotalExtraido;
            }
            if (disco.AvailableFreeSpace >= necessario) return;

            var gbNecessarios = necessario / 1_073_741_824.0;
            throw new IOException(
                $"Espaco insuficiente para instalar o " +
                $"Qwen3-ASR. Sao necessarios pelo menos {gbNecessarios:F1} GB livres durante a instalacao.");
        }
        catch (IOException)
        {
            // Rethrows the insufficient-space error raised above along with any I/O error from the
            // drive query; any other exception falls to the next catch.
            throw;
        }
        catch
        {
            // Se o sistema de arquivos nao reportar espaco livre, prossegue e
            // deixa a confirmacao real ficar a cargo do sistema operacional.
        }
    }

    private static string ObterCaminhoArquivo(string pastaModelos, string caminhoRelativo)
    {
        return ObterCaminhoLocal(ObterPastaModelo(pastaModelos), caminhoRelativo);
    }

    /// <summary>
    /// Converts the manifest's forward-slash paths to the platform separator.
    /// </summary>
    private static string ObterCaminhoLocal(string pastaBase, string caminhoRelativo)
    {
        return Path.Combine(
            pastaBase,
            caminhoRelativo.Replace('/', Path.DirectorySeparatorChar));
    }

    private static string NormalizarPastaModelos(string pastaModelos)
    {
        // Throws for null, empty or whitespace-only roots.
        ArgumentException.ThrowIfNullOrWhiteSpace(pastaModelos);
        return Path.GetFullPath(pastaModelos);
    }

    private static HttpClient CriarClienteHttp()
    {
        var cliente = new HttpClient
        {
            Timeout = TimeSpan.FromHours(2),
        };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("Scribelyrics");
        return cliente;
    }

    private static void ExcluirArquivoTemporarioSilenciosamente(
        string caminho,
        string raizPermitida)
    {
        try
        {
            // The direct-child check limits deletion to paths whose parent is exactly the models
            // root.
            if (EhFilhoDireto(caminho, raizPermitida) && File.Exists(caminho))
                File.Delete(caminho);
        }
        catch
        {
            // O download/instalacao ja terminou; falha ao remover temporario nao
            // deve ocultar um sucesso ou mascarar o erro original da tarefa.
        }
    }

    private static void ExcluirPastaTemporariaSilenciosamente(
        string caminho,
        string raizPermitida)
    {
        try
        {
            // Same direct-child limit as for the file, here guarding a recursive folder delete.
            if (EhFilhoDireto(caminho, raizPermitida) && Directory.Exists(caminho))
                Directory.Delete(caminho, recursive: true);
        }
        catch
        {
            // Mesmo motivo de ExcluirArquivoTemporarioSilenciosamente.
        }
    }

    /// <summary>
    /// Example: root "C:\m\" trims to "C:\m"; "C:\m\x.download" has parent "C:\m" and matches,
    /// while "C:\m\a\x" has parent "C:\m\a" and does not. The comparison ignores case.
    /// </summary>
    private static bool EhFilhoDireto(string caminho, string raizPermitida)
    {
        var caminhoCompleto = Path.GetFullPath(caminho);
        var raizCompleta = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raizPermitida));
        return string.Equals(
            Path.GetDirectoryName(caminhoCompleto),
            raizCompleta,
            StringComparison.OrdinalIgnoreCase);
    }
}
