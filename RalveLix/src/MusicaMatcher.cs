/*
 * Matches a fragment of recognized speech against the slides of an ordered song list and picks the
 * slide most likely being sung, given the song and slide expected next. The three public entry
 * points differ only in the search preset passed to EncontrarInterno. That method normalizes the
 * text, walks the allowed songs and slides, and has AvaliarJanelasDaPosicao score windows of one
 * or more consecutive slides. It then flags lines that repeat, keeps the best window per position,
 * and ranks the positions. CriarResultado turns the winner and the runner-up into margins and
 * confidence, using word, word-order and character similarity weighted by how distinctive each
 * word is.
 */
using System.Globalization;
using System.Text;

namespace RalveLix;

public static class MusicaMatcher
{
    /// <summary>
    /// Slides past the expected one beyond which the same-song adjustment turns negative and a
    /// stricter minimum score applies.
    /// </summary>
    private const int AvancoLocalMaximo = 12;
    private const double ScoreMinimoAvancoMedio = 0.58;
    private const double ScoreMinimoRecuperacaoDistante = 0.78;
    private const double ScoreMinimoTransicaoMusica = 0.72;

    /// <summary>
    /// Words that PesoToken weighs at 0.25 instead of by length. The lookup is ordinal and runs on
    /// normalized text, so entries must stay lowercase and without accents.
    /// </summary>
    private static readonly HashSet<string> PalavrasPoucoDistintivas = new(StringComparer.Ordinal)
    {
        "a", "ao", "aos", "as", "com", "como", "da", "das", "de", "do", "dos", "e", "em",
        "eu", "me", "meu", "minha", "na", "nas", "no", "nos", "o", "os", "ou", "para",
        "pela", "pelo", "por", "que", "se", "sem", "seu", "sua", "te", "tu", "um", "uma",
        "voce", "deus", "jesus", "senhor", "santo", "santos", "gloria"
    };
    // ------------------------------------------------------------
    // BUSCA PRINCIPAL
    // ------------------------------------------------------------
    public static ResultadoMusica Encontrar(
        string textoWhisper,
        IReadOnlyList<MusicaItem> musicas,
        int indiceMusicaEsperada,
        int indiceSlideEsperado)
    {
        // Broad preset: the expected song from the expected slide to its end, plus the first eight
        // slides of the next song.
        return EncontrarInterno(
            textoWhisper,
            musicas,
            indiceMusicaEsperada,
            indiceSlideEsperado,
            OpcoesBuscaMusica.Ampla);
    }

    public static ResultadoMusica EncontrarLocal(
        string textoReconhecido,
        IReadOnlyList<MusicaItem> musicas,
        int indiceMusicaEsperada,
        int indiceSlideEsperado)
    {
        // Tracking preset: only the expected slide and two beyond it, with the next song's first
        // two slides considered only near the end of the current song.
        return EncontrarInterno(
            textoReconhecido,
            musicas,
            indiceMusicaEsperada,
            indiceSlideEsperado,
            OpcoesBuscaMusica.RastreamentoLocal);
    }

    public static ResultadoMusica EncontrarRecuperacao(
        string textoReconhecido,
        IReadOnlyList<MusicaItem> musicas,
        int indiceMusicaEsperada,
        int indiceSlideEsperado)
    {
        // Recovery preset: every song from the expected one to the end of the list, each searched
        // in full.
        return EncontrarInterno(
            textoReconhecido,
            musicas,
            indiceMusicaEsperada,
            indiceSlideEsperado,
            OpcoesBuscaMusica.Recuperacao);
    }

