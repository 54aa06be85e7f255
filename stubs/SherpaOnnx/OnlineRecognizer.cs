// Stand-in for the package org.k2fsa.sherpa.onnx, which is not served here.
namespace SherpaOnnx;

public struct OnlineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

public struct OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public struct OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OnlineModelConfig ModelConfig;
    public string DecodingMethod;
    public int MaxActivePaths;
    public int EnableEndpoint;
}

public sealed class OnlineRecognizerResult
{
    public string Text { get; } = string.Empty;
    public string[] Tokens { get; } = [];
    public float[] Timestamps { get; } = [];
}

/// <summary>Recognises nothing: every result is empty.</summary>
public sealed class OnlineRecognizer : IDisposable
{
    public OnlineRecognizer(OnlineRecognizerConfig config) { }

    public OnlineStream CreateStream() => new();

    /// <summary>
    /// Always false here, so a decode-while-ready loop never runs; sherpa-onnx returns true once
    /// enough frames arrived.
    /// </summary>
    public bool IsReady(OnlineStream stream) => false;

    public void Decode(OnlineStream stream) { }

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new();

    public void Reset(OnlineStream stream) { }

    public void Dispose() { }
}

public sealed class OnlineStream : IDisposable
{
    public void AcceptWaveform(int sampleRate, float[] samples) { }

    public void SetOption(string key, string value) { }

    public void Dispose() { }
}
