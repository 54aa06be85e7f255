/*
 * Runs a sherpa-onnx online transducer recognizer over audio that arrives in chunks and returns a
 * growing hypothesis after each one. The constructor validates the options and model files,
 * configures 16 kHz input with greedy search and creates one stream. Adicionar converts raw bytes
 * through a lazily created converter, feeds the stream, decodes while frames are ready and reports
 * the normalized text with counters. Resetar clears the stream and counters for a new session. A
 * single lock serializes every public call, and after Dispose they throw ObjectDisposedException.
 */
using System.IO;
using NAudio.Wave;
using SherpaOnnx;

namespace RalveLix;

/// <summary>
/// Reconhecedor causal do modelo Nemotron streaming.
/// O estado do encoder é preservado entre blocos; nunca se recodifica um
/// buffer inteiro como se ele fosse uma passagem nova pelo modelo.
/// </summary>
internal sealed class MotorNemotronStreaming : IDisposable
{
    /// <summary>
    /// One constant keeps feature extraction, converter output, AcceptWaveform and the
    /// total-duration division on the same rate.
    /// </summary>
    private const int TaxaAmostragemModelo = 16000;
    private readonly OnlineRecognizer reconhecedor;
    private OnlineStream fluxo;
    private readonly string idioma;
    private readonly object trava = new();
    private bool descartado;
    private long sequencia;
    private long amostrasAceitas;
    /// <summary>
    /// Null until the first chunk arrives; that chunk's format then fixes the accepted format until
    /// Resetar.
    /// </summary>
    private ConversorAudioStreamingNemotron? conversorAudio;
    private string ultimoTexto = string.Empty;

    internal MotorNemotronStreaming(
        string pastaModelos,
        OpcoesMotorNemotronStreaming? opcoes = null,
        bool modeloJaValidado = false)
    {
        OpcoesMotorNemotronStreaming escolhidas = opcoes ?? new OpcoesMotorNemotronStreaming();
        escolhidas.Validar();
        // Callers that already checked the model folder can skip this check by passing
        // modeloJaValidado.
        if (!modeloJaValidado &&
            !GerenciadorModeloNemotronStreaming.ModeloDisponivel(pastaModelos))
        {
            throw new FileNotFoundException(
                "O modelo Nemotron streaming esta ausente, incompleto ou corrompido.",
                GerenciadorModeloNemotronStreaming.ObterPastaModelo(pastaModelos));
        }

        idioma = escolhidas.Idioma;
        OnlineRecognizerConfig config = new();
        config.FeatConfig.SampleRate = TaxaAmostragemModelo;
        // O modelo espera 80 mel bins por frame.
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder =
            GerenciadorModeloNemotronStreaming.ObterCaminhoEncoder(pastaModelos);
        config.ModelConfig.Transducer.Decoder =
            GerenciadorModeloNemotronStreaming.ObterCaminhoDecoder(pastaModelos);
        config.ModelConfig.Transducer.Joiner =
            GerenciadorModeloNemotronStreaming.ObterCaminhoJoiner(pastaModelos);
        config.ModelConfig.Tokens =
            GerenciadorModeloNemotronStreaming.ObterCaminhoTokens(pastaModelos);
        config.ModelConfig.NumThreads = escolhidas.NumeroThreads;
        config.ModelConfig.Provider = escolhidas.Provider;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        config.MaxActivePaths = 4;
        // Endpoint detection is off, so the stream is never split on silence and text keeps
        // accumulating until Resetar.
        config.EnableEndpoint = 0;
        reconhecedor = new OnlineRecognizer(config);
        fluxo = CriarFluxo();
    }

    /// <summary>
    /// Envia áudio bruto e retorna a hipótese já suavizada pelo cache causal.
    /// </summary>
    internal ResultadoHipoteseNemotronStreaming Adicionar(
        byte[] audioBruto,
        WaveFormat formato,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(audioBruto);
        ArgumentNullException.ThrowIfNull(formato);
        token.ThrowIfCancellationRequested();

        lock (trava)
        {
            VerificarAtivo();
            token.ThrowIfCancellationRequested();
            conversorAudio ??= new ConversorAudioStreamingNemotron(
                formato,
                TaxaAmostragemModelo);
            float[] amostras = conversorAudio.Adicionar(audioBruto, formato, token);
            // Counts only whole frames, matching what the converter accepts: 19200 bytes at 192000
            // bytes per second is 0.1 s.
            double duracaoAdicionada = (double)(audioBruto.Length - (audioBruto.Length % formato.BlockAlign))
                / formato.AverageBytesPerSecond;

            var cronometro = System.Diagnostics.Stopwatch.StartNew();
            // An empty conversion skips AcceptWaveform but still decodes and returns a result.
            if (amostras.Length > 0)
            {
                fluxo.AcceptWaveform(TaxaAmostragemModelo, amostras);
            }

            amostrasAceitas += amostras.Length;
            int decodificacoes = 0;
            // Decodes every frame the stream has ready, so the hypothesis reflects all audio
            // accepted so far; cancellation is checked between passes.
            while (reconhecedor.IsReady(fluxo))
            {
                token.ThrowIfCancellationRequested();
                reconhecedor.Decode(fluxo);
                decodificacoes++;
            }

            OnlineRecognizerResult resultado = reconhecedor.GetResult(fluxo);
            string texto = NormalizarTexto(resultado.Text);
            // The comparison is ordinal, so a change in case or accents alone counts as a change.
            bool mudou = !string.Equals(texto, ultimoTexto, StringComparison.Ordinal);
            ultimoTexto = texto;
            cronometro.Stop();

            // Sequence numbers start at 1 after construction or Resetar; 32000 accepted samples
            // give a total of 2.0 s.
            return new ResultadoHipoteseNemotronStreaming(
                ++sequencia,
                texto,
                resultado.Tokens ?? [],
                resultado.Timestamps ?? [],
                mudou,
                decodificacoes,
                cronometro.Elapsed,
                duracaoAdicionada,
                amostrasAceitas / (double)TaxaAmostragemModelo);
        }
    }

    /// <summary>
    /// Clears the decoder state and counters on the same stream and drops the converter, so the
    /// next chunk may use a different format.
    /// </summary>
    internal void Resetar()
    {
        lock (trava)
        {
            VerificarAtivo();
            reconhecedor.Reset(fluxo);
            ultimoTexto = string.Empty;
            amostrasAceitas = 0;
            sequencia = 0;
            conversorAudio = null;
        }
    }

    public void Dispose()
    {
        lock (trava)
        {
            if (descartado)
            {
                return;
            }

            descartado = true;
            // The finally releases the recognizer even when disposing the stream throws;
            // descartado is set first, so a second Dispose returns at once.
            try
            {
                fluxo.Dispose();
            }
            finally
            {
                reconhecedor.Dispose();
            }
        }
    }

    private OnlineStream CriarFluxo()
    {
        OnlineStream stream = reconhecedor.CreateStream();
        stream.SetOption("language", idioma);
        return stream;
    }

    private void VerificarAtivo()
    {
        if (descartado) throw new ObjectDisposedException(nameof(MotorNemotronStreaming));
    }

    /// <summary>
    /// Collapses runs of whitespace into single spaces and trims the ends: "  ola   mundo " becomes
    /// "ola mundo". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizarTexto(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        return string.Join(
            ' ',
            texto.Split(
                null as char[],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }
}
