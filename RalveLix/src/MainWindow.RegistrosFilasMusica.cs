/*
 * Declares private immutable records that pair raw audio bytes with their WaveFormat and related
 * metadata, so other parts of this partial window class can pass audio chunks, extra-speech veto
 * inputs and results, and vocal-separation windows as single values.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Win32;
using System.Text.Json;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keeps a capture sequence number and an audio generation next to the bytes, so consumers can
    /// order blocks and tell which generation each came from.
    /// </summary>
    private sealed record BlocoNemotronShadowMusica(
        long SequenciaCaptura,
        long GeracaoAudio,
        byte[] Audio,
        WaveFormat Formato,
        DateTimeOffset RecebidoUtc);

    private sealed record EntradaVetoFalaExtraMusica(
        byte[] Audio,
        WaveFormat Formato,
        string LinhaEsperada,
        string ProximaLinha,
        int Tentativa);

    private sealed record ResultadoVetoFalaExtraMusica(
        ResultadoTranscricaoFalaExtraMusica Transcricao,
        ResultadoClassificacaoIntervaloVocalMusica Classificacao);

    /// <summary>
    /// As a readonly record struct it is a value type with value equality.
    /// </summary>
    private readonly record struct ResultadoTranscricaoFalaExtraMusica(
        string Texto,
        double Probabilidade);

    /// <summary>
    /// Callers may omit ForcarMixOriginal and GeracaoAudio, which then default to false and 0.
    /// </summary>
    private sealed record JanelaSeparacaoVocal(
        byte[] AudioMix,
        WaveFormat Formato,
        double SegundosDescartarNoInicio,
        bool ForcarMixOriginal = false,
        long GeracaoAudio = 0);
}
