// Stand-in for the package org.k2fsa.sherpa.onnx, which is not served here.
namespace SherpaOnnx;

public struct OfflineQwen3AsrModelConfig
{
    public string ConvFrontend;
    public string Encoder;
    public string Decoder;
    public string Tokenizer;
    public int MaxTotalLen;
    public int MaxNewTokens;
    public float Temperature;
    public float TopP;
    public int Seed;
    public string Hotwords;
}

public struct OfflineModelConfig
{
    public OfflineQwen3AsrModelConfig Qwen3Asr;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    public string DecodingMethod;
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; } = string.Empty;
    public string[] Tokens { get; } = [];
}

/// <summary>Recognises nothing: every result is empty.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) { }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) { }

    public void Dispose() { }
}

public sealed class OfflineStream : IDisposable
{
    public OfflineRecognizerResult Result { get; } = new();

    /// <summary>
    /// The samples are dropped here; in sherpa-onnx they are stored in the stream for the next
    /// Decode.
    /// </summary>
    public void AcceptWaveform(int sampleRate, float[] samples) { }

    public void SetOption(string key, string value) { }

    public void Dispose() { }
}
