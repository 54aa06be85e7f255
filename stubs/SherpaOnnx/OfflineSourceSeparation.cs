// Stand-in for the package org.k2fsa.sherpa.onnx, which is not served here.
namespace SherpaOnnx;

public struct OfflineSourceSeparationSpleeterModelConfig
{
    public string Vocals;
    public string Accompaniment;
}

public struct OfflineSourceSeparationUvrModelConfig
{
    public string Model;
}

public struct OfflineSourceSeparationModelConfig
{
    public OfflineSourceSeparationSpleeterModelConfig Spleeter;
    public OfflineSourceSeparationUvrModelConfig Uvr;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public struct OfflineSourceSeparationConfig
{
    public OfflineSourceSeparationModelConfig Model;
}

/// <summary>Separates nothing: each of the two stems is a copy of the input's channels.</summary>
public sealed class OfflineSourceSeparation : IDisposable
{
    public OfflineSourceSeparation(OfflineSourceSeparationConfig config) { }

    public int NumberOfStems => 2;

    public SourceSeparationOutput Process(float[][] samples, int sampleRate)
        => new(NumberOfStems, sampleRate, samples);

    public void Dispose() { }
}

public sealed class SourceSeparationOutput : IDisposable
{
    private readonly float[][] channels;

    internal SourceSeparationOutput(int numStems, int sampleRate, float[][] channels)
    {
        NumStems = numStems;
        SampleRate = sampleRate;
        this.channels = channels;
    }

    public int NumStems { get; }

    public int SampleRate { get; }

    /// <summary>
    /// The index is ignored here, even out of range; sherpa-onnx returns that stem's separated
    /// samples.
    /// </summary>
    public float[][] GetStemSamples(int index)
    {
        return channels.Select(canal => canal.ToArray()).ToArray();
    }

    public void Dispose() { }
}
