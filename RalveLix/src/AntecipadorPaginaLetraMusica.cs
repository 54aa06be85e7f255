/*
 * Decides when to move a karaoke lyrics page forward: the visible page is the window from
 * inicioPagina spanning linhasPorPagina lines, cut off at the last lyric line. Callers feed
 * ordered observations to Observar. It drops duplicate ids and regressing audio times, catches the
 * page up to the confirmed cursor, and otherwise arms a trigger once evidence reaches the last
 * visible line. The trigger fires after AtrasoAposUltimaLinha of audio time, or at once on a
 * ConclusaoUltimaLinha observation. Three side-effect-free predicates share one accent-stripping
 * tokenizer to judge raw recognition against the current page. Reposicionar resets ordering and
 * trigger state, and each call returns a state snapshot.
 */
using System.Globalization;
using System.Text;

namespace RalveLix;

/// <summary>
/// Evidência aceita para antecipar uma página da letra durante karaokê.
/// A linha confirmada vem da progressão da letra, nunca do índice da última transcrição.
/// </summary>
public sealed record ObservacaoAntecipacaoPaginaMusica(
    long Id,
    TimeSpan TimestampAudio,
    int IndiceLinhaConfirmada,
    TipoEvidenciaAntecipacaoPaginaMusica TipoEvidencia,
    int IndiceLinhaEvidencia = -1);

/// <summary>
/// The delay is measured on the observations' audio timestamps, not a clock. Zero makes arming
/// advance immediately, and the constructor rejects a negative value.
/// </summary>
public sealed class OpcoesAntecipadorPaginaLetraMusica
{
    /// <summary>
    /// Atraso medido a partir da chegada da evidência que ativa a antecipação.
    /// </summary>
    public TimeSpan AtrasoAposUltimaLinha { get; init; } = TimeSpan.FromSeconds(1.25);
}

public sealed class ResultadoAntecipacaoPaginaMusica
{
    public EstadoAntecipacaoPaginaMusica Estado { get; init; }
    /// <summary>
    /// True exactly in the two states where inicioPagina has just changed, so the view must redraw.
    /// </summary>
    public bool DeveAtualizarPagina =>
        Estado is EstadoAntecipacaoPaginaMusica.Avancou
               or EstadoAntecipacaoPaginaMusica.Corrigiu;
    public int InicioPagina { get; init; }
    public int IndiceUltimaLinhaVisivel { get; init; }
    /// <summary>
    /// -1 means no trigger was armed or reported.
    /// </summary>
    public int IndiceLinhaGatilho { get; init; } = -1;
    /// <summary>
    /// Remaining arming delay, computed from the last accepted audio timestamp and never negative;
    /// zero when unarmed.
    /// </summary>
    public TimeSpan TempoRestante { get; init; }
    public string Motivo { get; init; } = string.Empty;
}

/// <summary>
/// Controla troca de página com linhas antecipadas.
/// O núcleo não mantém referência a controles.
/// </summary>
public sealed class AntecipadorPaginaLetraMusica
{
    /// <summary>
    /// Compared against tokenizer output, so entries are lowercase and unaccented. It is consulted
    /// only after the five-character minimum in EhPalavraFinalDistintivaDaUltimaLinha, so only its
    /// longer entries can reject a word.
    /// </summary>
    private static readonly HashSet<string> PalavrasFinaisComuns = new(StringComparer.Ordinal)
    {
        "a", "ao", "aos", "as", "com", "como", "da", "das", "de", "do", "dos",
        "e", "em", "eu", "me", "meu", "minha", "na", "nas", "no", "nos", "o",
        "os", "ou", "para", "pela", "pelo", "por", "que", "se", "sem", "seu",
        "sua", "te", "tu", "um", "uma", "voce", "deus", "jesus", "senhor",
        "santo", "gloria", "amor", "aleluia", "amem"
    };

    private readonly int totalLinhas;
    private readonly OpcoesAntecipadorPaginaLetraMusica opcoes;
    private int inicioPagina;
    private int linhasPorPagina;
    /// <summary>
    /// Highest confirmed line. Observar never lowers it; only the constructor and Reposicionar can
    /// set a smaller value.
    /// </summary>
    private int maiorIndiceConfirmado;
    /// <summary>
    /// Sentinel for id ordering: any first id greater than long.MinValue passes the check in
    /// Observar.
    /// </summary>
    private long ultimoId = long.MinValue;
    private TimeSpan? ultimoTimestamp;
    /// <summary>
    /// Audio time at which the trigger was armed; non-null is what EstaArmado reports.
    /// </summary>
    private TimeSpan? timestampGatilho;
    private int indiceLinhaGatilho = -1;

