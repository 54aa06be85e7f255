/*
 * Rewrites European Portuguese wording into Brazilian Portuguese and counts how many spots were
 * changed. Aplicar runs three regex passes in a fixed order: whole-word dictionary terms, then
 * "estar à espera de/do/que…" into "estar esperando por/pelo/que…", then "estar a <infinitive>"
 * into the gerund for listed verbs only. Every rewrite copies the casing of the matched text
 * through AplicarCapitalizacao. AplicarAoVivo is a gate that calls Aplicar only for one provider
 * and an English-to-Portuguese pair. The lexical regex is built from the dictionary keys during
 * static initialization, so the dictionary field must stay declared before it.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace RalveLix;

/// <summary>
/// Resultado da normalização final em Português do Brasil.
/// </summary>
/// <param name="Texto">Texto normalizado.</param>
/// <param name="QuantidadeAjustes">Quantidade de trechos alterados.</param>
internal readonly record struct ResultadoNormalizacaoPortuguesBrasil(
    string Texto,
    int QuantidadeAjustes)
{
    /// <summary>
    /// Informa se houve alguma alteração no texto original.
    /// </summary>
    public bool Alterado => QuantidadeAjustes > 0;
}

/// <summary>
/// Aplica normalizações idiomáticas em Português do Brasil.
/// </summary>
internal static class NormalizadorPortuguesBrasil
{
    /// <summary>
    /// Keys are written in lower case, and the ordinal case-insensitive comparer is what lets the
    /// lookup in Aplicar find a key from matched text such as "Ficheiro" or "FICHEIRO". Entries
    /// with a leading article or possessive, like "o ecrã" → "a tela", switch the gender of the
    /// word in front along with the noun. Multi-word keys hold single spaces, so they only match
    /// text with exactly one space between words.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Substituicoes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["palavras-passe"] = "senhas",
            ["palavra-passe"] = "senha",
            ["enderecos de correio eletronico"] = "enderecos de e-mail",
            ["endereco de correio eletronico"] = "endereco de e-mail",
            ["endereços de correio eletrónico"] = "endereços de e-mail",
            ["endereço de correio eletrónico"] = "endereço de e-mail",
            ["correios eletrónicos"] = "e-mails",
            ["correio eletrónico"] = "e-mail",
            ["casas de banho"] = "banheiros",
            ["casa de banho"] = "banheiro",
            ["pequenos-almoços"] = "cafés da manhã",
            ["pequeno-almoço"] = "café da manhã",
            ["utilizadoras"] = "usuárias",
            ["utilizadores"] = "usuários",
            ["utilizadora"] = "usuária",
            ["utilizador"] = "usuário",
            ["telemóveis"] = "celulares",
            ["telemóvel"] = "celular",
            ["autocarros"] = "ônibus",
            ["autocarro"] = "ônibus",
            ["comboios"] = "trens",
            ["comboio"] = "trem",
            ["ficheiros"] = "arquivos",
            ["ficheiro"] = "arquivo",
            ["os ecrãs"] = "as telas",
            ["uns ecrãs"] = "umas telas",
            ["dos ecrãs"] = "das telas",
            ["nos ecrãs"] = "nas telas",
            ["aos ecrãs"] = "às telas",
            ["estes ecrãs"] = "estas telas",
            ["esses ecrãs"] = "essas telas",
            ["aqueles ecrãs"] = "aquelas telas",
            ["meus ecrãs"] = "minhas telas",
            ["teus ecrãs"] = "tuas telas",
            ["seus ecrãs"] = "suas telas",
            ["nossos ecrãs"] = "nossas telas",
            ["o ecrã"] = "a tela",
            ["um ecrã"] = "uma tela",
            ["do ecrã"] = "da tela",
            ["no ecrã"] = "na tela",
            ["ao ecrã"] = "à tela",
            ["este ecrã"] = "esta tela",
            ["esse ecrã"] = "essa tela",
            ["aquele ecrã"] = "aquela tela",
            ["meu ecrã"] = "minha tela",
            ["teu ecrã"] = "tua tela",
            ["seu ecrã"] = "sua tela",
            ["nosso ecrã"] = "nossa tela",
            ["ecrãs"] = "telas",
            ["ecrã"] = "tela",
            ["planeamentos"] = "planejamentos",
            ["planeamento"] = "planejamento",
            ["registos"] = "registros",
            ["registo"] = "registro",
            ["registar"] = "registrar",
            ["partilhar"] = "compartilhar",
            ["connosco"] = "conosco",
            ["dezanove"] = "dezenove",
            ["dezasseis"] = "dezesseis",
            ["dezassete"] = "dezessete",
            ["controlos"] = "controles",
            ["o controlo"] = "o controle",
            ["um controlo"] = "um controle",
            ["do controlo"] = "do controle",
            ["no controlo"] = "no controle",
            ["ao controlo"] = "ao controle",
            ["este controlo"] = "este controle",
            ["esse controlo"] = "esse controle",
            ["aquele controlo"] = "aquele controle",
            ["meu controlo"] = "meu controle",
            ["teu controlo"] = "teu controle",
            ["seu controlo"] = "seu controle",
            ["nosso controlo"] = "nosso controle",
            ["multimédia"] = "multimídia",
            ["factos"] = "fatos",
            ["facto"] = "fato",
            ["acções"] = "ações",
            ["acção"] = "ação",
            ["actualizações"] = "atualizações",
            ["actualização"] = "atualização",
            ["actualizar"] = "atualizar",
            ["projectos"] = "projetos",
            ["projecto"] = "projeto",
            ["objectivos"] = "objetivos",
            ["objectivo"] = "objetivo",
            ["objectos"] = "objetos",
            ["objecto"] = "objeto",
            ["contactos"] = "contatos",
            ["contacto"] = "contato",
            ["direcções"] = "direções",
            ["direcção"] = "direção",
            ["protecções"] = "proteções",
            ["protecção"] = "proteção",
            ["selecções"] = "seleções",
            ["selecção"] = "seleção",
            ["colecções"] = "coleções",
            ["colecção"] = "coleção",
            ["receções"] = "recepções",
            ["receção"] = "recepção",
            ["conceções"] = "concepções",
            ["conceção"] = "concepção",
            ["perceções"] = "percepções",
            ["perceção"] = "percepção",
            ["infeções"] = "infecções",
            ["infeção"] = "infecção",
            ["aspetos"] = "aspectos",
            ["aspeto"] = "aspecto",
            ["perspetivas"] = "perspectivas",
            ["perspetiva"] = "perspectiva",
            ["respetivas"] = "respectivas",
            ["respetivos"] = "respectivos",
            ["respetiva"] = "respectiva",
            ["respetivo"] = "respectivo",
            ["deteções"] = "detecções",
            ["deteção"] = "detecção",
            ["detetores"] = "detectores",
            ["detetor"] = "detector",
            ["detetado"] = "detectado",
            ["detetada"] = "detectada",
            ["detetar"] = "detectar",
            ["óptimas"] = "ótimas",
            ["óptimos"] = "ótimos",
            ["óptima"] = "ótima",
            ["óptimo"] = "ótimo",
            ["académicas"] = "acadêmicas",
            ["académicos"] = "acadêmicos",
            ["académica"] = "acadêmica",
            ["académico"] = "acadêmico",
            ["económicas"] = "econômicas",
            ["económicos"] = "econômicos",
            ["económica"] = "econômica",
            ["económico"] = "econômico",
            ["fenómenos"] = "fenômenos",
            ["fenómeno"] = "fenômeno",
            ["géneros"] = "gêneros",
            ["género"] = "gênero",
            ["quilómetros"] = "quilômetros",
            ["quilómetro"] = "quilômetro",
            ["termómetros"] = "termômetros",
            ["termómetro"] = "termômetro",
            ["sinónimos"] = "sinônimos",
            ["sinónimo"] = "sinônimo",
            ["antónimos"] = "antônimos",
            ["antónimo"] = "antônimo",
            ["autónomas"] = "autônomas",
            ["autónomos"] = "autônomos",
            ["autónoma"] = "autônoma",
            ["autónomo"] = "autônomo",
            ["eletrónicas"] = "eletrônicas",
            ["eletrónicos"] = "eletrônicos",
            ["eletrónica"] = "eletrônica",
            ["eletrónico"] = "eletrônico",
            ["telefónicas"] = "telefônicas",
            ["telefónicos"] = "telefônicos",
            ["telefónica"] = "telefônica",
            ["telefónico"] = "telefônico"
        };

    /// <summary>
    /// Only infinitives in this set are turned into gerunds by the "estar a" pass; any other verb
    /// is left as it is and is not counted. Membership ignores case.
    /// </summary>
    private static readonly HashSet<string> InfinitivosSeguros =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "abrir", "acessar", "acreditar", "adorar", "ajudar", "amar", "andar", "apagar",
            "aprender", "assistir", "atualizar", "baixar", "beber", "buscar", "cantar",
            "carregar", "chegar", "clicar", "colocar", "começar", "comer", "comparar",
            "compartilhar", "compreender", "conectar", "configurar", "confiar", "conhecer",
            "construir", "continuar", "correr", "crer", "criar", "deixar", "descarregar",
            "desligar", "detectar", "detetar", "dever", "digitar", "dizer", "dormir", "editar",
            "ensinar", "entender", "entrar", "enviar", "escolher", "escrever", "esquecer",
            "esperar", "executar", "falar", "falhar", "fazer", "fechar", "ficar", "funcionar",
            "gravar", "instalar", "ir", "ler", "levar", "ligar", "louvar", "melhorar", "morrer",
            "mostrar", "mudar", "olhar", "orar", "organizar", "ouvir", "pagar", "partilhar",
            "passar", "pensar", "permanecer", "poder", "pôr", "precisar", "preparar", "processar",
            "procurar", "querer", "receber", "reconhecer", "registrar", "remover", "reproduzir",
            "resolver", "saber", "sair", "salvar", "seguir", "selecionar", "sentir", "ser",
            "ter", "terminar", "tentar", "trabalhar", "traduzir", "trazer", "usar", "vender",
            "ver", "vir", "viver", "voltar"
        };

    /// <summary>
    /// Static field initializers run in textual order, and CriarPadraoLexico reads
    /// Substituicoes.Keys, so this field must stay below the dictionary or type initialization
    /// fails.
    /// </summary>
    private static readonly Regex PadraoLexico = CriarPadraoLexico();

    /// <summary>
    /// Matches a form of "estar", spaces or tabs, the bare word "a", spaces or tabs, and a run of
    /// letters taken as the infinitive. The lookbehind and lookahead reject neighbouring letters,
    /// marks or digits, so they act as Unicode-aware word boundaries. The "espaco" group keeps the
    /// original spacing after "estar". If matching passes the 250 ms timeout, Replace throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex PadraoEstarA = new(
        @"(?<![\p{L}\p{M}\p{N}])(?<estar>estou|estás|está|estamos|estais|estão|estava|estavas|estávamos|estáveis|estavam|estive|estiveste|esteve|estivemos|estivestes|estiveram|estarei|estarás|estará|estaremos|estareis|estarão|estaria|estarias|estaríamos|estaríeis|estariam|esteja|estejas|estejamos|estejais|estejam|estivesse|estivesses|estivéssemos|estivésseis|estivessem|estiver|estiveres|estivermos|estiverdes|estiverem)(?<espaco>[ \t]+)a[ \t]+(?<infinitivo>[\p{L}\p{M}]+)(?![\p{L}\p{M}\p{N}])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// The complement alternatives list "de que" before "de" because alternation is tried in order
    /// and "de" alone would already satisfy the trailing boundary, leaving "que" behind
    /// unconverted.
    /// </summary>
    private static readonly Regex PadraoEstarAEspera = new(
        @"(?<![\p{L}\p{M}\p{N}])(?<estar>estou|estás|está|estamos|estais|estão|estava|estavas|estávamos|estáveis|estavam|estive|estiveste|esteve|estivemos|estivestes|estiveram|estarei|estarás|estará|estaremos|estareis|estarão|estaria|estarias|estaríamos|estaríeis|estariam|esteja|estejas|estejamos|estejais|estejam|estivesse|estivesses|estivéssemos|estivésseis|estivessem|estiver|estiveres|estivermos|estiverdes|estiverem)(?<espaco>[ \t]+)à[ \t]+(?<espera>espera)[ \t]+(?<complemento>de[ \t]+que|que|do|da|dos|das|de)(?![\p{L}\p{M}\p{N}])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Normaliza um texto confirmado/final.
    /// </summary>
    /// <param name="texto">Texto a normalizar.</param>
    /// <returns>Resultado da normalização.</returns>
    public static ResultadoNormalizacaoPortuguesBrasil Aplicar(string texto)
    {
        // Null input throws. Empty input returns the same instance with zero adjustments and runs
        // no regex.
        ArgumentNullException.ThrowIfNull(texto);

        if (texto.Length == 0)
        {
            return new ResultadoNormalizacaoPortuguesBrasil(texto, 0);
        }

        // The replacement lambdas capture this counter and add one per rewritten match, not per
        // word, so "o ecrã" counts as a single adjustment.
        var quantidade = 0;
        // Runs first so that the later passes see Brazilian forms; "estou a partilhar" becomes
        // "estou a compartilhar" before the verb pass looks at it.
        var normalizado = PadraoLexico.Replace(texto, correspondencia =>
        {
            quantidade++;
            var substituicao = Substituicoes[correspondencia.Value];
            return AplicarCapitalizacao(correspondencia.Value, substituicao);
        });

        // Example: "Estou à espera do autocarro" becomes "Estou à espera do ônibus" after the
        // lexical pass, then "Estou esperando pelo ônibus" here, for two adjustments.
        normalizado = PadraoEstarAEspera.Replace(
            normalizado,
            correspondencia =>
            {
                quantidade++;
                var preposicao = correspondencia.Groups["complemento"].Value;
                // Collapses runs of spaces and tabs and lowercases, so "De  Que" maps to the "de
                // que" case. The raw group text is still passed to AplicarCapitalizacao to carry
                // its casing over.
                var prep = NormalizarEspacosHorizontais(preposicao);

                // The regex can only capture the six listed complements, so the default arm
                // handles plain "de".
                var complemento = prep switch
                {
                    "de que" or "que" => "que",
                    "do" => "pelo",
                    "da" => "pela",
                    "dos" => "pelos",
                    "das" => "pelas",
                    _ => "por"
                };

                // "estar" and the whitespace after it are kept verbatim, while a single space
                // always separates "esperando" from the complement. For example, "ESTOU À ESPERA
                // DE QUE" becomes "ESTOU ESPERANDO QUE", because both rewritten parts were all
                // upper case.
                return correspondencia.Groups["estar"].Value +
                       correspondencia.Groups["espaco"].Value +
                       AplicarCapitalizacao(
                           correspondencia.Groups["espera"].Value,
                           "esperando") +
                       " " +
                       AplicarCapitalizacao(preposicao, complemento);
            });

        normalizado = PadraoEstarA.Replace(normalizado, correspondencia =>
        {
            var infinitivo = correspondencia.Groups["infinitivo"].Value;

            // A verb outside the list returns the whole match unchanged, and the counter is
            // incremented only after this check.
            if (!InfinitivosSeguros.Contains(infinitivo))
            {
                return correspondencia.Value;
            }

            quantidade++;
            // For example, "Estava a Fazer" becomes "Estava Fazendo": the "a" and its surrounding
            // spaces are dropped, and the first-letter capital of the infinitive is kept.
            var gerundio = FormarGerundio(infinitivo);
            return correspondencia.Groups["estar"].Value +
                   correspondencia.Groups["espaco"].Value +
                   AplicarCapitalizacao(infinitivo, gerundio);
        });

        return new ResultadoNormalizacaoPortuguesBrasil(normalizado, quantidade);
    }

    /// <summary>
    /// Normaliza uma prévia somente quando ela veio do tradutor local M2M-100, a origem é Inglês e o destino é
    /// Português do Brasil.
    /// </summary>
    /// <param name="texto">Texto a normalizar.</param>
    /// <param name="provedor">Provedor usado pela prévia.</param>
    /// <param name="idiomaOrigem">Código do idioma de origem (ex.: "en"/"eng-Latn").</param>
    /// <param name="idiomaDestino">Código do idioma de destino (ex.: "pt"/"por-Latn").</param>
    /// <returns>Resultado da normalização.</returns>
    public static ResultadoNormalizacaoPortuguesBrasil AplicarAoVivo(
        string texto,
        ProvedorTraducaoAoVivo provedor,
        string idiomaOrigem,
        string idiomaDestino)
    {
        ArgumentNullException.ThrowIfNull(texto);

        // Any other provider, a source language that is not English, or a target that is not
        // Brazilian Portuguese returns the text untouched with zero adjustments.
        if (provedor != ProvedorTraducaoAoVivo.M2M100Local ||
            !EhIdiomaIngles(idiomaOrigem) ||
            !EhDestinoPortuguesBrasil(idiomaDestino))
        {
            return new ResultadoNormalizacaoPortuguesBrasil(texto, 0);
        }

        return Aplicar(texto);
    }

    /// <summary>
    /// Keys are ordered longest first, so when several keys can match at the same start position
    /// the longest one wins. Regex.Escape makes hyphens and other symbols in keys literal.
    /// </summary>
    private static Regex CriarPadraoLexico()
    {
        var padrao = string.Join(
            "|",
            Substituicoes.Keys
                .OrderByDescending(chave => chave.Length)
                .Select(Regex.Escape));
        return new(
            @"(?<![\p{L}\p{M}\p{N}])(?:" + padrao + @")(?![\p{L}\p{M}\p{N}])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250));
    }

    private static bool EhIdiomaIngles(string idioma)
    {
        var codigo = NormalizarCodigoIdioma(idioma);
        // Accepts "en", any "en-" region such as "en_US" (normalized to "en-us"), and "eng-latn".
        // Null or blank codes become empty and fail.
        return string.Equals(codigo, "en", StringComparison.Ordinal) ||
               codigo.StartsWith("en-", StringComparison.Ordinal) ||
               string.Equals(codigo, "eng-latn", StringComparison.Ordinal);
    }

    private static bool EhDestinoPortuguesBrasil(string idioma)
    {
        var codigo = NormalizarCodigoIdioma(idioma);
        // Only "pt", "pt-br" and "por-latn" pass after normalization, so "pt-PT" or "pt_PT" is
        // rejected.
        return codigo is "pt" or "pt-br" or "por-latn";
    }

    private static string NormalizarCodigoIdioma(string? idioma)
    {
        // Trims, turns underscores into hyphens and lowercases invariantly. Null becomes an empty
        // string, so callers never compare against null.
        return idioma?.Trim().Replace('_', '-').ToLowerInvariant() ?? string.Empty;
    }

    private static string NormalizarEspacosHorizontais(string texto)
    {
        var partes = texto.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Returns the complement with single spaces and in lower case, used only to choose the
        // switch arm.
        return string.Join(' ', partes).ToLowerInvariant();
    }

    private static string FormarGerundio(string infinitivo)
    {
        var infinitivoMinusculo = infinitivo.ToLowerInvariant();

        // "pôr" ends in neither "ar" nor "er", so without this case the general rule would produce
        // "p" + "indo" = "pindo".
        if (string.Equals(infinitivoMinusculo, "pôr", StringComparison.Ordinal))
        {
            return "pondo";
        }

        // The ending follows the last two letters: "ar" gives "ando", "er" gives "endo", anything
        // else gives "indo". Examples: "ver" → "vendo", "crer" → "crendo", "ir" → "" + "indo" =
        // "indo". Every listed infinitive has at least two characters, so cutting the last two
        // with [..^2] stays in range.
        var sufixo = infinitivoMinusculo.EndsWith("ar", StringComparison.Ordinal)
            ? "ando"
            : infinitivoMinusculo.EndsWith("er", StringComparison.Ordinal)
                ? "endo"
                : "indo";

        return infinitivoMinusculo[..^2] + sufixo;
    }

    /// <summary>
    /// Copies the casing pattern of the source onto the replacement, looking only at letters. If
    /// every letter is upper case, the result is fully upper case ("ECRÃ" → "TELA"). If the first
    /// letter is upper case and the rest are lower case, only the first letter of the result is
    /// raised ("Ecrã" → "Tela"). Any other mix yields the replacement as written, so "O Ecrã" gives
    /// "a tela". With no letters at all, the replacement is returned unchanged.
    /// </summary>
    private static string AplicarCapitalizacao(string origem, string substituicao)
    {
        var encontrouLetra = false;
        var maiusculas = true;
        var primeiraLetra = -1;
        var maiusculaInicial = true;

        for (var indice = 0; indice < origem.Length; indice++)
        {
            var caractere = origem[indice];

            if (!char.IsLetter(caractere))
            {
                continue;
            }

            if (!encontrouLetra)
            {
                primeiraLetra = indice;
            }
            else if (!char.IsLower(caractere))
            {
                maiusculaInicial = false;
            }

            encontrouLetra = true;
            if (!char.IsUpper(caractere))
            {
                maiusculas = false;
            }
        }

        if (!encontrouLetra)
        {
            return substituicao;
        }

        if (maiusculas)
        {
            return substituicao.ToUpperInvariant();
        }

        // Copies the replacement into a stack buffer and raises only its first character. Every
        // replacement used in this file is non-empty and starts with a letter.
        if (primeiraLetra >= 0 && char.IsUpper(origem[primeiraLetra]) && maiusculaInicial)
        {
            Span<char> destino = stackalloc char[substituicao.Length];
            substituicao.CopyTo(destino);
            destino[0] = char.ToUpperInvariant(destino[0]);
            return new string(destino);
        }

        return substituicao;
    }
}
