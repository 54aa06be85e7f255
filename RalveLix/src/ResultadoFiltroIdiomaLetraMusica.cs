namespace RalveLix;

/// <summary>
/// Resultado da classificação defensiva de hipóteses do Whisper no modo Música.
/// </summary>
/// <param name="TextoAceito">Texto aceitável, ou vazio quando o segmento precisa ser descartado.</param>
/// <param name="FoiBloqueado">Indica se o texto foi considerado um trecho não cantado ou estrangeiro.</param>
/// <param name="Mensagem">Diagnóstico estável para registro.</param>
internal sealed record ResultadoFiltroIdiomaLetraMusica(
    string TextoAceito,
    bool FoiBloqueado,
    string Mensagem,
    double EvidenciaPortugues,
    double EvidenciaIngles);