    private static ResultadoMusica EncontrarInterno(
        string textoWhisper,
        IReadOnlyList<MusicaItem> musicas,
        int indiceMusicaEsperada,
        int indiceSlideEsperado,
        OpcoesBuscaMusica opcoes
    )
    {
        // Empty result returned whenever nothing can be matched; its contents come from
        // ResultadoMusica's own defaults.
        var melhorSemPistas = new ResultadoMusica();

        if (string.IsNullOrWhiteSpace(textoWhisper) || musicas == null || musicas.Count == 0)
            return melhorSemPistas;

        var ouvido = Normalizar(textoWhisper);

        // Normalized text under three characters, such as a lone interjection, is too little to
        // match on.
        if (ouvido.Length < 3)
            return melhorSemPistas;

        int quantidadeTokensOuvidos = ContarTokensSignificativos(ouvido);
        double pesoInformativoOuvido = CalcularPesoInformativo(ouvido);

        // Out-of-range hints are pulled into range rather than rejected. If the expected song has
        // slides, the slide is capped at its last one. A song with no slides keeps the value, and
        // the loop below then skips it.
        int musicaEsperada = Math.Clamp(indiceMusicaEsperada, 0, musicas.Count - 1);
        int slideEsperado = Math.Max(0, indiceSlideEsperado);

        if (musicas[musicaEsperada].Slides.Count > 0)
            slideEsperado = Math.Min(slideEsperado, musicas[musicaEsperada].Slides.Count - 1);

        var candidatos = new List<CandidatoMusica>();
        // Recovery mode is detected by identity with the static preset, so an options object built
        // with the same values would not get recovery scoring.
        bool buscaRecuperacao = ReferenceEquals(opcoes, OpcoesBuscaMusica.Recuperacao);
        // True when the expected slide is among the last SlidesFinaisParaTransicao slides. With
        // the tracking preset and a 10-slide song, that means slides 8 and 9.
        bool slideEsperadoProximoDoFim =
            musicas[musicaEsperada].Slides.Count == 0 ||
            slideEsperado >= musicas[musicaEsperada].Slides.Count - opcoes.SlidesFinaisParaTransicao;
        // Decides how far past the expected song to look. Recovery looks to the last song, the
        // other presets at most one song ahead. Tracking only goes one song ahead when the
        // expected slide is near the end.
        int ultimoIndiceMusica = opcoes.PermitirProximaMusica &&
                                 (!opcoes.ExigirFimParaProximaMusica || slideEsperadoProximoDoFim)
            ? (opcoes.PesquisarTodoSufixo
                ? musicas.Count - 1
                : Math.Min(musicas.Count - 1, musicaEsperada + 1))
            : musicaEsperada;

        for (int indiceMusica = musicaEsperada; indiceMusica <= ultimoIndiceMusica; indiceMusica++)
        {
            var musica = musicas[indiceMusica];
            if (musica.Slides.Count == 0)
                continue;

            int primeiroIndiceSlide = indiceMusica == musicaEsperada ? slideEsperado : 0;
            int ultimoIndiceSlide = CalcularUltimoSlidePesquisavel(
                musica,
                indiceMusica - musicaEsperada,
                slideEsperado,
                opcoes);

            // Extra window starting one slide before the expected slide but anchored to it and
            // only evaluated from the expected slide onward. This lets a phrase that spans the
            // previous and the current slide still credit the current one.
            if (indiceMusica == musicaEsperada && primeiroIndiceSlide > 0)
            {
                AvaliarJanelasDaPosicao(
                    ouvido,
                    musica,
                    indiceMusica,
                    primeiroIndiceSlide - 1,
                    primeiroIndiceSlide,
                    primeiroIndiceSlide,
                    musicaEsperada,
                    slideEsperado,
                    quantidadeTokensOuvidos,
                    opcoes.MaximoSlidesPorJanela,
                    buscaRecuperacao,
                    candidatos);
            }

            for (int indiceSlide = primeiroIndiceSlide; indiceSlide <= ultimoIndiceSlide; indiceSlide++)
            {
                AvaliarJanelasDaPosicao(
                    ouvido,
                    musica,
                    indiceMusica,
                    indiceSlide,
                    indiceSlide,
                    indiceSlide,
                    musicaEsperada,
                    slideEsperado,
                    quantidadeTokensOuvidos,
                    opcoes.MaximoSlidesPorJanela,
                    buscaRecuperacao,
                    candidatos);
            }
        }

        // Only happens when every window was rejected by CandidatoPermitido or was too short after
        // normalization.
        if (candidatos.Count == 0)
            return melhorSemPistas;

        MarcarRepeticoes(candidatos);

        // Each position keeps only its best window, so the ranking has at most one entry per song
        // and slide. Ties fall back to lexical score, then to the earlier position, then to the
        // shorter window.
        var ranking = candidatos
            .GroupBy(c => (c.IndiceMusica, c.IndiceSlide))
            .Select(SelecionarMelhorJanela)
            .OrderByDescending(c => c.ScoreOrdenacao)
            .ThenByDescending(c => c.ScoreLexical)
            .ThenBy(c => c.IndiceMusica)
            .ThenBy(c => c.IndiceSlide)
            .ThenBy(c => c.QuantidadeSlides)
            .ToList();

        var melhor = ranking[0];
        bool usarScoreLinhaAlvo = false;
        // In recovery, a line that occurs at several positions is ambiguous. The earliest
        // occurrence whose line-only score is within 0.005 of the best such score wins, and scores
        // are then reported from that line-only measure.
        if (buscaRecuperacao && melhor.EhRepeticao)
        {
            double melhorScoreLinhaAlvo = ranking
                .Where(c => string.Equals(c.TextoAlvoNormalizado, melhor.TextoAlvoNormalizado, StringComparison.Ordinal))
                .Max(c => c.ScoreLexicalLinhaAlvo);

            var repeticaoMaisAntiga = ranking
                .Where(c => c.EhRepeticao &&
                            string.Equals(c.TextoAlvoNormalizado, melhor.TextoAlvoNormalizado, StringComparison.Ordinal) &&
                            Math.Abs(c.ScoreLexicalLinhaAlvo - melhorScoreLinhaAlvo) <= 0.005)
                .OrderBy(c => c.IndiceMusica)
                .ThenBy(c => c.IndiceSlide)
                .FirstOrDefault();

            if (repeticaoMaisAntiga != null)
            {
                melhor = repeticaoMaisAntiga;
                usarScoreLinhaAlvo = true;
            }
        }

        // Runner-up is the highest-ranked entry at any other position. When the repetition rule
        // swapped the winner, this can be the entry that was originally first.
        var segundo = ranking
            .FirstOrDefault(c => c.IndiceMusica != melhor.IndiceMusica || c.IndiceSlide != melhor.IndiceSlide);

        return CriarResultado(melhor, segundo, quantidadeTokensOuvidos, pesoInformativoOuvido, usarScoreLinhaAlvo);
    }

