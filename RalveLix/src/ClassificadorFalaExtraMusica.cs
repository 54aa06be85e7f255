/*
 * Decides whether a transcribed speech fragment is a sung lyric (Letra), extra speech (FalaExtra)
 * or uncertain (Incerto), by comparing it with an expected line and, optionally, the line after
 * it. The recognized text and both references are normalized into lowercase, accent-free,
 * space-separated words. The fragment is then scored against the expected line, the next line and
 * the two lines joined together. SelecionarMelhor keeps the best of these scores. The private
 * Classificar then applies the threshold constants to that best score and the ASR probability.
 */
using System.Globalization;
using System.Text;

namespace RalveLix;

public static class ClassificadorFalaExtraMusica
{
    public const double ProbabilidadeMinimaAnalise = 0.55d;
    public const double ProbabilidadeMinimaFalaExtra = 0.82d;
    public const double SimilaridadeMinimaLetra = 0.58d;
    public const double SimilaridadeMaximaFalaExtra = 0.28d;
    public const int QuantidadeMinimaPalavrasUteisFalaExtra = 3;
    /// <summary>
    /// For example, if 6 distinct useful words are recognized, at most 2 may also appear in the
    /// reference for the fragment to count as FalaExtra.
    /// </summary>
    public const double CoberturaMaximaPalavrasUteisFalaExtra = 1d / 3d;

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a probability outside [0, 1]; null or blank texts
    /// become empty and lead to an Incerto result.
    /// </summary>
    public static ResultadoClassificacaoIntervaloVocalMusica Classificar(
        string textoReconhecido,
        double probabilidadeAsr,
        string linhaEsperada,
        string? proximaLinha = null)
    {
        ValidarProbabilidade(probabilidadeAsr);

        var textoNormalizado = Normalizar(textoReconhecido);
        var linhaNormalizada = Normalizar(linhaEsperada);
        var proximaLinhaNormalizada = Normalizar(proximaLinha);
        var reconhecidas = Tokenizar(textoNormalizado);
        var uteisReconhecidas = ObterPalavrasUteis(reconhecidas);

        // Starts with an empty reference so that SelecionarMelhor takes the first real candidate;
        // if both lines are blank it stays empty and the result is Incerto.
        var melhor = MedicaoComparacao.Vazia;
        if (linhaNormalizada.Length > 0)
        {
            melhor = Comparar(reconhecidas, uteisReconhecidas, linhaNormalizada);
        }

        if (proximaLinhaNormalizada.Length > 0)
        {
            melhor = SelecionarMelhor(melhor, Comparar(reconhecidas, uteisReconhecidas, proximaLinhaNormalizada));
        }

        // The joined reference catches a fragment that runs across the boundary between the
        // expected line and the next one.
        if (linhaNormalizada.Length > 0 && proximaLinhaNormalizada.Length > 0)
        {
            var juncao = linhaNormalizada + " " + proximaLinhaNormalizada;
            melhor = SelecionarMelhor(melhor, Comparar(reconhecidas, uteisReconhecidas, juncao));
        }

        // Passes the total token count, repeats included, together with the count of distinct
        // useful words.
        var classificacao = Classificar(probabilidadeAsr, reconhecidas.Length, uteisReconhecidas.Count, melhor);
        return new ResultadoClassificacaoIntervaloVocalMusica(
            classificacao,
            probabilidadeAsr,
            melhor.Similaridade,
            melhor.F1,
            melhor.Jaccard,
            melhor.SimilaridadeOrdem,
            reconhecidas.Length,
            uteisReconhecidas.Count,
            melhor.QuantidadePalavrasUteisCorrespondentes,
            melhor.CoberturaPalavrasUteis,
            textoNormalizado,
            melhor.ReferenciaNormalizada);
    }

