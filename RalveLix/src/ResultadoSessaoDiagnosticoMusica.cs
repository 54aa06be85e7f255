namespace RalveLix;

// Resumo de uma sessão de diagnóstico gravada em disco.
public sealed record ResultadoSessaoDiagnosticoMusica(
    string DiretorioSessao,
    string CaminhoManifesto,
    long JanelasAceitas,
    long JanelasGravadas,
    long EventosAceitos,
    long EventosGravados,
    long RegistrosDescartadosFilaCheia,
    long RegistrosInvalidos,
    bool Sucesso,
    string? Erro);