    private static void AvaliarJanelasDaPosicao(
        string ouvido,
        MusicaItem musica,
        int indiceMusica,
        int indiceInicioJanela,
        int indiceSlideAncorado,
        int primeiroFimAvaliado,
        int musicaEsperada,
        int slideEsperado,
        int quantidadeTokensOuvidos,
        int maximoSlidesPorJanela,
        bool buscaRecuperacao,
        ICollection<CandidatoMusica> candidatos)
    {
        var textoJanela = new StringBuilder();
        // Target line is only the anchored slide, so its coverage score is computed once and
        // shared by every window length tried below.
        string textoAlvo = Normalizar(musica.Slides[indiceSlideAncorado] ?? string.Empty);
        double scoreLinhaAlvo = CalcularScoreCoberturaLinhaAlvo(ouvido, textoAlvo);
        // Window end is capped by the song's length, so near the last slide fewer window sizes are
        // tried.
        int indiceFimJanela = Math.Min(
            musica.Slides.Count - 1,
            indiceInicioJanela + maximoSlidesPorJanela - 1);

        for (int indiceFim = indiceInicioJanela; indiceFim <= indiceFimJanela; indiceFim++)
        {
            // Null or blank slides add no text but still count toward the window's slide range.
            string textoSlide = musica.Slides[indiceFim]?.Trim() ?? "";
            if (textoSlide.Length > 0)
            {
                if (textoJanela.Length > 0)
                    textoJanela.Append(' ');

                textoJanela.Append(textoSlide);
            }

            // Windows ending before the anchor are only accumulated, never scored, so every
            // candidate contains the anchored slide.
            if (indiceFim < primeiroFimAvaliado)
                continue;

            string candidato = Normalizar(textoJanela.ToString());
            if (candidato.Length < 3)
                continue;

            double scoreLexical = CalcularScoreLexical(ouvido, candidato);
            double scoreOrdem = SimilaridadeOrdemPalavras(ouvido, candidato);
            // Distance inside the expected song is relative to the expected slide. In later songs
            // it is the absolute slide index, since those are searched from their start.
            int distanciaSlide = indiceMusica == musicaEsperada
                ? indiceSlideAncorado - slideEsperado
                : indiceSlideAncorado;
            int distanciaMusica = indiceMusica - musicaEsperada;

            if (!CandidatoPermitido(
                    distanciaMusica,
                    distanciaSlide,
                    quantidadeTokensOuvidos,
                    scoreLexical,
                    scoreLinhaAlvo,
                    buscaRecuperacao))
            {
                continue;
            }

            double ajuste = CalcularAjusteSequencial(distanciaMusica, distanciaSlide);
            // In recovery, later songs get a further 0.04 penalty on top of the sequential
            // adjustment, so equal text prefers the current song.
            if (buscaRecuperacao && distanciaMusica > 0)
                ajuste -= 0.04;

            // Ranking score is lexical similarity plus the position adjustment. For example,
            // lexical 0.60 two slides ahead in the same song gives 0.60 + 0.07 = 0.67.
            double scoreOrdenacao = scoreLexical + ajuste;

            candidatos.Add(new CandidatoMusica
            {
                Musica = musica,
                IndiceMusica = indiceMusica,
                IndiceSlide = indiceSlideAncorado,
                IndiceInicioJanela = indiceInicioJanela,
                IndiceSlideFim = indiceFim,
                QuantidadeSlides = indiceFim - indiceInicioJanela + 1,
                Texto = textoJanela.ToString(),
                TextoNormalizado = candidato,
                TextoAlvoNormalizado = textoAlvo,
                ScoreLexicalLinhaAlvo = scoreLinhaAlvo,
                ScoreLexical = scoreLexical,
                AjusteSequencial = ajuste,
                ScoreOrdenacao = scoreOrdenacao,
                PesoInformativoCorrespondente = CalcularPesoInformativoCorrespondente(ouvido, candidato),
                SimilaridadeOrdem = scoreOrdem,
                Confianca = Math.Clamp(scoreOrdenacao, 0, 1)
            });
        }
    }