    private static ClassificacaoIntervaloVocalMusica Classificar(
        double probabilidadeAsr,
        int quantidadePalavras,
        int quantidadePalavrasUteis,
        MedicaoComparacao melhor)
    {
        if (probabilidadeAsr < ProbabilidadeMinimaAnalise
            || quantidadePalavras == 0
            || melhor.ReferenciaNormalizada.Length == 0)
        {
            return ClassificacaoIntervaloVocalMusica.Incerto;
        }

        // This check runs before the FalaExtra one, so a well-matching fragment is Letra even when
        // its probability is below ProbabilidadeMinimaFalaExtra.
        if (quantidadePalavras >= 2
            && (melhor.QuantidadePalavrasUteisCorrespondentes >= 1
                || melhor.QuantidadePalavrasRelevantesCorrespondentes >= 2)
            && melhor.Similaridade >= SimilaridadeMinimaLetra)
        {
            return ClassificacaoIntervaloVocalMusica.Letra;
        }

        // All four conditions must hold: high confidence, at least 3 distinct useful words, low
        // similarity, and at most a third of those useful words found in the reference.
        if (probabilidadeAsr >= ProbabilidadeMinimaFalaExtra
            && quantidadePalavrasUteis >= QuantidadeMinimaPalavrasUteisFalaExtra
            && melhor.Similaridade <= SimilaridadeMaximaFalaExtra
            && melhor.CoberturaPalavrasUteis <= CoberturaMaximaPalavrasUteisFalaExtra)
        {
            return ClassificacaoIntervaloVocalMusica.FalaExtra;
        }

        return ClassificacaoIntervaloVocalMusica.Incerto;
    }

    private static MedicaoComparacao Comparar(
        IReadOnlyList<string> reconhecidas,
        IReadOnlySet<string> uteisReconhecidas,
        string referenciaNormalizada)
    {
        var referencias = Tokenizar(referenciaNormalizada);
        // An empty side yields all-zero scores but keeps the reference text, so SelecionarMelhor
        // still treats it as a real candidate.
        if (reconhecidas.Count == 0 || referencias.Length == 0)
        {
            return new MedicaoComparacao(0d, 0d, 0d, 0d, 0, 0, 0d, referenciaNormalizada);
        }

        var intersecao = ContarIntersecaoMulticonjunto(reconhecidas, referencias);
        // Dice-style F1 over multisets: for recognized "vem senhor vem" (3 tokens) against "vem
        // senhor" (2 tokens), the intersection is 2 and F1 = 4/5 = 0.8.
        var f1 = 2d * intersecao / (reconhecidas.Count + referencias.Length);

        var conjuntoReconhecidas = reconhecidas.ToHashSet(StringComparer.Ordinal);
        var conjuntoReferencias = referencias.ToHashSet(StringComparer.Ordinal);
        var intersecaoJaccard = conjuntoReconhecidas.Count(conjuntoReferencias.Contains);
        var uniao = conjuntoReconhecidas.Count + conjuntoReferencias.Count - intersecaoJaccard;
        // Set-based Jaccard ignores repeats: in the same example both sets are {vem, senhor}, so
        // Jaccard = 1.
        var jaccard = uniao == 0 ? 0d : (double)intersecaoJaccard / uniao;

        var comprimentoComum = ComprimentoMaiorSubsequenciaComum(reconhecidas, referencias);
        var limite = Math.Min(reconhecidas.Count, referencias.Length);
        // The longest common subsequence is divided by the shorter length, and both lengths are
        // nonzero here: LCS 2 / min(3, 2) gives 1.0.
        var similaridadeOrdem = (double)comprimentoComum / limite;

        var uteisReferencia = ObterPalavrasUteis(referencias);
        var uteisCorrespondentes = uteisReconhecidas.Count(uteisReferencia.Contains);
        var coberturaUteis = uteisReconhecidas.Count == 0
            ? 0d
            : (double)uteisCorrespondentes / uteisReconhecidas.Count;

        // Relevant words include religious words, so shared words such as "senhor" count here even
        // though they are not useful.
        var relevantesCorrespondentes = conjuntoReconhecidas
            .Where(EhPalavraRelevante)
            .Count(conjuntoReferencias.Contains);

        // In the example, (0.8 + 1 + 1) / 3 ≈ 0.93, and "vem" is a matching useful word, so no
        // penalty applies.
        var similaridade = (f1 + jaccard + similaridadeOrdem) / 3d;
        // If the only overlap is function words or a single religious word, the score is scaled
        // down. For example, 0.6 becomes 0.27, which is at or below SimilaridadeMaximaFalaExtra.
        if (uteisCorrespondentes == 0 && relevantesCorrespondentes < 2)
        {
            similaridade *= 0.45d;
        }

        return new MedicaoComparacao(
            similaridade,
            f1,
            jaccard,
            similaridadeOrdem,
            uteisCorrespondentes,
            relevantesCorrespondentes,
            coberturaUteis,
            referenciaNormalizada);
    }

