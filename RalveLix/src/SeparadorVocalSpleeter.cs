/*
 * Wraps a sherpa-onnx offline source separator to pull a vocal stem out of captured audio.
 * Construction builds either a two-file Spleeter config on CPU or a single-file UVR config that
 * tries CUDA first and falls back to CPU, and it rejects models with fewer than two stems. Separar
 * trims the input to whole frames and resamples it to float stereo at 44100 Hz through Media
 * Foundation. It then runs the separator under a lock, keeps stem 0, and converts it to
 * interleaved PCM16 with a headroom gain and a soft limiter, returning timing and conversion
 * metrics. Separar and Dispose share one lock and the disposed flag.
 */
using System.Diagnostics;
using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;
using SherpaOnnx;

namespace RalveLix;

/// <summary>
/// Encapsula o OfflineSourceSeparation do sherpa-onnx (Spleeter 2-stems ou
/// UVR-MDX-NET-Voc_FT em ONNX). A entrada é convertida para float32 estéreo
/// a 44100Hz, taxa do modelo; a saída é o stem vocal em PCM16 estéreo
/// (duplicamos o canal se vier mono).
/// </summary>
internal sealed class SeparadorVocalSpleeter :
    IDisposable
{
    /// <summary>
    /// Rate handed to Process and used to compute the input duration; it also serves as the output
    /// rate when the separator reports a non-positive one.
    /// </summary>
    private const int TaxaModelo = 44_100;

    /// <summary>Teto de saída (-1 dBFS) usado na conversão de float para PCM16.</summary>
    private const float TetoConversaoPcm16 = 0.8912509f;

    /// <summary>Ombro do limitador soft-clip (-1,5 dBFS); preserva o sinal abaixo do threshold.</summary>
    private const float InicioLimitadorSuave = 0.8413951f;

    /// <summary>Percentil robusto usado para distinguir grande headroom de clipping massivo.</summary>
    private const double PercentilPicoRobusto = 0.999;

    /// <summary>
    /// Owned by this instance: disposed either by the private constructor when the stem check
    /// fails, or once by Dispose.
    /// </summary>
    private readonly OfflineSourceSeparation separador;
    /// <summary>
    /// Guards both the separator and the descartado flag, so a call to Process can never overlap
    /// disposal.
    /// </summary>
    private readonly object travaSeparador = new();
    private bool descartado;
    public TipoModeloSeparacaoVocal Modelo { get; }
    /// <summary>
    /// Holds "cpu" or "cuda" as actually used; for UVR it reads "cpu" after a failed CUDA
    /// construction, even when detection allowed CUDA.
    /// </summary>
    public string ProviderEfetivo { get; }
    public DiagnosticoCudaSherpaOnnx DiagnosticoAceleracao { get; }

    /// <param name="caminhoModeloVocal">
    /// .onnx do stem vocal (2 stems = 2 arquivos separados, não é modelo único).
    /// </param>
    /// <param name="caminhoModeloAcompanhamento">.onnx do stem de
    /// acompanhamento.</param>
    /// <param name="numeroThreads">Threads do runtime de separação (no mínimo 1).</param>
    public SeparadorVocalSpleeter(
        string caminhoModeloVocal,
        string caminhoModeloAcompanhamento,
        int numeroThreads)
        : this(
            CriarConfiguracaoSpleeter(
                caminhoModeloVocal,
                caminhoModeloAcompanhamento,
                numeroThreads,
                provider: "cpu"),
            TipoModeloSeparacaoVocal.SpleeterFp16,
            providerEfetivo: "cpu",
            DetectorCudaSherpaOnnx.AvaliarSinais(
                OperatingSystem.IsWindows(),
                gpuNvidiaDetectada: false,
                runtimeCudaImplantado: false,
                bibliotecasCudaCarregaveis: false,
                nomeGpu: null,
                pastaRuntime: null,
                detalheFalha: "o Spleeter permanece em CPU por compatibilidade"))
    {
    }

    /// <summary>
    /// Any exception thrown while building the CUDA instance, including the two-stem check, is
    /// caught. The diagnostic is then rebuilt with the fallback message and construction is retried
    /// on CPU. A CPU failure is not caught and reaches the caller.
    /// </summary>
    public static SeparadorVocalSpleeter CriarUvrMdxNetVocFt(
        string caminhoModelo,
        int numeroThreads)
    {
        DiagnosticoCudaSherpaOnnx diagnostico = DetectorCudaSherpaOnnx.Detectar();
        if (diagnostico.PodeUsarCuda)
        {
            try
            {
                return new SeparadorVocalSpleeter(
                    CriarConfiguracaoUvr(
                        caminhoModelo,
                        numeroThreads,
                        provider: "cuda"),
                    TipoModeloSeparacaoVocal.UvrMdxNetVocFt,
                    providerEfetivo: "cuda",
                    diagnostico);
            }
            catch (Exception ex)
            {
                diagnostico = diagnostico.ComFallbackCpu(
                    DetectorCudaSherpaOnnx.ResumirMensagem(ex));
            }
        }

        return new SeparadorVocalSpleeter(
            CriarConfiguracaoUvr(
                caminhoModelo,
                numeroThreads,
                provider: "cpu"),
            TipoModeloSeparacaoVocal.UvrMdxNetVocFt,
            providerEfetivo: "cpu",
            diagnostico);
    }

    /// <summary>
    /// Metadata is stored before the separator is created. If the model exposes fewer than two
    /// stems, the separator is disposed before throwing, so no half-built instance leaks its
    /// runtime resources.
    /// </summary>
    private SeparadorVocalSpleeter(
        OfflineSourceSeparationConfig config,
        TipoModeloSeparacaoVocal modelo,
        string providerEfetivo,
        DiagnosticoCudaSherpaOnnx diagnosticoAceleracao)
    {
        Modelo = modelo;
        ProviderEfetivo = providerEfetivo;
        DiagnosticoAceleracao = diagnosticoAceleracao;
        separador = new OfflineSourceSeparation(config);
        if (separador.NumberOfStems < 2)
        {
            separador.Dispose();
            throw new InvalidOperationException(
                "O modelo carregado não expôs os dois stems esperados (vocal e acompanhamento).");
        }
    }

    /// <summary>
    /// Both model paths are checked before any config is built. The thread count is clamped, so 0
    /// or -3 becomes 1.
    /// </summary>
    private static OfflineSourceSeparationConfig CriarConfiguracaoSpleeter(
        string caminhoModeloVocal,
        string caminhoModeloAcompanhamento,
        int numeroThreads,
        string provider)
    {
        ValidarArquivoModelo(caminhoModeloVocal, nameof(caminhoModeloVocal), "Spleeter");
        ValidarArquivoModelo(
            caminhoModeloAcompanhamento,
            nameof(caminhoModeloAcompanhamento),
            "Spleeter");

        OfflineSourceSeparationConfig config = new();
        config.Model.Spleeter.Vocals = caminhoModeloVocal;
        config.Model.Spleeter.Accompaniment = caminhoModeloAcompanhamento;
        config.Model.NumThreads = Math.Max(1, numeroThreads);
        config.Model.Provider = provider;
        config.Model.Debug = 0;
        return config;
    }

    /// <summary>
    /// Same clamping and validation as the Spleeter config, but a single UVR model file fills the
    /// Uvr section instead of the two Spleeter paths.
    /// </summary>
    private static OfflineSourceSeparationConfig CriarConfiguracaoUvr(
        string caminhoModelo,
        int numeroThreads,
        string provider)
    {
        ValidarArquivoModelo(caminhoModelo, nameof(caminhoModelo), "UVR-MDX-NET-Voc_FT");

        OfflineSourceSeparationConfig config = new();
        config.Model.Uvr.Model = caminhoModelo;
        config.Model.NumThreads = Math.Max(1, numeroThreads);
        config.Model.Provider = provider;
        config.Model.Debug = 0;
        return config;
    }

    /// <summary>
    /// Separa o áudio. Retorna o stem vocal (stem[0]) em PCM16 estéreo,
    /// na taxa de saída do separador.
    /// </summary>
    public ResultadoSeparacaoVocal Separar(AudioCapturado audio)
    {
        ArgumentNullException.ThrowIfNull(audio);
        return Separar(audio.Dados, audio.Formato);
    }

    public ResultadoSeparacaoVocal Separar(byte[] audioBruto, WaveFormat formatoOrigem)
    {
        ArgumentNullException.ThrowIfNull(audioBruto);
        ArgumentNullException.ThrowIfNull(formatoOrigem);
        if (formatoOrigem.BlockAlign <= 0)
        {
            throw new ArgumentException(
                "O formato de áudio possui alinhamento inválido.",
                nameof(formatoOrigem));
        }

        // Drops any trailing partial frame. With BlockAlign 4 (16-bit stereo), 1003 bytes become
        // 1000 and the last 3 bytes are ignored; fewer than 4 bytes yield 0 and the call throws.
        int bytesAlinhados = audioBruto.Length - (audioBruto.Length % formatoOrigem.BlockAlign);
        if (bytesAlinhados == 0)
        {
            throw new ArgumentException("O áudio não contém um quadro completo.", nameof(audioBruto));
        }

        Stopwatch cronometro = Stopwatch.StartNew();

        // Converte pra float32 estéreo a 44100Hz, taxa do modelo. O separador
        // precisa do array float inteiro em memória (não é streaming).
        float[][] audioEstereo = ConverterParaFloatEstereo44100(
            audioBruto,
            bytesAlinhados,
            formatoOrigem);
        // Rejects a conversion that produced no frames or channels of unequal length, before the
        // separator is locked or called.
        if (audioEstereo.Length != 2 ||
            audioEstereo[0].Length == 0 ||
            audioEstereo[0].Length != audioEstereo[1].Length)
        {
            throw new InvalidDataException(
                "Não foi possível preparar o áudio estéreo para o separador.");
        }

        // Measured on the resampled frames, so 441000 frames give 10 seconds regardless of the
        // source rate.
        double duracaoSegundos = audioEstereo[0].Length / (double)TaxaModelo;

        // A mesma instância é reusada entre chamadas; o acesso é serializado
        // pelo lock, que também protege contra uso após o descarte.
        float[][] stems;
        int taxaSaida;
        lock (travaSeparador)
        {
            // Checked inside the lock so a concurrent Dispose cannot release the separator between
            // the check and Process.
            ObjectDisposedException.ThrowIf(descartado, this);
            using SourceSeparationOutput output = separador.Process(audioEstereo, TaxaModelo);
            if (output.NumStems < 1)
            {
                throw new InvalidDataException("O separador não retornou o stem vocal.");
            }
            // Stem 0 is treated as the vocal and read before the using declaration disposes the
            // output at the end of the lock block.
            stems = output.GetStemSamples(0);
            taxaSaida = output.SampleRate > 0 ? output.SampleRate : TaxaModelo;
        }

        (byte[] wav, MetricasConversaoStemVocal conversao) =
            ConverterFloatParaPcm16Intercalado(NormalizarComoEstereo(stems));
        // The elapsed time covers resampling, separation and PCM conversion, not only the model
        // run.
        cronometro.Stop();

        // The output is always 16-bit stereo at the separator's rate, and this path never reports
        // a fallback.
        return new ResultadoSeparacaoVocal(
            AudioVocal: wav,
            Formato: new WaveFormat(taxaSaida, 16, 2),
            TempoProcessamento: cronometro.Elapsed,
            DuracaoAudio: duracaoSegundos,
            UsouFallback: false,
            MotivoFallback: null,
            Modelo: Modelo,
            MetricasConversao: conversao);
    }

    /// <summary>
    /// Idempotent: a second call returns early. Taking the lock makes it wait for any Separar call
    /// already inside the separator.
    /// </summary>
    public void Dispose()
    {
        lock (travaSeparador)
        {
            if (descartado)
            {
                return;
            }

            descartado = true;
            separador.Dispose();
        }
    }

    /// <summary>
    /// The memory stream exposes only the aligned bytes. The raw stream interprets them with the
    /// source format, and the Media Foundation resampler emits IEEE float stereo at the model rate,
    /// read to the end in 64 KiB chunks.
    /// </summary>
    private static float[][] ConverterParaFloatEstereo44100(
        byte[] audioBruto,
        int bytesAlinhados,
        WaveFormat formatoOrigem)
    {
        WaveFormat formatoIeee = WaveFormat.CreateIeeeFloatWaveFormat(TaxaModelo, 2);
        using MemoryStream entrada = new(audioBruto, 0, bytesAlinhados, writable: false);
        using RawSourceWaveStream origem = new(entrada, formatoOrigem);
        using MediaFoundationResampler conversor = new(origem, formatoIeee)
        {
            ResamplerQuality = 60,
        };

        using MemoryStream saida = new();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            int lidos = conversor.Read(buffer, 0, buffer.Length);
            if (lidos <= 0)
            {
                break;
            }

            saida.Write(buffer, 0, lidos);
        }

        byte[] bytes = saida.ToArray();
        // Output is interleaved left/right float, 8 bytes per frame: 80 bytes give 10 frames, and
        // any leftover bytes are dropped.
        int quadros = bytes.Length / sizeof(float) / 2;
        float[][] estereo = { new float[quadros], new float[quadros] };
        for (int quadro = 0; quadro < quadros; quadro++)
        {
            estereo[0][quadro] = BitConverter.ToSingle(bytes, quadro * 2 * sizeof(float));
            estereo[1][quadro] = BitConverter.ToSingle(
                bytes,
                ((quadro * 2) + 1) * sizeof(float));
        }

        return estereo;
    }

    /// <summary>
    /// Mono output is duplicated by reusing the same array for both channels. With more than two
    /// channels, only the first two are returned, and an empty or null channel throws.
    /// </summary>
    private static float[][] NormalizarComoEstereo(float[][] canais)
    {
        if (canais.Length == 0 || canais[0] is null || canais[0].Length == 0)
        {
            throw new InvalidDataException("O stem vocal retornado está vazio.");
        }

        if (canais.Length == 1)
        {
            return new[] { canais[0], canais[0] };
        }

        if (canais[1] is null || canais[1].Length == 0)
        {
            throw new InvalidDataException("O segundo canal do stem vocal está vazio.");
        }

        return new[] { canais[0], canais[1] };
    }

    /// <summary>
    /// Works in two passes. The first gathers raw statistics and absolute values, which are sorted
    /// to find the 99.9th-percentile peak. The second applies a gain that brings that peak down to
    /// the limiter shoulder, then soft-limits, quantizes and writes little-endian 16-bit samples.
    /// </summary>
    internal static (byte[] Dados, MetricasConversaoStemVocal Metricas) ConverterFloatParaPcm16Intercalado(
        float[][] canais)
    {
        // Frames are counted from the shorter of the first two channels, so any extra samples in
        // the longer one are ignored.
        int quadros = canais
            .Take(2)
            .Min(canal => canal.Length);
        // checked makes a frame count too large for the buffer size throw OverflowException
        // instead of wrapping.
        byte[] buffer = new byte[checked(quadros * 2 * sizeof(short))];
        long totalAmostras = quadros * 2L;
        float[] absolutos = new float[checked(quadros * 2)];
        long naoFinitas = 0;
        long acimaUnitario = 0;
        double picoBruto = 0;
        double somaQuadrados = 0;
        int quantidadeAbsolutos = 0;

        for (int quadro = 0; quadro < quadros; quadro++)
        {
            for (int canal = 0; canal < 2; canal++)
            {
                float valorOriginal = canais[canal][quadro];
                // NaN and infinities are counted, enter the percentile array as 0, and are written
                // as silence in the second pass.
                if (!float.IsFinite(valorOriginal))
                {
                    naoFinitas++;
                    absolutos[quantidadeAbsolutos++] = 0f;
                    continue;
                }

                double absoluto = Math.Abs(valorOriginal);
                absolutos[quantidadeAbsolutos++] = (float)absoluto;
                picoBruto = Math.Max(picoBruto, absoluto);
                somaQuadrados += valorOriginal * (double)valorOriginal;
                if (absoluto > 1.0)
                {
                    acimaUnitario++;
                }
            }
        }

        Array.Sort(absolutos);
        // Example: with 1000 samples the index is ceil(999) - 1 = 998, so the single loudest value
        // is skipped. Isolated spikes therefore do not drive the gain.
        int indicePercentil = absolutos.Length == 0
            ? 0
            : Math.Clamp(
                (int)Math.Ceiling(absolutos.Length * PercentilPicoRobusto) - 1,
                0,
                absolutos.Length - 1);
        double picoReferencia = absolutos.Length == 0 ? 0 : absolutos[indicePercentil];
        // Only attenuates, never boosts. A reference peak of 1.6828 gives a gain of about 0.5, so
        // the reported reduction is about -6.02 dB.
        double ganho = picoReferencia > InicioLimitadorSuave
            ? InicioLimitadorSuave / picoReferencia
            : 1.0;
        double reducaoDb = ganho < 1.0 ? 20.0 * Math.Log10(ganho) : 0.0;

        int indice = 0;
        long acimaThreshold = 0;
        double picoFinal = 0;
        double somaQuadradosFinal = 0;
        for (int quadro = 0; quadro < quadros; quadro++)
        {
            for (int canal = 0; canal < 2; canal++)
            {
                float valorOriginal = canais[canal][quadro];
                double ganhoAplicado = float.IsFinite(valorOriginal) ? valorOriginal * ganho : 0.0;
                // Counts samples that AplicarLimitadorSuave will reshape after the gain;
                // percentile outliers above the shoulder land here.
                if (Math.Abs(ganhoAplicado) > InicioLimitadorSuave)
                {
                    acimaThreshold++;
                }

                double valor = AplicarLimitadorSuave(ganhoAplicado);
                picoFinal = Math.Max(picoFinal, Math.Abs(valor));
                somaQuadradosFinal += valor * valor;
                // The limiter keeps |valor| at or below the ceiling, about 0.891, so the product
                // stays near 29204 and the cast to short cannot overflow.
                short pcm = (short)Math.Round(valor * short.MaxValue);
                // Low byte first, matching little-endian PCM.
                buffer[indice++] = unchecked((byte)(pcm & 0xFF));
                buffer[indice++] = unchecked((byte)((pcm >> 8) & 0xFF));
            }
        }

        // Non-finite samples still count in the denominator, so they pull the raw RMS down.
        double rmsBruto = totalAmostras > 0
            ? Math.Sqrt(somaQuadrados / totalAmostras)
            : 0.0;
        var metricas = new MetricasConversaoStemVocal(
            TotalAmostras: totalAmostras,
            AmostrasNaoFinitas: naoFinitas,
            AmostrasQueExcediamPcm: acimaUnitario,
            AmostrasLimitadasSuavemente: acimaThreshold,
            PicoAntesLinear: picoBruto,
            PicoRobustoAntesLinear: picoReferencia,
            PicoDepoisLinear: picoFinal,
            RmsAntesLinear: rmsBruto,
            RmsDepoisLinear: totalAmostras > 0
                ? Math.Sqrt(somaQuadradosFinal / totalAmostras)
                : 0.0,
            GanhoHeadroomDb: reducaoDb);
        return (buffer, metricas);
    }

    /// <summary>
    /// Below the shoulder the value passes through unchanged. Above it, the excess approaches the
    /// ceiling exponentially, with span A = ceiling - shoulder, about 0.0499. An excess equal to A
    /// maps to about 0.8414 + 0.0315 = 0.8729. The curve is continuous with slope 1 at the
    /// shoulder; Min guards rounding and CopySign restores the sign.
    /// </summary>
    private static double AplicarLimitadorSuave(double valor)
    {
        double absoluto = Math.Abs(valor);
        if (absoluto <= InicioLimitadorSuave)
        {
            return valor;
        }

        const double AmplitudeAdicional = TetoConversaoPcm16 - InicioLimitadorSuave;
        double excedente = absoluto - InicioLimitadorSuave;
        double limitado = InicioLimitadorSuave
            + AmplitudeAdicional * (1.0 - Math.Exp(-excedente / AmplitudeAdicional));
        return Math.CopySign(Math.Min(limitado, TetoConversaoPcm16), valor);
    }

    /// <summary>
    /// Rejects a null or whitespace path with an argument exception before checking the file, then
    /// throws FileNotFoundException carrying the path when the file does not exist.
    /// </summary>
    private static void ValidarArquivoModelo(string caminho, string nomeParametro, string nomeModelo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caminho, nomeParametro);
        if (!File.Exists(caminho))
        {
            throw new FileNotFoundException(
                $"Arquivo do modelo {nomeModelo} não encontrado.",
                caminho);
        }
    }
}
