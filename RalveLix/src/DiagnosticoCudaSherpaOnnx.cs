/*
 * Holds the result of checking whether sherpa-onnx can use CUDA, and builds a CPU fallback copy
 * when CUDA fails to start.
 */
namespace RalveLix;

internal sealed record DiagnosticoCudaSherpaOnnx(
    bool PlataformaCompativel,
    bool GpuNvidiaDetectada,
    bool RuntimeCudaImplantado,
    bool BibliotecasCudaCarregaveis,
    bool PodeUsarCuda,
    string ProviderSugerido,
    string Mensagem,
    string NomeGpu,
    string PastaRuntime)
{
    /// <summary>
    /// The copy keeps the GPU and runtime findings, and only the provider, the CUDA flag and the
    /// message change.
    /// </summary>
    public DiagnosticoCudaSherpaOnnx ComFallbackCpu(string motivo)
        => this with
        {
            PodeUsarCuda = false,
            ProviderSugerido = "cpu",
            Mensagem = $"CUDA não pôde ser inicializada pelo sherpa-onnx ({motivo}); usando CPU."
        };
}