    /// <summary>
    /// Ranking order: an empty reference loses, then higher similarity wins, then more matching
    /// useful words, then fewer reference tokens. On a full tie the current one is kept, so the
    /// earlier-compared reference wins.
    /// </summary>
    private static MedicaoComparacao SelecionarMelhor(MedicaoComparacao atual, MedicaoComparacao candidata)
    {
        if (atual.ReferenciaNormalizada.Length == 0)
        {
            return candidata;
        }

        if (candidata.ReferenciaNormalizada.Length == 0)
        {
            return atual;
        }

        if (candidata.Similaridade > atual.Similaridade)
        {
            return candidata;
        }

        if (candidata.Similaridade < atual.Similaridade)
        {
            return atual;
        }

        if (candidata.QuantidadePalavrasUteisCorrespondentes > atual.QuantidadePalavrasUteisCorrespondentes)
        {
            return candidata;
        }

        if (candidata.QuantidadePalavrasUteisCorrespondentes < atual.QuantidadePalavrasUteisCorrespondentes)
        {
            return atual;
        }

        return Tokenizar(candidata.ReferenciaNormalizada).Length < Tokenizar(atual.ReferenciaNormalizada).Length
            ? candidata
            : atual;
    }

    /// <summary>
    /// Each reference token can be matched only once: left "vem vem" against right "vem" gives 1.
    /// </summary>
    private static int ContarIntersecaoMulticonjunto(
        IReadOnlyList<string> esquerda,
        IReadOnlyList<string> direita)
    {
        var contagens = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var token in direita)
        {
            contagens.TryGetValue(token, out var total);
            contagens[token] = total + 1;
        }

        var intersecao = 0;
        foreach (var token in esquerda)
        {
            if (!contagens.TryGetValue(token, out var restantes) || restantes == 0)
            {
                continue;
            }

            intersecao++;
            contagens[token] = restantes - 1;
        }

