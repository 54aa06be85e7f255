/*
 * Decides whether sherpa-onnx can run on CUDA in the current process or must fall back to CPU.
 * Detectar gathers four signals in order: platform, NVIDIA driver plus a GPU name from nvidia-smi,
 * a CUDA bundle whose files match known SHA-256 hashes, and a trial load of the CUDA dependencies
 * and providers. AvaliarSinais then turns those signals into a result with "cuda" or "cpu" and a
 * readable reason. Every native library loaded during the check is freed again, so detection
 * leaves nothing resident.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RalveLix;

/// <summary>Detecta se o CUDA do sherpa-onnx pode ser usado neste processo.</summary>
internal static class DetectorCudaSherpaOnnx
{
    /// <summary>
    /// Expected hashes keyed by file name, ignoring case; a mismatch on any of the four files
    /// rejects the whole folder.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sha256BundleCudaOficial =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sherpa-onnx-c-api.dll"] = "936A66D1FDD502C2A11F9514EAF625BBDBBFFD06058540EA059869E30647CA0A",
            ["onnxruntime.dll"] = "27C4D97F66EADE25BB3202C09ACE2C674E7ECBE139F9956C80272306409385D6",
            ["onnxruntime_providers_shared.dll"] = "A5585D5E782E0F9626C05591184D68A5A1AAF43C2C82A051DD351809C5C828B7",
            ["onnxruntime_providers_cuda.dll"] = "FFDBF04AD2DBDB435A30DF9BC280FA9BAD819CEEC02B27CDB5A193CDABC44248"
        };

    /// <summary>
    /// These are loaded one by one before the providers, and the first one that fails ends the
    /// check with its name in the reason.
    /// </summary>
    private static readonly string[] DependenciasCuda12 =
    [
        "cublasLt64_12.dll",
        "cublas64_12.dll",
        "cufft64_11.dll",
        "cudart64_12.dll",
        "cudnn64_9.dll"
    ];

    private const string ArquivoSherpa = "sherpa-onnx-c-api.dll";
    private const string ArquivoOnnxRuntime = "onnxruntime.dll";
    private const string ArquivoProviderCompartilhado = "onnxruntime_providers_shared.dll";
    private const string ArquivoProviderCuda = "onnxruntime_providers_cuda.dll";

    public static DiagnosticoCudaSherpaOnnx Detectar(string? pastaBase = null)
    {
        bool plataformaCompativel = OperatingSystem.IsWindows()
            && RuntimeInformation.ProcessArchitecture == Architecture.X64;
        if (!plataformaCompativel)
        {
            // Returns with every signal false, so the result is "cpu" with this text as the
            // reason.
            return AvaliarSinais(false, false, false, false, null, null,
                "CUDA do sherpa-onnx requer Windows x64 neste aplicativo");
        }

        bool driverPresente = TentarCarregarDriverNvidia();
        string? nomeGpu = ObterNomeGpuNvidia();
        bool gpuDetectada = driverPresente && !string.IsNullOrWhiteSpace(nomeGpu);

        // A relative pastaBase is resolved against the current directory; with no value the
        // application's own folder is searched.
        string raiz = string.IsNullOrWhiteSpace(pastaBase)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(pastaBase);
        string? detalheRuntime;
        string? pastaRuntime = EncontrarPastaRuntimeCuda(raiz, out detalheRuntime);
        bool runtimePresente = pastaRuntime is not null;
        bool providersCarregaveis = false;
        // This starts as the location failure, so if no bundle is found the reason explains why
        // and the provider load is never tried.
        string? detalheProviders = detalheRuntime;
        if (runtimePresente)
            providersCarregaveis = TentarCarregarProvidersCuda(pastaRuntime!, out detalheProviders);

        string? motivo = detalheProviders;
        // Driver and GPU problems replace any runtime reason. Example: if the bundle loaded fine
        // but nvcuda.dll is missing, the result still reports the missing driver.
        if (!driverPresente)
            motivo = "driver CUDA da NVIDIA (nvcuda.dll) não está disponível";
        else if (string.IsNullOrWhiteSpace(nomeGpu))
            motivo = "o driver existe, mas nenhuma GPU foi confirmada pelo nvidia-smi";

        return AvaliarSinais(plataformaCompativel, gpuDetectada, runtimePresente,
            providersCarregaveis, nomeGpu, pastaRuntime, motivo);
    }

    internal static DiagnosticoCudaSherpaOnnx AvaliarSinais(
        bool plataformaCompativel,
        bool gpuNvidiaDetectada,
        bool runtimeCudaImplantado,
        bool bibliotecasCudaCarregaveis,
        string? nomeGpu,
        string? pastaRuntime,
        string? detalheFalha = null)
    {
        // Ready only when all four signals are true; any false flag selects CPU.
        bool pronta = plataformaCompativel
            && gpuNvidiaDetectada
            && runtimeCudaImplantado
            && bibliotecasCudaCarregaveis;
        // Example: the GPU is named but the bundle is CPU-only. The result is then "UVR em CPU:
        // <name> detectada, mas o runtime … contém somente o provider CPU." When no name is known,
        // the "mas" clause is dropped.
        string motivo = pronta
            ? "CUDA ativa no UVR pelo sherpa-onnx" +
              (string.IsNullOrWhiteSpace(nomeGpu) ? "." : " (" + nomeGpu + ").")
            : gpuNvidiaDetectada && !string.IsNullOrWhiteSpace(nomeGpu)
                ? $"UVR em CPU: {nomeGpu} detectada, mas {NormalizarMotivo(detalheFalha)}."
                : "UVR em CPU: " + NormalizarMotivo(detalheFalha) + ".";

        return new DiagnosticoCudaSherpaOnnx(
            plataformaCompativel,
            gpuNvidiaDetectada,
            runtimeCudaImplantado,
            bibliotecasCudaCarregaveis,
            pronta,
            pronta ? "cuda" : "cpu",
            motivo,
            nomeGpu,
            pastaRuntime);
    }

    private static string NormalizarMotivo(string? motivo)
    {
        string texto = string.IsNullOrWhiteSpace(motivo)
            ? "CUDA não foi validada para este runtime"
            : motivo.Trim();
        // Trailing punctuation is stripped because the callers add their own final period.
        // Example: "falha;" becomes "falha".
        return texto.TrimEnd('.', ';', ':');
    }

    private static string? EncontrarPastaRuntimeCuda(string pastaBase, out string? detalheFalha)
    {
        detalheFalha = null;
        // The base folder is tried before the runtimes/win-x64/native layout, so a bundle placed
        // beside the executable wins.
        var candidatos = new List<string>(2)
        {
            pastaBase,
            Path.Combine(pastaBase, "runtimes", "win-x64", "native")
        };

        bool encontrouBundleCompleto = false;
        foreach (string candidato in candidatos)
        {
            if (!ContemArquivosBundleCuda(candidato))
                continue;

            encontrouBundleCompleto = true;
            // A complete bundle with wrong hashes does not stop the search. The next candidate is
            // still tried, and the last hash failure is kept as the reason.
            if (BundleCudaOficialCompativel(candidato, out detalheFalha))
                return candidato;
        }

        // The reason tells apart "a complete bundle exists but none matched" from "no folder held
        // all four CUDA files".
        detalheFalha = encontrouBundleCompleto
            ? detalheFalha ?? "o bundle CUDA não corresponde à versão validada do sherpa-onnx"
            : "o runtime sherpa-onnx instalado contém somente o provider CPU";
        return null;
    }

    private static bool ContemArquivosBundleCuda(string pasta)
    {
        return File.Exists(Path.Combine(pasta, ArquivoSherpa))
            && File.Exists(Path.Combine(pasta, ArquivoOnnxRuntime))
            && File.Exists(Path.Combine(pasta, ArquivoProviderCompartilhado))
            && File.Exists(Path.Combine(pasta, ArquivoProviderCuda));
    }

    private static bool BundleCudaOficialCompativel(string pasta, out string? detalheFalha)
    {
        try
        {
            // Each file is read in full and hashed; the first file that does not match stops the
            // loop and is named in the reason.
            foreach ((string nome, string sha256) in Sha256BundleCudaOficial)
            {
                using FileStream stream = File.OpenRead(Path.Combine(pasta, nome));
                string real = Convert.ToHexString(SHA256.HashData(stream));
                if (!real.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    detalheFalha = nome + " não pertence ao bundle CUDA sherpa-onnx v1.13.5 validado";
                    return false;
                }
            }
            detalheFalha = null;
            return true;
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            detalheFalha = "não foi possível validar o bundle CUDA: " + ResumirMensagem(erro);
            return false;
        }
    }

    /// <summary>
    /// The driver is loaded only to test that it is present and is released at once.
    /// </summary>
    private static bool TentarCarregarDriverNvidia()
    {
        if (!NativeLibrary.TryLoad("nvcuda.dll", out nint handle))
            return false;
        NativeLibrary.Free(handle);
        return true;
    }

    private static bool TentarCarregarProvidersCuda(string pastaRuntime, out string? detalheFalha)
    {
        // Handles collected here are released in the finally block whether the check succeeds,
        // fails or throws.
        var handlesAcessorios = new List<nint>();
        nint handleShared = 0;
        nint handleCuda = 0;
        try
        {
            // The dependencies stay loaded until the finally block, so the provider loads below
            // happen while they are already in the process.
            foreach (string dependencia in DependenciasCuda12)
            {
                if (!TentarCarregarDependenciaCuda(pastaRuntime, dependencia, out nint handle))
                {
                    detalheFalha = dependencia + " não foi encontrada ou não é compatível com este processo";
                    return false;
                }
                handlesAcessorios.Add(handle);
            }

            string shared = Path.Combine(pastaRuntime, ArquivoProviderCompartilhado);
            string cuda = Path.Combine(pastaRuntime, ArquivoProviderCuda);

            if (!NativeLibrary.TryLoad(shared, out handleShared))
            {
                detalheFalha = "onnxruntime_providers_shared.dll não carregou; há uma dependência nativa ausente ou incompatível";
                return false;
            }
            if (!NativeLibrary.TryLoad(cuda, out handleCuda))
            {
                detalheFalha = "onnxruntime_providers_cuda.dll não carregou; verifique as DLLs CUDA/cuDNN exigidas pelo bundle";
                return false;
            }
            // A provider file that loads but lacks the GetProvider export is still treated as
            // unusable.
            if (!NativeLibrary.TryGetExport(handleCuda, "GetProvider", out _))
            {
                detalheFalha = "onnxruntime_providers_cuda.dll não expõe a interface esperada pelo ONNX Runtime";
                return false;
            }

            detalheFalha = null;
            return true;
        }
        catch (Exception erro) when (erro is DllNotFoundException
                                     or BadImageFormatException
                                     or FileLoadException)
        {
            detalheFalha = "o runtime CUDA não pôde ser carregado: " + ResumirMensagem(erro);
            return false;
        }
        finally
        {
            // Libraries are freed in the reverse order of loading: providers first, then the
            // dependencies from last to first.
            if (handleCuda != 0)
                NativeLibrary.Free(handleCuda);
            if (handleShared != 0)
                NativeLibrary.Free(handleShared);
            for (int id = handlesAcessorios.Count - 1; id >= 0; id--)
                NativeLibrary.Free(handlesAcessorios[id]);
        }
    }

    private static bool TentarCarregarDependenciaCuda(string pastaRuntime, string nomeArquivo, out nint handle)
    {
        string arquivo = Path.Combine(pastaRuntime, nomeArquivo);
        // A copy inside the runtime folder is preferred; otherwise the bare name is loaded through
        // the normal DLL search path.
        if (File.Exists(arquivo) && NativeLibrary.TryLoad(arquivo, out handle))
            return true;

        // O ONNX Runtime também pode localizar dependências pelo PATH do sistema.
        return NativeLibrary.TryLoad(nomeArquivo, out handle);
    }

    private static string? ObterNomeGpuNvidia()
    {
        try
        {
            using var processo = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "nvidia-smi.exe",
                    Arguments = "--query-gpu=name --format=csv,noheader",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            if (!processo.Start())
                return null;

            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // block the child process. After 1500 ms the whole process tree is killed and no name
            // is returned.
            Task<string> leituraSaida = processo.StandardOutput.ReadToEndAsync();
            Task<string> leituraErro = processo.StandardError.ReadToEndAsync();
            if (!processo.WaitForExit(1500))
            {
                try { processo.Kill(entireProcessTree: true); } catch { /* processo já encerrado */ }
                return null;
            }

            // The stderr read is awaited only so that it finishes; its text is discarded.
            _ = leituraErro.GetAwaiter().GetResult();
            if (processo.ExitCode != 0)
                return null;

            // With several GPUs only the first name line is used. Blank output yields null, which
            // counts as no GPU confirmed.
            string primeiraLinha = leituraSaida.GetAwaiter().GetResult()
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim() ?? string.Empty;
            return primeiraLinha.Length == 0 ? null : primeiraLinha;
        }
        catch (Exception erro) when (erro is InvalidOperationException
                                     or System.ComponentModel.Win32Exception
                                     or IOException
                                     or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Resume a mensagem da exceção mais interna em no máximo 180 caracteres.</summary>
    internal static string ResumirMensagem(Exception erro)
    {
        // The innermost exception usually holds the most specific message.
        Exception atual = erro;
        while (atual.InnerException is not null)
            atual = atual.InnerException;

        // An empty message falls back to the exception type name. Messages longer than 180
        // characters are cut and get an ellipsis, so a 200-character message becomes 181
        // characters.
        string mensagem = string.IsNullOrWhiteSpace(atual.Message)
            ? atual.GetType().Name
            : atual.Message.Trim();
        return mensagem.Length <= 180 ? mensagem : mensagem[..180] + "…";
    }
}