    private static bool CandidatoPermitido(
        int distanciaMusica,
        int distanciaSlide,
        int quantidadeTokensOuvidos,
        double scoreLexical,
        double scoreLexicalLinhaAlvo,
        bool buscaRecuperacao)
    {
        // A single meaningful heard word is accepted only at the exact expected position.
        if (quantidadeTokensOuvidos < 2)
            return distanciaMusica == 0 && distanciaSlide == 0;

        // With exactly two heard tokens, another song is always rejected. In the same song, more
        // than two slides ahead is allowed only up to twelve slides away and only with a lexical
        // score of at least 0.995.
        if (quantidadeTokensOuvidos < 3 &&
            distanciaMusica != 0 ||
            (quantidadeTokensOuvidos < 3 && distanciaSlide > 2) &&
            !(distanciaMusica == 0 &&
              quantidadeTokensOuvidos == 2 &&
              distanciaSlide <= AvancoLocalMaximo &&
              scoreLexical >= 0.995))
        {
            return false;
        }

        if (distanciaMusica == 0)
        {
            // Recovery can use the anchored line's coverage score, which lets a short utterance
            // match one line of a longer window.
            double scoreAvanco = buscaRecuperacao
                ? Math.Max(scoreLexical, scoreLexicalLinhaAlvo)
                : scoreLexical;

            if (distanciaSlide > AvancoLocalMaximo)
                return scoreAvanco >= ScoreMinimoRecuperacaoDistante;

            // Up to two slides ahead needs no minimum. Between three and twelve needs 0.58, and
            // beyond twelve needs 0.78.
            return distanciaSlide <= 2 || scoreAvanco >= ScoreMinimoAvancoMedio;
        }

        // Outside recovery only the next song can be reached, and it needs 0.72 lexical
        // similarity.
        if (distanciaMusica == 1 && !buscaRecuperacao)
            return scoreLexical >= ScoreMinimoTransicaoMusica;

        // Recovery accepts any later song at 0.78, the larger of the two thresholds. Everything
        // else is rejected, including later songs outside recovery.
        return buscaRecuperacao &&
               distanciaMusica >= 1 &&
               Math.Max(scoreLexical, scoreLexicalLinhaAlvo) >= Math.Max(
                   ScoreMinimoTransicaoMusica,
                   ScoreMinimoRecuperacaoDistante);
    }

