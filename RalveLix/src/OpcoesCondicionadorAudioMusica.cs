/*
 * Holds init-only settings in decibels, decibels per second and a time span; every property except
 * GanhoInicialDb, which starts at zero, has a preset default.
 */
using System.Numerics;

namespace RalveLix;

public sealed class OpcoesCondicionadorAudioMusica
{
    public double GanhoInicialDb { get; init; }
    public double RmsAlvoDbFs { get; init; } = -20d;
    public double LimiarSilencioDbFs { get; init; } = -75d;
    public double GanhoMinimoDb { get; init; } = -18d;
    public double GanhoMaximoDb { get; init; } = 42d;
    public double VelocidadeAumentoGanhoDbPorSegundo { get; init; } = 6d;
    public double VelocidadeReducaoGanhoDbPorSegundo { get; init; } = 24d;
    public double TetoLimitadorDbFs { get; init; } = -1d;
    public TimeSpan LiberacaoLimitador { get; init; } = TimeSpan.FromMilliseconds(150);
}
