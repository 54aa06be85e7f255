/*
 * Transcribes captured audio to text with a sherpa-onnx offline Qwen3-ASR recognizer. The
 * constructor validates the options and the model files, then builds one recognizer that every
 * call shares; a lock serializes decoding against Dispose. Each call cleans and caps the preferred
 * terms into a comma-joined hotword string and converts the audio to 16 kHz mono float samples.
 * PCM that is already 16-bit mono at 16 kHz is converted directly, and any other format goes
 * through the Media Foundation resampler. Decoding then runs in a fresh stream and returns
 * normalized text, tokens, elapsed time and the audio duration. The async variants copy the input
 * and run the same path on the thread pool.
 */
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using SherpaOnnx;

namespace RalveLix;

internal sealed record ResultadoTranscricaoQwen3Asr(
    string Texto,
    IReadOnlyList<string> Tokens,
    TimeSpan TempoProcessamento,
    double DuracaoAudioSegundos,
    string TermosPreferenciaisAplicados
)
{
    /// <summary>
    /// Processing seconds per second of audio; 3 s of work on 6 s of audio gives 0.5, and zero
    /// duration gives positive infinity instead of dividing by zero.
    /// </summary>
    internal double FatorTempoReal =>
        DuracaoAudioSegundos > 0
            ? TempoProcessamento.TotalSeconds / DuracaoAudioSegundos
            : double.PositiveInfinity;
}

internal sealed class MotorQwen3Asr : IDisposable
{
    private const int TaxaAmostragemModelo = 16_000;
    /// <summary>
    /// Inputs longer than this are rejected before any conversion or decoding.
    /// </summary>
    private const int DuracaoMaximaEntradaSegundos = 120;
    private const int MaximoCaracteresPorTermo = 120;

    private readonly OfflineRecognizer reconhecedor;
    private readonly OpcoesMotorQwen3Asr opcoes;
    /// <summary>
    /// Guards both the shared recognizer and the descartado flag, so a decode and Dispose never
    /// overlap.
    /// </summary>
    private readonly object travaReconhecedor = new();
    private bool descartado;

    /// <summary>
    /// Convenience overload that wraps only the thread count in default options.
    /// </summary>
    internal MotorQwen3Asr(
        string pastaModelos,
        int numeroThreads,
        bool modeloJaValidado = false
    )
        : this(pastaModelos, new OpcoesMotorQwen3Asr { NumeroThreads = numeroThreads }, modeloJaValidado) { }

    internal MotorQwen3Asr(
        string pastaModelos,
        OpcoesMotorQwen3Asr? opcoes = null,
        bool modeloJaValidado = false
    )
    {
        // Null options fall back to defaults, and Validar runs before the model check, so bad
        // options fail before any file access.
        this.opcoes = opcoes ?? new OpcoesMotorQwen3Asr();
        this.opcoes.Validar();

        // Callers that have already checked the model can pass modeloJaValidado to skip this
        // check; otherwise a missing model raises FileNotFoundException carrying the model folder.
        if (!modeloJaValidado && !GerenciadorModeloQwen3Asr.ModeloDisponivel(pastaModelos))
        {
            throw new FileNotFoundException(
                "O modelo Qwen3-ASR esta ausente, incompleto ou corrompido. Execute GarantirModeloAsync antes de criar o reconhecedor.",
                GerenciadorModeloQwen3Asr.ObterPastaModelo(pastaModelos)
            );
        }

        OfflineRecognizerConfig configuracao = new();
        configuracao.FeatConfig.SampleRate = TaxaAmostragemModelo;
        configuracao.FeatConfig.FeatureDim = 128;
        configuracao.ModelConfig.Qwen3Asr.ConvFrontend = GerenciadorModeloQwen3Asr.ObterCaminhoConvFrontend(
            pastaModelos
        );
        configuracao.ModelConfig.Qwen3Asr.Encoder = GerenciadorModeloQwen3Asr.ObterCaminhoEncoder(pastaModelos);
        configuracao.ModelConfig.Qwen3Asr.Decoder = GerenciadorModeloQwen3Asr.ObterCaminhoDecoder(pastaModelos);
        configuracao.ModelConfig.Qwen3Asr.Tokenizer = GerenciadorModeloQwen3Asr.ObterPastaTokenizer(
            pastaModelos
        );
        configuracao.ModelConfig.Qwen3Asr.MaxTotalLen = this.opcoes.MaximoTotalTokens;
        configuracao.ModelConfig.Qwen3Asr.MaxNewTokens = this.opcoes.MaximoNovosTokens;
        // Near-zero temperature and a fixed seed; the hotwords stay empty here because they are
        // set per stream in TranscreverInterno.
        configuracao.ModelConfig.Qwen3Asr.Temperature = 1E-06f;
        configuracao.ModelConfig.Qwen3Asr.TopP = 0.8f;
        configuracao.ModelConfig.Qwen3Asr.Seed = 42;
        configuracao.ModelConfig.Qwen3Asr.Hotwords = string.Empty;
        configuracao.ModelConfig.NumThreads = this.opcoes.NumeroThreads;
        configuracao.ModelConfig.Provider = "cpu";
        configuracao.ModelConfig.Debug = 0;
        configuracao.DecodingMethod = "greedy_search";
        reconhecedor = new OfflineRecognizer(configuracao);
    }

