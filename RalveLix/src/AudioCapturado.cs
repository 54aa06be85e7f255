/*
 * Holds captured audio as raw bytes together with its NAudio wave format.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Net.Http;
using System.Windows.Threading;

namespace RalveLix;

internal sealed record AudioCapturado(byte[] Dados, WaveFormat Formato);
