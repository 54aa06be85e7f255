/*
 * Checks whether a lyric transcription is written in the other of two languages, Portuguese or
 * English, than the one selected, and discards it when it is. Language codes collapse to these
 * two, and every code except "en" reads as Portuguese. Aplicar splits the text into letter tokens
 * and folds case and diacritics. It scores each token against four fixed word sets plus an English
 * contraction rule, then applies a conflict test relative to the selected language. The result
 * carries either the kept text or an empty string with a notice, plus both scores.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveLix
{
    /// <summary>Rejeita a transcrição de letra quando o idioma do texto contradiz o idioma selecionado.</summary>
    internal static partial class PoliticaIdiomaLetraMusica
    {
        internal const string Portugues = "pt";
        internal const string Ingles = "en";

        /// <summary>
        /// Trims and compares case-insensitively; null, empty or any code other than "en" becomes
        /// "pt".
        /// </summary>
        internal static string NormalizarCodigo(string? codigo)
        {
            return string.Equals(codigo?.Trim(), Ingles, StringComparison.OrdinalIgnoreCase)
                ? Ingles
                : Portugues;
        }

        /// <summary>
        /// Both name helpers go through NormalizarCodigo, so an unknown code gets the Portuguese
        /// name.
        /// </summary>
        internal static string ObterNomeQwen(string? codigo)
        {
            return NormalizarCodigo(codigo) == Ingles ? "English" : "Portuguese";
        }

        internal static string ObterNomeExibicao(string? codigo)
        {
            return NormalizarCodigo(codigo) == Ingles ? "Inglês" : "Português";
        }

        internal static ResultadoFiltroIdiomaLetraMusica Aplicar(string? texto, string? codigoSelecionado)
        {
            string textoLimpo = texto?.Trim() ?? string.Empty;
            // Null or blank text returns empty text, no conflict and zero scores.
            if (textoLimpo.Length == 0)
            {
                return new ResultadoFiltroIdiomaLetraMusica(string.Empty, false, string.Empty, 0, 0);
            }

            string idioma = NormalizarCodigo(codigoSelecionado);
            // The typographic apostrophe becomes ASCII first, so "don’t" stays one token that the
            // contraction rule can see.
            string[] palavras = TokenRegex().Matches(textoLimpo.Replace('\u2019', '\''))
                .Select(casamento => Dobrar(casamento.Value))
                .Where(token => token.Length > 0)
                .ToArray();

            double portugues = 0;
            double ingles = 0;
            bool sinalPortuguesForte = false;
            bool sinalInglesForte = false;

            foreach (string palavra in palavras)
            {
                // Contractions such as "i'm", "you're" or "don't" weigh 3 and mark a strong
                // English signal.
                if (palavra.Contains('\'')
                    && (palavra.StartsWith("i'", StringComparison.Ordinal)
                        || palavra.StartsWith("you'", StringComparison.Ordinal)
                        || palavra.StartsWith("we'", StringComparison.Ordinal)
                        || palavra.StartsWith("they'", StringComparison.Ordinal)
                        || palavra.EndsWith("n't", StringComparison.Ordinal)))
                {
                    ingles += 3;
                    sinalInglesForte = true;
                }

                // A word found in both a base set and its strong set scores 2, so "voce" adds 2 to
                // Portuguese and "you" adds 2 to English.
                if (PalavrasPortugues.Contains(palavra))
                {
                    portugues += 1;
                }

                if (PalavrasIngles.Contains(palavra))
                {
                    ingles += 1;
                }

                if (PalavrasFortesPortugues.Contains(palavra))
                {
                    portugues += 1;
                    sinalPortuguesForte = true;
                }

                if (PalavrasFortesIngles.Contains(palavra))
                {
                    ingles += 1;
                    sinalInglesForte = true;
                }
            }

            // The other language must reach 2, lead by at least 1, and either have a strong word
            // or reach 3. With Portuguese selected, "thank you" scores English 4 and conflicts.
            // With English selected, "eu te" scores Portuguese 2 with no strong word and is kept.
            bool conflito = idioma == Portugues
                ? ingles >= 2 && ingles >= portugues + 1 && (sinalInglesForte || ingles >= 3)
                : portugues >= 2 && portugues >= ingles + 1 && (sinalPortuguesForte || portugues >= 3);

            if (!conflito)
            {
                return new ResultadoFiltroIdiomaLetraMusica(textoLimpo, false, string.Empty, portugues, ingles);
            }

            // On conflict the text is dropped, and only a notice naming the rejected hypothesis
            // and the expected language is returned.
            string hipotese = idioma == Portugues ? "inglês" : "português";
            string esperado = ObterNomeExibicao(idioma);
            return new ResultadoFiltroIdiomaLetraMusica(
                string.Empty,
                true,
                "(hipótese em " + hipotese + " ignorada; idioma da letra: " + esperado + ")",
                portugues,
                ingles);
        }

        /// <summary>
        /// Folds case and strips diacritics so lookups match the unaccented entries: "Você" becomes
        /// "voce" and "Não" becomes "nao".
        /// </summary>
        private static string Dobrar(string texto)
        {
            string normalizado = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder builder = new(normalizado.Length);
            foreach (char caractere in normalizado)
            {
                // After FormD decomposition, dropping nonspacing marks removes the accents and
                // keeps the base letters.
                if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(caractere);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// A token may hold at most one apostrophe, joining two runs of letters; digits and symbols
        /// act as separators.
        /// </summary>
        [GeneratedRegex(@"[\p{L}]+(?:'[\p{L}]+)?")]
        private static partial Regex TokenRegex();

        /// <summary>
        /// Entries are stored already folded, matching Dobrar output under ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> PalavrasPortugues = new(StringComparer.Ordinal)
        {
            "aqui", "aos", "assim", "como", "da", "das", "de", "do", "dos", "derramo",
            "encontrei", "estou", "eu", "mais", "meu", "minha", "na", "nas", "nao",
            "no", "nos", "o", "oferecer", "para", "poderia", "por", "precioso", "que",
            "seu", "seus", "sou", "te", "teu", "teus", "tenho", "tesouro", "tua",
            "tuas", "tudo", "uma", "voce", "voces"
        };

        private static readonly HashSet<string> PalavrasIngles = new(StringComparer.Ordinal)
        {
            "all", "and", "are", "be", "been", "could", "did", "does", "feet", "for",
            "found", "from", "have", "here", "how", "i", "in", "is", "it", "love", "my",
            "of", "on", "our", "please", "precious", "should", "sound", "stay", "still",
            "that", "the", "their", "there", "this", "to", "treasure", "subscribe",
            "thank", "thanks", "voice", "was", "watching", "we", "what", "when",
            "where", "with", "words", "would", "you", "your"
        };

        /// <summary>
        /// Strong words add a second point and set the flag that lets a score of only 2 trigger a
        /// conflict.
        /// </summary>
        private static readonly HashSet<string> PalavrasFortesPortugues = new(StringComparer.Ordinal)
        {
            "aqui", "derramo", "encontrei", "estou", "nao", "oferecer", "poderia",
            "precioso", "tesouro", "teus", "tuas", "tudo", "voce", "voces"
        };

        private static readonly HashSet<string> PalavrasFortesIngles = new(StringComparer.Ordinal)
        {
            "been", "could", "does", "found", "here", "love", "please", "precious",
            "should", "sound", "stay", "still", "subscribe", "thank", "thanks", "their", "there", "this",
            "treasure", "voice", "watching", "words", "would", "you", "your"
        };
    }
}
