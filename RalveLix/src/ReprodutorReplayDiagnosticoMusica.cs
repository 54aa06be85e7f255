/*
 * Replays the recognitions from a loaded package in order, passing each one to a caller's
 * callback. It can optionally wait between entries, using the gaps between recorded start times
 * divided by the speed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalveLix;

/// <summary>
/// Reproduz os reconhecimentos registrados em um replay.
/// </summary>
public static class ReprodutorReplayDiagnosticoMusica
{
    public static async Task ReproduzirReconhecimentosAsync(
        PacoteReplayDiagnosticoMusica pacote,
        Func<ReconhecimentoReplayDiagnosticoMusica, CancellationToken, ValueTask> consumir,
        bool respeitarIntervalos = false,
        double velocidade = 1,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pacote);
        ArgumentNullException.ThrowIfNull(consumir);
        if (!double.IsFinite(velocidade) || velocidade <= 0)
            throw new ArgumentOutOfRangeException(nameof(velocidade), "A velocidade deve ser positiva e finita.");

        var anterior = TimeSpan.Zero;
        foreach (var entrada in pacote.ObterReconhecimentos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // It waits only when Inicio moves past the previous start, so equal or earlier starts
            // run at once. Example: previous start 2 s, next 5 s, speed 2 gives a 1.5 s delay. The
            // first entry waits its whole Inicio because anterior starts at zero.
            if (respeitarIntervalos && entrada.Inicio > anterior)
            {
                var diferenca = entrada.Inicio - anterior;
                var espera = TimeSpan.FromTicks((long)(diferenca.Ticks / velocidade));
                if (espera > TimeSpan.Zero)
                    await Task.Delay(espera, cancellationToken).ConfigureAwait(false);
            }

            await consumir(entrada, cancellationToken).ConfigureAwait(false);
            // anterior follows the last start even when it moves backwards, so the next gap is
            // measured from the lower value.
            anterior = entrada.Inicio;
        }
    }
}
