/*
 * Holds the limits and retention policy for the live-view diagnostic, each with a default that can
 * be set once at construction. Validar must run before the values are used: it checks each setting
 * in turn and throws on the first one out of range, and some limits are checked against each
 * other. The two records only carry data: how one segment was judged, and the technical setup of
 * the translation session.
 */
using System.IO;

namespace RalveLix;

/// <summary>Política de retenção e limites do diagnóstico explícito da exibição ao vivo.</summary>
public sealed class ConfiguracaoDiagnosticoAoVivo
{
    /// <summary>
    /// The default sits under the user's local application data folder, so each Windows user gets a
    /// separate diagnostics tree.
    /// </summary>
    public string DiretorioBase { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalveLix", "DiagnosticosAoVivo");

    public int CapacidadeFila { get; init; } = 256;
    /// <summary>
    /// 4L &lt;&lt; 20 is 4 MiB per file; the shifts on the lines below give 128 KiB per event and
    /// 100 MiB overall.
    /// </summary>
    public long TamanhoMaximoArquivoBytes { get; init; } = 4L << 20;
    public long TamanhoMaximoEventoBytes { get; init; } = 128L << 10;
    public int MaximoArquivosPorSessao { get; init; } = 5;
    public int MaximoSessoesConservadas { get; init; } = 20;
    public long LimiteTotalBytes { get; init; } = 100L << 20;
    public int LimiteCaracteresPorTexto { get; init; } = 4096;
    public int LimiteSegmentosPorBloco { get; init; } = 16;
    public int EventosEntreFlush { get; init; } = 8;

    public string? RotuloSessao { get; init; }

    internal void Validar()
    {
        if (string.IsNullOrWhiteSpace(DiretorioBase))
            throw new ArgumentException("Informe o diretorio base do diagnostico Ao Vivo.", nameof(DiretorioBase));
        if (CapacidadeFila is < 1 or > 4096)
            throw new ArgumentOutOfRangeException(nameof(CapacidadeFila), "A fila deve conter entre 1 e 4096 eventos.");
        if (TamanhoMaximoArquivoBytes is < 1024 or > 64L << 20)
            throw new ArgumentOutOfRangeException(nameof(TamanhoMaximoArquivoBytes), "Cada arquivo deve ter entre 1 KiB e 64 MiB.");
        // The event limit depends on the file limit, so lowering TamanhoMaximoArquivoBytes below
        // the event limit makes validation fail even if the event value was left unchanged.
        if (TamanhoMaximoEventoBytes is < 512 || TamanhoMaximoEventoBytes > TamanhoMaximoArquivoBytes)
            throw new ArgumentOutOfRangeException(nameof(TamanhoMaximoEventoBytes), "Cada evento deve ter entre 512 bytes e o limite do arquivo.");
        if (MaximoArquivosPorSessao is < 2 or > 64)
            throw new ArgumentOutOfRangeException(nameof(MaximoArquivosPorSessao), "A sessao deve permitir entre 2 e 64 arquivos.");
        if (MaximoSessoesConservadas is < 1 or > 500)
            throw new ArgumentOutOfRangeException(nameof(MaximoSessoesConservadas), "Conserve entre 1 e 500 sessoes.");
        // The total must hold at least one full session. With the defaults that is 4 MiB × 5 = 20
        // MiB, which fits within 100 MiB. The earlier checks cap the product at 64 MiB × 64 = 4
        // GiB, so the checked multiplication cannot overflow here.
        long limiteSessao = checked(TamanhoMaximoArquivoBytes * MaximoArquivosPorSessao);
        if (LimiteTotalBytes < limiteSessao || LimiteTotalBytes > 10L << 30)
            throw new ArgumentOutOfRangeException(nameof(LimiteTotalBytes), "O limite total deve comportar uma sessao e ter no maximo 10 GiB.");
        if (LimiteCaracteresPorTexto is < 128 or > 100000)
            throw new ArgumentOutOfRangeException(nameof(LimiteCaracteresPorTexto), "O texto deve ser limitado entre 128 e 100000 caracteres.");
        if (LimiteSegmentosPorBloco is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(LimiteSegmentosPorBloco), "O bloco deve guardar entre 1 e 1000 segmentos.");
        if (EventosEntreFlush is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(EventosEntreFlush), "O intervalo de flush deve ficar entre 1 e 1000 eventos.");
    }
}

/// <summary>Decisão sobre um segmento preservado ou descartado no Ao Vivo.</summary>
public sealed record DecisaoSegmentoDiagnosticoAoVivo
{
    public string? Texto { get; init; }
    public string? Classificacao { get; init; }
    /// <summary>
    /// Aceito records whether the segment was kept; Motivo and the score fields can be filled for
    /// accepted and rejected segments alike.
    /// </summary>
    public bool Aceito { get; init; }
    public string? Motivo { get; init; }
    public double? Confianca { get; init; }
    public double? EvidenciaPortugues { get; init; }
    public double? EvidenciaIngles { get; init; }
}

/// <summary>Configuração técnica da sessão da tradução (sem chaves, URLs ou parâmetros de credencial).</summary>
public sealed record ContextoDiagnosticoAoVivo
{
    public string? IdiomaFonte { get; init; }
    public string? IdiomaDestino { get; init; }
    public string? ModeloWhisper { get; init; }
    public bool IdiomaWhisperForcado { get; init; }
    public string? ProvedorTraducao { get; init; }
    public string? DispositivoAudio { get; init; }
    public int? LinhasPorTela { get; init; }
    public bool TraducaoAtiva { get; init; }
    public bool EnvioHolyricsAtivo { get; init; }
}