    internal ResultadoTranscricaoQwen3Asr Transcrever(
        AudioCapturado audio,
        IEnumerable<string>? termosPreferenciais = null,
        CancellationToken token = default
    )
    {
        // Runs on the caller's thread and may block while another transcription holds the lock.
        ArgumentNullException.ThrowIfNull(audio);

        string hotwords = PrepararTermosPreferenciais(termosPreferenciais);
        return TranscreverInterno(audio.Dados, audio.Formato, hotwords, token);
    }

    internal ResultadoTranscricaoQwen3Asr Transcrever(
        byte[] audioBruto,
        WaveFormat formato,
        IEnumerable<string>? termosPreferenciais = null,
        CancellationToken token = default
    )
    {
        string hotwords = PrepararTermosPreferenciais(termosPreferenciais);
        return TranscreverInterno(audioBruto, formato, hotwords, token);
    }

    internal Task<ResultadoTranscricaoQwen3Asr> TranscreverAsync(
        AudioCapturado audio,
        IEnumerable<string>? termosPreferenciais = null,
        CancellationToken token = default
    )
    {
        ArgumentNullException.ThrowIfNull(audio);

        // The samples are copied and the hotwords are built before Task.Run, so the caller can
        // reuse its buffer and the term sequence is enumerated on the calling thread.
        byte[] copiaAudio = audio.Dados.ToArray();
        WaveFormat formato = audio.Formato;
        string hotwords = PrepararTermosPreferenciais(termosPreferenciais);
        // Passing the token to Task.Run means an already cancelled token yields a cancelled task
        // without running the work.
        return Task.Run(() => TranscreverInterno(copiaAudio, formato, hotwords, token), token);
    }

    internal Task<ResultadoTranscricaoQwen3Asr> TranscreverAsync(
        byte[] audioBruto,
        WaveFormat formato,
        IEnumerable<string>? termosPreferenciais = null,
        CancellationToken token = default
    )
    {
        // Only the buffer is checked here; a null formato surfaces as a faulted task from
        // TranscreverInterno.
        ArgumentNullException.ThrowIfNull(audioBruto);

        byte[] copiaAudio = audioBruto.ToArray();
        string hotwords = PrepararTermosPreferenciais(termosPreferenciais);
        return Task.Run(() => TranscreverInterno(copiaAudio, formato, hotwords, token), token);
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for a running decode, and the flag makes repeat calls
        // do nothing.
        lock (travaReconhecedor)
        {
            if (descartado)
                return;
            descartado = true;
            reconhecedor.Dispose();
        }
    }

