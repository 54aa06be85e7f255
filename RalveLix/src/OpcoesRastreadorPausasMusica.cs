namespace RalveLix;

using System;

/// <summary>
/// Configuracoes usadas para decidir quando uma nova pausa musical pode substituir
/// a usada na transcricao. Os valores podem ser ajustados sem alterar a implementacao.
/// </summary>
public sealed class OpcoesRastreadorPausasMusica
{
    /// <summary>
    /// Tempo minimo cumulativo de voz vocal antes de uma candidata de retomada ser aceita.
    /// Evita ruídos isolados e instrumentos curtos.
    /// </summary>
    public TimeSpan DuracaoConfirmacaoInicio { get; init; } =
        TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Minimum length of vocal activity, twice the default start confirmation time.
    /// </summary>
    public TimeSpan DuracaoMinimaVocal { get; init; } =
        TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Quando maior ou igual a 0,10 s, o app espera esse tempo de silêncio após a
    /// candidata chegar ao fim efetivo da pausa antes de enviá-la ao Shazam.
    /// Defina como TimeSpan.Zero para classificar imediatamente.
    /// </summary>
    public TimeSpan DuracaoConfirmacaoPausa { get; init; } =
        TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool AguardarClassificacaoAntesDeAvancar { get; init; }
}