    public AntecipadorPaginaLetraMusica(
        int totalLinhas,
        int inicioPagina,
        int linhasPorPagina,
        int indiceLinhaConfirmada = 0,
        OpcoesAntecipadorPaginaLetraMusica? opcoes = null)
    {
        if (totalLinhas <= 0) throw new ArgumentOutOfRangeException(nameof(totalLinhas), "A letra precisa conter ao menos uma linha.");
        this.opcoes = opcoes ?? new();
        if (this.opcoes.AtrasoAposUltimaLinha < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(opcoes), "O atraso da antecipacao nao pode ser negativo.");
        // Must be assigned before ValidarPagina and ValidarIndice, which bound-check against this
        // field.
        this.totalLinhas = totalLinhas;
        ValidarPagina(inicioPagina, linhasPorPagina);
        ValidarIndice(indiceLinhaConfirmada, nameof(indiceLinhaConfirmada));
        this.inicioPagina = inicioPagina;
        this.linhasPorPagina = linhasPorPagina;
        maiorIndiceConfirmado = indiceLinhaConfirmada;
    }

    public int InicioPagina => inicioPagina;
    public int LinhasPorPagina => linhasPorPagina;
    /// <summary>
    /// Clamped so a short final page ends at the last lyric line: with 10 lines, start 8 and 4 per
    /// page, min(9, 11) gives 9.
    /// </summary>
    public int IndiceUltimaLinhaVisivel => Math.Min(totalLinhas - 1, inicioPagina + linhasPorPagina - 1);
    public bool EstaArmado => timestampGatilho is not null;