    private ResultadoTranscricaoQwen3Asr TranscreverInterno(
        byte[] audioBruto,
        WaveFormat formato,
        string hotwords,
        CancellationToken token
    )
    {
        ArgumentNullException.ThrowIfNull(audioBruto);
        ArgumentNullException.ThrowIfNull(formato);
        token.ThrowIfCancellationRequested();

        // Conversion runs outside the lock, so only the decoding itself is serialized between
        // callers.
        float[] amostrasMono = ConverterParaMonoFloat16000(audioBruto, formato, token);
        double duracaoSegundos = amostrasMono.Length / (double)TaxaAmostragemModelo;
        // The stopwatch starts before the lock, so the elapsed time includes any wait for another
        // transcription.
        Stopwatch cronometro = Stopwatch.StartNew();
        string textoReconhecido;
        string[] tokens;

        lock (travaReconhecedor)
        {
            // Checked inside the lock so a Dispose that finished first is seen before the
            // recognizer is used.
            ObjectDisposedException.ThrowIf(descartado, this);
            token.ThrowIfCancellationRequested();

            using OfflineStream stream = reconhecedor.CreateStream();
            if (!string.IsNullOrWhiteSpace(opcoes.Idioma))
            {
                stream.SetOption("language", opcoes.Idioma.Trim());
            }
            if (hotwords.Length > 0)
            {
                stream.SetOption("hotwords", hotwords);
            }

            stream.AcceptWaveform(TaxaAmostragemModelo, amostrasMono);
            reconhecedor.Decode(stream);

            OfflineRecognizerResult resultado = stream.Result;
            textoReconhecido = NormalizarTextoResultado(resultado.Text);
            // A null token list becomes an empty array.
            tokens = resultado.Tokens?.ToArray() ?? Array.Empty<string>();
        }

        cronometro.Stop();
        // A cancellation that arrives during decoding still discards the finished result.
        token.ThrowIfCancellationRequested();
        return new ResultadoTranscricaoQwen3Asr(
            textoReconhecido,
            tokens,
            cronometro.Elapsed,
            duracaoSegundos,
            hotwords
        );
    }

    /// <summary>
    /// Builds a comma-joined, case-insensitively deduplicated list, capped by term count and total
    /// length. With a 20-character cap, the terms "Aleluia", "aleluia" and "Santo Santo Santo"
    /// behave as follows: "Aleluia" takes 7 characters and "aleluia" is skipped as a duplicate. The
    /// next term has 20 - 7 - 1 = 12 characters of room, so it is cut to "Santo Santo " and trimmed
    /// to "Santo Santo". The result is "Aleluia,Santo Santo".
    /// </summary>
    private string PrepararTermosPreferenciais(IEnumerable<string>? termos)
    {
        if (
            termos == null
            || opcoes.MaximoTermosPreferenciais == 0
            || opcoes.MaximoCaracteresTermosPreferenciais == 0
        )
        {
            return string.Empty;
        }

        HashSet<string> vistos = new(StringComparer.OrdinalIgnoreCase);
        System.Text.StringBuilder texto = new();

        foreach (string bruto in termos)
        {
            if (vistos.Count >= opcoes.MaximoTermosPreferenciais)
                break;

            string termo = LimparTermoPreferencial(bruto);
            // Duplicates are detected on the cleaned term before any truncation.
            if (termo.Length == 0 || !vistos.Add(termo))
                continue;

            int separador = texto.Length == 0 ? 0 : 1;
            int espacoDisponivel =
                opcoes.MaximoCaracteresTermosPreferenciais - texto.Length - separador;
            if (espacoDisponivel <= 0)
                break;

            // The last term that fits is cut to the remaining room; if trimming leaves it empty,
            // the loop stops.
            if (termo.Length > espacoDisponivel)
            {
                termo = termo.Substring(0, espacoDisponivel).TrimEnd();
            }
            if (termo.Length == 0)
                break;

            if (texto.Length > 0)
                texto.Append(',');
            texto.Append(termo);
        }

        return texto.ToString();
    }

    /// <summary>
    /// Collapses each run of whitespace, control characters and commas into one space and drops
    /// leading runs. For example, "  Santo,\tSanto " becomes "Santo Santo", because the trailing
    /// pending space is never appended.
    /// </summary>
    private static string LimparTermoPreferencial(string termo)
    {
        if (string.IsNullOrWhiteSpace(termo))
            return string.Empty;

        // Each cleaned term keeps at most MaximoCaracteresPorTermo characters.
        System.Text.StringBuilder limpo = new(Math.Min(termo.Length, MaximoCaracteresPorTermo));
        bool espacoPendente = false;

        foreach (char caractere in termo)
        {
            if (limpo.Length >= MaximoCaracteresPorTermo)
                break;

            // Termos sao unidos por virgula; controles ou separadores internos
            // nao podem alterar o vocabulario montado.
            if (char.IsControl(caractere) || char.IsWhiteSpace(caractere) || caractere == ',')
            {
                // Only marks a pending space when text already exists, so leading separators
                // produce nothing.
                espacoPendente = limpo.Length > 0;
                continue;
            }

            if (espacoPendente)
            {
                limpo.Append(' ');
                espacoPendente = false;
            }
            limpo.Append(caractere);
        }

        return limpo.ToString().Trim();
    }

    /// <summary>
    /// Splits on any whitespace and rejoins with single spaces; null or blank text becomes empty.
    /// </summary>
    private static string NormalizarTextoResultado(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        return string.Join(
            ' ',
            texto.Split(
                default(char[]),
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
            )
        );
    }