        return intersecao;
    }

    /// <summary>
    /// Classic LCS dynamic programming that keeps only two rows, taking O(n·m) time and O(m) space;
    /// an empty left list returns 0.
    /// </summary>
    private static int ComprimentoMaiorSubsequenciaComum(
        IReadOnlyList<string> esquerda,
        IReadOnlyList<string> direita)
    {
        var anterior = new int[direita.Count + 1];
        var atual = new int[direita.Count + 1];

        for (var i = 1; i <= esquerda.Count; i++)
        {
            // The reused row still holds values from two iterations earlier; clearing it keeps
            // atual[0] at zero as the base case.
            Array.Clear(atual);
            for (var j = 1; j <= direita.Count; j++)
            {
                atual[j] = string.Equals(esquerda[i - 1], direita[j - 1], StringComparison.Ordinal)
                    ? anterior[j - 1] + 1
                    : Math.Max(anterior[j], atual[j - 1]);
            }

            (anterior, atual) = (atual, anterior);
        }

        return anterior[direita.Count];
    }

    private static HashSet<string> ObterPalavrasUteis(IEnumerable<string> palavras)
    {
        return palavras
            .Where(EhPalavraUtil)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Useful words have at least 3 characters and are neither function words nor common religious
    /// words.
    /// </summary>
    private static bool EhPalavraUtil(string palavra)
    {
        return palavra.Length >= 3
            && !PalavrasFuncionais.Contains(palavra)
            && !PalavrasReligiosasComuns.Contains(palavra);
    }

    private static bool EhPalavraRelevante(string palavra)
    {
        return palavra.Length >= 3 && !PalavrasFuncionais.Contains(palavra);
    }

    private static string[] Tokenizar(string texto)
    {
        return texto.Length == 0
            ? Array.Empty<string>()
            : texto.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Lowercases the text, then applies FormD so that accented letters split into a base letter
    /// plus combining marks. The marks are dropped, and each run of other non-alphanumeric
    /// characters collapses into one space, e.g. "Glória, a Deus!" becomes "gloria a deus".
    /// </summary>
    private static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        var semAcento = texto
            .ToLowerInvariant()
            .Normalize(NormalizationForm.FormD);

        var builder = new StringBuilder(semAcento.Length);
        // Starting as true drops any leading separators; trailing ones are removed by Trim.
        var ultimoFoiEspaco = true;
        foreach (var caractere in semAcento)
        {
            var categoria = CharUnicodeInfo.GetUnicodeCategory(caractere);
            if (categoria is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(caractere))
            {
                builder.Append(caractere);
                ultimoFoiEspaco = false;
            }
            else if (!ultimoFoiEspaco)
            {
                builder.Append(' ');
                ultimoFoiEspaco = true;
            }
        }

        return builder.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    private static void ValidarProbabilidade(double probabilidadeAsr)
    {
        // NaN and infinities fail the IsFinite check.
        if (!double.IsFinite(probabilidadeAsr) || probabilidadeAsr < 0d || probabilidadeAsr > 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(probabilidadeAsr), "A probabilidade ASR deve estar entre zero e um.");
        }
    }

    /// <summary>
    /// The entries are unaccented and lowercase because they are matched against tokens that have
    /// already been normalized.
    /// </summary>
    private static readonly HashSet<string> PalavrasFuncionais = new(StringComparer.Ordinal)
    {
        "a", "ao", "aos", "as", "ate", "com", "como", "da", "das", "de", "do", "dos", "e",
        "ela", "elas", "ele", "eles", "em", "essa", "essas", "esse", "esses", "esta", "estas",
        "este", "estes", "eu", "lhe", "lhes", "me", "meu", "meus", "minha", "minhas", "na",
        "nas", "no", "nos", "nossa", "nossas", "nosso", "nossos", "o", "os", "ou", "para",
        "pela", "pelas", "pelo", "pelos", "por", "pra", "pro", "que", "se", "sem", "seu",
        "seus", "sua", "suas", "te", "teu", "teus", "tua", "tuas", "um", "uma", "umas", "uns"
    };

    private static readonly HashSet<string> PalavrasReligiosasComuns = new(StringComparer.Ordinal)
    {
        "aleluia", "amem", "amor", "deus", "gloria", "jesus", "louvor", "rei", "santa", "santo",
        "santos", "senhor"
    };

    /// <summary>
    /// Scores of one reference comparison; ReferenciaNormalizada being empty marks that no
    /// comparison was made.
    /// </summary>
    private readonly record struct MedicaoComparacao(
        double Similaridade,
        double F1,
        double Jaccard,
        double SimilaridadeOrdem,
        int QuantidadePalavrasUteisCorrespondentes,
        int QuantidadePalavrasRelevantesCorrespondentes,
        double CoberturaPalavrasUteis,
        string ReferenciaNormalizada)
    {
        public static MedicaoComparacao Vazia => new(0d, 0d, 0d, 0d, 0, 0, 0d, string.Empty);
    }
}