    /// <summary>
    /// Prova musical forte o bastante para confirmar a linha final antes que nova fala
    /// chegue: similaridade alta e distância mínima da segunda melhor.
    /// O chamador ainda precisa de sucessão cronológica válida antes de antecipar.
    /// </summary>
    public bool EhEvidenciaUnicaMuitoForteDaUltimaLinha(
        int indiceLinha,
        double similaridade,
        double limiarConfigurado,
        double margem)
    {
        // A single exception names similaridade even when the limit or margin is the value out of
        // range.
        ValidarIndice(indiceLinha, nameof(indiceLinha));
        if (double.IsNaN(similaridade) || double.IsInfinity(similaridade) ||
            double.IsNaN(limiarConfigurado) || double.IsInfinity(limiarConfigurado) ||
            double.IsNaN(margem) || double.IsInfinity(margem) ||
            similaridade is < 0 or > 1 || limiarConfigurado is < 0 or > 1 || margem is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(similaridade), "Similaridade, limiar e margem precisam estar entre zero e um.");
        }
        // The configured limit can raise the similarity bar but never lower it below 0.92: a limit
        // of 0.85 still needs 0.92. The margin bar is fixed at 0.10.
        return indiceLinha == IndiceUltimaLinhaVisivel &&
               similaridade >= Math.Max(limiarConfigurado, 0.92) &&
               margem >= 0.10;
    }

    /// <summary>
    /// Frase cantada completa contém a última linha confirmada em sequência contígua por
    /// palavra normalizada. Não usa similaridade agregada porque puxada para página alheia.
    /// </summary>
    public bool EhFraseCompletaDaUltimaLinha(
        int indiceLinhaCandidata,
        string textoReconhecido,
        string textoCanonicoUltimaLinha)
    {
        ValidarIndice(indiceLinhaCandidata, nameof(indiceLinhaCandidata));
        if (indiceLinhaCandidata != IndiceUltimaLinhaVisivel)
            return false;

        var tokens = Tokenizar(textoReconhecido);
        var alvo = Tokenizar(textoCanonicoUltimaLinha);
        // Single-character words are dropped by Tokenizar, so a last line reduced to fewer than
        // two tokens can never match here.
        if (alvo.Length < 2 || tokens.Length < alvo.Length)
            return false;

        int ultimaPosicaoPossivel = tokens.Length - alvo.Length;
        // Naive contiguous search. Recognized tokens [eu, te, amo, senhor] contain target [te,
        // amo] starting at position 1, while [te, eu, amo] does not.
        for (int inicio = 0; inicio <= ultimaPosicaoPossivel; inicio++)
        {
            bool contemAlvo = true;
            for (int deslocamento = 0; deslocamento < alvo.Length; deslocamento++)
            {
                if (tokens[inicio + deslocamento] != alvo[deslocamento])
                {
                    contemAlvo = false;
                    break;
                }
            }
            if (contemAlvo)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fim melódico curto só vale na penúltima/última linha visível e quando a palavra
    /// final é distintiva dentro da página. Sem evidência, ela continua na página atual.
    /// </summary>
    public bool EhPalavraFinalDistintivaDaUltimaLinha(
        int indiceLinhaConfirmada,
        string textoReconhecido,
        string textoCanonicoUltimaLinha,
        IReadOnlyList<string>? textosLinhasVisiveis = null)
    {
        ValidarIndice(indiceLinhaConfirmada, nameof(indiceLinhaConfirmada));
        int fim = IndiceUltimaLinhaVisivel;
        // Accepts only the last or second-to-last visible line, never before the page start. With
        // start 4 and 4 lines (last 7), only 6 or 7 pass.
        int inicioContinuidade = Math.Max(inicioPagina, fim - 1);
        if (indiceLinhaConfirmada < inicioContinuidade || indiceLinhaConfirmada > fim)
            return false;

        var tokens = Tokenizar(textoReconhecido);
        var alvo = Tokenizar(textoCanonicoUltimaLinha);
        if (tokens.Length == 0 || alvo.Length < 2)
            return false;

        string palavraFinal = alvo[^1];
        if (textosLinhasVisiveis is null || textosLinhasVisiveis.Count == 0)
            return false;

        // The final word must occur exactly once across all supplied visible texts. Zero or
        // repeated occurrences make it ambiguous, so the method returns false.
        int ocorrencias = textosLinhasVisiveis.SelectMany(Tokenizar)
            .Count(token => token == palavraFinal);
        if (ocorrencias != 1)
            return false;

        // The recognized text must end on that word, which must have at least five characters and
        // not be a common word.
        return palavraFinal.Length >= 5 &&
               !PalavrasFinaisComuns.Contains(palavraFinal) &&
               tokens[^1] == palavraFinal;
    }

    /// <summary>
    /// Reposiciona depois de reconciliação manual. O chamador é responsável por garantir
    /// que a seção ativa seja a mesma e por limpar antecipações que ficaram além da nova página.
    /// </summary>
    public void Reposicionar(int novoInicioPagina, int novaQuantidadeLinhas, int indiceLinhaConfirmada)
    {
        ValidarPagina(novoInicioPagina, novaQuantidadeLinhas);
        ValidarIndice(indiceLinhaConfirmada, nameof(indiceLinhaConfirmada));
        inicioPagina = novoInicioPagina;
        linhasPorPagina = novaQuantidadeLinhas;
        maiorIndiceConfirmado = indiceLinhaConfirmada;
        // Resetting the id and timestamp sentinels lets the next observation sequence start afresh
        // after a manual move.
        ultimoId = long.MinValue;
        ultimoTimestamp = null;
        LimparGatilho();
    }

    public ResultadoAntecipacaoPaginaMusica Observar(ObservacaoAntecipacaoPaginaMusica observacao)
    {
        if (observacao is null) throw new ArgumentNullException(nameof(observacao));
        // Rejected ids leave all state untouched, so replays are harmless.
        if (observacao.Id <= ultimoId)
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Ignorada, "observacao duplicada ou fora de ordem");
        // The id is recorded but the timestamp is not, so the stored audio time stays at the last
        // valid value.
        if (observacao.TimestampAudio < TimeSpan.Zero || (ultimoTimestamp is not null && observacao.TimestampAudio < ultimoTimestamp))
        {
            ultimoId = observacao.Id;
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Ignorada, "timestamp de audio fora de ordem");
        }
        // An invalid index throws before ultimoId is stored. IndiceLinhaEvidencia is checked only
        // for kinds other than Nenhuma, because its default is -1.
        ValidarIndice(observacao.IndiceLinhaConfirmada, nameof(observacao.IndiceLinhaConfirmada));
        if (observacao.TipoEvidencia != TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma)
            ValidarIndice(observacao.IndiceLinhaEvidencia, nameof(observacao.IndiceLinhaEvidencia));

        // Committed before the regression check, so a regressive cursor still consumes its id and
        // timestamp.
        ultimoId = observacao.Id;
        ultimoTimestamp = observacao.TimestampAudio;

        if (observacao.IndiceLinhaConfirmada < maiorIndiceConfirmado)
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Ignorada, "cursor confirmado regressivo; use Reposicionar para uma correcao manual");
        maiorIndiceConfirmado = observacao.IndiceLinhaConfirmada;

        if (maiorIndiceConfirmado > IndiceUltimaLinhaVisivel)
        {
            int inicioAntes = inicioPagina;
            while (maiorIndiceConfirmado > IndiceUltimaLinhaVisivel && ExisteProximaPagina())
                inicioPagina = Math.Min(inicioPagina + linhasPorPagina, totalLinhas - 1);
            LimparGatilho();
            if (inicioPagina != inicioAntes)
            {
                // A cancellation-kind observation whose evidence line equals the new cursor,
                // landing exactly on the new page's last line, flips once more. Example: cursor 9
                // at 5 per page catches up to start 5, then advances to 10, reporting trigger 9.
                bool fechamentoPorCancelamento =
                    observacao.TipoEvidencia is TipoEvidenciaAntecipacaoPaginaMusica.CancelamentoPorLinhaAnterior or
                        TipoEvidenciaAntecipacaoPaginaMusica.CancelamentoPorOutraLinha &&
                    observacao.IndiceLinhaEvidencia == maiorIndiceConfirmado &&
                    maiorIndiceConfirmado == IndiceUltimaLinhaVisivel &&
                    ExisteProximaPagina();
                if (fechamentoPorCancelamento)
                {
                    indiceLinhaGatilho = maiorIndiceConfirmado;
                    return AvancarPagina("ultima linha confirmada durante a recuperacao; proximo bloco antecipado");
                }
                return CriarResultado(EstadoAntecipacaoPaginaMusica.Corrigiu, "a pagina alcancou o cursor confirmado sem retroceder");
            }
        }

        // -1 keeps Nenhuma out of every evidence comparison below.
        int evidencia = observacao.TipoEvidencia == TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma
            ? -1
            : observacao.IndiceLinhaEvidencia;

        // Completion of the last line skips the arming delay entirely.
        if (observacao.TipoEvidencia == TipoEvidenciaAntecipacaoPaginaMusica.ConclusaoUltimaLinha)
        {
            if (evidencia != IndiceUltimaLinhaVisivel)
                return CriarResultado(EstadoAntecipacaoPaginaMusica.Ignorada, "a conclusao nao aponta para a ultima linha visivel");
            if (!ExisteProximaPagina())
            {
                LimparGatilho();
                return CriarResultado(EstadoAntecipacaoPaginaMusica.FimDaLetra, "a ultima palavra distintiva encerrou a letra");
            }
            indiceLinhaGatilho = IndiceUltimaLinhaVisivel;
            return AvancarPagina("fim da ultima linha detectado; proximo bloco antecipado");
        }

        // While armed, evidence for an earlier line than the trigger disarms it, because the
        // singer is not at the page end yet.
        if (timestampGatilho is not null && evidencia >= 0 && evidencia < indiceLinhaGatilho)
        {
            LimparGatilho();
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Desarmada, "uma evidencia lexical anterior contrariou o gatilho");
        }

        // Evidence at or past the last visible line arms the trigger. On the final page it reports
        // FimDaLetra instead and stays unarmed.
        if (timestampGatilho is null && evidencia >= IndiceUltimaLinhaVisivel)
        {
            if (!ExisteProximaPagina())
                return CriarResultado(EstadoAntecipacaoPaginaMusica.FimDaLetra, "a ultima linha da letra foi alcancada");
            timestampGatilho = observacao.TimestampAudio;
            indiceLinhaGatilho = IndiceUltimaLinhaVisivel;
            if (opcoes.AtrasoAposUltimaLinha == TimeSpan.Zero)
                return AvancarPagina();
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Armada, "ultima linha visivel detectada; aguardando atraso de seguranca");
        }

        if (timestampGatilho is not null)
        {
            // The delay advances only when observations arrive. Armed at 10.0 s with 1.25 s, an
            // observation at 11.0 s stays Mantida with 0.25 s remaining, and one at 11.25 s
            // advances.
            if (observacao.TimestampAudio - timestampGatilho.Value >= opcoes.AtrasoAposUltimaLinha)
                return AvancarPagina();
            return CriarResultado(EstadoAntecipacaoPaginaMusica.Mantida, "gatilho preservado enquanto chega audio novo");
        }

        return CriarResultado(EstadoAntecipacaoPaginaMusica.Mantida, "nenhuma troca de pagina necessaria");
    }

    private ResultadoAntecipacaoPaginaMusica AvancarPagina(string motivo = "o atraso terminou sem evidencia conflitante")
    {
        if (!ExisteProximaPagina())
        {
            LimparGatilho();
            return CriarResultado(EstadoAntecipacaoPaginaMusica.FimDaLetra, "nao existe outro bloco de linhas");
        }
        // Captured before LimparGatilho resets the field, so the result still reports the line
        // that fired.
        int gatilho = indiceLinhaGatilho;
        // The clamp keeps the start a valid line index.
        inicioPagina = Math.Min(inicioPagina + linhasPorPagina, totalLinhas - 1);
        LimparGatilho();
        return CriarResultado(EstadoAntecipacaoPaginaMusica.Avancou, motivo, gatilho);
    }

    /// <summary>
    /// True while lines remain past the current window, for example start 10 with 5 per page and 20
    /// lines.
    /// </summary>
    private bool ExisteProximaPagina() => inicioPagina + linhasPorPagina < totalLinhas;

    private ResultadoAntecipacaoPaginaMusica CriarResultado(
        EstadoAntecipacaoPaginaMusica estado,
        string motivo,
        int? gatilho = null)
    {
        TimeSpan restante = TimeSpan.Zero;
        if (timestampGatilho is not null && ultimoTimestamp is not null)
        {
            // Uses the last accepted audio timestamp, so the value reflects the latest
            // observation, not the time of the call.
            restante = opcoes.AtrasoAposUltimaLinha - (ultimoTimestamp.Value - timestampGatilho.Value);
            if (restante < TimeSpan.Zero) restante = TimeSpan.Zero;
        }
        return new()
        {
            Estado = estado,
            InicioPagina = inicioPagina,
            IndiceUltimaLinhaVisivel = IndiceUltimaLinhaVisivel,
            IndiceLinhaGatilho = gatilho ?? indiceLinhaGatilho,
            TempoRestante = restante,
            Motivo = motivo
        };
    }

    private void LimparGatilho()
    {
        timestampGatilho = null;
        indiceLinhaGatilho = -1;
    }

    private static string[] Tokenizar(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return Array.Empty<string>();
        // NFD splits accented letters into base letter plus mark, so the mark filter below strips
        // accents.
        string normalizado = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalizado.Length);
        foreach (char caractere in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.IsLetterOrDigit(caractere) ? caractere : ' ');
        }
        // Punctuation becomes spaces, and one-character tokens are dropped: "Glória, é Deus!"
        // gives [gloria, deus].
        return builder.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 1)
            .ToArray();
    }

    private void ValidarPagina(int inicio, int quantidade)
    {
        // The start must be an existing line, and the page size must be at least one line.
        if (inicio < 0 || inicio >= totalLinhas) throw new ArgumentOutOfRangeException(nameof(inicio));
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));
    }

    private void ValidarIndice(int indice, string nomeParametro)
    {
        if (indice < 0 || indice >= totalLinhas) throw new ArgumentOutOfRangeException(nomeParametro);
    }
}

/// <summary>
/// Observar handles ConclusaoUltimaLinha specially and the two cancellation kinds only during page
/// catch-up; every kind except Nenhuma supplies IndiceLinhaEvidencia.
/// </summary>
public enum TipoEvidenciaAntecipacaoPaginaMusica
{
    Nenhuma,
    Confirmada,
    Candidata,
    ConclusaoUltimaLinha,
    CancelamentoPorLinhaAnterior,
    CancelamentoPorOutraLinha
}

/// <summary>
/// Pendente and Aguardando are the names MainWindow reads for the armed trigger (Armada) and the
/// trigger kept while new audio arrives (Mantida).
/// </summary>
public enum EstadoAntecipacaoPaginaMusica
{
    Ignorada,
    Mantida,
    Armada,
    Desarmada,
    Avancou,
    Corrigiu,
    FimDaLetra,
    /// <summary>
    /// These aliases share their values, so comparing against either name matches the same state.
    /// </summary>
    Pendente = Armada,
    Aguardando = Mantida
}
