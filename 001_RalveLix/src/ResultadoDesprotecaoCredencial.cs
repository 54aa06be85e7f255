namespace RalveLix;

/// <summary>
/// Pairs the read-back credential value with the state it was found in.
/// </summary>
internal readonly record struct ResultadoDesprotecaoCredencial(
    string Valor,
    EstadoCredencialPersistida Estado);