    /// <summary>
    /// Produces normalized float samples at the model rate and rejects malformed formats, inputs
    /// shorter than one frame, and inputs longer than DuracaoMaximaEntradaSegundos.
    /// </summary>
    private static float[] ConverterParaMonoFloat16000(
        byte[] audioBruto,
        WaveFormat formato,
        CancellationToken token
    )
    {
        if (
            formato.SampleRate <= 0
            || formato.Channels <= 0
            || formato.BlockAlign <= 0
            || formato.AverageBytesPerSecond <= 0
        )
        {
            throw new ArgumentException("O formato do audio e invalido.", nameof(formato));
        }

        // Drops a trailing partial frame; 10 bytes with BlockAlign 4 keep 8.
        int quantidadeUtil = audioBruto.Length - (audioBruto.Length % formato.BlockAlign);
        if (quantidadeUtil <= 0)
        {
            throw new ArgumentException("O audio nao contem um quadro completo.", nameof(audioBruto));
        }

        // Duration comes from the byte rate; 44.1 kHz 16-bit stereo uses 176400 bytes per second,
        // so 120 s allows 21,168,000 bytes.
        double duracaoSegundos = quantidadeUtil / (double)formato.AverageBytesPerSecond;
        if (duracaoSegundos > DuracaoMaximaEntradaSegundos)
        {
            throw new ArgumentOutOfRangeException(
                nameof(audioBruto),
                $"Cada transcricao Qwen3-ASR aceita no maximo {DuracaoMaximaEntradaSegundos} segundos."
            );
        }

        token.ThrowIfCancellationRequested();

        // Caminho exato para o formato nativo do modelo: 16 kHz, mono, int16.
        if (
            formato.Encoding == WaveFormatEncoding.Pcm
            && formato.SampleRate == TaxaAmostragemModelo
            && formato.Channels == 1
            && formato.BitsPerSample == 16
            && formato.BlockAlign == 2
        )
        {
            return ConverterPcm16Direto(audioBruto, quantidadeUtil, token);
        }

        WaveFormat formatoMono16 = new(TaxaAmostragemModelo, 16, 1);
        byte[] pcmBruto;
        try
        {
            using MemoryStream origem = new(audioBruto, 0, quantidadeUtil, writable: false);
            using RawSourceWaveStream fonte = new(origem, formato);
            using MediaFoundationResampler conversor = new(fonte, formatoMono16)
            {
                ResamplerQuality = 60,
            };
            using MemoryStream destino = new();
            byte[] buffer = new byte[64 * 1024];
            // Reads the resampler in 64 KiB chunks until it returns no data, checking for
            // cancellation before each read.
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int lidos = conversor.Read(buffer, 0, buffer.Length);
                if (lidos <= 0)
                    break;
                destino.Write(buffer, 0, lidos);
            }
            pcmBruto = destino.ToArray();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception excecao)
            when (excecao is not ArgumentException and not InvalidDataException)
        {
            throw new InvalidDataException(
                "Nao foi possivel converter o audio para mono em 16 kHz antes do Qwen3-ASR.",
                excecao
            );
        }

        // Integer division drops any odd trailing byte from the converted output.
        int amostrasConvertidas = pcmBruto.Length / 2;
        if (amostrasConvertidas == 0)
        {
            throw new InvalidDataException("A conversao do audio para 16 kHz ficou vazia.");
        }

        return ConverterPcm16Direto(pcmBruto, amostrasConvertidas * 2, token);
    }

    /// <summary>
    /// Reads consecutive 16-bit samples with BitConverter and scales them by 1/32768, so -32768
    /// maps to -1.0 and 16384 maps to 0.5.
    /// </summary>
    private static float[] ConverterPcm16Direto(
        byte[] pcm,
        int quantidadeBytes,
        CancellationToken token
    )
    {
        int amostras = quantidadeBytes / 2;
        float[] resultado = new float[amostras];
        for (int indice = 0; indice < amostras; indice++)
        {
            // Checks for cancellation whenever the index is a multiple of 16384, including index
            // 0, which is about once per second at 16 kHz.
            if ((indice & 0x3FFF) == 0)
                token.ThrowIfCancellationRequested();

            short valor = BitConverter.ToInt16(pcm, indice * 2);
            resultado[indice] = valor / 32768f;
        }

        return resultado;
    }
}