    private static int CalcularUltimoSlidePesquisavel(
        MusicaItem musica,
        int distanciaMusica,
        int slideEsperado,
        OpcoesBuscaMusica opcoes)
    {
        int ultimoSlideDaMusica = musica.Slides.Count - 1;

        // The fallback -1 makes the slide loop empty, so songs two or more ahead are skipped
        // unless the whole suffix is searched.
        return distanciaMusica switch
        {
            0 => opcoes.MaximoAvancoLocal.HasValue
                ? Math.Min(ultimoSlideDaMusica, slideEsperado + opcoes.MaximoAvancoLocal.Value)
                : ultimoSlideDaMusica,
            _ when opcoes.PesquisarTodoSufixo => ultimoSlideDaMusica,
            1 => Math.Min(ultimoSlideDaMusica, opcoes.SlidesIniciaisProximaMusica - 1),
            _ => -1
        };
    }

    private static double CalcularAjusteSequencial(int distanciaMusica, int distanciaSlide)
    {
        if (distanciaMusica == 0)
        {
            // Same-song bonus decays with distance: 0.12 on the expected slide, 0.045 three or
            // four ahead, and zero for nine to twelve ahead. It is -0.06 beyond twelve, below the
            // next song's first-slide bonus of 0.025.
            return distanciaSlide switch
            {
                0 => 0.12,
                1 => 0.09,
                2 => 0.07,
                <= 4 => 0.045,
                <= 8 => 0.02,
                <= AvancoLocalMaximo => 0,
                _ => -0.06
            };
        }

        if (distanciaMusica == 1)
            return distanciaSlide == 0 ? 0.025 : distanciaSlide <= 2 ? 0.01 : -0.02;

        // Songs two or more ahead, reachable only in recovery, get a flat -0.05.
        return -0.05;
    }

    private static void MarcarRepeticoes(IReadOnlyCollection<CandidatoMusica> candidatos)
    {
        // A target line counts as repeated when its normalized text is anchored at more than one
        // distinct position among the surviving candidates. Lines under three characters are
        // ignored.
        var textosRepetidos = candidatos
            .Where(c => c.TextoAlvoNormalizado.Length >= 3)
            .GroupBy(c => c.TextoAlvoNormalizado, StringComparer.Ordinal)
            .Where(g => g.Select(c => (c.IndiceMusica, c.IndiceSlide)).Distinct().Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var candidato in candidatos)
            candidato.EhRepeticao = textosRepetidos.Contains(candidato.TextoAlvoNormalizado);
    }

    /// <summary>
    /// Picks one window per position: highest ranking score, then lexical score, then fewer slides.
    /// </summary>
    private static CandidatoMusica SelecionarMelhorJanela(IGrouping<(int MusicaIndex, int SlideIndex), CandidatoMusica> grupo)
    {
        return grupo
            .OrderByDescending(c => c.ScoreOrdenacao)
            .ThenByDescending(c => c.ScoreLexical)
            .ThenBy(c => c.QuantidadeSlides)
            .First();
    }

