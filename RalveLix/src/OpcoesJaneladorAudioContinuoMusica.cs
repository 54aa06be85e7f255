namespace RalveLix;

/// <summary>
/// Duração e intervalo das janelas de áudio curtas usadas pelo executor contínuo.
/// </summary>
public sealed class OpcoesJaneladorAudioContinuoMusica
{
    /// <summary>
    /// Duração alvo de cada chunk. Padrão 6 s.
    /// </summary>
    public TimeSpan DuracaoJanela { get; init; } = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Distância entre o início de janelas consecutivas. Padrão 1,25 s.
    /// </summary>
    public TimeSpan IntervaloJanelas { get; init; } = TimeSpan.FromSeconds(1.25);

    /// <summary>
    /// Duração da primeira janela parcial antes da primeira totalmente
    /// completa. Padrão 3 s.
    /// </summary>
    public TimeSpan? DuracaoPrimeiraJanelaParcial { get; init; } = TimeSpan.FromSeconds(3);
}
