/*
 * Consolidates rolling transcriptions of a music stream so that a token is emitted only after an
 * earlier hypothesis in the same segment confirms it. Each call to Adicionar validates the
 * hypothesis, reduces its language to "pt" or "en" and tokenizes it. Under the lock, it checks for
 * a discontinuity, stores the hypothesis in a window of at most three, and aligns it in order
 * against the earlier hypotheses with a longest common subsequence. Resetar and any detected
 * discontinuity clear the window and start a new segment, and the next result carries no text. The
 * generic types at the end pair a classification request with either its result or the exception
 * it raised.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using System.Linq;

using System.Text;

using System.Text.RegularExpressions;



namespace RalveLix;



/// <summary>

/// Consolida transcrições rolling de transmissão. Uma hipótese só emite tokens

/// cuja ordem apareceu em pelo menos uma das duas hipóteses anteriores do

/// mesmo fluxo.

/// </summary>

public sealed partial class EstabilizadorLexicalHipotesesMusica

{

    /// <summary>
    /// The window holds the current hypothesis plus at most two earlier ones, so at most three
    /// sources can back any token.
    /// </summary>
    private const int QuantidadeMaximaHipoteses = 3;

    /// <summary>
    /// Each token's own occurrence counts as one source, so acceptance needs a match in at least
    /// one earlier hypothesis.
    /// </summary>
    private const int ConfirmacoesNecessarias = 2;



    private readonly OpcoesEstabilizadorLexicalHipotesesMusica opcoes;

    private readonly object sincronizacao = new();

    /// <summary>
    /// Ordered oldest to newest, so historico[^1] is the last hypothesis added and the current one
    /// is always the last entry while Estabilizar runs.
    /// </summary>
    private readonly List<HipotesePreparada> historico = new(QuantidadeMaximaHipoteses);

    /// <summary>
    /// Starts at 1 and only grows, once per discontinuity or Resetar, and is stamped on every
    /// result.
    /// </summary>
    private long segmentoId = 1;

    /// <summary>
    /// Set by Resetar and consumed by the next Adicionar. LimparHistorico also clears it, so
    /// Resetar must assign it after clearing.
    /// </summary>
    private string? detalheReinicioPendente;



    /// <summary>
    /// A token is a run of letters or decimal digits, optionally joined by straight or curly
    /// apostrophes. "don't" is one token, while a hyphen splits "rock-and-roll" into three.
    /// </summary>
    [GeneratedRegex(

        @"[\p{L}\p{Nd}]+(?:['’][\p{L}\p{Nd}]+)*",

        RegexOptions.CultureInvariant)]

    private static partial Regex TokenRegex();



    public EstabilizadorLexicalHipotesesMusica(

        OpcoesEstabilizadorLexicalHipotesesMusica? opcoes = null)

    {

        // Null options fall back to defaults, and both kinds of options are checked by
        // ValidarOpcoes.
        this.opcoes = opcoes ?? new();

        ValidarOpcoes(this.opcoes);

    }



    /// <summary>

    /// Identificador do segmento de confiança atual. Ele aumenta após qualquer

    /// reinício manual ou descontinuidade.

    /// </summary>

    public long SegmentoId

    {

        // Read under the same lock as Adicionar and Resetar, so a caller never sees a value from
        // the middle of an update.
        get

        {

            lock (sincronizacao)

            {

                return segmentoId;

            }

        }

    }



    /// <summary>
    /// Between 0 and 3, and 0 right after Resetar.
    /// </summary>
    public int HipotesesRetidas

    {

        get

        {

            lock (sincronizacao)

            {

                return historico.Count;

            }

        }

    }



    /// <summary>

    /// Adiciona a hipótese mais recente, retendo no máximo três, e estabiliza

    /// a hipótese atual usando apenas as duas hipóteses imediatamente anteriores.

    /// </summary>

    public ResultadoEstabilizacaoLexicalMusica Adicionar(

        HipoteseRollingLexicalMusica hipotese)

    {

        ArgumentNullException.ThrowIfNull(hipotese);

        // Validation throws before the lock is taken, so a rejected hypothesis leaves the history
        // and segment untouched.
        ValidarHipotese(hipotese);



        // Reducing "PT-BR" or "pt" to "pt" lets the ordinal comparison in DetectarDescontinuidade
        // treat them as the same language.
        string idioma = NormalizarIdioma(hipotese.Idioma);

        // The stored copy keeps trimmed text and the reduced language code. Tokens come from the
        // untrimmed text, which gives the same result because the regex skips whitespace.
        HipotesePreparada atual = new(

            hipotese with

            {

                Texto = hipotese.Texto?.Trim() ?? string.Empty,

                Idioma = idioma

            },

            Tokenizar(hipotese.Texto, idioma));



        lock (sincronizacao)

        {

            // Must run before the add, since it compares against the hypothesis that was last
            // before this one.
            string? descontinuidade = DetectarDescontinuidade(atual);

            if (descontinuidade is not null)

            {

                // The current hypothesis becomes the first entry of the new segment, so the next
                // hypothesis can be confirmed against it.
                LimparHistorico();

                segmentoId++;

                historico.Add(atual);

                return CriarResultadoSemTexto(

                    atual,

                    MotivoEstabilizacaoLexicalMusica.DescontinuidadeDetectada,

                    descontinuidade);

            }



            historico.Add(atual);

            // The history is trimmed from the front after the add, which keeps the newest three.
            if (historico.Count > QuantidadeMaximaHipoteses)

            {

                historico.RemoveAt(0);

            }



            // Only the first hypothesis after Resetar reaches this branch; later calls find the
            // field null.
            if (detalheReinicioPendente is not null)

            {

                string detalhe = detalheReinicioPendente;

                detalheReinicioPendente = null;

                return CriarResultadoSemTexto(

                    atual,

                    MotivoEstabilizacaoLexicalMusica.ReiniciadoManualmente,

                    detalhe);

            }



            // A hypothesis with no tokens stays in the history, and no earlier text is repeated in
            // its place.
            if (atual.Tokens.Length == 0)

            {

                return CriarResultadoSemTexto(

                    atual,

                    MotivoEstabilizacaoLexicalMusica.HipoteseAtualVazia,

                    "A hipotese atual nao contem tokens; nenhum texto anterior foi repetido.");

            }



            // With the minimum at 2, the second hypothesis of a segment can already emit; with 3,
            // only the third and later can.
            if (historico.Count < opcoes.QuantidadeMinimaHipotesesParaEmitir)

            {

                return CriarResultadoSemTexto(

                    atual,

                    MotivoEstabilizacaoLexicalMusica.AguardandoAquecimento,

                    $"Aguardando {opcoes.QuantidadeMinimaHipotesesParaEmitir} " +

                    "hipoteses do mesmo fluxo.");

            }



            return Estabilizar(atual);

        }

    }



    /// <summary>

    /// Limpa o histórico. O próximo resultado tem motivo

    /// <see cref="MotivoEstabilizacaoLexicalMusica.ReiniciadoManualmente"/> e

    /// não expõe texto.

    /// </summary>

    public void Resetar(string? motivo = null)

    {

        lock (sincronizacao)

        {

            LimparHistorico();

            segmentoId++;

            detalheReinicioPendente = string.IsNullOrWhiteSpace(motivo)

                ? "O estabilizador foi reiniciado manualmente."

                : motivo.Trim();

        }

    }



    private ResultadoEstabilizacaoLexicalMusica Estabilizar(HipotesePreparada atual)

    {

        // Each list starts with the current token's own source, so a count of 1 means the token is
        // unconfirmed.
        var fontesPorToken = new List<FonteEvidenciaTokenLexicalMusica>[

            atual.Tokens.Length];



        for (int i = 0; i < atual.Tokens.Length; i++)

        {

            fontesPorToken[i] = new(QuantidadeMaximaHipoteses)

            {

                CriarFonte(atual, i)

            };

        }



        // Take(Count - 1) skips the current hypothesis. Each earlier hypothesis adds at most one
        // source per current token, because the alignment pairs every index once.
        foreach (var anterior in historico.Take(historico.Count - 1))

        {

            foreach (var (indiceAtual, indiceAnterior) in

                     MapearSubsequenciaComum(atual.Tokens, anterior.Tokens))

            {

                fontesPorToken[indiceAtual].Add(

                    CriarFonte(anterior, indiceAnterior));

            }

        }



        EvidenciaTokenLexicalMusica[] evidencias = atual.Tokens

            .Select((token, indice) =>

            {

                // Ids strictly increase within a segment, so sorting by id puts the sources in
                // arrival order.
                var fontes = fontesPorToken[indice]

                    .OrderBy(fonte => fonte.HipoteseId)

                    .ToArray();



                // Example: previous "eu sei", current "eu nao sei". "eu" and "sei" have two
                // sources and are accepted, "nao" has one and is rejected, and the emitted text is
                // "eu sei".
                return new EvidenciaTokenLexicalMusica(

                    token.Texto,

                    token.Normalizado,

                    indice,

                    fontes.Length,

                    fontes.Length >= ConfirmacoesNecessarias,

                    fontes);

            })

            .ToArray();



        TokenLexicalEstabilizadoMusica[] aceitos = evidencias

            .Where(evidencia => evidencia.Aceito)

            .Select(evidencia => new TokenLexicalEstabilizadoMusica(

                evidencia.Texto,

                evidencia.Normalizado,

                evidencia.IndiceNaHipoteseAtual,

                evidencia.Confirmacoes,

                evidencia.Fontes.Select(fonte => fonte.HipoteseId).ToArray()))

            .ToArray();



        // True only when two earlier hypotheses were available to confirm the current one.
        bool atingiuConsensoCompleto = historico.Count == QuantidadeMaximaHipoteses;

        MotivoEstabilizacaoLexicalMusica motivo;

        string detalhe;

        if (aceitos.Length == 0)

        {

            motivo = MotivoEstabilizacaoLexicalMusica.SemConsensoSuficiente;

            detalhe =

                "Nenhum token da hipotese atual apareceu em ordem em pelo " +

                "menos uma das duas hipoteses anteriores.";

        }

        else if (atingiuConsensoCompleto)

        {

            motivo = MotivoEstabilizacaoLexicalMusica.ConsensoDoisDeTres;

            detalhe =

                $"{aceitos.Length} token(s) confirmado(s) em pelo " +

                "menos duas das tres hipoteses rolling.";

        }

        else

        {

            motivo = MotivoEstabilizacaoLexicalMusica.ConsensoDuranteAquecimento;

            detalhe =

                $"{aceitos.Length} token(s) confirmado(s) nas duas " +

                "primeiras hipoteses do segmento.";

        }



        // The text joins the original token spellings, not the normalized ones, with single
        // spaces, so punctuation between tokens is not kept.
        return new ResultadoEstabilizacaoLexicalMusica(

            segmentoId,

            atual.Origem.Id,

            atual.Origem.RecebidaEm,

            atual.Origem.InicioAudio,

            atual.Origem.FimAudio,

            atual.Origem.Idioma,

            string.Join(' ', aceitos.Select(token => token.Texto)),

            aceitos,

            evidencias,

            motivo,

            detalhe,

            historico.Count,

            atingiuConsensoCompleto);

    }



    /// <summary>
    /// Used for every outcome that emits nothing. Each token lists only its own source, with one
    /// confirmation and not accepted, so callers still see what was heard.
    /// </summary>
    private ResultadoEstabilizacaoLexicalMusica CriarResultadoSemTexto(

        HipotesePreparada atual,

        MotivoEstabilizacaoLexicalMusica motivo,

        string detalhe)

    {

        EvidenciaTokenLexicalMusica[] evidencias = atual.Tokens

            .Select((token, indice) => new EvidenciaTokenLexicalMusica(

                token.Texto,

                token.Normalizado,

                indice,

                1,

                false,

                [CriarFonte(atual, indice)]))

            .ToArray();



        return new ResultadoEstabilizacaoLexicalMusica(

            segmentoId,

            atual.Origem.Id,

            atual.Origem.RecebidaEm,

            atual.Origem.InicioAudio,

            atual.Origem.FimAudio,

            atual.Origem.Idioma,

            string.Empty,

            Array.Empty<TokenLexicalEstabilizadoMusica>(),

            evidencias,

            motivo,

            detalhe,

            historico.Count,

            historico.Count == QuantidadeMaximaHipoteses);

    }



    /// <summary>
    /// The checks run in a fixed order and only the first failing one is reported. An equal Id
    /// counts as a discontinuity, while equal RecebidaEm or InicioAudio values do not.
    /// </summary>
    private string? DetectarDescontinuidade(HipotesePreparada atual)

    {

        if (historico.Count == 0)

        {

            return null;

        }



        HipoteseRollingLexicalMusica anterior = historico[^1].Origem;

        HipoteseRollingLexicalMusica recebida = atual.Origem;



        if (recebida.Id <= anterior.Id)

        {

            return $"O ID {recebida.Id} nao e posterior ao ID {anterior.Id}; " +

                   "um novo segmento foi iniciado.";

        }



        if (recebida.RecebidaEm < anterior.RecebidaEm)

        {

            return "O relogio de recebimento retrocedeu; um novo segmento " +

                   "foi iniciado.";

        }



        if (recebida.InicioAudio < anterior.InicioAudio)

        {

            return "O timestamp inicial do audio retrocedeu; um novo segmento " +

                   "foi iniciado.";

        }



        if (!string.Equals(

            recebida.Idioma,

            anterior.Idioma,

            StringComparison.Ordinal))

        {

            return $"O idioma mudou de {anterior.Idioma} para {recebida.Idioma}; " +

                   "um novo segmento foi iniciado.";

        }



        // The limit is exclusive: a jump exactly equal to the configured interval keeps the
        // segment.
        if (opcoes.IntervaloMaximoEntreIniciosAudio is { } intervalo &&

            recebida.InicioAudio - anterior.InicioAudio > intervalo)

        {

            return $"O salto entre timestamps de audio excedeu " +

                   $"{intervalo.TotalSeconds:0.###} s; um novo segmento " +

                   "foi iniciado.";

        }



        return null;

    }



    /// <summary>

    /// Calcula uma Longest Common Subsequence preservando ordem; cada token

    /// repetido precisa de uma ocorrência própria na hipótese anterior.

    /// </summary>

    private static IReadOnlyList<(int IndiceAtual, int IndiceAnterior)>

        MapearSubsequenciaComum(

            IReadOnlyList<TokenPreparado> atual,

            IReadOnlyList<TokenPreparado> anterior)

    {

        // comprimentos[i, j] is the common subsequence length of the first i current tokens and
        // the first j earlier tokens. Row and column 0 stay at zero, and time and memory grow with
        // the product of both token counts.
        int[,] comprimentos = new int[atual.Count + 1, anterior.Count + 1];



        for (int i = 1; i <= atual.Count; i++)

        {

            for (int j = 1; j <= anterior.Count; j++)

            {

                comprimentos[i, j] = string.Equals(

                    atual[i - 1].Normalizado,

                    anterior[j - 1].Normalizado,

                    StringComparison.Ordinal)

                    ? comprimentos[i - 1, j - 1] + 1

                    : Math.Max(

                        comprimentos[i - 1, j],

                        comprimentos[i, j - 1]);

            }

        }



        int iAtual = atual.Count;

        int iAnterior = anterior.Count;

        // The capacity is the final length of the common subsequence, read from the bottom-right
        // cell.
        var resultado = new List<(int IndiceAtual, int IndiceAnterior)>(

            comprimentos[iAtual, iAnterior]);



        while (iAtual > 0 && iAnterior > 0)

        {

            // A pair counts only when the tokens are equal and this cell's value came from the
            // diagonal.
            bool bate =

                string.Equals(

                    atual[iAtual - 1].Normalizado,

                    anterior[iAnterior - 1].Normalizado,

                    StringComparison.Ordinal) &&

                comprimentos[iAtual, iAnterior] ==

                    comprimentos[iAtual - 1, iAnterior - 1] + 1;



            if (bate)

            {

                resultado.Add((iAtual - 1, iAnterior - 1));

                iAtual--;

                iAnterior--;

                continue;

            }



            // On ties the walk drops a current token first, which decides which repeat is paired.
            // For current "la la" and earlier "la", the second "la" (index 1) is confirmed and the
            // first is not.
            if (comprimentos[iAtual - 1, iAnterior] >=

                comprimentos[iAtual, iAnterior - 1])

            {

                iAtual--;

            }

            else

            {

                iAnterior--;

            }

        }



        // The walk collects pairs from the end, so reversing gives ascending indices on both
        // sides.
        resultado.Reverse();

        return resultado;

    }



    private static TokenPreparado[] Tokenizar(string? texto, string idioma)

    {

        if (string.IsNullOrWhiteSpace(texto))

        {

            return Array.Empty<TokenPreparado>();

        }



        // Matches whose normalized form ends up empty are dropped, so every kept token can take
        // part in the comparison.
        return TokenRegex()

            .Matches(texto)

            .Select(casamento => new TokenPreparado(

                casamento.Value,

                NormalizarToken(casamento.Value, idioma)))

            .Where(token => token.Normalizado.Length > 0)

            .ToArray();

    }



    /// <summary>
    /// Maps curly apostrophes to straight ones, lowercases, decomposes, drops nonspacing marks,
    /// keeps letters and digits, then recomposes. "Coração" becomes "coracao" and Portuguese
    /// "d’água" becomes "dagua". English keeps the apostrophe, so "Don’t" becomes "don't".
    /// </summary>
    private static string NormalizarToken(string token, string idioma)

    {

        string normalizacao = token

            .Replace('’', '\'')

            .ToLowerInvariant()

            .Normalize(NormalizationForm.FormD);

        var builder = new StringBuilder(normalizacao.Length);



        foreach (char ch in normalizacao)

        {

            if (CharUnicodeInfo.GetUnicodeCategory(ch) ==

                UnicodeCategory.NonSpacingMark)

            {

                continue;

            }



            bool apostrofoIngles = idioma == "en" && ch == '\'';

            if (char.IsLetterOrDigit(ch) || apostrofoIngles)

            {

                builder.Append(ch);

            }

        }



        return builder.ToString().Normalize(NormalizationForm.FormC);

    }



    /// <summary>
    /// Accepts "pt" or "en" alone or followed by a hyphenated subtag, in any case and with
    /// surrounding spaces. "en_US" and "ptx" are rejected, and null or blank input throws
    /// ArgumentException.
    /// </summary>
    private static string NormalizarIdioma(string? idioma)

    {

        if (string.IsNullOrWhiteSpace(idioma))

        {

            throw new ArgumentException(

                "Informe o idioma pt ou en.",

                nameof(idioma));

        }



        string normalizado = idioma.Trim().ToLowerInvariant();

        if (normalizado == "pt" ||

            normalizado.StartsWith("pt-", StringComparison.Ordinal))

        {

            return "pt";

        }



        if (normalizado == "en" ||

            normalizado.StartsWith("en-", StringComparison.Ordinal))

        {

            return "en";

        }



        throw new ArgumentOutOfRangeException(

            nameof(idioma),

            idioma,

            "Somente os idiomas pt e en sao aceitos.");

    }



    /// <summary>
    /// Records which hypothesis backed a token and the token's index inside that hypothesis, which
    /// may differ from its index in the current one.
    /// </summary>
    private static FonteEvidenciaTokenLexicalMusica CriarFonte(

        HipotesePreparada hipotese,

        int indiceToken) => new(

            hipotese.Origem.Id,

            hipotese.Origem.RecebidaEm,

            hipotese.Origem.InicioAudio,

            hipotese.Origem.FimAudio,

            indiceToken);



    /// <summary>
    /// Id 0 is allowed, and so is a zero-length audio span where FimAudio equals InicioAudio. The
    /// language is checked by calling NormalizarIdioma only for its exceptions.
    /// </summary>
    private static void ValidarHipotese(HipoteseRollingLexicalMusica hipotese)

    {

        if (hipotese.Id < 0)

        {

            throw new ArgumentOutOfRangeException(nameof(hipotese.Id));

        }



        if (hipotese.InicioAudio < TimeSpan.Zero)

        {

            throw new ArgumentOutOfRangeException(nameof(hipotese.InicioAudio));

        }



        if (hipotese.FimAudio < hipotese.InicioAudio)

        {

            throw new ArgumentOutOfRangeException(nameof(hipotese.FimAudio));

        }



        NormalizarIdioma(hipotese.Idioma);

    }



    private static void ValidarOpcoes(

        OpcoesEstabilizadorLexicalHipotesesMusica opcoes)

    {

        // The warm-up can only be 2 or 3: below 2 nothing could ever be confirmed, and above 3 the
        // window would never fill.
        if (opcoes.QuantidadeMinimaHipotesesParaEmitir <

                ConfirmacoesNecessarias ||

            opcoes.QuantidadeMinimaHipotesesParaEmitir >

                QuantidadeMaximaHipoteses)

        {

            throw new ArgumentOutOfRangeException(

                nameof(opcoes.QuantidadeMinimaHipotesesParaEmitir),

                "O aquecimento deve exigir duas ou tres hipoteses.");

        }



        // An interval, when set, must be positive; null disables the audio gap check.
        if (opcoes.IntervaloMaximoEntreIniciosAudio is { } intervalo &&

            intervalo <= TimeSpan.Zero)

        {

            throw new ArgumentOutOfRangeException(

                nameof(opcoes.IntervaloMaximoEntreIniciosAudio));

        }

    }



    /// <summary>
    /// Clearing the pending detail here means a discontinuity overrides any earlier reset message.
    /// </summary>
    private void LimparHistorico()

    {

        historico.Clear();

        detalheReinicioPendente = null;

    }



    private sealed record TokenPreparado(

        string Texto,

        string Normalizado);



    /// <summary>
    /// Tokens are computed once when a hypothesis arrives and reused each time it is compared while
    /// it stays in the window.
    /// </summary>
    private sealed record HipotesePreparada(

        HipoteseRollingLexicalMusica Origem,

        TokenPreparado[] Tokens);

}

/// <summary>

/// Snapshot imutável de trabalho.

/// </summary>

public readonly record struct SolicitacaoClassificacaoAssincrona<TEntrada>(

    long Geracao,

    long Id,

    TEntrada Entrada);

/// <summary>

/// Resultado terminal de um snapshot, inclusive quando a classificação

/// lançou exceção. <see cref="Erro"/> fica fora de <see cref="Resultado"/>

/// para evitar transformar falha operacional em um rótulo real.

/// </summary>

public sealed class ConclusaoClassificacaoAssincrona<TEntrada, TResultado>

{

    /// <summary>
    /// Private, so instances come only from CriarSucesso or CriarFalha, which set at most one of
    /// result and error.
    /// </summary>
    private ConclusaoClassificacaoAssincrona(

        SolicitacaoClassificacaoAssincrona<TEntrada> solicitacao,

        TResultado? resultado,

        Exception? erro)

    {

        Solicitacao = solicitacao;

        Resultado = resultado;

        Erro = erro;

    }



    public SolicitacaoClassificacaoAssincrona<TEntrada> Solicitacao { get; }

    public long Geracao => Solicitacao.Geracao;

    public long Id => Solicitacao.Id;

    public TEntrada Entrada => Solicitacao.Entrada;

    public TResultado? Resultado { get; }

    public Exception? Erro { get; }

    /// <summary>
    /// Success depends only on Erro being null, so a successful completion may still carry a
    /// default Resultado.
    /// </summary>
    public bool ConcluidaComSucesso => Erro is null;



    internal static ConclusaoClassificacaoAssincrona<

        TEntrada,

        TResultado> CriarSucesso(

            SolicitacaoClassificacaoAssincrona<TEntrada> solicitacao,

            TResultado resultado) => new(solicitacao, resultado, null);



    /// <summary>
    /// The result is left at its default, so on failure callers must read Erro and not Resultado.
    /// </summary>
    internal static ConclusaoClassificacaoAssincrona<

        TEntrada,

        TResultado> CriarFalha(

            SolicitacaoClassificacaoAssincrona<TEntrada> solicitacao,

            Exception erro) => new(solicitacao, default, erro);

}
