namespace RalveLix.M2M100Worker;

/// <summary>
/// Padroniza macrolínguas e subtags para o formato usado pelos prefixos
/// <c>__pt__</c> e <c>__en__</c> do tradutor M2M100.
/// </summary>
internal static class IdiomaM2M100
{
    internal const string Portugues = "pt";
    internal const string Ingles = "en";

    /// <summary>
    /// Null becomes empty and is rejected like any unsupported tag. Underscores and case are
    /// normalized first, so " PT_br " maps to "pt".
    /// </summary>
    internal static string Normalizar(string idioma)
    {
        var normalizado = (idioma ?? string.Empty)
            .Trim()
            .Replace('_', '-')
            .ToLowerInvariant();

        return normalizado switch
        {
            "pt" or "pt-br" or "pt-pt" or "por-latn" => Portugues,
            "en" or "en-us" or "en-gb" or "eng-latn" => Ingles,
            _ => throw new ArgumentOutOfRangeException(
                nameof(idioma),
                "O worker M2M100 aceita somente os idiomas 'pt' e 'en'."),
        };
    }
}