    // ------------------------------------------------------------
    // RESULTADO
    // ------------------------------------------------------------
    private static ResultadoMusica CriarResultado(
        CandidatoMusica melhor,
        CandidatoMusica? segundo,
        int quantidadeTokensOuvidos,
        double pesoInformativoOuvido,
        bool usarScoreLinhaAlvo)
    {
        // Under the repetition rule both scores shown come from the line-only measure. The
        // runner-up's line score is used only when it shares the same line text, otherwise its
        // ordinary lexical score.
        double scoreExibicao = usarScoreLinhaAlvo
            ? melhor.ScoreLexicalLinhaAlvo
            : melhor.ScoreLexical;
        double scoreSegundoExibicao = usarScoreLinhaAlvo && segundo != null &&
            string.Equals(
                segundo.TextoAlvoNormalizado,
                melhor.TextoAlvoNormalizado,
                StringComparison.Ordinal)
            ? segundo.ScoreLexicalLinhaAlvo
            : segundo?.ScoreLexical ?? 0;

        // Without a runner-up the margin is the winner's own score. Margem is floored at zero
        // because the repetition swap can leave the winner ranked below the runner-up.
        // MargemLexical is not floored.
        double margemOrdenacao = segundo == null
            ? melhor.ScoreOrdenacao
            : melhor.ScoreOrdenacao - segundo.ScoreOrdenacao;
        double margemExibicao = segundo == null
            ? scoreExibicao
            : scoreExibicao - scoreSegundoExibicao;

        return new ResultadoMusica
        {
            Musica = melhor.Musica,
            IndiceMusica = melhor.IndiceMusica,
            IndiceSlide = melhor.IndiceSlide,
            IndiceInicioJanela = melhor.IndiceInicioJanela,
            IndiceSlideFim = melhor.IndiceSlideFim,
            QuantidadeSlides = melhor.QuantidadeSlides,
            Texto = melhor.Texto,
            Confianca = usarScoreLinhaAlvo ? Math.Clamp(scoreExibicao, 0, 1) : melhor.Confianca,
            ScoreLexical = scoreExibicao,
            AjusteSequencial = melhor.AjusteSequencial,
            ScoreOrdenacao = melhor.ScoreOrdenacao,
            QuantidadeTokensOuvidos = quantidadeTokensOuvidos,
            PesoInformativoOuvido = pesoInformativoOuvido,
            PesoInformativoCorrespondente = melhor.PesoInformativoCorrespondente,
            SimilaridadeOrdem = melhor.SimilaridadeOrdem,
            MelhorCandidato = melhor,
            SegundoMelhor = segundo,
            Margem = Math.Max(0, margemOrdenacao),
            MargemLexical = margemExibicao
        };
    }

    // ------------------------------------------------------------
    // SCORE
    // ------------------------------------------------------------
    private static double CalcularScoreLexical(string ouvido, string candidato)
    {
        // Weighted blend 0.55 word overlap, 0.30 word order, 0.15 character edits. Scores 0.8, 0.6
        // and 0.5 give 0.44 + 0.18 + 0.075 = 0.695.
        double scorePalavras = SimilaridadePalavras(ouvido, candidato);
        double scoreOrdem = SimilaridadeOrdemPalavras(ouvido, candidato);
        double scoreLetras = SimilaridadeLevenshtein(ouvido, candidato);

        return Math.Clamp(
            scorePalavras * 0.55 +
            scoreOrdem * 0.30 +
            scoreLetras * 0.15,
            0,
            1);
    }

    /// <summary>
    /// Measures how much of one slide line appears in the heard text, ignoring extra heard words.
    /// It blends 0.6 weighted coverage of the line's distinct words with 0.4 weighted longest
    /// common subsequence over the line's total word weight.
    /// </summary>
    private static double CalcularScoreCoberturaLinhaAlvo(string ouvido, string linhaAlvo)
    {
        var tokensOuvidos = TokensComparaveis(ouvido).ToArray();
        var tokensLinha = TokensComparaveis(linhaAlvo).ToArray();

        if (tokensOuvidos.Length == 0 || tokensLinha.Length == 0)
            return 0;

        var ouvidoSet = tokensOuvidos.ToHashSet(StringComparer.Ordinal);
        var linhaSet = tokensLinha.ToHashSet(StringComparer.Ordinal);

        double pesoLinha = linhaSet.Sum(PesoToken);
        double pesoCoberto = linhaSet.Where(ouvidoSet.Contains).Sum(PesoToken);
        double cobertura = pesoLinha > 0 ? pesoCoberto / pesoLinha : 0;

        var dp = new double[tokensOuvidos.Length + 1, tokensLinha.Length + 1];
        for (int i = 1; i <= tokensOuvidos.Length; i++)
        {
            for (int j = 1; j <= tokensLinha.Length; j++)
            {
                if (tokensOuvidos[i - 1] == tokensLinha[j - 1])
                    dp[i, j] = dp[i - 1, j - 1] + PesoToken(tokensLinha[j - 1]);
                else
                    dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
            }
        }

        double pesoTotalLinha = tokensLinha.Sum(PesoToken);
        double ordem = pesoTotalLinha > 0 ? dp[tokensOuvidos.Length, tokensLinha.Length] / pesoTotalLinha : 0;

        return Math.Clamp(cobertura * 0.6 + ordem * 0.4, 0, 1);
    }

