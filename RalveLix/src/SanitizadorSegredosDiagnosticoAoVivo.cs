/*
 * Masks credential-like substrings in free text before it is stored for diagnostics. Matches
 * become "[REMOVIDO]", control characters other than tab, LF and CR are dropped, and the result is
 * cut to a length limit. Every pattern has a 100 ms timeout. If any pattern times out, the whole
 * text is replaced by a fixed marker instead of being returned partly cleaned.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveLix;

internal static class SanitizadorSegredosDiagnosticoAoVivo
{
    private const string Removido = "[REMOVIDO]";

    /// <summary>
    /// Removes the scheme word together with a token of at least 8 characters.
    /// </summary>
    private static readonly Regex Autorizacao = new(
        @"(?i)\b(?:bearer|basic)\s+[a-z0-9._~+/=-]{8,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches tokens with fixed prefixes, or "AKIA" followed by exactly 16 uppercase letters or
    /// digits.
    /// </summary>
    private static readonly Regex CredencialConhecida = new(
        @"(?i)\b(?:(?:sk|rk|pk|ghp|gho|ghu|ghs|github_pat)-?[a-z0-9_-]{12,}|AKIA[0-9A-Z]{16})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    private static readonly Regex Jwt = new(
        @"\beyJ[a-zA-Z0-9_-]{8,}\.[a-zA-Z0-9_-]{8,}(?:\.[a-zA-Z0-9_-]{8,})?\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches labels in English or Portuguese followed by ":", "=", "is", "e" or "é". Both the
    /// label and the value up to the next space, comma or semicolon are replaced.
    /// </summary>
    private static readonly Regex CredencialRotulada = new(
        @"(?ix)
\b(?:api[\s_-]?key|subscription[\s_-]?key|access[\s_-]?token|refresh[\s_-]?token|
   client[\s_-]?secret|private[\s_-]?key|authorization|password|senha|
   secret|segredo)\b
\s*(?::|=|\bis\b|\be\b|\bé\b)\s*[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Group 1 keeps the parameter name: "?token=abc&amp;x=1" becomes "?token=[REMOVIDO]&amp;x=1".
    /// </summary>
    private static readonly Regex ParametroSensivelUrl = new(
        @"(?i)([?&](?:api_?key|key|token|access_token|refresh_token|sig|signature|code)=)[^&#\s]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    private static readonly Regex SegredoHexadecimal = new(
        @"\b[a-fA-F0-9]{32,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The lookaheads require at least 32 characters with at least one letter and one digit, so a
    /// 32-letter word without digits is left as it is.
    /// </summary>
    private static readonly Regex SegredoLongoComAltaEntropia = new(
        @"\b(?=[a-zA-Z0-9_-]{32,}\b)(?=[a-zA-Z0-9_-]*[a-zA-Z])(?=[a-zA-Z0-9_-]*[0-9])[a-zA-Z0-9_-]+\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    private static readonly Regex CredencialEmUrl = new(
        @"(?i)(://)[^:/\s]+:[^@\s]+@",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    internal static string? Limpar(string? valor, int limite)
    {
        // Null or empty input is returned unchanged, with no truncation.
        if (string.IsNullOrEmpty(valor))
            return valor;

        try
        {
            // Specific patterns run before the generic hex and long-token ones. The marker has
            // brackets and is short, so later passes do not match it again.
            var limpo = Autorizacao.Replace(valor, Removido);
            limpo = CredencialConhecida.Replace(limpo, Removido);
            limpo = Jwt.Replace(limpo, Removido);
            limpo = CredencialRotulada.Replace(limpo, Removido);
            limpo = ParametroSensivelUrl.Replace(limpo, correspondencia =>
                correspondencia.Groups[1].Value + Removido);
            limpo = SegredoHexadecimal.Replace(limpo, Removido);
            limpo = SegredoLongoComAltaEntropia.Replace(limpo, Removido);
            limpo = CredencialEmUrl.Replace(
                limpo,
                correspondencia => correspondencia.Groups[1].Value + Removido + "@");
            limpo = RemoverControles(limpo);

            if (limpo.Length <= limite)
                return limpo;

            // With limite 100 the result keeps 87 characters plus the 13-character suffix. If
            // limite is below 13, only the suffix is returned, which is longer than limite.
            int limiteTexto = Math.Max(0, limite - "...[TRUNCADO]".Length);
            return limpo[..limiteTexto] + "...[TRUNCADO]";
        }
        catch (RegexMatchTimeoutException)
        {
            return "[TEXTO OMITIDO POR SEGURANCA]";
        }
    }

    private static string RemoverControles(string valor)
    {
        var saida = new StringBuilder(valor.Length);
        foreach (char caractere in valor)
            if (!char.IsControl(caractere) || caractere is '\t' or '\n' or '\r')
                saida.Append(caractere);
        return saida.ToString();
    }
}
