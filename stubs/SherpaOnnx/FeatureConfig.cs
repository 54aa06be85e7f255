// Stand-in for the package org.k2fsa.sherpa.onnx, which is not served here.
namespace SherpaOnnx;

public struct FeatureConfig
{
    public int SampleRate;
    public int FeatureDim;
}