    /// <summary>
    /// Counts distinct tokens longer than one character. Common words still count, although they
    /// weigh little elsewhere.
    /// </summary>
    private static int ContarTokensSignificativos(string textoNormalizado)
    {
        return textoNormalizado
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 1)
            .Distinct(StringComparer.Ordinal)
            .Count();
    }

    /// <summary>
    /// Sum of weights of distinct comparable heard words. "meu coracao meu" gives 0.25 + 1 = 1.25.
    /// </summary>
    private static double CalcularPesoInformativo(string textoNormalizado)
    {
        return TokensComparaveis(textoNormalizado)
            .Distinct(StringComparer.Ordinal)
            .Sum(PesoToken);
    }

    /// <summary>
    /// Weight of distinct heard words that also occur anywhere in the candidate window, regardless
    /// of order.
    /// </summary>
    private static double CalcularPesoInformativoCorrespondente(string ouvido, string candidato)
    {
        var tokensCandidato = TokensComparaveis(candidato).ToHashSet(StringComparer.Ordinal);

        return TokensComparaveis(ouvido)
            .Distinct(StringComparer.Ordinal)
            .Where(tokensCandidato.Contains)
            .Sum(PesoToken);
    }

    // ------------------------------------------------------------
    // NORMALIZAÇÃO
    // ------------------------------------------------------------
    public static string Normalizar(string texto)
    {
        // Lowercases, decomposes accented letters and drops the combining marks. Every other
        // non-letter, non-digit becomes a space, and runs of spaces collapse. "Coração, Senhor!"
        // becomes "coracao senhor".
        if (string.IsNullOrWhiteSpace(texto))
            return "";

        string semAcentos = texto
            .ToLowerInvariant()
            .Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder();

        foreach (char c in semAcentos)
        {
            var categoria = CharUnicodeInfo.GetUnicodeCategory(c);

            if (categoria == UnicodeCategory.NonSpacingMark)
                continue;

            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }

        return string.Join(" ", sb.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // ------------------------------------------------------------
    // SIMILARIDADE
    // ------------------------------------------------------------
    private static double SimilaridadePalavras(string a, string b)
    {
        // Sets, so repeated words count once. The result is the weighted F1 of the shared words.
        var palavrasA = TokensComparaveis(a).ToHashSet(StringComparer.Ordinal);
        var palavrasB = TokensComparaveis(b).ToHashSet(StringComparer.Ordinal);

        if (palavrasA.Count == 0 || palavrasB.Count == 0)
            return 0;

        double pesoA = palavrasA.Sum(PesoToken);
        double pesoB = palavrasB.Sum(PesoToken);
        double pesoComum = palavrasA.Intersect(palavrasB).Sum(PesoToken);

        return CalcularF1(pesoComum, pesoA, pesoB);
    }

    private static double SimilaridadeOrdemPalavras(string a, string b)
    {
        var ouvido = TokensComparaveis(a).ToArray();
        var candidato = TokensComparaveis(b).ToArray();

        if (ouvido.Length == 0 || candidato.Length == 0)
            return 0;

        // Weighted longest common subsequence: matches add the word's weight, otherwise the best
        // of skipping one word on either side carries forward. The F1 uses full weights including
        // repeats.
        var dp = new double[ouvido.Length + 1, candidato.Length + 1];

        for (int i = 1; i <= ouvido.Length; i++)
        {
            for (int j = 1; j <= candidato.Length; j++)
            {
                if (ouvido[i - 1] == candidato[j - 1])
                    dp[i, j] = dp[i - 1, j - 1] + PesoToken(ouvido[i - 1]);
                else
                    dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
            }
        }

        double pesoOuvido = ouvido.Sum(PesoToken);
        double pesoCandidato = candidato.Sum(PesoToken);
        return CalcularF1(dp[ouvido.Length, candidato.Length], pesoOuvido, pesoCandidato);
    }

    private static IEnumerable<string> TokensComparaveis(string texto)
    {
        // Drops single-character tokens, which are the only ones PesoToken weighs as zero.
        return texto
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => PesoToken(token) > 0);
    }

    /// <summary>
    /// Longer words are more distinctive. "la" weighs 0.45, "mar" 0.7, "coracao" 1, and any listed
    /// common word 0.25 regardless of length.
    /// </summary>
    private static double PesoToken(string token)
    {
        if (token.Length <= 1)
            return 0;

        if (PalavrasPoucoDistintivas.Contains(token))
            return 0.25;

        return token.Length switch
        {
            2 => 0.45,
            3 => 0.7,
            _ => 1,
        };
    }

    /// <summary>
    /// Harmonic mean of recall over the heard weight and precision over the candidate weight.
    /// Common 1.7, A 2.0 and B 3.4 give 0.85 and 0.5, so F1 is about 0.63.
    /// </summary>
    private static double CalcularF1(double pesoComum, double pesoA, double pesoB)
    {
        if (pesoComum <= 0 || pesoA <= 0 || pesoB <= 0)
            return 0;

        double recall = pesoComum / pesoA;
        double precision = pesoComum / pesoB;
        return 2 * recall * precision / (recall + precision);
    }

    /// <summary>
    /// One minus edit distance over the longer length. "casa" against "cama" is distance 1 of 4,
    /// giving 0.75.
    /// </summary>
    private static double SimilaridadeLevenshtein(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 1;

        int distancia = DistanciaLevenshtein(a, b);
        int max = Math.Max(a.Length, b.Length);

        if (max == 0)
            return 1;

        return 1 - ((double)distancia / max);
    }

    private static int DistanciaLevenshtein(string a, string b)
    {
        // Swapping so the shorter string indexes the rows keeps memory at two rows of the shorter
        // length.
        if (a.Length > b.Length)
            (a, b) = (b, a);

        int[] anterior = new int[a.Length + 1];
        int[] atual = new int[a.Length + 1];

        for (int i = 0; i <= a.Length; i++)
            anterior[i] = i;

        for (int j = 1; j <= b.Length; j++)
        {
            atual[0] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                int custo = a[i - 1] == b[j - 1] ? 0 : 1;

                atual[i] = Math.Min(
                    Math.Min(atual[i - 1] + 1, anterior[i] + 1),
                    anterior[i - 1] + custo);
            }

            (anterior, atual) = (atual, anterior);
        }

        return anterior[a.Length];
    }
}

