namespace RalveLix;

/// <summary>
/// Decisão do rastreador de música para UM segmento enviado.
/// </summary>
public sealed class DecisaoRastreamentoMusica
{
    public EstadoRastreamentoMusica Estado { get; init; }

    /// <summary>
    /// Só deve ser verdadeiro quando a atualização de posição é confirmada.
    /// </summary>
    public bool DeveAtualizarPosicao => Estado == EstadoRastreamentoMusica.Confirmado;

    public int Confirmacoes { get; init; }
    public int ConfirmacoesNecessarias { get; init; }
    /// <summary>
    /// -1 means no song or slide was identified for this segment.
    /// </summary>
    public int IndiceMusica { get; init; } = -1;
    public int IndiceSlide { get; init; } = -1;
    public ResultadoMusica? Correspondencia { get; init; }
    public string Motivo { get; init; } = string.Empty;

    public bool ConfirmacaoUnicaPorSegmento { get; init; }

    public bool CadeiaDeSegmentos { get; init; }
}

/// <summary>
/// Opções do rastreador temporal por música.
/// </summary>
public sealed class OpcoesRastreadorTemporalMusica
{
    /// <summary>
    /// Minimum match score a segment needs to be accepted; 0.60 by default.
    /// </summary>
    public double LimiarAceitacao { get; init; } = 0.60;
}

public enum EstadoRastreamentoMusica
{
    SemVoz,
    SemCorrespondencia,
    Candidata,
    Pendente,
    Confirmado,
    Reafirmado,
    Rejeitado,
    Incompativel
}
