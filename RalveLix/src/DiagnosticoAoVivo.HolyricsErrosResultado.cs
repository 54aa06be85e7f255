using System.Collections.Frozen;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalveLix;

/// <summary>
/// Confirma o recebimento da legenda pelo Holyrics no mesmo fluxo que a enviou.
/// </summary>
public sealed record DiagnosticoHolyricsAoVivo
{
    public long? SequenciaBloco { get; init; }
    /// <summary>
    /// Tentado and Sucesso are separate flags, so a send never attempted can be told apart from one
    /// that was attempted and failed.
    /// </summary>
    public bool Tentado { get; init; }
    public bool Sucesso { get; init; }
    public int? CodigoStatus { get; init; }
    public double? LatenciaMs { get; init; }
    public string Mensagem { get; init; }
}

/// <summary>
/// Registro de exceções no pipeline ao vivo, identificadas pelo bloco e pela etapa.
/// </summary>
public sealed record DiagnosticoErroAoVivo
{
    /// <summary>
    /// Nullable, so an error can be recorded without a block number.
    /// </summary>
    public long? SequenciaBloco { get; init; }
    /// <summary>
    /// Together with the block number, this stage identifies where the error arose.
    /// </summary>
    public string Etapa { get; init; }
    public string Tipo { get; init; }
    public string Mensagem { get; init; }
}


/// <summary>
/// Resumo de uma sessão de diagnóstico ao vivo.
/// Nunca carrega o áudio, buscas nominais, letras nem as chaves de origem.
/// </summary>
public sealed record ResultadoSessaoDiagnosticoAoVivo(
    string DiretorioSessao,
    IReadOnlyList<string> ArquivosEventos,
    long EventosAceitos,
    long EventosGravados,
    long EventosDescartadosFila,
    long EventosDescartadosLimite,
    long EventosInvalidos,
    long EventosResumidos,
    bool Sucesso,
    string ErroSanitizado);
