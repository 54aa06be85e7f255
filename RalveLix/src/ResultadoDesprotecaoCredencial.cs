namespace RalveLix;

/// <summary>
/// Pairs the read-back credential value with the state it was found in.
/// </summary>
internal readonly record struct ResultadoDesprotecaoCredencial(
    string Valor,
    EstadoCredencialPersistida Estado);

/// <summary>
/// Vazia: nothing stored; Protegida: read back from its protected form; Ilegivel: stored, but it could not be unprotected for this user.
/// </summary>
internal enum EstadoCredencialPersistida
{
    Vazia,
    Protegida,
    Ilegivel
}