/// <summary>
/// Search presets for the matcher. The three static instances are compared by reference, so
/// Recuperacao must stay a single shared instance.
/// </summary>
internal sealed class OpcoesBuscaMusica
{
    public static OpcoesBuscaMusica Ampla { get; } = new()
    {
        MaximoAvancoLocal = null,
        MaximoSlidesPorJanela = 3,
        PermitirProximaMusica = true,
        ExigirFimParaProximaMusica = false,
        SlidesFinaisParaTransicao = 1,
        SlidesIniciaisProximaMusica = 8
    };

    public static OpcoesBuscaMusica RastreamentoLocal { get; } = new()
    {
        MaximoAvancoLocal = 2,
        MaximoSlidesPorJanela = 2,
        PermitirProximaMusica = true,
        ExigirFimParaProximaMusica = true,
        SlidesFinaisParaTransicao = 2,
        SlidesIniciaisProximaMusica = 2
    };

    public static OpcoesBuscaMusica Recuperacao { get; } = new()
    {
        MaximoAvancoLocal = null,
        MaximoSlidesPorJanela = 2,
        PermitirProximaMusica = true,
        ExigirFimParaProximaMusica = false,
        PesquisarTodoSufixo = true,
        SlidesFinaisParaTransicao = 2,
        SlidesIniciaisProximaMusica = 6
    };

    /// <summary>
    /// Slides past the expected one searched in the expected song; null means to the song's end.
    /// </summary>
    public int? MaximoAvancoLocal { get; init; }
    /// <summary>
    /// Largest number of consecutive slides joined into one scored window.
    /// </summary>
    public int MaximoSlidesPorJanela { get; init; } = 2;
    public bool PermitirProximaMusica { get; init; }
    /// <summary>
    /// When set, the next song is searched only if the expected slide is within
    /// SlidesFinaisParaTransicao of the end.
    /// </summary>
    public bool ExigirFimParaProximaMusica { get; init; }
    /// <summary>
    /// Searches every later song in full, overriding the next-song slide limit and the one-song
    /// reach.
    /// </summary>
    public bool PesquisarTodoSufixo { get; init; }
    public int SlidesFinaisParaTransicao { get; init; } = 2;
    /// <summary>
    /// How many opening slides of the next song are searched when the whole suffix is not.
    /// </summary>
    public int SlidesIniciaisProximaMusica { get; init; } = 2;
}
