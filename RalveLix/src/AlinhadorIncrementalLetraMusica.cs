/*
 * Tracks which of a fixed list of text lines is being heard, from a stream of observations passed
 * to Observar one at a time. The lines may be split into groups by a per-line id. Each observation
 * is checked for id and time order, normalized and tokenized, then tried by stages in a fixed
 * order: an expected move into the next group's opening block, reidentification by trails of
 * adjacent strong matches, backward relocalization inside the current group, and local lexical
 * anchor votes. Only then does a weighted alignment pick from a local window, widened to a
 * recovery window after failures or on strong input. Moves not confirmed at once stay pending
 * until later observations with new audio confirm them, expiry by audio time drops them, or a
 * reset clears them. An automatic watermark keeps automatic moves from falling behind the furthest
 * confirmed line.
 */
namespace RalveLix
{
    /// <summary>
    /// Holds the whole alignment state. Observar reads and rewrites many of the fields below on
    /// each call, so the outcome of one observation depends on the ids, timestamps and results of
    /// the calls before it.
    /// </summary>
    public sealed class AlinhadorIncrementalLetraMusica
    {
        /// <summary>
        /// Raw line texts with null entries replaced by empty strings. The same index addresses a
        /// line here, in linhas and in identificadoresMusica, and TextoParaExibir returns these
        /// unmodified texts.
        /// </summary>
        private readonly string[] linhasOriginais;
        /// <summary>
        /// Normalized tokens and token weights per line, built once in the constructor. A line that
        /// normalizes to nothing has no tokens, so AvaliarIntervalo skips it and it never becomes a
        /// candidate there.
        /// </summary>
        private readonly LinhaPreparada[] linhas;
        /// <summary>
        /// Group id of each line; when the caller passes none, every entry is zero and all lines
        /// form one group. CandidatoPertenceAMusicaAtual compares ids only, while
        /// TentarObterPrimeiroBlocoDaProximaMusica and AncoraIdentificaSomenteMusica walk runs of
        /// consecutive equal ids.
        /// </summary>
        private readonly int[] identificadoresMusica;
        /// <summary>
        /// Number of opening lines of the following group that an expected transition may match.
        /// AncoraIdentificaSomenteMusica probes windows of at least four lines even when this is
        /// smaller.
        /// </summary>
        private readonly int quantidadeLinhasPrimeiroBlocoMusica;
        /// <summary>
        /// Number of lines in which each token occurs at least once, counted after normalization.
        /// PesoToken turns this into a distinctiveness factor, so a token found in many lines
        /// weighs less.
        /// </summary>
        private readonly Dictionary<string, int> frequenciaPorLinha;
        /// <summary>
        /// How many lines share each non-empty normalized text. A count above one sets
        /// Candidato.TextoAlvoRepetido, which raises the evidence needed to advance and makes
        /// SelecionarCandidato prefer the nearest copy.
        /// </summary>
        private readonly Dictionary<string, int> frequenciaTextoNormalizado;
        private readonly OpcoesAlinhadorIncrementalMusica opcoes;
        /// <summary>
        /// Entries are lowercase and accent-free so they compare directly with tokens from
        /// Normalizar. A token in the set gets base weight 0.12 in PesoToken and is never
        /// distinctive for EhDistintivo. A single omitted token still leaves a line counted as
        /// complete only when the token is in this set. Single-letter entries never meet a token,
        /// because tokenization drops one-character words.
        /// </summary>
        private static readonly HashSet<string> PalavrasPoucoDistintivas = new(StringComparer.Ordinal)
        {
            "a", "ao", "aos", "as", "com", "como", "da", "das", "de", "do", "dos", "e",
            "em", "eu", "me", "meu", "minha", "na", "nas", "no", "nos", "o", "os", "ou",
            "para", "pela", "pelo", "por", "que", "se", "sem", "seu", "sua", "te", "tu",
            "um", "uma", "voce", "deus", "jesus", "senhor", "santo", "santos", "gloria",
            "aleluia", "amem"
        };

        /// <summary>
        /// Line reported to the caller. Every write keeps it inside the line range, either through
        /// ValidarIndice, through a maximum with the always valid watermark, or as the successor of
        /// a line checked to be below the last one.
        /// </summary>
        private int indiceLinhaAtual;
        /// <summary>
        /// Furthest line reached by automatic moves. ReposicionarAutomaticamente,
        /// ConfirmarPosicaoAutomatica and MarcarWatermarkConfirmadoAutomaticamente only raise it.
        /// Only ReposicionarManual and ConfirmarRelocalizacaoParaTras can lower it, and backward
        /// relocalization searches strictly below it.
        /// </summary>
        private int indiceWatermarkAutomatico;
        /// <summary>
        /// Audio time at which the watermark line was first confirmed. LinhaAtualEstaConsumida
        /// measures the reaffirmation window from this time.
        /// </summary>
        private TimeSpan? timestampConfirmacaoWatermark;
        /// <summary>
        /// True once the watermark line has been confirmed by observations rather than placed by
        /// repositioning. While false, the current line is never treated as consumed.
        /// </summary>
        private bool watermarkConfirmadoAutomaticamente;
        /// <summary>
        /// Line waiting for more evidence windows before an advance or recovery is confirmed, or -1
        /// when nothing is pending.
        /// </summary>
        private int indicePendente = -1;
        /// <summary>
        /// Marks the pending move as a recovery. It selects the Recuperou state on confirmation
        /// and, with the pending line beyond the local window, keeps the global search open.
        /// </summary>
        private bool pendenciaEhRecuperacao;
        /// <summary>
        /// Positive windows among the last three in historicoEvidenciasPendencia, recomputed on
        /// every enqueue.
        /// </summary>
        private int evidenciasPendentes;
        /// <summary>
        /// Windows the pending move needs. IniciarPendencia sets it, and while the same pending
        /// move continues it can only grow.
        /// </summary>
        private int evidenciasNecessariasPendentes;
        /// <summary>
        /// Id of the last accepted observation, including those then ignored for time order. An id
        /// not greater than this is rejected as duplicate or out of order.
        /// </summary>
        private long ultimoId = long.MinValue;
        /// <summary>
        /// Audio time of the last observation that passed the order checks. A later call with an
        /// earlier time is ignored, while an equal time is accepted.
        /// </summary>
        private TimeSpan? ultimoTimestamp;
        /// <summary>
        /// Time of the newest positive window still in the pending queue.
        /// ExpirarPendenciaSeNecessario drops the pending move when this time is older than
        /// ValidadeDaEvidencia.
        /// </summary>
        private TimeSpan? timestampUltimaEvidenciaPositiva;
        /// <summary>
        /// Time of the last window enqueued for the pending move, positive or neutral.
        /// PodeRegistrarJanelaPendencia spaces new windows from it.
        /// </summary>
        private TimeSpan? timestampUltimaJanelaPendencia;
        /// <summary>
        /// Count of SemCorrespondencia outcomes since the last confirmation, reaffirmation or
        /// repositioning; pending outcomes leave it unchanged. Reaching FalhasAntesDaRecuperacao
        /// opens the global search, lets reidentification act on a locked identity and lets
        /// backward relocalization confirm.
        /// </summary>
        private int falhasConsecutivas;
        /// <summary>
        /// First line of the two exact full lines needed for sequential recovery, or -1.
        /// TentarConfirmarAncoraRecuperacaoSequencial confirms when a later observation lands on
        /// the line right after it.
        /// </summary>
        private int indiceAncoraRecuperacaoSequencial = -1;
        private TimeSpan? timestampAncoraRecuperacaoSequencial;
        /// <summary>
        /// Earlier lines of the current group that an exact hypothesis equalled, kept sorted. A
        /// later exact match on the line right after any of them can relocalize backward.
        /// </summary>
        private readonly List<int> indicesAncoraRelocalizacaoParaTras = new();
        private TimeSpan? timestampAncoraRelocalizacaoParaTras;
        /// <summary>
        /// Token key of the hypothesis that created the backward anchor, so that hearing the same
        /// text again is not taken as the following line.
        /// </summary>
        private string chaveTextoAncoraRelocalizacaoParaTras = string.Empty;
        /// <summary>
        /// Last three evidence windows of the pending move, each positive or neutral.
        /// </summary>
        private readonly Queue<RegistroJanelaEvidenciaPrincipal> historicoEvidenciasPendencia = new();
        /// <summary>
        /// Recent lexical anchor windows: at most three and, with a running clock, none older than
        /// ValidadeAncoraLexical. An entry with IndiceLinha -1 stands for a window without an
        /// anchor.
        /// </summary>
        private readonly Queue<RegistroJanelaAncoraLexical> historicoAncorasLexicais = new();
        private TimeSpan? timestampUltimaJanelaAncora;
        /// <summary>
        /// Anchor details copied into every result by CriarResultado. Observar resets it at its
        /// start, so a result only shows anchors from its own observation.
        /// </summary>
        private ResultadoAncoraLexical resultadoAncoraAtual = ResultadoAncoraLexical.Vazio;
        /// <summary>
        /// Time of the last observation that started or extended reidentification trails. It is
        /// used for audio spacing and for expiry.
        /// </summary>
        private TimeSpan? timestampUltimaLinhaReidentificacaoMusica;
        /// <summary>
        /// While true, reidentification trails act only once falhasConsecutivas reaches
        /// FalhasAntesDaRecuperacao. The constructor leaves it false only when there are several
        /// groups; every confirmation and repositioning sets it, and no code in this class sets it
        /// back to false.
        /// </summary>
        private bool identidadeMusicaBloqueada;
        /// <summary>
        /// Candidate trails. Each one holds the latest matched line, its group, how many adjacent
        /// lines it has chained and the lowest score among them.
        /// </summary>
        private readonly List<PistaReidentificacaoMusica> pistasReidentificacaoMusica = new();
        /// <summary>
        /// Token key of the last hypothesis that changed the trails; the same text arriving again
        /// cannot extend them.
        /// </summary>
        private string chaveUltimaHipoteseReidentificacaoMusica = string.Empty;
        /// <summary>
        /// Trail length that confirms a reidentification: 2, or 3 after the longest trails were
        /// split between groups.
        /// </summary>
        private int linhasNecessariasReidentificacaoMusica = 2;
        /// <summary>
        /// True while the longest trails point to more than one group; Observar then skips backward
        /// relocalization.
        /// </summary>
        private bool reidentificacaoMusicaAmbiguaEntreGrupos;

        /// <summary>
        /// Thresholds on scores that lie between 0 and 1, and on margins between the best candidate
        /// and the runner-up. The Peso constants are minimum matched weights, and
        /// PesoMinimoParExatoPelaProximidade doubles as a score floor in the exact-line checks.
        /// </summary>
        private const double ScoreMinimoLinhaAtual = 0.48;
        private const double ScoreMinimoLinhaCurta = 0.92;
        private const double MargemMinimaProximaLinha = 0.055;
        private const double MargemMinimaSaltoLocal = 0.10;
        private const double MargemMinimaRecuperacao = 0.14;
        private const double PesoMinimoProximaLinha = 1.25;
        private const double PesoMinimoSaltoLocal = 1.90;
        private const double PesoMinimoRecuperacao = 2.60;
        private const double PesoMinimoParExatoPelaProximidade = 0.90;
        /// <summary>
        /// Maximum age of an anchor window when both times are non-zero; ApararHistoricoAncoras
        /// drops older entries.
        /// </summary>
        private static readonly TimeSpan ValidadeAncoraLexical = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Validates the options before anything reads them, and rejects empty input, a group list
        /// of another length and a block size below one. Then it builds the per-line tables.
        /// Example: three lines with ids 7, 7, 9 form two groups and leave identity unlocked, while
        /// omitted ids give all zeros and lock it.
        /// </summary>
        public AlinhadorIncrementalLetraMusica(
            IReadOnlyList<string> linhasConhecidas,
            int indiceInicial = 0,
            OpcoesAlinhadorIncrementalMusica? opcoes = null,
            IReadOnlyList<int>? identificadoresMusica = null,
            int quantidadeLinhasPrimeiroBlocoMusica = 4)
        {
            ArgumentNullException.ThrowIfNull(linhasConhecidas);

            if (linhasConhecidas.Count == 0)
            {
                throw new ArgumentException("A letra precisa conter ao menos uma linha.", nameof(linhasConhecidas));
            }

            this.opcoes = opcoes ?? new OpcoesAlinhadorIncrementalMusica();
            ValidarOpcoes(this.opcoes);
            // Null lines become empty strings, which later yield no tokens.
            this.linhasOriginais = linhasConhecidas.Select(linha => linha ?? string.Empty).ToArray();
            if (identificadoresMusica is not null && identificadoresMusica.Count != this.linhasOriginais.Length)
            {
                throw new ArgumentException(
                    "A identificacao de musica precisa acompanhar cada linha.",
                    nameof(identificadoresMusica));
            }

            this.identificadoresMusica = identificadoresMusica?.ToArray() ?? new int[this.linhasOriginais.Length];
            if (quantidadeLinhasPrimeiroBlocoMusica < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(quantidadeLinhasPrimeiroBlocoMusica));
            }

            this.quantidadeLinhasPrimeiroBlocoMusica = quantidadeLinhasPrimeiroBlocoMusica;
            // Token frequencies must exist before linhas is built, because PrepararLinha calls
            // PesoToken, which reads frequenciaPorLinha and the line count.
            this.frequenciaPorLinha = CalcularFrequenciaPorLinha(this.linhasOriginais);
            // Blank lines are left out, so several empty lines never count as a repeated text.
            this.frequenciaTextoNormalizado = this.linhasOriginais
                .Select(Normalizar)
                .Where(texto => texto.Length > 0)
                .GroupBy(texto => texto, StringComparer.Ordinal)
                .ToDictionary(grupo => grupo.Key, grupo => grupo.Count(), StringComparer.Ordinal);
            this.linhas = this.linhasOriginais.Select(PrepararLinha).ToArray();
            // Throws ArgumentOutOfRangeException when the start index lies outside the lines.
            this.indiceLinhaAtual = ValidarIndice(indiceInicial);
            this.indiceWatermarkAutomatico = this.indiceLinhaAtual;
            // With one group there is nothing to reidentify, so identity starts locked;
            // ProcessarReidentificacaoMusica also returns early in that case.
            this.identidadeMusicaBloqueada = this.identificadoresMusica.Distinct().Count() <= 1;
        }

        public int IndiceLinhaAtual => indiceLinhaAtual;
        public int IndiceWatermarkAutomatico => indiceWatermarkAutomatico;
        public int IdentificadorMusicaAtual => identificadoresMusica[indiceLinhaAtual];
        public string TextoParaExibir => linhasOriginais[indiceLinhaAtual];

        /// <summary>
        /// Same behavior as ReposicionarManual.
        /// </summary>
        public void Reposicionar(int indiceLinha)
        {
            ReposicionarManual(indiceLinha);
        }

        /// <summary>
        /// Moves to any line, including backward, and makes it the new watermark without confirming
        /// it, so it is not treated as consumed until an observation confirms it. All temporal
        /// state is cleared, which also lets ids and timestamps lower than earlier ones be accepted
        /// again, and identity is locked.
        /// </summary>
        public void ReposicionarManual(int indiceLinha)
        {
            indiceLinhaAtual = ValidarIndice(indiceLinha);
            indiceWatermarkAutomatico = indiceLinhaAtual;
            timestampConfirmacaoWatermark = null;
            watermarkConfirmadoAutomaticamente = false;
            ReiniciarEstadoTemporal();
            identidadeMusicaBloqueada = true;
        }

        /// <summary>
        /// Moves forward only: the result is the larger of the requested line and the watermark.
        /// Example: with watermark 7, a request for 3 stays on 7 and keeps the confirmation; a
        /// request for 10 moves to 10, raises the watermark and clears its confirmation. Returns
        /// the line actually used.
        /// </summary>
        public int ReposicionarAutomaticamente(int indiceLinha)
        {
            var indiceInformado = ValidarIndice(indiceLinha);
            var watermarkAnterior = indiceWatermarkAutomatico;
            indiceLinhaAtual = Math.Max(indiceInformado, indiceWatermarkAutomatico);
            indiceWatermarkAutomatico = Math.Max(indiceWatermarkAutomatico, indiceLinhaAtual);
            // A raised watermark has not been heard yet, so it must not count as consumed.
            if (indiceWatermarkAutomatico > watermarkAnterior)
            {
                watermarkConfirmadoAutomaticamente = false;
                timestampConfirmacaoWatermark = null;
            }

            ReiniciarEstadoTemporal();
            return indiceLinhaAtual;
        }

        /// <summary>
        /// Drops every pending mechanism together with the id and time ordering, so the next
        /// observation starts a fresh sequence.
        /// </summary>
        private void ReiniciarEstadoTemporal()
        {
            ultimoId = long.MinValue;
            ultimoTimestamp = null;
            falhasConsecutivas = 0;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();
            LimparAncoraRelocalizacaoParaTras();
            LimparHistoricoAncorasLexicais();
            LimparReidentificacaoMusica();
        }

        /// <summary>
        /// The current line counts as consumed only when it is the confirmed watermark and either
        /// no confirmation time is recorded or its reaffirmation window has passed. Example:
        /// confirmed at 30 s with JanelaReafirmacaoLinhaConsumida of 3 s, an observation at 32 s
        /// still searches from the current line, while one at 34 s searches from the next line.
        /// </summary>
        private bool LinhaAtualEstaConsumida(TimeSpan timestamp)
        {
            if (!watermarkConfirmadoAutomaticamente || indiceLinhaAtual != indiceWatermarkAutomatico)
            {
                return false;
            }

            if (!timestampConfirmacaoWatermark.HasValue)
            {
                return true;
            }

            // A zero time on either side is treated as having no clock. Elapsed time cannot be
            // measured then, so the line stays open for reaffirmation.
            if (timestamp == TimeSpan.Zero || timestampConfirmacaoWatermark.Value == TimeSpan.Zero)
            {
                return false;
            }

            var decorrido = timestamp - timestampConfirmacaoWatermark.Value;
            // A negative difference also counts as consumed.
            return decorrido < TimeSpan.Zero || decorrido > opcoes.JanelaReafirmacaoLinhaConsumida;
        }

        /// <summary>
        /// Raises the watermark to indice and marks it confirmed; lower indices are ignored.
        /// </summary>
        private void MarcarWatermarkConfirmadoAutomaticamente(int indice, TimeSpan timestamp)
        {
            if (indice < indiceWatermarkAutomatico)
            {
                return;
            }

            var avancou = indice > indiceWatermarkAutomatico;
            indiceWatermarkAutomatico = indice;
            // The confirmation time is only set when the watermark moves or is first confirmed, so
            // repeated reaffirmations do not extend the reaffirmation window.
            if (avancou || !watermarkConfirmadoAutomaticamente)
            {
                watermarkConfirmadoAutomaticamente = true;
                timestampConfirmacaoWatermark = timestamp;
            }
        }

        private void ConfirmarPosicaoAutomatica(int indice, TimeSpan timestamp)
        {
            var indiceConfirmado = Math.Max(indice, indiceWatermarkAutomatico);
            indiceLinhaAtual = ValidarIndice(indiceConfirmado);
            MarcarWatermarkConfirmadoAutomaticamente(indiceLinhaAtual, timestamp);

            // Uma posição confirmada bloqueia a identidade da música e descarta
            // as pistas de reidentificação e de relocalização para trás.
            identidadeMusicaBloqueada = true;
            LimparAncoraRelocalizacaoParaTras();
            LimparReidentificacaoMusica();
        }

        /// <summary>
        /// Runs after a confirmed line. When that line is the last of its group and was heard as an
        /// exact, contiguous, stabilized full line, it moves the current line to the first line of
        /// the following group and clears pending state. Returns false for a null candidate, a
        /// negative index or the very last line of all.
        /// </summary>
        private bool TentarAnteciparProximaMusicaAposConclusao(
            Candidato? candidato,
            bool evidenciaLexicalEstabilizada)
        {
            if (candidato is null || candidato.Indice < 0 || candidato.Indice >= linhas.Length - 1)
            {
                return false;
            }

            var indiceConfirmado = candidato.Indice;
            // Example: a four-token line heard as exactly its four tokens, in adjacent heard
            // positions, with score at least the larger of LimiarAceitacao and 0.90, qualifies.
            // Three exact tokens plus one omitted word from PalavrasPoucoDistintivas also qualify.
            var ancoraExataConfirmada = evidenciaLexicalEstabilizada &&
                candidato.TotalTokens >= 2 &&
                (candidato.TokensCorrespondentes == candidato.TotalTokens ||
                 (candidato.TokensCorrespondentes == candidato.TotalTokens - 1 &&
                  candidato.OmissaoUnicaEhPoucoDistintiva)) &&
                candidato.TokensExatos == candidato.TokensCorrespondentes &&
                candidato.PrimeiroTokenCorrespondente >= 0 &&
                candidato.UltimoTokenCorrespondente - candidato.PrimeiroTokenCorrespondente + 1 ==
                    candidato.TokensCorrespondentes &&
                candidato.ScoreLinhaAlvo >= Math.Max(
                    opcoes.LimiarAceitacao,
                    PesoMinimoParExatoPelaProximidade);
            // The candidate must still be the current line, since ConfirmarPosicaoAutomatica may
            // have kept a higher watermark instead.
            if (indiceConfirmado != indiceLinhaAtual || !ancoraExataConfirmada) return false;

            var musicaAtual = identificadoresMusica[indiceConfirmado];
            var proximoIndice = indiceConfirmado + 1;
            // Only the last line of a group triggers the move.
            if (identificadoresMusica[proximoIndice] == musicaAtual) return false;

            // The watermark is left on the finished line, so the new current line differs from it
            // and LinhaAtualEstaConsumida returns false for it.
            indiceLinhaAtual = proximoIndice;
            identidadeMusicaBloqueada = true;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();
            LimparAncoraRelocalizacaoParaTras();
            LimparHistoricoAncorasLexicais();
            LimparReidentificacaoMusica();
            return true;
        }

        /// <summary>
        /// Unlike ConfirmarPosicaoAutomatica, this sets the watermark to the given line even when
        /// that line is lower. It marks the line confirmed at this time and locks identity.
        /// </summary>
        private void ConfirmarRelocalizacaoParaTras(int indice, TimeSpan timestamp)
        {
            indiceLinhaAtual = ValidarIndice(indice);
            indiceWatermarkAutomatico = indiceLinhaAtual;
            watermarkConfirmadoAutomaticamente = true;
            timestampConfirmacaoWatermark = timestamp;
            identidadeMusicaBloqueada = true;
            LimparReidentificacaoMusica();
        }

        /// <summary>
        /// Processes one observation and returns its outcome. Order checks come first, then the
        /// expiries, then the stages that may end the call early, in this order: expected
        /// next-group transition, reidentification, backward relocalization and local lexical
        /// anchors. Only then does the weighted local and global search decide between reaffirming,
        /// pending, recovering and advancing.
        /// </summary>
        public ResultadoAlinhamentoIncrementalMusica Observar(ObservacaoAsrIncrementalMusica observacao)
        {
            ArgumentNullException.ThrowIfNull(observacao);

            resultadoAncoraAtual = ResultadoAncoraLexical.Vazio;

            // A validação fica antes de qualquer expiração de pendência para que
            // reentregas antigas não consumam a janela atual.
            if (observacao.Id <= ultimoId)
            {
                return CriarResultado(
                    EstadoAlinhamentoIncrementalMusica.Ignorada,
                    motivo: "observacao duplicada ou fora de ordem");
            }

            // A negative time, or one earlier than the last accepted time, is ignored. The id is
            // still consumed, so a resend with the same id is rejected as a duplicate.
            if (observacao.TimestampAudio < TimeSpan.Zero ||
                (ultimoTimestamp is not null && observacao.TimestampAudio < ultimoTimestamp.Value))
            {
                ultimoId = observacao.Id;
                return CriarResultado(
                    EstadoAlinhamentoIncrementalMusica.Ignorada,
                    motivo: "timestamp de audio fora de ordem");
            }

            ultimoId = observacao.Id;
            ultimoTimestamp = observacao.TimestampAudio;
            // Expiries run against the new time before any stage reads the pending state, so stale
            // evidence cannot confirm anything in this call.
            ExpirarPendenciaSeNecessario(observacao.TimestampAudio);
            ExpirarAncoraRecuperacaoSequencialSeNecessario(observacao.TimestampAudio);
            ExpirarAncoraRelocalizacaoParaTrasSeNecessario(observacao.TimestampAudio);
            ExpirarReidentificacaoMusicaSeNecessario(observacao.TimestampAudio);

            var hipotese = Normalizar(observacao.Texto);
            // An empty hypothesis counts as a failure and as a neutral window for any pending move
            // and anchor history. That neutral window can cancel a pending move that has no
            // positive window left.
            if (hipotese.Length == 0)
            {
                falhasConsecutivas++;
                RegistrarJanelaNeutraPendencia(observacao.TimestampAudio);
                RegistrarJanelaSemAncora(observacao.TimestampAudio);
                return CriarResultado(
                    EstadoAlinhamentoIncrementalMusica.SemCorrespondencia,
                    motivo: "hipotese vazia; a posicao foi preservada",
                    evidencias: evidenciasPendentes,
                    necessarias: evidenciasNecessariasPendentes);
            }

            // Tokenization drops single-character words and collapses immediate repeats. A
            // hypothesis such as "e o a" therefore normalizes to non-empty text but yields no
            // tokens.
            var tokensOuvidos = TokenizarSemAlongamentos(hipotese);
            if (tokensOuvidos.Length == 0)
            {
                falhasConsecutivas++;
                RegistrarJanelaNeutraPendencia(observacao.TimestampAudio);
                RegistrarJanelaSemAncora(observacao.TimestampAudio);
                return CriarResultado(
                    EstadoAlinhamentoIncrementalMusica.SemCorrespondencia,
                    motivo: "a hipotese nao contem palavras comparaveis",
                    evidencias: evidenciasPendentes,
                    necessarias: evidenciasNecessariasPendentes);
            }

            var linhaAtualConsumida = LinhaAtualEstaConsumida(observacao.TimestampAudio);
            var inicio = linhaAtualConsumida ? indiceLinhaAtual + 1 : indiceLinhaAtual;
            var fim = Math.Min(
                linhas.Length - 1,
                indiceLinhaAtual + opcoes.LinhasFuturasNaBuscaLocal);

            // Local candidates are computed before the early stages because
            // ProcessarAncoraLexicalLocal uses them to decide whether an anchor is needed.
            var candidatosLocais = AvaliarIntervalo(tokensOuvidos, inicio, fim)
                .Where(CandidatoPertenceAMusicaAtual)
                .ToList();
            // Each early stage returns a finished result when it acts. An expected transition
            // therefore wins over reidentification, which wins over backward relocalization and
            // lexical anchors.
            var transicaoEsperada = ProcessarTransicaoEsperadaParaProximaMusica(
                tokensOuvidos,
                observacao.TimestampAudio,
                observacao.EvidenciaLexicalEstabilizada);
            if (transicaoEsperada is not null)
            {
                return transicaoEsperada;
            }
            var reidentificacaoMusica = ProcessarReidentificacaoMusica(
                tokensOuvidos,
                observacao.TimestampAudio,
                observacao.EvidenciaLexicalEstabilizada);
            if (reidentificacaoMusica is not null)
            {
                return reidentificacaoMusica;
            }
            // Para trás procura somente linhas da própria música atual. Enquanto a
            // reidentificação estiver ambígua entre grupos, a relocalização fica bloqueada.
            var relocalizacaoParaTras = reidentificacaoMusicaAmbiguaEntreGrupos
                ? null
                : ProcessarRelocalizacaoParaTras(
                    tokensOuvidos,
                    observacao.TimestampAudio,
                    observacao.EvidenciaLexicalEstabilizada);
            if (relocalizacaoParaTras is not null)
            {
                return relocalizacaoParaTras;
            }

            // Records an anchor or no-anchor window even when it returns null, which changes the
            // anchor fields of any result built further down.
            var processamentoLexicalLocal = ProcessarAncoraLexicalLocal(
                tokensOuvidos,
                candidatosLocais,
                observacao.TimestampAudio,
                observacao.EvidenciaLexicalEstabilizada);
            if (processamentoLexicalLocal is not null)
            {
                return processamentoLexicalLocal;
            }

            // Picks the best local candidate, possibly keeping the current line, and stores its
            // margin over the runner-up.
            var escolhido = SelecionarCandidato(candidatosLocais);

            var usouJanelaDeRecuperacao = false;

            // Com a linha atual já consumida, uma repetição exata do mesmo texto mais
            // adiante na música é tratada como a próxima ocorrência dessa linha.
            if (linhaAtualConsumida)
            {
                var candidatoRepeticaoFutura = TentarLocalizarRepeticaoFuturaDaLinhaConsumida(tokensOuvidos);
                if (candidatoRepeticaoFutura is not null)
                {
                    escolhido = candidatoRepeticaoFutura;
                    // A repeat found past the local window is treated as coming from the recovery
                    // window, so it is judged with recovery thresholds.
                    usouJanelaDeRecuperacao = candidatoRepeticaoFutura.Indice > fim;
                }
            }

            // A pending recovery whose line lies beyond the local window keeps the global search
            // open on later observations.
            var pendenciaEhAvancoDistante = pendenciaEhRecuperacao && indicePendente > fim;
            // The global search opens only without a plausible local match, and then only after
            // enough failures, for a distant pending recovery, or for a stabilized hypothesis of
            // at least four tokens.
            if (!TemCorrespondenciaLocalPlausivel(escolhido) &&
                (falhasConsecutivas >= opcoes.FalhasAntesDaRecuperacao ||
                 pendenciaEhAvancoDistante ||
                 (observacao.EvidenciaLexicalEstabilizada && tokensOuvidos.Length >= 4)))
            {
                // The global window starts right after the local one and ends
                // SaltoMaximoNaRecuperacao lines ahead of the current line, clamped to the last
                // line; near the end it can be empty.
                var inicioGlobal = fim + 1;
                var fimGlobal = ObterFimBuscaRecuperacao();
                if (inicioGlobal <= fimGlobal)
                {
                    var candidatosGlobais = AvaliarIntervalo(tokensOuvidos, inicioGlobal, fimGlobal)
                        .Where(CandidatoPertenceAMusicaAtual)
                        .ToList();
                    var candidatoGlobal = SelecionarCandidato(candidatosGlobais);
                    // A global candidate replaces the local choice only when it passes the basic
                    // usefulness test.
                    if (TemCorrespondenciaUtil(candidatoGlobal))
                    {
                        escolhido = candidatoGlobal;
                        usouJanelaDeRecuperacao = true;
                    }
                }
            }

            // Null when the windows held no line with tokens in the current group, for example
            // when the consumed current line is the last one.
            if (escolhido is null)
            {
                return RegistrarSemCorrespondencia(
                    "nenhuma linha comparavel",
                    observacao.TimestampAudio);
            }

            // Reafirmar a linha atual não avança a posição, salvo quando a última linha
            // da música foi concluída e a próxima música é antecipada.
            if (escolhido.Indice == indiceLinhaAtual && EvidenciaSuficienteParaLinhaAtual(escolhido))
            {
                identidadeMusicaBloqueada = true;
                falhasConsecutivas = 0;
                LimparPendencia();
                LimparAncoraRecuperacaoSequencial();
                LimparAncoraRelocalizacaoParaTras();
                LimparReidentificacaoMusica();
                // Reaffirming marks the watermark confirmed but keeps the first confirmation time,
                // so once the reaffirmation window passes the search starts on the next line.
                MarcarWatermarkConfirmadoAutomaticamente(indiceLinhaAtual, observacao.TimestampAudio);
                // Reaffirming the last line of a group can still hand over to the next group.
                var antecipouReafirmada = TentarAnteciparProximaMusicaAposConclusao(
                    escolhido,
                    observacao.EvidenciaLexicalEstabilizada);
                return CriarResultado(
                    antecipouReafirmada
                        ? EstadoAlinhamentoIncrementalMusica.Avancou
                        : EstadoAlinhamentoIncrementalMusica.Reafirmada,
                    escolhido,
                    antecipouReafirmada
                        ? "ultima linha concluida; primeiro bloco da proxima musica antecipado"
                        : "a hipotese reafirma a linha atual",
                    evidencias: antecipouReafirmada ? 1 : 0,
                    necessarias: antecipouReafirmada ? 1 : 0,
                    reidentificouMusica: antecipouReafirmada,
                    antecipouProximaMusicaPorConclusao: antecipouReafirmada);
            }

            // Every window above starts at or after the current line, so a value of zero here
            // means the current line won but with too little evidence to reaffirm it.
            var deslocamento = escolhido.Indice - indiceLinhaAtual;
            if (deslocamento <= 0)
            {
                return RegistrarSemCorrespondencia(
                    "nenhuma evidencia para avancar",
                    observacao.TimestampAudio);
            }

            // Any jump of more than one line, or any candidate from the recovery window, counts as
            // distant for the pending and confirmation logic. AvaliarEvidenciaDeAvanco receives
            // only the recovery-window flag, so a two-line jump inside the local window is judged
            // with local-jump thresholds.
            var recuperacaoDistante = usouJanelaDeRecuperacao || deslocamento > 1;
            var (evidenciaAceita, necessarias, motivoAvaliacao) = AvaliarEvidenciaDeAvanco(
                escolhido,
                deslocamento,
                usouJanelaDeRecuperacao,
                observacao.EvidenciaLexicalEstabilizada);

            // A distant move on a hypothesis that equals one full line exactly can take the
            // sequential path: two exact full lines, one right after the other, heard in
            // observations with new audio.
            if (recuperacaoDistante && EhHipoteseDeUmaLinhaCompletaExataEstavel(
                    escolhido,
                    tokensOuvidos,
                    observacao.EvidenciaLexicalEstabilizada))
            {
                // Taken when the regular evidence test rejected the candidate or the line has at
                // most two tokens; otherwise the regular pending flow below handles it.
                if (!evidenciaAceita || escolhido.TotalTokens <= 2)
                {
                    LimparAncoraRelocalizacaoParaTras();
                    // The first such observation only records the anchor and falls to the pending
                    // result below; a later one on the following line confirms.
                    if (TentarConfirmarAncoraRecuperacaoSequencial(
                            escolhido.Indice,
                            observacao.TimestampAudio))
                    {
                        ConfirmarPosicaoAutomatica(
                            escolhido.Indice,
                            observacao.TimestampAudio);
                        var antecipouRecuperacao = TentarAnteciparProximaMusicaAposConclusao(
                            escolhido,
                            observacao.EvidenciaLexicalEstabilizada);
                        falhasConsecutivas = 0;
                        LimparPendencia();
                        LimparAncoraRecuperacaoSequencial();
                        var resultadoRecuperacao = CriarResultado(
                            EstadoAlinhamentoIncrementalMusica.Recuperou,
                            escolhido,
                            "posicao recuperada por duas linhas completas, exatas e consecutivas",
                            evidencias: 2,
                            necessarias: 2,
                            reidentificouMusica: antecipouRecuperacao,
                            antecipouProximaMusicaPorConclusao: antecipouRecuperacao);
                        LimparHistoricoAncorasLexicais();
                        return resultadoRecuperacao;
                    }

                    // Any regular pending move is dropped so it cannot confirm alongside the
                    // sequential anchor.
                    LimparPendencia();
                    return CriarResultado(
                        EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente,
                        escolhido,
                        "linha distante exata localizada; aguardando a linha completa seguinte",
                        evidencias: 1,
                        necessarias: 2);
                }
            }
            // A rejected candidate counts as a failure. An exact full line rejected here keeps the
            // sequential anchor only when it is the anchor line itself or the line right after it.
            if (!evidenciaAceita)
            {
                if (EhLinhaCompletaExataEstavel(escolhido, observacao.EvidenciaLexicalEstabilizada) &&
                    indiceAncoraRecuperacaoSequencial >= 0 &&
                    escolhido.Indice != indiceAncoraRecuperacaoSequencial &&
                    escolhido.Indice != indiceAncoraRecuperacaoSequencial + 1)
                {
                    LimparAncoraRecuperacaoSequencial();
                }

                return RegistrarSemCorrespondencia(
                    motivoAvaliacao,
                    observacao.TimestampAudio,
                    escolhido);
            }

            // An accepted nearby advance by an exact full line makes the sequential anchor stale.
            if (!recuperacaoDistante &&
                EhLinhaCompletaExataEstavel(escolhido, observacao.EvidenciaLexicalEstabilizada))
            {
                LimparAncoraRecuperacaoSequencial();
            }

            // An accepted distant move still confirms at once when it completes the sequential
            // pair, bypassing the pending windows.
            if (recuperacaoDistante &&
                EhLinhaCompletaExataEstavel(escolhido, observacao.EvidenciaLexicalEstabilizada) &&
                TentarConfirmarAncoraRecuperacaoSequencial(
                    escolhido.Indice,
                    observacao.TimestampAudio))
            {
                ConfirmarPosicaoAutomatica(escolhido.Indice, observacao.TimestampAudio);
                var antecipouRecuperacao = TentarAnteciparProximaMusicaAposConclusao(
                    escolhido,
                    observacao.EvidenciaLexicalEstabilizada);
                falhasConsecutivas = 0;
                LimparPendencia();
                LimparAncoraRecuperacaoSequencial();
                var resultadoSequencial = CriarResultado(
                    EstadoAlinhamentoIncrementalMusica.Recuperou,
                    escolhido,
                    "posicao recuperada por duas linhas completas e consecutivas",
                    evidencias: 2,
                    necessarias: 2,
                    reidentificouMusica: antecipouRecuperacao,
                    antecipouProximaMusicaPorConclusao: antecipouRecuperacao);
                LimparHistoricoAncorasLexicais();
                return resultadoSequencial;
            }

            // A new pending move starts when the line changes or the move switches between nearby
            // and distant.
            var novaPendencia = indicePendente != escolhido.Indice ||
                                pendenciaEhRecuperacao != recuperacaoDistante;
            var avancoParaLinhaCompleta = indicePendente >= 0 &&
                escolhido.Indice > indicePendente &&
                escolhido.IndiceInicioContexto <= indicePendente &&
                escolhido.QuantidadeLinhasContexto > 1;
            // IniciarPendencia counts this observation as the first positive window.
            if (novaPendencia && !avancoParaLinhaCompleta)
            {
                IniciarPendencia(
                    escolhido.Indice,
                    recuperacaoDistante,
                    necessarias,
                    observacao.TimestampAudio);
            }
            else
            {
                // A continuing pending move gains a window only after enough new audio.
                // Overlapping windows are reported as pending and add no vote.
                if (!RegistrarJanelaPositivaPendencia(observacao.TimestampAudio, out var motivoJanela))
                {
                    return CriarResultado(
                        recuperacaoDistante
                            ? EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente
                            : EstadoAlinhamentoIncrementalMusica.AvancoPendente,
                        escolhido,
                        motivoJanela,
                        evidenciasPendentes,
                        evidenciasNecessariasPendentes);
                }

                if (avancoParaLinhaCompleta)
                {
                    indicePendente = escolhido.Indice;
                    pendenciaEhRecuperacao |= recuperacaoDistante;
                }

                // The requirement can only grow while the same pending move continues.
                evidenciasNecessariasPendentes = Math.Max(evidenciasNecessariasPendentes, necessarias);
            }

            // Example: with two windows required, the first positive observation returns pending
            // with 1 of 2, and a second spaced observation on the same line confirms.
            if (evidenciasPendentes < evidenciasNecessariasPendentes)
            {
                return CriarResultado(
                    recuperacaoDistante
                        ? EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente
                        : EstadoAlinhamentoIncrementalMusica.AvancoPendente,
                    escolhido,
                    recuperacaoDistante
                        ? "recuperacao aguardando evidencias independentes"
                        : "avanco aguardando estabilidade entre janelas",
                    evidenciasPendentes,
                    evidenciasNecessariasPendentes);
            }

            // Confirmation raises the watermark, locks identity and drops backward and
            // reidentification state; the hand-over to the next group is then tried on the same
            // candidate.
            ConfirmarPosicaoAutomatica(escolhido.Indice, observacao.TimestampAudio);
            var antecipouPorConfirmacao = TentarAnteciparProximaMusicaAposConclusao(
                escolhido,
                observacao.EvidenciaLexicalEstabilizada);
            falhasConsecutivas = 0;
            // Copied before LimparPendencia zeroes the pending fields, so the result reports the
            // evidence that confirmed the move.
            var evidenciasConfirmadas = evidenciasPendentes;
            var necessariasConfirmadas = evidenciasNecessariasPendentes;
            var confirmadaPorRecuperacao = pendenciaEhRecuperacao;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();

            var resultado = CriarResultado(
                confirmadaPorRecuperacao ? EstadoAlinhamentoIncrementalMusica.Recuperou : EstadoAlinhamentoIncrementalMusica.Avancou,
                escolhido,
                confirmadaPorRecuperacao
                    ? (necessariasConfirmadas == 1
                        ? "posicao recuperada pelo consenso lexical das janelas"
                        : "posicao recuperada por evidencias fortes e estaveis")
                    : (necessariasConfirmadas == 1
                        ? "linha confirmada pelo consenso lexical das janelas"
                        : "proxima linha confirmada em janelas sucessivas"),
                evidenciasConfirmadas,
                necessariasConfirmadas,
                reidentificouMusica: antecipouPorConfirmacao,
                antecipouProximaMusicaPorConclusao: antecipouPorConfirmacao);
            // Anchor votes gathered before the move are discarded once it is confirmed.
            LimparHistoricoAncorasLexicais();
            return resultado;
        }

        /// <summary>
        /// True for a stabilized hypothesis that matches every token of a line of at least three
        /// tokens exactly, in adjacent heard positions, with score at least the larger of
        /// LimiarAceitacao and 0.92. Heard words before or after the line are allowed, unlike in
        /// EhHipoteseDeUmaLinhaCompletaExataEstavel.
        /// </summary>
        private bool EhLinhaCompletaExataEstavel(
            Candidato candidato,
            bool evidenciaLexicalEstabilizada)
        {
            return evidenciaLexicalEstabilizada &&
                   candidato.TotalTokens >= 3 &&
                   candidato.TokensCorrespondentes == candidato.TotalTokens &&
                   candidato.TokensExatos == candidato.TotalTokens &&
                   candidato.PrimeiroTokenCorrespondente >= 0 &&
                   candidato.UltimoTokenCorrespondente -
                       candidato.PrimeiroTokenCorrespondente + 1 ==
                       candidato.TotalTokens &&
                   candidato.ScoreLinhaAlvo >= Math.Max(
                       opcoes.LimiarAceitacao,
                       ScoreMinimoLinhaCurta);
        }

        private bool TentarConfirmarAncoraRecuperacaoSequencial(
            int indiceCandidato,
            TimeSpan timestamp)
        {
            // Expiry runs first so an anchor older than ValidadeDaEvidencia cannot pair with this
            // line.
            ExpirarAncoraRecuperacaoSequencialSeNecessario(timestamp);

            if (indiceAncoraRecuperacaoSequencial < 0 ||
                timestampAncoraRecuperacaoSequencial is null)
            {
                indiceAncoraRecuperacaoSequencial = indiceCandidato;
                timestampAncoraRecuperacaoSequencial = timestamp;
                return false;
            }

            // Two zero times count as new audio, since without a clock the spacing cannot be
            // measured.
            var audioNovo = (timestamp == TimeSpan.Zero &&
                             timestampAncoraRecuperacaoSequencial.Value == TimeSpan.Zero) ||
                            timestamp - timestampAncoraRecuperacaoSequencial.Value >=
                            opcoes.MinimoAudioNovoPorEvidencia;
            if (indiceCandidato == indiceAncoraRecuperacaoSequencial + 1 && audioNovo)
            {
                return true;
            }

            if (indiceCandidato != indiceAncoraRecuperacaoSequencial)
            {
                indiceAncoraRecuperacaoSequencial = indiceCandidato;
                timestampAncoraRecuperacaoSequencial = timestamp;
            }

            return false;
        }

        /// <summary>
        /// Drops the anchor once it is older than ValidadeDaEvidencia or the clock ran backward;
        /// with a zero time on either side it is kept.
        /// </summary>
        private void ExpirarAncoraRecuperacaoSequencialSeNecessario(TimeSpan timestamp)
        {
            if (indiceAncoraRecuperacaoSequencial < 0 ||
                timestampAncoraRecuperacaoSequencial is null ||
                timestamp == TimeSpan.Zero ||
                timestampAncoraRecuperacaoSequencial.Value == TimeSpan.Zero)
            {
                return;
            }

            var decorrido = timestamp - timestampAncoraRecuperacaoSequencial.Value;
            if (decorrido < TimeSpan.Zero || decorrido > opcoes.ValidadeDaEvidencia)
            {
                LimparAncoraRecuperacaoSequencial();
            }
        }

        private void LimparAncoraRecuperacaoSequencial()
        {
            indiceAncoraRecuperacaoSequencial = -1;
            timestampAncoraRecuperacaoSequencial = null;
        }

        /// <summary>
        /// Tries to move into the opening block of the following group on one stabilized
        /// observation of at least two tokens, even while identity is locked. Every line of the
        /// block is scored, and the strongest anchor wins: an exact full line beats a unique
        /// n-gram, which beats a unique ordered pair. Ties then go to the longer anchor, the higher
        /// score and the lower index.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica? ProcessarTransicaoEsperadaParaProximaMusica(
            string[] tokensOuvidos,
            TimeSpan timestamp,
            bool evidenciaLexicalEstabilizada)
        {
            if (!evidenciaLexicalEstabilizada || tokensOuvidos.Length < 2)
            {
                return null;
            }

            if (!TentarObterPrimeiroBlocoDaProximaMusica(
                    out var inicioBloco,
                    out var fimBloco,
                    out var identificadorProximaMusica))
            {
                return null;
            }

            var avaliacoes = new List<AvaliacaoTransicaoEsperadaMusica>();
            for (var indice = inicioBloco; indice <= fimBloco; indice++)
            {
                var avaliacao = AvaliarTransicaoEsperadaNaLinha(
                    tokensOuvidos,
                    indice,
                    identificadorProximaMusica);
                if (avaliacao is not null)
                {
                    avaliacoes.Add(avaliacao);
                }
            }

            var melhor = avaliacoes
                .OrderByDescending(avaliacao => avaliacao.Prioridade)
                .ThenByDescending(avaliacao => avaliacao.Ancora.Length)
                .ThenByDescending(avaliacao => avaliacao.Candidato.ScoreLinhaAlvo)
                .ThenBy(avaliacao => avaliacao.Candidato.Indice)
                .FirstOrDefault();
            if (melhor is null)
            {
                return null;
            }

            // Confirmation uses the automatic path, so the new position never falls below the
            // watermark.
            ConfirmarPosicaoAutomatica(melhor.Candidato.Indice, timestamp);
            falhasConsecutivas = 0;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();
            LimparAncoraRelocalizacaoParaTras();
            LimparHistoricoAncorasLexicais();
            return CriarResultado(
                EstadoAlinhamentoIncrementalMusica.Recuperou,
                melhor.Candidato,
                melhor.Motivo,
                evidencias: 1,
                necessarias: 1,
                reidentificouMusica: true);
        }

        private bool TentarObterPrimeiroBlocoDaProximaMusica(
            out int inicioBloco,
            out int fimBloco,
            out int identificadorProximaMusica)
        {
            inicioBloco = -1;
            fimBloco = -1;
            identificadorProximaMusica = -1;

            var musicaAtual = identificadoresMusica[indiceLinhaAtual];
            var fimMusicaAtual = indiceLinhaAtual;
            while (fimMusicaAtual + 1 < linhas.Length &&
                   identificadoresMusica[fimMusicaAtual + 1] == musicaAtual)
            {
                fimMusicaAtual++;
            }

            inicioBloco = fimMusicaAtual + 1;
            if (inicioBloco >= linhas.Length)
            {
                return false;
            }

            identificadorProximaMusica = identificadoresMusica[inicioBloco];
            var fimProximaMusica = inicioBloco;
            while (fimProximaMusica + 1 < linhas.Length &&
                   identificadoresMusica[fimProximaMusica + 1] == identificadorProximaMusica)
            {
                fimProximaMusica++;
            }

            fimBloco = Math.Min(fimProximaMusica, inicioBloco + quantidadeLinhasPrimeiroBlocoMusica - 1);
            return true;
        }

        /// <summary>
        /// Lines with fewer than two tokens cannot anchor a transition. The candidate is scored
        /// against the line alone, and the three tests run from strongest to weakest, returning the
        /// first that holds.
        /// </summary>
        private AvaliacaoTransicaoEsperadaMusica? AvaliarTransicaoEsperadaNaLinha(
            string[] tokensOuvidos,
            int indice,
            int identificadorProximaMusica)
        {
            var linha = linhas[indice];
            if (linha.Tokens.Length < 2)
            {
                return null;
            }

            var candidato = AvaliarCandidato(
                tokensOuvidos,
                linha,
                linha,
                indice,
                indice);

            // Needs every token matched exactly, at least one distinctive word, a score of at
            // least the larger of LimiarAceitacao and 0.90, and the whole line as a contiguous run
            // in the hypothesis. No probe window of another group may contain that run.
            var frasesExatasEConsecutivas =
                candidato.TokensCorrespondentes == candidato.TotalTokens &&
                candidato.TokensExatos == candidato.TotalTokens &&
                candidato.TokensDistintivos >= 1 &&
                candidato.ScoreLinhaAlvo >= Math.Max(
                    opcoes.LimiarAceitacao,
                    PesoMinimoParExatoPelaProximidade) &&
                ContemSequenciaContigua(tokensOuvidos, linha.Tokens) &&
                AncoraIdentificaSomenteMusica(linha.Tokens, identificadorProximaMusica, true);
            if (frasesExatasEConsecutivas)
            {
                return new AvaliacaoTransicaoEsperadaMusica(
                    candidato,
                    linha.Tokens,
                    3,
                    "proxima musica esperada confirmada por frase exata estabilizada");
            }

            var ancoraNGrama = EncontrarNGramaUnicoParaTransicaoEsperada(
                tokensOuvidos,
                linha,
                identificadorProximaMusica);
            if (ancoraNGrama is not null)
            {
                return new AvaliacaoTransicaoEsperadaMusica(
                    candidato,
                    ancoraNGrama,
                    2,
                    "proxima musica esperada confirmada por n-grama estabilizado e unico");
            }

            var ancoraPar = EncontrarParUnicoParaTransicaoEsperada(
                tokensOuvidos,
                linha,
                identificadorProximaMusica);
            return ancoraPar is null
                ? null
                : new AvaliacaoTransicaoEsperadaMusica(
                    candidato,
                    ancoraPar,
                    1,
                    "proxima musica esperada confirmada por par lexical estabilizado e unico");
        }

        /// <summary>
        /// Tries sub-runs of the line from the longest down to three tokens, leftmost first. It
        /// returns the first one that has two distinctive words, that the hypothesis contains
        /// contiguously and that no other group contains. The length is capped by the hypothesis
        /// length, since a longer run cannot fit in it.
        /// </summary>
        private string[]? EncontrarNGramaUnicoParaTransicaoEsperada(
            IReadOnlyList<string> tokensOuvidos,
            LinhaPreparada linha,
            int identificadorProximaMusica)
        {
            var maiorTamanho = Math.Min(tokensOuvidos.Count, linha.Tokens.Length);
            for (var tamanho = maiorTamanho; tamanho >= 3; tamanho--)
            {
                for (var inicio = 0; inicio + tamanho <= linha.Tokens.Length; inicio++)
                {
                    var ancora = linha.Tokens.Skip(inicio).Take(tamanho).ToArray();
                    if (ancora.Count(EhDistintivo) >= 2 &&
                        ContemSequenciaContigua(tokensOuvidos, ancora) &&
                        AncoraIdentificaSomenteMusica(ancora, identificadorProximaMusica, true))
                    {
                        return ancora;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses the heaviest ordered pair of different words in the line that has a distinctive
        /// word, a combined weight of at least 0.90, appears in order in the hypothesis and in no
        /// other group. Ties keep the first pair found.
        /// </summary>
        private string[]? EncontrarParUnicoParaTransicaoEsperada(
            IReadOnlyList<string> tokensOuvidos,
            LinhaPreparada linha,
            int identificadorProximaMusica)
        {
            string[]? melhorPar = null;
            var melhorPeso = 0d;

            for (var indice = 0; indice < linha.Tokens.Length - 1; indice++)
            {
                for (var proximoIndice = indice + 1; proximoIndice < linha.Tokens.Length; proximoIndice++)
                {
                    if (linha.Tokens[indice] == linha.Tokens[proximoIndice])
                    {
                        continue;
                    }

                    var par = new[] { linha.Tokens[indice], linha.Tokens[proximoIndice] };
                    var distintivas = par.Count(EhDistintivo);
                    var peso = linha.Pesos[indice] + linha.Pesos[proximoIndice];
                    if (distintivas < 1 ||
                        peso < PesoMinimoParExatoPelaProximidade ||
                        !ContemParEmOrdem(tokensOuvidos, par) ||
                        !AncoraIdentificaSomenteMusica(par, identificadorProximaMusica, false))
                    {
                        continue;
                    }

                    if (melhorPar is null || peso > melhorPeso)
                    {
                        melhorPar = par;
                        melhorPeso = peso;
                    }
                }
            }

            return melhorPar;
        }

        /// <summary>
        /// Collects every group in which some window of up to max(4,
        /// quantidadeLinhasPrimeiroBlocoMusica) consecutive lines, starting at any line, contains
        /// the anchor, either contiguously or as an ordered pair. Windows accumulate tokens across
        /// lines, so an anchor split over a line break also counts. The callers here pass anchors
        /// taken from a line of the expected group, so that group is always found and the result is
        /// true exactly when no other group matches.
        /// </summary>
        private bool AncoraIdentificaSomenteMusica(
            IReadOnlyList<string> ancora,
            int identificadorEsperado,
            bool exigirContiguidade)
        {
            var musicasCompativeis = new HashSet<int>();
            var limiteSondagem = Math.Max(4, quantidadeLinhasPrimeiroBlocoMusica);
            for (var inicioSondagem = 0; inicioSondagem < linhas.Length; inicioSondagem++)
            {
                var identificador = identificadoresMusica[inicioSondagem];
                // A group already known to match needs no further probing.
                if (musicasCompativeis.Contains(identificador))
                {
                    continue;
                }

                var tokensSondagem = new List<string>();
                for (var indice = inicioSondagem;
                     indice < linhas.Length &&
                     indice < inicioSondagem + limiteSondagem &&
                     identificadoresMusica[indice] == identificador;
                     indice++)
                {
                    tokensSondagem.AddRange(linhas[indice].Tokens);
                    var ancoraReconhecida = exigirContiguidade
                        ? ContemSequenciaContigua(tokensSondagem, ancora)
                        : ContemParEmOrdem(tokensSondagem, ancora);
                    if (ancoraReconhecida)
                    {
                        musicasCompativeis.Add(identificador);
                        break;
                    }
                }
            }

            // Repetições dentro da mesma música respondem pelo mesmo identificador.
            // Só uma segunda música compatível bloqueia a antecipação.
            return musicasCompativeis.Count == 1 &&
                   musicasCompativeis.Contains(identificadorEsperado);
        }

        /// <summary>
        /// Matches the hypothesis against every line of every group and keeps trails of strong
        /// matches on adjacent lines. A stabilized hypothesis extends trails only with enough new
        /// audio and a text different from the last one. When the longest trail reaches the
        /// required length in a single group, and identity is unlocked or failures reached the
        /// threshold, the position moves to the end of that trail.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica? ProcessarReidentificacaoMusica(
            string[] tokensOuvidos,
            TimeSpan timestamp,
            bool evidenciaLexicalEstabilizada)
        {
            // A single group leaves nothing to reidentify.
            if (!evidenciaLexicalEstabilizada || identificadoresMusica.Distinct().Count() <= 1)
            {
                return null;
            }

            var evidenciasFortes = AvaliarEvidenciasFortesReidentificacaoMusica(tokensOuvidos);
            if (evidenciasFortes.Count == 0)
            {
                return null;
            }

            // The token key detects the same hypothesis arriving again in overlapping windows.
            var chaveHipotese = CriarChaveTokens(tokensOuvidos);
            if (pistasReidentificacaoMusica.Count == 0)
            {
                IniciarPistasReidentificacaoMusica(evidenciasFortes, timestamp, chaveHipotese);
            }
            else
            {
                // A missing previous time is taken as zero.
                var ultimoRelogio = timestampUltimaLinhaReidentificacaoMusica ?? TimeSpan.Zero;
                var audioNovo = (timestamp == TimeSpan.Zero && ultimoRelogio == TimeSpan.Zero) ||
                                timestamp - ultimoRelogio >= opcoes.MinimoAudioNovoPorEvidencia;
                var hipoteseRepetida = string.Equals(
                    chaveHipotese,
                    chaveUltimaHipoteseReidentificacaoMusica,
                    StringComparison.Ordinal);
                // Without new audio, or with the same text, the observation is skipped and the
                // trails are left untouched.
                if (!audioNovo || hipoteseRepetida)
                {
                    return null;
                }

                // Keeps the best-scoring strong match per line for the extension test.
                var candidatosPorLinha = evidenciasFortes
                    .GroupBy(candidato => candidato.Indice)
                    .ToDictionary(
                        grupo => grupo.Key,
                        grupo => grupo.OrderByDescending(item => item.ScoreLinhaAlvo).First());

                var pistasEstendidas = new List<PistaReidentificacaoMusica>();
                foreach (var pista in pistasReidentificacaoMusica)
                {
                    for (var deslocamento = 1; deslocamento <= 3; deslocamento++)
                    {
                        var indiceEsperado = pista.IndiceLinha + deslocamento;
                        if (indiceEsperado >= linhas.Length ||
                            identificadoresMusica[indiceEsperado] != pista.IdentificadorMusica)
                        {
                            break;
                        }

                        // Linhas curtas intermediárias podem ser puladas, mas não
                        // participam sozinhas da trajetória.
                        var todasCurtas = Enumerable.Range(
                                pista.IndiceLinha + 1,
                                Math.Max(0, deslocamento - 1))
                            .All(indice => linhas[indice].Tokens.Length <= 2);
                        // A following line with the same normalized text as the trail's line
                        // cannot extend it, so a repeated line cannot build a trail by itself.
                        if (!todasCurtas ||
                            !candidatosPorLinha.TryGetValue(indiceEsperado, out var candidatoPosterior) ||
                            string.Equals(
                                Normalizar(linhasOriginais[indiceEsperado]),
                                Normalizar(linhasOriginais[pista.IndiceLinha]),
                                StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // One trail can branch into several extended trails, one per matching
                        // offset.
                        pistasEstendidas.Add(new PistaReidentificacaoMusica(
                            indiceEsperado,
                            pista.IdentificadorMusica,
                            pista.QuantidadeLinhas + 1,
                            Math.Min(pista.MenorScore, candidatoPosterior.ScoreLinhaAlvo)));
                    }
                }

                // Extended trails replace all previous ones, so trails that did not extend are
                // dropped. A three-line requirement set by an earlier ambiguity is kept.
                if (pistasEstendidas.Count > 0)
                {
                    SubstituirPistasReidentificacaoMusica(
                        pistasEstendidas,
                        timestamp,
                        chaveHipotese,
                        preservarNecessidadeDeTerceiraLinha: true);
                }
                else
                {
                    // Uma linha já observada, sem o deslocamento esperado, não reinicia as pistas.
                    var temHipoteseJaObservada = evidenciasFortes.Any(evidencia =>
                        pistasReidentificacaoMusica.Any(pista => pista.IndiceLinha == evidencia.Indice));
                    if (temHipoteseJaObservada)
                    {
                        timestampUltimaLinhaReidentificacaoMusica = timestamp;
                        chaveUltimaHipoteseReidentificacaoMusica = chaveHipotese;
                        return null;
                    }

                    // With no extension and no overlap with known trails, the trails restart from
                    // this observation's matches, which also resets the requirement to two lines.
                    IniciarPistasReidentificacaoMusica(evidenciasFortes, timestamp, chaveHipotese);
                }
            }

            var maiorTrajetoria = pistasReidentificacaoMusica.Count == 0
                ? 0
                : pistasReidentificacaoMusica.Max(pista => pista.QuantidadeLinhas);
            // A single matched line never acts on its own.
            if (maiorTrajetoria < 2)
            {
                return null;
            }

            // Trajetórias mais longas em músicas diferentes tornam a evidência ambígua
            // e passam a exigir uma terceira linha.
            var musicasCandidatas = pistasReidentificacaoMusica
                .Where(pista => pista.QuantidadeLinhas == maiorTrajetoria)
                .Select(pista => pista.IdentificadorMusica)
                .Distinct()
                .ToArray();
            // Once set by an ambiguity, the three-line requirement stays until the trails restart
            // or are cleared.
            reidentificacaoMusicaAmbiguaEntreGrupos = musicasCandidatas.Length > 1;
            if (reidentificacaoMusicaAmbiguaEntreGrupos)
            {
                linhasNecessariasReidentificacaoMusica = 3;
                return null;
            }

            var grupoCandidato = musicasCandidatas[0];
            var grupoAtual = identificadoresMusica[indiceLinhaAtual];
            var mesmaMusicaDaPosicao = grupoCandidato == grupoAtual;
            // While identity is locked, trails act only after enough failures; a trail shorter
            // than the requirement waits for more lines.
            if ((identidadeMusicaBloqueada &&
                 falhasConsecutivas < opcoes.FalhasAntesDaRecuperacao) ||
                maiorTrajetoria < linhasNecessariasReidentificacaoMusica)
            {
                return null;
            }

            var trajetoriasElegiveis = pistasReidentificacaoMusica
                .Where(pista => pista.QuantidadeLinhas == maiorTrajetoria &&
                                pista.IdentificadorMusica == grupoCandidato);
            var trajetoria = mesmaMusicaDaPosicao
                ? trajetoriasElegiveis
                    .OrderBy(pista => pista.IndiceLinha > indiceLinhaAtual ? 0 : pista.IndiceLinha == indiceLinhaAtual ? 1 : 2)
                    .ThenBy(pista => pista.IndiceLinha > indiceLinhaAtual ? pista.IndiceLinha - indiceLinhaAtual : pista.IndiceLinha == indiceLinhaAtual ? 0 : indiceLinhaAtual - pista.IndiceLinha)
                    .ThenBy(pista => pista.IndiceLinha)
                    .First()
                : trajetoriasElegiveis
                    .OrderBy(pista => Math.Abs((long)pista.IndiceLinha - indiceLinhaAtual))
                    .ThenBy(pista => pista.IndiceLinha)
                    .First();
            // Every trail left at this point ends on a line matched in this observation, since
            // both restarted and extended trails come from evidenciasFortes, so First finds an
            // entry.
            var melhorEvidencia = evidenciasFortes
                .Where(candidato => candidato.Indice == trajetoria.IndiceLinha)
                .OrderByDescending(candidato => candidato.ScoreLinhaAlvo)
                .First();
            var evidenciasConfirmadas = trajetoria.QuantidadeLinhas;
            var necessariasConfirmadas = linhasNecessariasReidentificacaoMusica;
            // A trail that ends below the watermark moves the watermark back with it; otherwise
            // the automatic path keeps the watermark as a floor.
            var relocalizouParaTras = trajetoria.IndiceLinha < indiceWatermarkAutomatico;
            if (relocalizouParaTras)
            {
                ConfirmarRelocalizacaoParaTras(trajetoria.IndiceLinha, timestamp);
            }
            else
            {
                ConfirmarPosicaoAutomatica(trajetoria.IndiceLinha, timestamp);
            }
            falhasConsecutivas = 0;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();
            LimparAncoraRelocalizacaoParaTras();
            LimparHistoricoAncorasLexicais();
            return CriarResultado(
                EstadoAlinhamentoIncrementalMusica.Recuperou,
                melhorEvidencia,
                mesmaMusicaDaPosicao
                    ? "posicao recuperada por linhas adjacentes fortes e estabilizadas na musica atual"
                    : "musica reidentificada por linhas adjacentes fortes e estabilizadas",
                evidenciasConfirmadas,
                necessariasConfirmadas,
                relocalizouParaTras,
                reidentificouMusica: !mesmaMusicaDaPosicao);
        }

        /// <summary>
        /// Scores every line of at least two tokens on its own and keeps those that pass one of
        /// three tests: an exact full line, a large phrase with most of its weight matched, or a
        /// long, partly matched phrase in the current group while identity is locked and failures
        /// reached the threshold.
        /// </summary>
        private List<Candidato> AvaliarEvidenciasFortesReidentificacaoMusica(string[] tokensOuvidos)
        {
            var evidencias = new List<Candidato>();
            for (var indice = 0; indice < linhas.Length; indice++)
            {
                var linha = linhas[indice];
                if (linha.Tokens.Length < 2)
                {
                    continue;
                }

                var candidato = AvaliarCandidato(
                    tokensOuvidos,
                    linha,
                    linha,
                    indice,
                    indice);
                var linhaExata = candidato.TokensCorrespondentes == candidato.TotalTokens &&
                                 candidato.TokensExatos == candidato.TotalTokens &&
                                 candidato.ScoreLinhaAlvo >= Math.Max(
                                     opcoes.LimiarAceitacao,
                                     PesoMinimoParExatoPelaProximidade);
                // Example: a line of total weight 4.0 with 2.4 matched gives 0.60, enough for the
                // 0.58 of the large-phrase test.
                var proporcaoPesoCorrespondente = candidato.PesoTotalLinha > 0
                    ? candidato.PesoCorrespondente / candidato.PesoTotalLinha
                    : 0d;
                var fraseGrandeEExclusiva = candidato.TotalTokens >= 4 &&
                                             candidato.TokensCorrespondentes >= 3 &&
                                             candidato.TokensExatos >= Math.Max(2, candidato.TokensCorrespondentes - 1) &&
                                             candidato.TokensDistintivos >= 2 &&
                                             proporcaoPesoCorrespondente >= 0.58 &&
                                             candidato.ScoreLinhaAlvo >= Math.Max(
                                                 opcoes.LimiarAceitacao,
                                                 0.64);
                // This test only admits lines of the current group, so the trails it starts stay
                // inside that group.
                var fraseMuitoExclusivaEReforcada =
                    identidadeMusicaBloqueada &&
                    falhasConsecutivas >= opcoes.FalhasAntesDaRecuperacao &&
                    identificadoresMusica[indice] == identificadoresMusica[indiceLinhaAtual] &&
                    candidato.TotalTokens >= 5 &&
                    candidato.TokensCorrespondentes >= 3 &&
                    candidato.TokensExatos == candidato.TokensCorrespondentes &&
                    candidato.TokensDistintivos >= 2 &&
                    proporcaoPesoCorrespondente >= 0.45 &&
                    candidato.ScoreLinhaAlvo >= Math.Max(
                        opcoes.LimiarAceitacao,
                        0.64);
                if (linhaExata || fraseGrandeEExclusiva || fraseMuitoExclusivaEReforcada)
                {
                    evidencias.Add(candidato);
                }
            }

            return evidencias;
        }

        /// <summary>
        /// Starts one single-line trail per strong match and resets the required length to two.
        /// </summary>
        private void IniciarPistasReidentificacaoMusica(
            IEnumerable<Candidato> evidencias,
            TimeSpan timestamp,
            string chaveHipotese)
        {
            var pistas = evidencias.Select(candidato => new PistaReidentificacaoMusica(
                candidato.Indice,
                identificadoresMusica[candidato.Indice],
                1,
                candidato.ScoreLinhaAlvo));
            SubstituirPistasReidentificacaoMusica(
                pistas,
                timestamp,
                chaveHipotese,
                preservarNecessidadeDeTerceiraLinha: false);
        }

        /// <summary>
        /// Replaces all trails, keeping per group and line the longest trail and then the one with
        /// the higher lowest score, and records the time and text of this observation. The
        /// ambiguity flag is reset here and recomputed by the caller.
        /// </summary>
        private void SubstituirPistasReidentificacaoMusica(
            IEnumerable<PistaReidentificacaoMusica> pistas,
            TimeSpan timestamp,
            string chaveHipotese,
            bool preservarNecessidadeDeTerceiraLinha)
        {
            pistasReidentificacaoMusica.Clear();
            pistasReidentificacaoMusica.AddRange(pistas
                .GroupBy(pista => (pista.IdentificadorMusica, pista.IndiceLinha))
                .Select(grupo => grupo
                    .OrderByDescending(pista => pista.QuantidadeLinhas)
                    .ThenByDescending(pista => pista.MenorScore)
                    .First()));
            timestampUltimaLinhaReidentificacaoMusica = timestamp;
            chaveUltimaHipoteseReidentificacaoMusica = chaveHipotese;
            reidentificacaoMusicaAmbiguaEntreGrupos = false;
            if (!preservarNecessidadeDeTerceiraLinha)
            {
                linhasNecessariasReidentificacaoMusica = 2;
            }
        }

        /// <summary>
        /// Clears the trails once the last trail observation is older than ValidadeDaEvidencia; a
        /// zero time on either side disables this.
        /// </summary>
        private void ExpirarReidentificacaoMusicaSeNecessario(TimeSpan timestamp)
        {
            if (timestampUltimaLinhaReidentificacaoMusica is null ||
                timestamp == TimeSpan.Zero ||
                timestampUltimaLinhaReidentificacaoMusica.Value == TimeSpan.Zero)
            {
                return;
            }

            var decorrido = timestamp - timestampUltimaLinhaReidentificacaoMusica.Value;
            if (decorrido < TimeSpan.Zero || decorrido > opcoes.ValidadeDaEvidencia)
            {
                LimparReidentificacaoMusica();
            }
        }

        private void LimparReidentificacaoMusica()
        {
            pistasReidentificacaoMusica.Clear();
            timestampUltimaLinhaReidentificacaoMusica = null;
            chaveUltimaHipoteseReidentificacaoMusica = string.Empty;
            reidentificacaoMusicaAmbiguaEntreGrupos = false;
            linhasNecessariasReidentificacaoMusica = 2;
        }

        /// <summary>
        /// Lets the position move back within the current group when the hypothesis equals an
        /// earlier line exactly. An exact match on one earlier line only records an anchor. A later
        /// observation with new audio and different text that equals the line right after an anchor
        /// confirms, but only once failures reach FalhasAntesDaRecuperacao; before that, the anchor
        /// follows the heard lines while the later stages handle the observation.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica? ProcessarRelocalizacaoParaTras(
            string[] tokensOuvidos,
            TimeSpan timestamp,
            bool evidenciaLexicalEstabilizada)
        {
            // Uma hipótese idêntica a uma linha da música atual a partir da marca
            // automática não relocaliza para trás e descarta a âncora pendente.
            if (!evidenciaLexicalEstabilizada || indiceWatermarkAutomatico <= 0)
            {
                return null;
            }

            var podeRecuperarPorFalhas = falhasConsecutivas >= opcoes.FalhasAntesDaRecuperacao;
            var hipoteseRepeteLinhaAutomatica = Enumerable.Range(
                    indiceWatermarkAutomatico,
                    linhas.Length - indiceWatermarkAutomatico)
                .Any(indice => identificadoresMusica[indice] == identificadoresMusica[indiceLinhaAtual] &&
                               tokensOuvidos.SequenceEqual(linhas[indice].Tokens, StringComparer.Ordinal));
            if (hipoteseRepeteLinhaAutomatica)
            {
                LimparAncoraRelocalizacaoParaTras();
                return null;
            }

            // Candidates are earlier lines of the current group that the hypothesis equals token
            // for token; several identical earlier lines can all qualify.
            var candidatosPassados = AvaliarIntervalo(
                    tokensOuvidos,
                    0,
                    indiceWatermarkAutomatico - 1)
                .Where(candidato =>
                    CandidatoPertenceAMusicaAtual(candidato) &&
                    EhHipoteseDeUmaLinhaCompletaExataEstavel(
                        candidato,
                        tokensOuvidos,
                        evidenciaLexicalEstabilizada))
                .ToList();
            if (candidatosPassados.Count == 0)
            {
                return null;
            }

            ExpirarAncoraRelocalizacaoParaTrasSeNecessario(timestamp);

            if (indicesAncoraRelocalizacaoParaTras.Count > 0 &&
                timestampAncoraRelocalizacaoParaTras is not null)
            {
                // Two zero times count as enough new audio.
                var ancoraEmTempo = (timestamp == TimeSpan.Zero &&
                                     timestampAncoraRelocalizacaoParaTras.Value == TimeSpan.Zero) ||
                                    timestamp - timestampAncoraRelocalizacaoParaTras.Value >=
                                    opcoes.MinimoAudioNovoPorEvidencia;
                // The same text heard again in overlapping windows cannot act as the following
                // line.
                var ancoraTextoDiferente = !string.Equals(
                    CriarChaveTokens(tokensOuvidos),
                    chaveTextoAncoraRelocalizacaoParaTras,
                    StringComparison.Ordinal);
                if (ancoraEmTempo && ancoraTextoDiferente)
                {
                    var ancoras = indicesAncoraRelocalizacaoParaTras.ToHashSet();
                    var consecutivo = candidatosPassados
                        .Where(candidato => ancoras.Contains(candidato.Indice - 1))
                        .OrderByDescending(candidato => candidato.Indice)
                        .FirstOrDefault();
                    if (consecutivo is not null && podeRecuperarPorFalhas)
                    {
                        ConfirmarRelocalizacaoParaTras(consecutivo.Indice, timestamp);
                        falhasConsecutivas = 0;
                        LimparPendencia();
                        LimparAncoraRecuperacaoSequencial();
                        LimparAncoraRelocalizacaoParaTras();
                        LimparHistoricoAncorasLexicais();
                        return CriarResultado(
                            EstadoAlinhamentoIncrementalMusica.Recuperou,
                            consecutivo,
                            "relocalizacao para tras confirmada por duas linhas completas, exatas e consecutivas",
                            evidencias: 2,
                            necessarias: 2,
                            relocalizouParaTras: true);
                    }

                    // Below the failure threshold the anchor advances to the lines just heard, so
                    // a chain of exact lines stays ready for when failures reach the threshold.
                    if (consecutivo is not null)
                    {
                        IniciarAncoraRelocalizacaoParaTras(
                            candidatosPassados.Select(candidato => candidato.Indice),
                            timestamp);
                        return null;
                    }
                }

                // The anchor restarts on other lines only with new audio and new text. Hearing an
                // anchored line again, or the same text, leaves the anchor and its time as they
                // are.
                var ancoraJaObservada = candidatosPassados
                    .Any(candidato => indicesAncoraRelocalizacaoParaTras.Contains(candidato.Indice));
                if (ancoraEmTempo && ancoraTextoDiferente && !ancoraJaObservada)
                {
                    IniciarAncoraRelocalizacaoParaTras(
                        candidatosPassados.Select(candidato => candidato.Indice),
                        timestamp);
                }
            }
            else
            {
                IniciarAncoraRelocalizacaoParaTras(
                    candidatosPassados.Select(candidato => candidato.Indice),
                    timestamp);
            }

            var escolhido = candidatosPassados
                .OrderByDescending(candidato => candidato.Indice)
                .First();
            // Below the failure threshold the anchor is tracked without a result, and Observar
            // continues with the later stages.
            if (!podeRecuperarPorFalhas)
            {
                return null;
            }

            return CriarResultado(
                EstadoAlinhamentoIncrementalMusica.RelocalizacaoPendente,
                escolhido,
                "linha anterior exata localizada; aguardando a linha completa seguinte",
                evidencias: 1,
                necessarias: 2);
        }

        /// <summary>
        /// Stricter than EhLinhaCompletaExataEstavel: two tokens are enough, but the score must
        /// reach the larger of LimiarAceitacao and 0.96, and the hypothesis must consist of exactly
        /// the line's tokens with nothing before or after.
        /// </summary>
        private bool EhHipoteseDeUmaLinhaCompletaExataEstavel(
            Candidato candidato,
            IReadOnlyList<string> tokensOuvidos,
            bool evidenciaLexicalEstabilizada)
        {
            return evidenciaLexicalEstabilizada &&
                   candidato.TotalTokens >= 2 &&
                   candidato.TokensCorrespondentes == candidato.TotalTokens &&
                   candidato.TokensExatos == candidato.TotalTokens &&
                   candidato.PrimeiroTokenCorrespondente >= 0 &&
                   candidato.UltimoTokenCorrespondente -
                       candidato.PrimeiroTokenCorrespondente + 1 ==
                       candidato.TotalTokens &&
                   candidato.ScoreLinhaAlvo >= Math.Max(opcoes.LimiarAceitacao, 0.96) &&
                   tokensOuvidos.Count == linhas[candidato.Indice].Tokens.Length &&
                   tokensOuvidos.SequenceEqual(
                       linhas[candidato.Indice].Tokens,
                       StringComparer.Ordinal);
        }

        private void IniciarAncoraRelocalizacaoParaTras(
            IEnumerable<int> indices,
            TimeSpan timestamp)
        {
            // Uma nova âncora para trás descarta a pendência de avanço, a âncora
            // sequencial e o histórico de âncoras lexicais.
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();
            LimparHistoricoAncorasLexicais();
            indicesAncoraRelocalizacaoParaTras.Clear();
            indicesAncoraRelocalizacaoParaTras.AddRange(indices.Distinct().OrderBy(indice => indice));
            timestampAncoraRelocalizacaoParaTras = timestamp;
            // Every anchor line equals the heard tokens, so the key of the lowest one is the key
            // of the hypothesis that created the anchor.
            chaveTextoAncoraRelocalizacaoParaTras = indicesAncoraRelocalizacaoParaTras.Count == 0
                ? string.Empty
                : CriarChaveTokens(linhas[indicesAncoraRelocalizacaoParaTras[0]].Tokens);
        }

        /// <summary>
        /// Drops the anchor once it is older than ValidadeDaEvidencia or the clock ran backward; a
        /// zero time on either side keeps it.
        /// </summary>
        private void ExpirarAncoraRelocalizacaoParaTrasSeNecessario(TimeSpan timestamp)
        {
            if (indicesAncoraRelocalizacaoParaTras.Count == 0 ||
                timestampAncoraRelocalizacaoParaTras is null ||
                timestamp == TimeSpan.Zero ||
                timestampAncoraRelocalizacaoParaTras.Value == TimeSpan.Zero)
            {
                return;
            }

            var decorrido = timestamp - timestampAncoraRelocalizacaoParaTras.Value;
            if (decorrido < TimeSpan.Zero || decorrido > opcoes.ValidadeDaEvidencia)
            {
                LimparAncoraRelocalizacaoParaTras();
            }
        }

        private void LimparAncoraRelocalizacaoParaTras()
        {
            indicesAncoraRelocalizacaoParaTras.Clear();
            timestampAncoraRelocalizacaoParaTras = null;
            chaveTextoAncoraRelocalizacaoParaTras = string.Empty;
        }

        /// <summary>
        /// Joins tokens with a control character that Normalizar never lets into a token, so
        /// different token lists always get different keys.
        /// </summary>
        private static string CriarChaveTokens(IEnumerable<string> tokens)
        {
            return string.Join("\u001F", tokens);
        }

        /// <summary>
        /// Uses ordered word pairs or n-grams from the next two lines of the current group as votes
        /// for one of those lines. An advance is confirmed by one vote on a stabilized plausible
        /// anchor, by two strong votes or by three votes of any kind. Returns null when there is no
        /// anchor, when the regular candidate already matches the anchor line well, or while votes
        /// are missing, so the regular search runs.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica? ProcessarAncoraLexicalLocal(
            string[] tokensOuvidos,
            IReadOnlyList<Candidato> candidatosLocais,
            TimeSpan timestamp,
            bool evidenciaLexicalEstabilizada)
        {
            var avaliacao = SelecionarAncoraLexicalLocal(tokensOuvidos);
            if (avaliacao is null)
            {
                RegistrarJanelaSemAncora(timestamp);
                return null;
            }

            // Without stabilization only strong anchors may vote.
            if (!evidenciaLexicalEstabilizada && !avaliacao.ElegivelSemConsensoEstabilizado)
            {
                RegistrarJanelaSemAncora(timestamp);
                return null;
            }

            // When the regular candidate for the anchor line is already good, with score at least
            // the larger of LimiarAceitacao and 0.88 and three matched tokens, the regular search
            // decides, unless a stabilized proximity anchor is present.
            var candidatoAncora = candidatosLocais.FirstOrDefault(item => item.Indice == avaliacao.IndiceLinha);
            if (candidatoAncora is not null &&
                candidatoAncora.ScoreLinhaAlvo >= Math.Max(opcoes.LimiarAceitacao, 0.88) &&
                candidatoAncora.TokensCorrespondentes >= 3 &&
                (!evidenciaLexicalEstabilizada || !avaliacao.PermiteConsensoPelaProximidade))
            {
                LimparHistoricoAncorasLexicais();
                return null;
            }

            // A strong anchor on another line cancels a pending move elsewhere.
            if (avaliacao.Forte && indicePendente >= 0 && indicePendente != avaliacao.IndiceLinha)
            {
                LimparPendencia();
            }

            // Votes gather for one line at a time; a vote for a different line starts the history
            // over.
            if (historicoAncorasLexicais.Any(registro =>
                    registro.IndiceLinha >= 0 && registro.IndiceLinha != avaliacao.IndiceLinha))
            {
                LimparHistoricoAncorasLexicais();
            }

            // The vote counts only when enough new audio passed since the last recorded anchor
            // window.
            var votoNovo = RegistrarJanelaAncora(avaliacao, timestamp);
            var (votosFortes, votosRegistrados) = ContarVotosAncora(avaliacao.IndiceLinha);
            var forteEmDuasJanelas = votosFortes >= 2;
            var grupoEmTresJanelas = votosRegistrados >= 3;
            var votoUnicoPlausivel = evidenciaLexicalEstabilizada && (
                avaliacao.Forte ||
                avaliacao.PermiteConsensoPelaProximidade);
            // Example: a stabilized hypothesis with a strong pair on the next line confirms in the
            // first window with new audio. Without stabilization the same strong pair needs a
            // second strong vote, and an anchor that is not strong needs three windows.
            var confirmada = votoUnicoPlausivel && votoNovo ||
                             forteEmDuasJanelas ||
                             grupoEmTresJanelas;
            // Reported requirement: 1, 2 or 3 for the rule that confirmed, or for the rule still
            // open, which is 2 for a strong anchor and 3 otherwise.
            var requisitoConfirmacao = votoUnicoPlausivel && votoNovo
                ? 1
                : forteEmDuasJanelas
                    ? 2
                    : grupoEmTresJanelas
                        ? 3
                        : avaliacao.Forte ? 2 : 3;
            var votosConsiderados = requisitoConfirmacao == 2 ? votosFortes : votosRegistrados;
            var motivoJanela = !votoNovo
                ? "a janela sobreposta ainda nao trouxe audio novo para outro voto"
                : confirmada
                    ? (votoUnicoPlausivel && votoNovo
                        ? "linha local confirmada por ancoras ja estaveis entre janelas"
                        : "linha local confirmada por palavras-ancora em ordem")
                    : avaliacao.Forte
                        ? "par de ancoras local aguardando 2 de 3 janelas"
                        : "par com termo comum aguardando 3 janelas";
            resultadoAncoraAtual = new ResultadoAncoraLexical(
                confirmada,
                avaliacao.IndiceLinha,
                avaliacao.Palavras,
                votosConsiderados,
                requisitoConfirmacao,
                motivoJanela);

            if (!confirmada)
            {
                return null;
            }

            // With a null candidatoAncora the hand-over returns false and the result carries zero
            // scores.
            ConfirmarPosicaoAutomatica(avaliacao.IndiceLinha, timestamp);
            var antecipouAncoraLexical = TentarAnteciparProximaMusicaAposConclusao(
                candidatoAncora,
                evidenciaLexicalEstabilizada);
            falhasConsecutivas = 0;
            LimparPendencia();
            LimparAncoraRecuperacaoSequencial();

            var resultado = CriarResultado(
                EstadoAlinhamentoIncrementalMusica.Avancou,
                candidatoAncora,
                "proxima linha confirmada por ancoras lexicais locais",
                evidencias: votosConsiderados,
                necessarias: requisitoConfirmacao,
                reidentificouMusica: antecipouAncoraLexical,
                antecipouProximaMusicaPorConclusao: antecipouAncoraLexical);
            LimparHistoricoAncorasLexicais();
            return resultado;
        }

        /// <summary>
        /// One anchor found by SelecionarAncoraLexicalLocal: the target line, its words, whether it
        /// is strong, its weight for ranking, whether it may vote without stabilization, and
        /// whether it is a proximity anchor that can confirm on a single stabilized vote.
        /// </summary>
        private sealed record AvaliacaoAncoraLexical(
            int IndiceLinha,
            string[] Palavras,
            bool Forte,
            double Peso,
            bool ElegivelSemConsensoEstabilizado,
            bool PermiteConsensoPelaProximidade);

        /// <summary>
        /// One entry of historicoAncorasLexicais; IndiceLinha -1 with no words marks a window
        /// without an anchor.
        /// </summary>
        private sealed record RegistroJanelaAncoraLexical(
            TimeSpan Timestamp,
            int IndiceLinha,
            bool Forte,
            string[] Palavras);

        /// <summary>
        /// One window in the pending queue; Positiva false marks a neutral window.
        /// </summary>
        private sealed record RegistroJanelaEvidenciaPrincipal(
            TimeSpan Timestamp,
            bool Positiva);

        /// <summary>
        /// A trail of adjacent strong matches ending at IndiceLinha.
        /// </summary>
        private sealed record PistaReidentificacaoMusica(
            int IndiceLinha,
            int IdentificadorMusica,
            int QuantidadeLinhas,
            double MenorScore);

        /// <summary>
        /// An expected-transition match; Prioridade is 3 for an exact line, 2 for an n-gram and 1
        /// for a pair.
        /// </summary>
        private sealed record AvaliacaoTransicaoEsperadaMusica(
            Candidato Candidato,
            string[] Ancora,
            int Prioridade,
            string Motivo);

        /// <summary>
        /// Anchor details copied into the result; Vazio reports no anchor, with line -1.
        /// </summary>
        private sealed record ResultadoAncoraLexical(
            bool UsouAncora,
            int IndiceLinha,
            IReadOnlyList<string> Palavras,
            int Votos,
            int Necessarios,
            string Motivo)
        {
            public static ResultadoAncoraLexical Vazio { get; } =
                new(false, -1, Array.Empty<string>(), 0, 0, string.Empty);
        }

        private AvaliacaoAncoraLexical? SelecionarAncoraLexicalLocal(string[] tokensOuvidos)
        {
            var fimBusca = Math.Min(linhas.Length - 1, indiceLinhaAtual + 2);
            var avaliacoes = new List<AvaliacaoAncoraLexical>();

            for (var indice = indiceLinhaAtual + 1; indice <= fimBusca; indice++)
            {
                if (identificadoresMusica[indice] != identificadoresMusica[indiceLinhaAtual])
                {
                    continue;
                }

                var par = EncontrarMelhorParAncora(tokensOuvidos, linhas[indice]);
                var deslocamento = indice - indiceLinhaAtual;
                // A pair that also occurs in order in another line of the local context, the
                // current line included, is discarded.
                var parValido = par is not null && !ParAncoraEhAmbiguoNoContexto(par, indice);
                // A strong pair on the next line needs one distinctive word, and two lines ahead
                // it needs two; both need weight of at least 1.25.
                var forte = parValido && (deslocamento == 1
                    ? par!.Distintivas >= 1 && par.Peso >= PesoMinimoProximaLinha
                    : par!.Distintivas >= 2 && par.Peso >= PesoMinimoProximaLinha);
                // Two exact words with a distinctive one and weight of 0.50 on the next line may
                // also vote without stabilization.
                var fortePares = parValido &&
                                 deslocamento == 1 &&
                                 par!.Exatas == 2 &&
                                 par.Distintivas >= 1 &&
                                 par.Peso >= 0.50;
                // Duas linhas à frente, o maior n-grama exato e contíguo que não se
                // repete no contexto local também serve de âncora.
                var maiorNGramaContiguo = deslocamento == 2
                    ? EncontrarMaiorNGramaExatoContiguoUnico(
                        tokensOuvidos,
                        linhas[indice],
                        indice)
                    : null;
                // Proximity anchor: two exact words on either of the next two lines, at least one
                // distinctive, with weight of at least 0.90.
                var parExatoPelaProximidade = parValido &&
                    deslocamento is >= 1 and <= 2 &&
                    par!.Exatas == 2 &&
                    par.Distintivas >= 1 &&
                    par.Peso >= PesoMinimoParExatoPelaProximidade;
                var ancoraNGramaValida = parExatoPelaProximidade || maiorNGramaContiguo is not null;
                if (!forte && !fortePares && !ancoraNGramaValida)
                {
                    continue;
                }

                // A found n-gram takes precedence over the pair as the reported words and weight.
                var palavras = maiorNGramaContiguo ?? par!.Palavras;
                var peso = maiorNGramaContiguo is null
                    ? par!.Peso
                    : maiorNGramaContiguo.Sum(PesoToken);
                avaliacoes.Add(new AvaliacaoAncoraLexical(
                    indice,
                    palavras,
                    forte,
                    peso,
                    forte || fortePares,
                    ancoraNGramaValida));
            }

            return avaliacoes
                .OrderBy(item => item.IndiceLinha)
                .ThenByDescending(item => item.Forte)
                .ThenByDescending(item => item.Peso)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the longest sub-run of the line, at least three tokens, that the hypothesis
        /// contains contiguously and that no earlier line of the local context contains; the
        /// leftmost wins among equal lengths.
        /// </summary>
        private string[]? EncontrarMaiorNGramaExatoContiguoUnico(
            IReadOnlyList<string> tokensOuvidos,
            LinhaPreparada linha,
            int indiceAlvo)
        {
            var maiorTamanho = Math.Min(tokensOuvidos.Count, linha.Tokens.Length);
            for (var tamanho = maiorTamanho; tamanho >= 3; tamanho--)
            {
                for (var inicio = 0; inicio + tamanho <= linha.Tokens.Length; inicio++)
                {
                    var ngrama = linha.Tokens.Skip(inicio).Take(tamanho).ToArray();
                    if (ContemSequenciaContigua(tokensOuvidos, ngrama) &&
                        !SequenciaAncoraEhAmbiguaNoContexto(ngrama, indiceAlvo))
                    {
                        return ngrama;
                    }
                }
            }

            return null;
        }

        private bool SequenciaAncoraEhAmbiguaNoContexto(IReadOnlyList<string> sequencia, int indiceAlvo)
        {
            // The context runs from the current line to the line before the target, and no further
            // than the local window.
            var fimContexto = Math.Min(indiceAlvo - 1, indiceLinhaAtual + opcoes.LinhasFuturasNaBuscaLocal);
            for (var indice = indiceLinhaAtual; indice <= fimContexto; indice++)
            {
                if (indice == indiceAlvo)
                {
                    continue;
                }

                if (ContemSequenciaContigua(linhas[indice].Tokens, sequencia))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks contiguous, order-preserving containment with exact ordinal equality; an empty
        /// sequence is never contained.
        /// </summary>
        private static bool ContemSequenciaContigua(
            IReadOnlyList<string> tokens,
            IReadOnlyList<string> sequencia)
        {
            if (sequencia.Count == 0 || tokens.Count < sequencia.Count)
            {
                return false;
            }

            for (var inicio = 0; inicio + sequencia.Count <= tokens.Count; inicio++)
            {
                var encontrou = true;
                for (var deslocamento = 0; deslocamento < sequencia.Count; deslocamento++)
                {
                    if (tokens[inicio + deslocamento] != sequencia[deslocamento])
                    {
                        encontrou = false;
                        break;
                    }
                }

                if (encontrou)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries every pair of heard positions against every pair of later target positions,
        /// keeping order on both sides, requiring different target words and at least one exact
        /// match. The weight sums each target word's weight times its similarity. The heaviest pair
        /// wins, and within 0.000001 the pair with more exact words wins; the work grows with the
        /// square of both token counts.
        /// </summary>
        private ParAncoraLexical? EncontrarMelhorParAncora(string[] tokensOuvidos, LinhaPreparada linha)
        {
            ParAncoraLexical? melhor = null;
            for (var ouvidoA = 0; ouvidoA < tokensOuvidos.Length; ouvidoA++)
            {
                for (var alvoA = 0; alvoA < linha.Tokens.Length; alvoA++)
                {
                    if (!TentarCasarTokenAncora(tokensOuvidos[ouvidoA], linha.Tokens[alvoA], out var similaridadeA, out var exataA))
                    {
                        continue;
                    }

                    for (var ouvidoB = ouvidoA + 1; ouvidoB < tokensOuvidos.Length; ouvidoB++)
                    {
                        for (var alvoB = alvoA + 1; alvoB < linha.Tokens.Length; alvoB++)
                        {
                            if (linha.Tokens[alvoA] == linha.Tokens[alvoB])
                            {
                                continue;
                            }

                            if (!TentarCasarTokenAncora(tokensOuvidos[ouvidoB], linha.Tokens[alvoB], out var similaridadeB, out var exataB))
                            {
                                continue;
                            }

                            var exatas = (exataA ? 1 : 0) + (exataB ? 1 : 0);
                            if (exatas == 0)
                            {
                                continue;
                            }

                            var distintivas = (EhDistintivo(linha.Tokens[alvoA]) ? 1 : 0) +
                                              (EhDistintivo(linha.Tokens[alvoB]) ? 1 : 0);
                            var peso = linha.Pesos[alvoA] * similaridadeA + linha.Pesos[alvoB] * similaridadeB;
                            var par = new ParAncoraLexical(new[] { linha.Tokens[alvoA], linha.Tokens[alvoB] }, exatas, distintivas, peso);
                            if (melhor is null ||
                                par.Peso > melhor.Peso + 0.000001 ||
                                Math.Abs(par.Peso - melhor.Peso) < 0.000001 && par.Exatas > melhor.Exatas)
                            {
                                melhor = par;
                            }
                        }
                    }
                }
            }

            return melhor;
        }

        /// <summary>
        /// Exact words always match. An inexact match needs a distinctive target word of at least
        /// four letters and similarity of at least 0.78. Example: heard "amar" against "amor" has
        /// similarity 0.75, which SimilaridadeToken keeps but this test rejects.
        /// </summary>
        private static bool TentarCasarTokenAncora(string ouvido, string canonico, out double similaridade, out bool exata)
        {
            exata = ouvido == canonico;
            similaridade = exata ? 1d : SimilaridadeToken(ouvido, canonico);
            if (exata)
            {
                return true;
            }

            return canonico.Length >= 4 && EhDistintivo(canonico) && similaridade >= 0.78;
        }

        /// <summary>
        /// The context is the current line through the end of the local window, excluding only the
        /// target line.
        /// </summary>
        private bool ParAncoraEhAmbiguoNoContexto(ParAncoraLexical par, int indiceAlvo)
        {
            var fimContexto = Math.Min(linhas.Length - 1, indiceLinhaAtual + opcoes.LinhasFuturasNaBuscaLocal);
            for (var indice = indiceLinhaAtual; indice <= fimContexto; indice++)
            {
                if (indice == indiceAlvo)
                {
                    continue;
                }

                if (ContemParEmOrdem(linhas[indice].Tokens, par.Palavras))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the first occurrence of the first word, then any later occurrence of the second
        /// word.
        /// </summary>
        private static bool ContemParEmOrdem(IReadOnlyList<string> tokens, IReadOnlyList<string> par)
        {
            var posicaoPrimeiro = -1;
            for (var indice = 0; indice < tokens.Count; indice++)
            {
                if (posicaoPrimeiro < 0)
                {
                    if (tokens[indice] == par[0])
                    {
                        posicaoPrimeiro = indice;
                    }

                    continue;
                }

                if (tokens[indice] == par[1])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a vote only when enough new audio passed since the last anchor window, and reports
        /// whether it did.
        /// </summary>
        private bool RegistrarJanelaAncora(AvaliacaoAncoraLexical avaliacao, TimeSpan timestamp)
        {
            if (!PodeRegistrarJanelaAncora(timestamp))
            {
                return false;
            }

            historicoAncorasLexicais.Enqueue(new RegistroJanelaAncoraLexical(
                timestamp,
                avaliacao.IndiceLinha,
                avaliacao.Forte,
                avaliacao.Palavras));
            timestampUltimaJanelaAncora = timestamp;
            ApararHistoricoAncoras(timestamp);
            return true;
        }

        private void RegistrarJanelaSemAncora(TimeSpan timestamp)
        {
            if (historicoAncorasLexicais.Count == 0 || !PodeRegistrarJanelaAncora(timestamp))
            {
                return;
            }

            historicoAncorasLexicais.Enqueue(new RegistroJanelaAncoraLexical(
                timestamp,
                -1,
                false,
                Array.Empty<string>()));
            timestampUltimaJanelaAncora = timestamp;
            ApararHistoricoAncoras(timestamp);

            var ultimoRegistroComAncora = historicoAncorasLexicais.LastOrDefault(registro => registro.IndiceLinha >= 0);
            if (ultimoRegistroComAncora is null)
            {
                return;
            }

            var (forteAtual, votosAtuais) = ContarVotosAncora(ultimoRegistroComAncora.IndiceLinha);
            var confirmadaComUmaJanela = forteAtual > 0 && forteAtual == votosAtuais;
            resultadoAncoraAtual = new ResultadoAncoraLexical(
                false,
                ultimoRegistroComAncora.IndiceLinha,
                ultimoRegistroComAncora.Palavras,
                confirmadaComUmaJanela ? forteAtual : votosAtuais,
                confirmadaComUmaJanela ? 2 : 3,
                "uma janela sem ancoras foi tolerada; a pista local continua em observacao");
        }

        /// <summary>
        /// Two zero times count as new audio.
        /// </summary>
        private bool PodeRegistrarJanelaAncora(TimeSpan timestamp)
        {
            if (timestampUltimaJanelaAncora is null)
            {
                return true;
            }

            if (timestamp == TimeSpan.Zero && timestampUltimaJanelaAncora.Value == TimeSpan.Zero)
            {
                return true;
            }

            return timestamp - timestampUltimaJanelaAncora.Value >= opcoes.MinimoAudioNovoPorEvidencia;
        }

        /// <summary>
        /// Keeps at most three entries. Then, with a running clock, it drops entries older than
        /// ValidadeAncoraLexical, stopping at the first entry stamped zero.
        /// </summary>
        private void ApararHistoricoAncoras(TimeSpan agora)
        {
            while (historicoAncorasLexicais.Count > 3)
            {
                historicoAncorasLexicais.Dequeue();
            }

            if (agora == TimeSpan.Zero)
            {
                return;
            }

            while (historicoAncorasLexicais.Count > 0 &&
                   historicoAncorasLexicais.Peek().Timestamp != TimeSpan.Zero &&
                   agora - historicoAncorasLexicais.Peek().Timestamp > ValidadeAncoraLexical)
            {
                historicoAncorasLexicais.Dequeue();
            }
        }

        /// <summary>
        /// Counts the strong votes and all votes recorded for one line.
        /// </summary>
        private (int Fortes, int Registradas) ContarVotosAncora(int indiceLinha)
        {
            var votos = historicoAncorasLexicais.Where(registro => registro.IndiceLinha == indiceLinha).ToArray();
            return (votos.Count(registro => registro.Forte), votos.Length);
        }

        /// <summary>
        /// Every no-match outcome counts as a failure and as a neutral window for the pending move.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica RegistrarSemCorrespondencia(
            string motivo,
            TimeSpan timestamp,
            Candidato? candidato = null)
        {
            falhasConsecutivas++;
            RegistrarJanelaNeutraPendencia(timestamp);
            return CriarResultado(
                EstadoAlinhamentoIncrementalMusica.SemCorrespondencia,
                candidato,
                motivo,
                evidenciasPendentes,
                evidenciasNecessariasPendentes);
        }

        /// <summary>
        /// Replaces any earlier pending move. This observation becomes its first positive window,
        /// so a requirement of one confirms at once.
        /// </summary>
        private void IniciarPendencia(
            int indice,
            bool recuperacao,
            int necessarias,
            TimeSpan timestamp)
        {
            LimparPendencia();
            indicePendente = indice;
            evidenciasNecessariasPendentes = necessarias;
            pendenciaEhRecuperacao = recuperacao;
            EnfileirarJanelaPendencia(timestamp, positiva: true);
        }

        private bool RegistrarJanelaPositivaPendencia(
            TimeSpan timestamp,
            out string motivo)
        {
            motivo = string.Empty;
            if (!PodeRegistrarJanelaPendencia(timestamp))
            {
                motivo = "janela sobreposta ainda nao trouxe audio novo suficiente";
                return false;
            }

            EnfileirarJanelaPendencia(timestamp, positiva: true);
            return true;
        }

        /// <summary>
        /// Records a neutral window for an existing pending move when enough audio has passed. Only
        /// three windows are kept, so three neutral windows in a row after the last positive one
        /// leave none positive and cancel the move.
        /// </summary>
        private void RegistrarJanelaNeutraPendencia(TimeSpan timestamp)
        {
            if (indicePendente < 0 || !PodeRegistrarJanelaPendencia(timestamp))
            {
                return;
            }

            EnfileirarJanelaPendencia(timestamp, positiva: false);
            if (evidenciasPendentes == 0)
            {
                LimparPendencia();
            }
        }

        /// <summary>
        /// A window counts once at least MinimoAudioNovoPorEvidencia has passed since the previous
        /// one.
        /// </summary>
        private bool PodeRegistrarJanelaPendencia(TimeSpan timestamp)
        {
            if (timestampUltimaJanelaPendencia is null)
            {
                return true;
            }

            if (timestamp == TimeSpan.Zero && timestampUltimaJanelaPendencia.Value == TimeSpan.Zero)
            {
                // Sem relógio em nenhuma das janelas, cada nova observação conta.
                return true;
            }

            // MinimoAudioNovoPorEvidencia is never negative, so a negative difference never counts
            // as new audio.
            var decorrido = timestamp - timestampUltimaJanelaPendencia.Value;
            return decorrido >= opcoes.MinimoAudioNovoPorEvidencia;
        }

        /// <summary>
        /// Keeps the last three windows and recomputes the positive count and the time of the
        /// newest positive window from them.
        /// </summary>
        private void EnfileirarJanelaPendencia(TimeSpan timestamp, bool positiva)
        {
            historicoEvidenciasPendencia.Enqueue(new RegistroJanelaEvidenciaPrincipal(
                timestamp,
                positiva));
            while (historicoEvidenciasPendencia.Count > 3)
            {
                historicoEvidenciasPendencia.Dequeue();
            }

            timestampUltimaJanelaPendencia = timestamp;
            evidenciasPendentes = historicoEvidenciasPendencia.Count(janela => janela.Positiva);
            var ultimaPositiva = historicoEvidenciasPendencia.LastOrDefault(janela => janela.Positiva);
            timestampUltimaEvidenciaPositiva = ultimaPositiva?.Timestamp;
        }

        /// <summary>
        /// Drops the pending move when its newest positive window is older than
        /// ValidadeDaEvidencia; a zero time on either side disables this.
        /// </summary>
        private void ExpirarPendenciaSeNecessario(TimeSpan timestamp)
        {
            if (indicePendente < 0 ||
                timestampUltimaEvidenciaPositiva is null ||
                timestamp == TimeSpan.Zero ||
                timestampUltimaEvidenciaPositiva.Value == TimeSpan.Zero)
            {
                return;
            }

            if (timestamp - timestampUltimaEvidenciaPositiva.Value > opcoes.ValidadeDaEvidencia)
            {
                LimparPendencia();
            }
        }

        /// <summary>
        /// The count returned is evidenciasNecessarias. It is 2 by default, 3 for repeated or weak
        /// short lines, and 1 for a small exact stabilised phrase. distintivasNecessarias only
        /// sets the minimum number of distinctive tokens.
        /// </summary>
        private (bool Aceita, int Necessarias, string Motivo) AvaliarEvidenciaDeAvanco(
            Candidato candidato,
            int distancia,
            bool recuperacaoDistante,
            bool evidenciaLexicalEstabilizada)
        {
            // A line with at most two tokens, or with total weight below 1.35, is short and goes
            // through the stricter branch below.
            var candidatoCurto = candidato.TotalTokens <= 2 || candidato.PesoTotalLinha < 1.35;
            var distintivasNecessarias = distancia == 1 ? 1 : 2;
            var limiar = opcoes.LimiarAceitacao;
            // A one-line advance uses the looser next-line thresholds, and a longer local jump
            // uses the jump thresholds.
            var pesoMinimo = distancia == 1
                ? PesoMinimoProximaLinha
                : PesoMinimoSaltoLocal;
            var margemMinima = distancia == 1
                ? MargemMinimaProximaLinha
                : MargemMinimaSaltoLocal;
            var evidenciasNecessarias = 2;
            // Candidates from the recovery window need more weight, a larger margin and three
            // distinctive words, though the literal cases below can waive these.
            if (recuperacaoDistante)
            {
                limiar = opcoes.LimiarAceitacao;
                pesoMinimo = PesoMinimoRecuperacao;
                margemMinima = MargemMinimaRecuperacao;
                distintivasNecessarias = 3;
            }

            // A long ordered literal match only counts for moves outside the recovery window.
            var correspondenciaLiteralForte = !recuperacaoDistante &&
                                              EhCorrespondenciaLiteralOrdenadaForte(candidato, margemMinima);
            // A line whose text occurs once, has a distinctive word and is matched completely or
            // with one low-distinctive omission, contiguously, at score 0.88 or more; the recovery
            // window also needs two distinctive words.
            var correspondenciaLiteralGrande = !candidato.TextoAlvoRepetido &&
                                               candidato.TotalTokensDistintivos >= 1 &&
                                               EhCorrespondenciaLiteralOuQuaseLiteral(
                                                   candidato,
                                                   Math.Max(opcoes.LimiarAceitacao, 0.88)) &&
                                               !(recuperacaoDistante &&
                                                 candidato.TotalTokensDistintivos < 2);
            // A stabilized, near-literal match of a multi-word line at score 0.92 or more, with
            // margin of at least 0.10, or 0.20 for a repeated line more than one line ahead. When
            // it holds, the requirement becomes one window at the end, overriding any earlier
            // increase.
            var frasePequenaExataEEstabilizada = evidenciaLexicalEstabilizada &&
                candidato.TotalTokens > 1 &&
                candidato.TotalTokensDistintivos >= 1 &&
                candidato.Margem >= (candidato.TextoAlvoRepetido && distancia > 1
                    ? 0.20
                    : MargemMinimaSaltoLocal) &&
                EhCorrespondenciaLiteralOuQuaseLiteral(
                    candidato,
                    Math.Max(opcoes.LimiarAceitacao, ScoreMinimoLinhaCurta)) &&
                (!recuperacaoDistante || candidato.TotalTokensDistintivos >= 2);
            var correspondenciaLiteralFracaESensivel =
                correspondenciaLiteralGrande ||
                frasePequenaExataEEstabilizada;
            // Example: a two-word next line heard as exactly those two words, adjacent, with score
            // of at least 0.96.
            var avancoDeUmaLinhaCurtaExata = distancia == 1 &&
                                              candidato.TotalTokens == 2 &&
                                              candidato.TokensCorrespondentes == 2 &&
                                              candidato.TokensExatos == 2 &&
                                              candidato.PrimeiroTokenCorrespondente >= 0 &&
                                              candidato.UltimoTokenCorrespondente -
                                                  candidato.PrimeiroTokenCorrespondente == 1 &&
                                              candidato.ScoreLinhaAlvo >= Math.Max(
                                                  opcoes.LimiarAceitacao,
                                                  0.96);
            // A jump of more than one line to a line of five or more tokens: at most two of them
            // missing, all matches exact and contiguous, two distinctive words, score 0.70 and
            // margin 0.16.
            var avancoLocalDeLinhaMaiorExata = distancia > 1 &&
                candidato.TotalTokens >= 5 &&
                candidato.TokensCorrespondentes >= Math.Max(5, candidato.TotalTokens - 2) &&
                candidato.TokensExatos == candidato.TokensCorrespondentes &&
                candidato.TokensDistintivos >= 2 &&
                candidato.PrimeiroTokenCorrespondente >= 0 &&
                candidato.UltimoTokenCorrespondente -
                    candidato.PrimeiroTokenCorrespondente + 1 == candidato.TokensCorrespondentes &&
                candidato.ScoreLinhaAlvo >= Math.Max(
                    opcoes.LimiarAceitacao,
                    0.70) &&
                candidato.Margem >= 0.16;

            // A repetição de uma linha recém-terminada exige mais janelas de confirmação.
            var repeticaoConsumida = candidato.RepeticaoDaLinhaConsumida;
            if (repeticaoConsumida)
            {
                evidenciasNecessarias = Math.Max(evidenciasNecessarias, 3);
            }

            // Uma linha que se repete na letra, mesmo casada por inteiro, também exige mais janelas.
            var recuperacaoLiteralRepetidaForte = distancia >= 1 &&
                                                  EhRecuperacaoLiteralRepetidaForte(candidato);
            if (recuperacaoLiteralRepetidaForte)
            {
                evidenciasNecessarias = Math.Max(evidenciasNecessarias, 3);
            }

            // Short lines need three windows unless they are a two-word exact next line, a repeat
            // of the consumed line, or a multi-word literal match on the next line.
            if (candidatoCurto)
            {
                if (!avancoDeUmaLinhaCurtaExata &&
                    !repeticaoConsumida &&
                    (!correspondenciaLiteralFracaESensivel ||
                     candidato.TotalTokens == 1 ||
                     distancia > 1))
                {
                    evidenciasNecessarias = Math.Max(evidenciasNecessarias, 3);
                }

                // Short lines need a score of at least 0.92.
                limiar = Math.Max(limiar, ScoreMinimoLinhaCurta);
                // A one-word line can count when it is fully matched inside a context that starts
                // at the current line and covers more than one line.
                var reafirmacaoCurtaExata = candidato.TotalTokens == 1 &&
                                            candidato.TokensCorrespondentes == 1 &&
                                            candidato.TokensExatos == 1 &&
                                            candidato.IndiceInicioContexto == indiceLinhaAtual &&
                                            candidato.QuantidadeLinhasContexto > 1 &&
                                            candidato.ScoreContexto >= ScoreMinimoLinhaCurta;
                var evidenciaCurtaAceita = reafirmacaoCurtaExata ||
                                           correspondenciaLiteralFracaESensivel ||
                                           recuperacaoLiteralRepetidaForte ||
                                           avancoDeUmaLinhaCurtaExata ||
                                           repeticaoConsumida;

                if (!evidenciaCurtaAceita &&
                    !correspondenciaLiteralForte)
                {
                    return (
                        false,
                        evidenciasNecessarias,
                        "linha curta sem duas palavras exatas e distintivas");
                }

                // Accepted short lines skip the weight floor. The distinctive-word requirement
                // drops to zero for the one-word context case and is otherwise capped at the
                // number the line holds.
                pesoMinimo = 0d;
                if (reafirmacaoCurtaExata)
                {
                    // A palavra curta já está completa no contexto que começa na linha atual.
                    distintivasNecessarias = 0;
                }
                else if (evidenciaCurtaAceita)
                {
                    distintivasNecessarias = Math.Min(distintivasNecessarias, candidato.TotalTokensDistintivos);
                }
            }

            // The one-word context case passes even when the line's own score is below the limit.
            var scoreSuficiente = candidato.ScoreLinhaAlvo >= limiar ||
                                  candidatoCurto &&
                                  candidato.TotalTokens == 1 &&
                                  candidato.TokensCorrespondentes == 1 &&
                                  candidato.TokensExatos == 1 &&
                                  candidato.IndiceInicioContexto == indiceLinhaAtual &&
                                  candidato.QuantidadeLinhasContexto > 1 &&
                                  candidato.ScoreContexto >= ScoreMinimoLinhaCurta;
            if (!scoreSuficiente)
            {
                return (
                    false,
                    evidenciasNecessarias,
                    $"similaridade da linha-alvo {candidato.ScoreLinhaAlvo * 100:0.0}% " +
                    $"abaixo do limite {limiar * 100:0.0}%");
            }

            // This weight test and the distinctive-word test after it are waived when any of the
            // literal or repeat cases above holds.
            if (candidato.PesoCorrespondente < pesoMinimo &&
                !correspondenciaLiteralForte &&
                !correspondenciaLiteralFracaESensivel &&
                !recuperacaoLiteralRepetidaForte &&
                !avancoLocalDeLinhaMaiorExata &&
                !repeticaoConsumida &&
                !avancoDeUmaLinhaCurtaExata)
            {
                return (
                    false,
                    evidenciasNecessarias,
                    "faltam palavras informativas correspondentes");
            }

            if (candidato.TokensDistintivos < distintivasNecessarias &&
                !correspondenciaLiteralForte &&
                !correspondenciaLiteralFracaESensivel &&
                !recuperacaoLiteralRepetidaForte &&
                !avancoLocalDeLinhaMaiorExata &&
                !repeticaoConsumida &&
                !avancoDeUmaLinhaCurtaExata)
            {
                return (
                    false,
                    evidenciasNecessarias,
                    "termos comuns isolados nao localizam a letra");
            }

            // Um contexto que começa na linha atual, cobre mais de uma linha e tem
            // score alto dispensa a margem mínima.
            var reforcoParalelasDoRefrao =
                candidato.IndiceInicioContexto == indiceLinhaAtual &&
                candidato.QuantidadeLinhasContexto > 1 &&
                candidato.ScoreContexto >= Math.Max(limiar, 0.88);

            // Margem is the best score minus the runner-up outside the winner's context. Example:
            // 0.90 against 0.82 gives 0.08, enough for a one-line advance at 0.055 but not for a
            // jump at 0.10.
            if (candidato.Margem < margemMinima &&
                !reforcoParalelasDoRefrao &&
                !correspondenciaLiteralFracaESensivel &&
                !recuperacaoLiteralRepetidaForte &&
                !avancoLocalDeLinhaMaiorExata &&
                !repeticaoConsumida &&
                !avancoDeUmaLinhaCurtaExata)
            {
                return (
                    false,
                    evidenciasNecessarias,
                    "a hipotese e ambigua entre linhas proximas ou refroes");
            }

            if (frasePequenaExataEEstabilizada)
            {
                evidenciasNecessarias = 1;
            }

            return (true, evidenciasNecessarias, string.Empty);
        }

        /// <summary>
        /// Reaffirms the current line with score of at least the larger of 0.48 and
        /// LimiarAceitacao, two matched tokens, and either a distinctive word or score 0.92.
        /// </summary>
        private bool EvidenciaSuficienteParaLinhaAtual(Candidato candidato)
        {
            return candidato.ScoreLinhaAlvo >= Math.Max(ScoreMinimoLinhaAtual, opcoes.LimiarAceitacao) &&
                   candidato.TokensCorrespondentes >= 2 &&
                   (candidato.TokensDistintivos >= 1 || candidato.ScoreLinhaAlvo >= ScoreMinimoLinhaCurta);
        }

        /// <summary>
        /// Minimal usefulness: not null, score of 0.42 and two matched tokens.
        /// </summary>
        private static bool TemCorrespondenciaUtil(Candidato? candidato)
        {
            return candidato is not null && candidato.ScoreLinhaAlvo >= 0.42 && candidato.TokensCorrespondentes >= 2;
        }

        /// <summary>
        /// Decides whether the local choice is good enough to skip the global search. The current
        /// line uses its reaffirmation test. Another line needs a strong literal match, or a score
        /// no more than 0.06 below the limit and never below 0.42, with weight 0.90 and a
        /// distinctive word.
        /// </summary>
        private bool TemCorrespondenciaLocalPlausivel(Candidato? candidato)
        {
            if (!TemCorrespondenciaUtil(candidato))
            {
                return false;
            }

            if (candidato!.Indice == indiceLinhaAtual)
            {
                return EvidenciaSuficienteParaLinhaAtual(candidato);
            }

            if (EhCorrespondenciaLiteralOrdenadaForte(candidato, MargemMinimaSaltoLocal))
            {
                return true;
            }

            const double FraseAproximadaIsolada = 0.42;
            var frasePlausivel = candidato.ScoreLinhaAlvo >= Math.Max(
                    FraseAproximadaIsolada,
                    opcoes.LimiarAceitacao - 0.06) &&
                candidato.PesoCorrespondente >= PesoMinimoParExatoPelaProximidade &&
                candidato.TokensDistintivos >= 1;
            return frasePlausivel;
        }

        /// <summary>
        /// Requires at least five tokens, score 0.92 or the limit, and a margin of at least the
        /// larger of the given value and 0.10.
        /// </summary>
        private bool EhCorrespondenciaLiteralOrdenadaForte(Candidato candidato, double margemMinima)
        {
            // Linha longa completa, ou com uma única omissão pouco distintiva,
            // casada de forma exata, contígua e com margem suficiente.
            var completa = candidato.TokensCorrespondentes == candidato.TotalTokens;
            var omissaoUnicaPouco = candidato.TokensCorrespondentes == candidato.TotalTokens - 1 &&
                                    candidato.OmissaoUnicaEhPoucoDistintiva;
            return candidato.TotalTokens >= 5 &&
                   (completa || omissaoUnicaPouco) &&
                   candidato.TokensExatos == candidato.TokensCorrespondentes &&
                   candidato.PrimeiroTokenCorrespondente >= 0 &&
                   candidato.UltimoTokenCorrespondente -
                       candidato.PrimeiroTokenCorrespondente + 1 == candidato.TokensCorrespondentes &&
                   candidato.ScoreLinhaAlvo >= Math.Max(opcoes.LimiarAceitacao, ScoreMinimoLinhaCurta) &&
                   candidato.Margem >= Math.Max(margemMinima, MargemMinimaSaltoLocal);
        }

        /// <summary>
        /// Complete, or with one low-distinctive omission, with at most one inexact token,
        /// contiguous heard positions and score of at least scoreMinimo. Example: three of three
        /// tokens matched with two exact still qualifies.
        /// </summary>
        private static bool EhCorrespondenciaLiteralOuQuaseLiteral(
            Candidato candidato,
            double scoreMinimo)
        {
            if (candidato.TotalTokens < 2 ||
                candidato.TokensCorrespondentes < 2 ||
                candidato.PrimeiroTokenCorrespondente < 0)
            {
                return false;
            }

            var completa = candidato.TokensCorrespondentes == candidato.TotalTokens;
            var omissaoUnicaPouco = candidato.TokensCorrespondentes == candidato.TotalTokens - 1 &&
                                    candidato.OmissaoUnicaEhPoucoDistintiva;
            var maioriaExata = candidato.TokensExatos >= candidato.TokensCorrespondentes - 1 &&
                               candidato.TokensExatos >= 1;
            var contiguo = candidato.UltimoTokenCorrespondente -
                           candidato.PrimeiroTokenCorrespondente + 1 ==
                           candidato.TokensCorrespondentes;
            return (completa || omissaoUnicaPouco) &&
                   maioriaExata &&
                   contiguo &&
                   candidato.ScoreLinhaAlvo >= scoreMinimo;
        }

        /// <summary>
        /// A line whose text occurs more than once, with four or more tokens all matched exactly
        /// and contiguously at score 0.96.
        /// </summary>
        private bool EhRecuperacaoLiteralRepetidaForte(Candidato candidato)
        {
            if (!candidato.TextoAlvoRepetido ||
                candidato.TotalTokens < 4 ||
                candidato.TokensCorrespondentes != candidato.TotalTokens ||
                candidato.TokensExatos != candidato.TotalTokens ||
                candidato.PrimeiroTokenCorrespondente < 0 ||
                candidato.UltimoTokenCorrespondente -
                    candidato.PrimeiroTokenCorrespondente + 1 != candidato.TotalTokens ||
                candidato.ScoreLinhaAlvo < Math.Max(opcoes.LimiarAceitacao, 0.96))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for the next line of the current group, up to the recovery limit, whose normalized
        /// text equals the consumed current line. It accepts that line only when the hypothesis
        /// matches it completely and exactly, with a distinctive word and score 0.92. Only the
        /// first repeat is tried.
        /// </summary>
        private Candidato? TentarLocalizarRepeticaoFuturaDaLinhaConsumida(string[] tokensOuvidos)
        {
            var textoConsumido = Normalizar(linhasOriginais[indiceLinhaAtual]);
            if (textoConsumido.Length == 0)
            {
                return null;
            }

            var fim = ObterFimBuscaRecuperacao();
            var indiceRepetido = -1;
            for (var indice = indiceLinhaAtual + 1; indice <= fim; indice++)
            {
                if (identificadoresMusica[indice] == identificadoresMusica[indiceLinhaAtual] &&
                    Normalizar(linhasOriginais[indice]) == textoConsumido)
                {
                    indiceRepetido = indice;
                    break;
                }
            }

            if (indiceRepetido < 0)
            {
                return null;
            }

            var linha = linhas[indiceRepetido];
            var candidato = AvaliarCandidato(
                tokensOuvidos,
                linha,
                linha,
                indiceRepetido,
                indiceRepetido);
            if (candidato.TotalTokens < 2 ||
                candidato.TokensCorrespondentes != candidato.TotalTokens ||
                candidato.TokensExatos != candidato.TotalTokens ||
                candidato.TokensDistintivos < 1 ||
                candidato.ScoreLinhaAlvo < Math.Max(opcoes.LimiarAceitacao, ScoreMinimoLinhaCurta))
            {
                return null;
            }

            // The flag raises the windows needed to three and waives the weight, distinctive-word
            // and margin tests.
            candidato.RepeticaoDaLinhaConsumida = true;
            return candidato;
        }

        /// <summary>
        /// For each line in the range, scores the line alone, then contexts that start on earlier
        /// lines, back to no earlier than the current line and no more than
        /// LinhasFuturasNaBuscaLocal lines before it, and keeps the best by ScoreTransicao.
        /// </summary>
        private List<Candidato> AvaliarIntervalo(string[] tokensOuvidos, int inicio, int fim)
        {
            var candidatos = new List<Candidato>();
            for (var indice = inicio; indice <= fim; indice++)
            {
                var linhaAlvo = linhas[indice];
                if (linhaAlvo.Tokens.Length == 0)
                {
                    continue;
                }

                // Line-level fields of every context candidate are copied from this single-line
                // result.
                var candidato = AvaliarCandidato(tokensOuvidos, linhaAlvo, linhaAlvo, indice, indice);
                var melhor = candidato;
                var menorInicio = Math.Max(indiceLinhaAtual, indice - opcoes.LinhasFuturasNaBuscaLocal);
                for (var inicioContexto = indice - 1; inicioContexto >= menorInicio; inicioContexto--)
                {
                    var contexto = CombinarLinhas(inicioContexto, indice);
                    var candidatoContexto = AvaliarCandidato(
                        tokensOuvidos,
                        contexto,
                        linhaAlvo,
                        indice,
                        inicioContexto,
                        candidato);
                    // A context counts only when the target line itself matched two tokens with a
                    // distinctive or all-exact match, or when a one-token line matched exactly.
                    if (!TemContribuicaoPropriaDaLinhaAlvo(candidatoContexto))
                    {
                        continue;
                    }

                    // A context must beat the current best by more than 0.005; within 0.005, the
                    // context covering more lines wins. Example: 0.803 against 0.800 prefers the
                    // context with more lines.
                    if (candidatoContexto.ScoreTransicao > melhor.ScoreTransicao + 0.005 ||
                        Math.Abs(candidatoContexto.ScoreTransicao - melhor.ScoreTransicao) <= 0.005 &&
                        candidatoContexto.QuantidadeLinhasContexto > melhor.QuantidadeLinhasContexto)
                    {
                        melhor = candidatoContexto;
                    }
                }

                candidatos.Add(melhor);
            }

            return candidatos;
        }

        private bool CandidatoPertenceAMusicaAtual(Candidato candidato)
        {
            return identificadoresMusica[candidato.Indice] == identificadoresMusica[indiceLinhaAtual];
        }

        private static bool TemContribuicaoPropriaDaLinhaAlvo(Candidato candidato)
        {
            if (candidato.TotalTokens == 1)
            {
                return candidato.TokensCorrespondentes == 1 && candidato.TokensExatos == 1;
            }

            return candidato.TokensCorrespondentes >= 2 &&
                   (candidato.TokensDistintivos >= 1 || candidato.TokensExatos == candidato.TotalTokens);
        }

        /// <summary>
        /// Orders by ScoreTransicao, then line score, then lower index, applies two adjustments and
        /// stores the margin on the returned candidate.
        /// </summary>
        private Candidato? SelecionarCandidato(List<Candidato> candidatos)
        {
            if (candidatos.Count == 0)
            {
                return null;
            }

            var ordenados = candidatos
                .OrderByDescending(c => c.ScoreTransicao)
                .ThenByDescending(c => c.ScoreLinhaAlvo)
                .ThenBy(c => c.Indice)
                .ToList();
            var melhor = ordenados[0];

            // A letra pode trazer a mesma linha várias vezes com o mesmo score. Nesse caso
            // prefere-se a cópia mais próxima à frente da posição atual.
            if (melhor.TextoAlvoRepetido)
            {
                var textoMelhor = Normalizar(linhasOriginais[melhor.Indice]);
                var inicioRepeticoes = melhor.Indice > indiceLinhaAtual
                    ? indiceLinhaAtual + 1
                    : indiceLinhaAtual;
                var repeticaoProxima = ordenados
                    .Where(c => c.Indice >= inicioRepeticoes &&
                                Normalizar(linhasOriginais[c.Indice]) == textoMelhor &&
                                Math.Abs(c.ScoreLinhaAlvo - melhor.ScoreLinhaAlvo) <= 0.005)
                    .OrderBy(c => c.Indice)
                    .FirstOrDefault();
                if (repeticaoProxima is not null)
                {
                    melhor = repeticaoProxima;
                }
            }

            var atual = ordenados.FirstOrDefault(c => c.Indice == indiceLinhaAtual);

            // A linha atual é preservada quando a evidência é suficiente, o vencedor não
            // usa contexto de várias linhas e a vantagem dele é pequena.
            if (atual is not null &&
                EvidenciaSuficienteParaLinhaAtual(atual) &&
                melhor.QuantidadeLinhasContexto == 1 &&
                melhor.ScoreTransicao - atual.ScoreTransicao <= 0.045)
            {
                melhor = atual;
            }

            // The runner-up skips lines inside the winner's multi-line context, since they are
            // part of the same evidence.
            var segundo = ordenados.FirstOrDefault(c => c.Indice != melhor.Indice && !EhParteDoContextoConfirmado(melhor, c));
            // Without a runner-up the margin equals the winner's score. Otherwise it is the
            // difference, floored at zero because the kept candidate may score below the
            // runner-up.
            melhor.Margem = segundo is null ? melhor.ScoreTransicao : Math.Max(0, melhor.ScoreTransicao - segundo.ScoreTransicao);
            return melhor;
        }

        // Alinhamento ponderado entre a hipótese e o trecho comparado (uma linha ou
        // várias consecutivas): cada par de tokens semelhantes soma o peso do token
        // do trecho e tokens de qualquer lado podem ser pulados sem penalidade.
        private Candidato AvaliarCandidato(
            string[] tokensOuvidos,
            LinhaPreparada trechoComparado,
            LinhaPreparada linhaAlvo,
            int indice,
            int indiceInicioContexto,
            Candidato? evidenciaDaLinhaAlvo = null)
        {
            // Weighted alignment table: h[i, j] is the best weight for matching the first i heard
            // tokens with the first j compared tokens in order. Row and column zero stay at 0.
            var m = tokensOuvidos.Length;
            var n = trechoComparado.Tokens.Length;
            var h = new double[m + 1, n + 1];
            for (var i = 1; i <= m; i++)
            {
                for (var j = 1; j <= n; j++)
                {
                    var similaridade = SimilaridadeToken(tokensOuvidos[i - 1], trechoComparado.Tokens[j - 1]);
                    // Pairs with zero similarity cannot align; each aligned pair adds the compared
                    // token's weight times its similarity.
                    var alinha = similaridade > 0
                        ? h[i - 1, j - 1] + trechoComparado.Pesos[j - 1] * similaridade
                        : double.NegativeInfinity;
                    h[i, j] = Math.Max(alinha, Math.Max(h[i - 1, j], h[i, j - 1]));
                }
            }

            // The traceback from the end recovers one best alignment. It prefers the diagonal when
            // that gives the cell's value, then skips a heard token when doing so keeps at least
            // as much.
            var atual = m;
            var atualTrecho = n;
            var exatos = 0;
            int? primeiroIndice = null;
            int? ultimoIndice = null;
            var correspondentes = new HashSet<int>();
            var distintivasEncontradas = new HashSet<string>(StringComparer.Ordinal);
            while (atual > 0 && atualTrecho > 0)
            {
                var ouvido = tokensOuvidos[atual - 1];
                var alvo = trechoComparado.Tokens[atualTrecho - 1];
                var similaridade = SimilaridadeToken(ouvido, alvo);
                var alinha = similaridade > 0 ? h[atual - 1, atualTrecho - 1] + trechoComparado.Pesos[atualTrecho - 1] * similaridade : double.NegativeInfinity;
                if (similaridade > 0 && Math.Abs(h[atual, atualTrecho] - alinha) < 0.000001)
                {
                    // The set holds indices of the compared stretch, not of the target line. For a
                    // multi-line context these indices would not line up with linhaAlvo. That is
                    // why every line-level field is taken from evidenciaDaLinhaAlvo whenever it is
                    // given.
                    correspondentes.Add(atualTrecho - 1);
                    // Heard positions are visited from right to left, so the first match sets the
                    // last heard position and the final match sets the first.
                    primeiroIndice = atual - 1;
                    ultimoIndice ??= atual - 1;
                    if (ouvido == alvo)
                    {
                        exatos++;
                    }
                    if (EhDistintivo(alvo))
                    {
                        distintivasEncontradas.Add(alvo);
                    }

                    atual--;
                    atualTrecho--;
                }
                else if (h[atual - 1, atualTrecho] >= h[atual, atualTrecho - 1])
                {
                    atual--;
                }
                else
                {
                    atualTrecho--;
                }
            }

            // Example, with every weight 1: line [a, b] heard as [x, a, b, y] scores 2. That gives
            // 2/2 for the line, 2/2 for the heard span a..b and 2/4 for the whole hypothesis, so
            // ScoreContexto is 0.62 + 0.28 + 0.05 = 0.95.
            var score = h[m, n];
            var pesoOuvido = tokensOuvidos.Sum(PesoToken);
            var inicio = primeiroIndice ?? int.MaxValue;
            var fim = ultimoIndice ?? -1;
            var pesoIntervaloOuvido = inicio <= fim
                ? tokensOuvidos.Skip(inicio).Take(fim - inicio + 1).Sum(PesoToken)
                : 0d;
            var pesoLinha = trechoComparado.PesoTotal > 0
                ? score / trechoComparado.PesoTotal
                : 0d;
            var pesoHipotese = pesoOuvido > 0
                ? score / pesoOuvido
                : 0d;
            var pesoIntervalo = pesoIntervaloOuvido > 0
                ? score / pesoIntervaloOuvido
                : 0d;
            var scoreContexto = Math.Clamp(
                pesoLinha * 0.62 +
                pesoIntervalo * 0.28 +
                pesoHipotese * 0.10,
                0,
                1);
            // When a single-line result is given, the line-level fields come from it, while
            // ScoreContexto always comes from the compared stretch.
            var scoreLinhaAlvo = evidenciaDaLinhaAlvo?.ScoreLinhaAlvo ?? scoreContexto;
            // ScoreTransicao is the line score for a single line and the context score for a
            // multi-line context.
            var scoreTransicao = indiceInicioContexto == indice ? scoreLinhaAlvo : scoreContexto;
            var tokensCorrespondentes = evidenciaDaLinhaAlvo?.TokensCorrespondentes ?? correspondentes.Count;
            var tokensExatos = evidenciaDaLinhaAlvo?.TokensExatos ?? exatos;
            var tokensDistintivos = evidenciaDaLinhaAlvo?.TokensDistintivos ?? distintivasEncontradas.Count;
            var primeiroToken = evidenciaDaLinhaAlvo?.PrimeiroTokenCorrespondente ??
                (inicio == int.MaxValue ? -1 : inicio);
            var ultimoToken = evidenciaDaLinhaAlvo?.UltimoTokenCorrespondente ?? fim;
            var omissaoUnicaEhPoucoDistintiva = evidenciaDaLinhaAlvo?.OmissaoUnicaEhPoucoDistintiva ??
                OmissaoUnicaEhPoucoDistintiva(linhaAlvo, correspondentes);
            var pesoCorrespondente = evidenciaDaLinhaAlvo?.PesoCorrespondente ?? score;
            return new Candidato
            {
                Indice = indice,
                IndiceInicioContexto = indiceInicioContexto,
                ScoreLinhaAlvo = scoreLinhaAlvo,
                ScoreContexto = scoreContexto,
                ScoreTransicao = scoreTransicao,
                PesoCorrespondente = pesoCorrespondente,
                PesoTotalLinha = linhaAlvo.PesoTotal,
                TotalTokens = linhaAlvo.Tokens.Length,
                TokensCorrespondentes = tokensCorrespondentes,
                TokensExatos = tokensExatos,
                TokensDistintivos = tokensDistintivos,
                TotalTokensDistintivos = linhaAlvo.Tokens.Distinct(StringComparer.Ordinal).Count(EhDistintivo),
                OmissaoUnicaEhPoucoDistintiva = omissaoUnicaEhPoucoDistintiva,
                TextoAlvoRepetido = frequenciaTextoNormalizado.GetValueOrDefault(Normalizar(linhasOriginais[indice])) > 1,
                PrimeiroTokenCorrespondente = primeiroToken,
                UltimoTokenCorrespondente = ultimoToken
            };
        }

        /// <summary>
        /// True when exactly one token of the line is unmatched and that token is in
        /// PalavrasPoucoDistintivas. Example: [eu, te, amo] with positions 1 and 2 matched omits
        /// "eu", so the result is true.
        /// </summary>
        private static bool OmissaoUnicaEhPoucoDistintiva(
            LinhaPreparada linha,
            IReadOnlySet<int> indicesCorrespondentes)
        {
            var omitido = -1;
            for (var indice = 0; indice < linha.Tokens.Length; indice++)
            {
                if (indicesCorrespondentes.Contains(indice))
                {
                    continue;
                }

                if (omitido >= 0)
                {
                    return false;
                }

                omitido = indice;
            }

            return omitido >= 0 && PalavrasPoucoDistintivas.Contains(linha.Tokens[omitido]);
        }

        /// <summary>
        /// Concatenates the tokens of lines inicio to fim and weighs each token again, so a context
        /// is compared as one token run spanning the line breaks.
        /// </summary>
        private LinhaPreparada CombinarLinhas(int inicio, int fim)
        {
            var tokens = linhas.Skip(inicio).Take(fim - inicio + 1).SelectMany(linha => linha.Tokens).ToArray();
            return new LinhaPreparada
            {
                Tokens = tokens,
                Pesos = tokens.Select(PesoToken).ToArray(),
                PesoTotal = tokens.Sum(PesoToken)
            };
        }

        /// <summary>
        /// True for a line inside the winner's multi-line context other than the winner itself.
        /// </summary>
        private static bool EhParteDoContextoConfirmado(Candidato escolhido, Candidato outro)
        {
            return escolhido.QuantidadeLinhasContexto > 1 &&
                outro.Indice >= escolhido.IndiceInicioContexto &&
                outro.Indice < escolhido.Indice;
        }

        private LinhaPreparada PrepararLinha(string texto)
        {
            var tokens = TokenizarSemAlongamentos(Normalizar(texto));
            return new LinhaPreparada
            {
                Tokens = tokens,
                Pesos = tokens.Select(PesoToken).ToArray(),
                PesoTotal = tokens.Sum(PesoToken)
            };
        }

        /// <summary>
        /// Single-character tokens weigh nothing. Otherwise a base weight from list membership or
        /// length is scaled by a factor between 0.62 and 1.0, closer to 1 for rarer tokens.
        /// Example: with 9 lines, a four-letter token found in no line weighs 1.0, and one found in
        /// all nine weighs 0.62 + 0.38 × (1 / 3.303) ≈ 0.735.
        /// </summary>
        private double PesoToken(string token)
        {
            if (token.Length <= 1)
            {
                return 0d;
            }

            // A frequência conta cada palavra uma vez por linha; o peso depende da dispersão entre linhas.
            var pesoBase = PalavrasPoucoDistintivas.Contains(token)
                ? 0.12
                : token.Length switch
                {
                    <= 2 => 0.30,
                    3 => 0.58,
                    _ => 1d
                };

            var frequencia = frequenciaPorLinha.GetValueOrDefault(token);
            var idfLogaritmico = Math.Log((linhasOriginais.Length + 1d) / (frequencia + 1d)) + 1d;
            var idfMaximo = Math.Log(linhasOriginais.Length + 1d) + 1d;
            var fatorDistincao = 0.62 + 0.38 * (idfLogaritmico / idfMaximo);
            return pesoBase * fatorDistincao;
        }

        /// <summary>
        /// Distinctive means at least three letters and not in PalavrasPoucoDistintivas.
        /// </summary>
        private static bool EhDistintivo(string token)
        {
            return token.Length >= 3 && !PalavrasPoucoDistintivas.Contains(token);
        }

        /// <summary>
        /// Equal words score 1. Otherwise words shorter than four letters score 0, and longer ones
        /// score 1 − distance / longer length when that is at least 0.74. Example: "cantar" and
        /// "cantor" differ by one edit, giving 1 − 1/6 ≈ 0.833.
        /// </summary>
        private static double SimilaridadeToken(string a, string b)
        {
            if (a == b)
            {
                return 1d;
            }

            // Casamento aproximado só vale entre palavras com ao menos quatro letras.
            if (a.Length < 4 || b.Length < 4)
            {
                return 0d;
            }

            var distancia = DistanciaLevenshtein(a, b);
            var similaridade = 1d - distancia / (double)Math.Max(a.Length, b.Length);
            return similaridade >= 0.74 ? similaridade : 0d;
        }

        /// <summary>
        /// Edit distance kept in two rows; after the last swap anterior holds the final row, and an
        /// empty a returns b.Length.
        /// </summary>
        private static int DistanciaLevenshtein(string a, string b)
        {
            var anterior = Enumerable.Range(0, b.Length + 1).ToArray();
            var atual = new int[b.Length + 1];

            for (var i = 1; i <= a.Length; i++)
            {
                atual[0] = i;
                for (var j = 1; j <= b.Length; j++)
                {
                    var custo = a[i - 1] == b[j - 1] ? 0 : 1;
                    atual[j] = Math.Min(Math.Min(atual[j - 1] + 1, anterior[j] + 1), anterior[j - 1] + custo);
                }

                (anterior, atual) = (atual, anterior);
            }

            return anterior[b.Length];
        }

        /// <summary>
        /// Each token counts once per line, however often it repeats inside it.
        /// </summary>
        private static Dictionary<string, int> CalcularFrequenciaPorLinha(IEnumerable<string> textos)
        {
            var frequencia = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var texto in textos)
            {
                foreach (var token in TokenizarSemAlongamentos(Normalizar(texto)).Distinct(StringComparer.Ordinal))
                {
                    frequencia[token] = frequencia.GetValueOrDefault(token) + 1;
                }
            }

            return frequencia;
        }

        /// <summary>
        /// Example: "la la la" gives the single token "la".
        /// </summary>
        private static string[] TokenizarSemAlongamentos(string normalizado)
        {
            var tokens = normalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var compactados = new List<string>(tokens.Length);
            foreach (var token in tokens)
            {
                // Tokens de uma só letra são descartados.
                if (token.Length <= 1)
                {
                    continue;
                }

                // Repetições consecutivas da mesma palavra contam uma única vez.
                if (compactados.Count > 0 && compactados[^1] == token)
                {
                    continue;
                }

                compactados.Add(token);
            }

            return compactados.ToArray();
        }

        /// <summary>
        /// Lowercases, decomposes accented letters and drops the marks, turns every other character
        /// that is neither letter nor digit into a space, and collapses runs of spaces. Example:
        /// "Você é, Senhor!" becomes "voce e senhor".
        /// </summary>
        private static string Normalizar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            var preparado = texto.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(preparado.Length);
            foreach (var ch in preparado)
            {
                if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }

            return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Builds the result from the state after the caller's updates, so the position, the
        /// watermark and the pending mechanisms reflect this observation's outcome.
        /// </summary>
        private ResultadoAlinhamentoIncrementalMusica CriarResultado(
            EstadoAlinhamentoIncrementalMusica estado,
            Candidato? candidato = null,
            string motivo = "",
            int evidencias = 0,
            int necessarias = 0,
            bool relocalizouParaTras = false,
            bool reidentificouMusica = false,
            bool antecipouProximaMusicaPorConclusao = false)
        {
            var relocalizacaoParaTrasAtiva = indicesAncoraRelocalizacaoParaTras.Count > 0;
            // A trail is reported active only when it could act, because identity is unlocked or
            // failures reached the threshold, and some trail points to a group other than the
            // current one.
            var trajetoriaOutroGrupoAtiva = pistasReidentificacaoMusica.Count > 0 &&
                (!identidadeMusicaBloqueada ||
                 falhasConsecutivas >= opcoes.FalhasAntesDaRecuperacao) &&
                pistasReidentificacaoMusica.Any(pista =>
                    pista.IdentificadorMusica != identificadoresMusica[indiceLinhaAtual]);
            var maiorTrajetoriaReidentificacao = pistasReidentificacaoMusica.Count == 0
                ? 0
                : pistasReidentificacaoMusica.Max(pista => pista.QuantidadeLinhas);
            var musicasDaMaiorTrajetoria = pistasReidentificacaoMusica
                .Where(pista => pista.QuantidadeLinhas == maiorTrajetoriaReidentificacao)
                .Select(pista => pista.IdentificadorMusica)
                .Distinct()
                .ToArray();
            var grupoUnicoDaMaiorTrajetoria = musicasDaMaiorTrajetoria.Length == 1
                ? musicasDaMaiorTrajetoria[0]
                : -1;
            // Recovery is reported while a recovery is pending, a backward anchor or an active
            // trail into another group exists, or failures reached the threshold.
            var recuperacaoAtiva = pendenciaEhRecuperacao ||
                                   relocalizacaoParaTrasAtiva ||
                                   trajetoriaOutroGrupoAtiva ||
                                   falhasConsecutivas >= opcoes.FalhasAntesDaRecuperacao;
            // Equals fim + 1 from Observar's local window; a value equal to the line count means
            // there is no global window.
            var inicioBuscaGlobal = Math.Min(
                linhas.Length,
                indiceLinhaAtual + opcoes.LinhasFuturasNaBuscaLocal + 1);
            // Numa reidentificação, os scores só são expostos quando o candidato
            // é a própria linha atual.
            var candidatoParaResultado = reidentificouMusica &&
                                         candidato is not null &&
                                         candidato.Indice != indiceLinhaAtual
                ? null
                : candidato;
            // After a reidentification the reported candidate line is the new current line.
            var indiceLinhaCandidata = reidentificouMusica
                ? indiceLinhaAtual
                : candidato?.Indice ?? -1;

            return new ResultadoAlinhamentoIncrementalMusica
            {
                Estado = estado,
                IndiceLinhaAtual = indiceLinhaAtual,
                RelocalizouParaTras = relocalizouParaTras,
                ReidentificouMusica = reidentificouMusica,
                AntecipouProximaMusicaPorConclusao = antecipouProximaMusicaPorConclusao,
                ReidentificacaoMusicaAtiva = trajetoriaOutroGrupoAtiva,
                ReidentificacaoMusicaAmbigua = trajetoriaOutroGrupoAtiva &&
                                                reidentificacaoMusicaAmbiguaEntreGrupos,
                IdentificadorMusicaAtual = identificadoresMusica[indiceLinhaAtual],
                IdentificadorMusicaCandidata = trajetoriaOutroGrupoAtiva
                    ? grupoUnicoDaMaiorTrajetoria
                    : indiceLinhaCandidata < 0
                        ? -1
                        : identificadoresMusica[indiceLinhaCandidata],
                LinhasConsecutivasReidentificacao = pistasReidentificacaoMusica.Count == 0
                    ? reidentificouMusica ? evidencias : 0
                    : maiorTrajetoriaReidentificacao,
                LinhasNecessariasReidentificacao = trajetoriaOutroGrupoAtiva || reidentificouMusica
                    ? reidentificouMusica
                        ? necessarias
                        : linhasNecessariasReidentificacaoMusica
                    : 0,
                RelocalizacaoParaTrasAtiva = relocalizacaoParaTrasAtiva,
                IndiceAncoraRelocalizacaoParaTras = relocalizacaoParaTrasAtiva
                    ? indicesAncoraRelocalizacaoParaTras.Max()
                    : -1,
                InicioBuscaRelocalizacaoParaTras = relocalizacaoParaTrasAtiva ? 0 : -1,
                FimBuscaRelocalizacaoParaTras = relocalizacaoParaTrasAtiva
                    ? indiceWatermarkAutomatico - 1
                    : -1,
                IndiceWatermarkAutomatico = indiceWatermarkAutomatico,
                PossuiLinhaConfirmadaAutomaticamente = watermarkConfirmadoAutomaticamente,
                FalhasConsecutivas = falhasConsecutivas,
                RecuperacaoAtiva = recuperacaoAtiva,
                InicioBuscaRecuperacao = recuperacaoAtiva && inicioBuscaGlobal < linhas.Length
                    ? inicioBuscaGlobal
                    : -1,
                FimBuscaRecuperacao = recuperacaoAtiva && inicioBuscaGlobal < linhas.Length
                    ? ObterFimBuscaRecuperacao()
                    : -1,
                IndiceLinhaCandidata = indiceLinhaCandidata,
                TextoParaExibir = linhasOriginais[indiceLinhaAtual],
                Evidencias = evidencias,
                EvidenciasNecessarias = necessarias,
                Score = candidatoParaResultado?.ScoreLinhaAlvo ?? 0d,
                ScoreLinhaAlvo = candidatoParaResultado?.ScoreLinhaAlvo ?? 0d,
                ScoreContexto = candidatoParaResultado?.ScoreContexto ?? 0d,
                ScoreTransicao = candidatoParaResultado?.ScoreTransicao ?? 0d,
                Margem = candidatoParaResultado?.Margem ?? 0d,
                Motivo = motivo,
                UsouAncoraLexical = resultadoAncoraAtual.UsouAncora,
                PalavrasAncoraDetectadas = resultadoAncoraAtual.Palavras.ToArray(),
                IndiceLinhaAncora = resultadoAncoraAtual.IndiceLinha,
                VotosAncora = resultadoAncoraAtual.Votos,
                VotosAncoraNecessarios = resultadoAncoraAtual.Necessarios,
                MotivoAncoraLexical = resultadoAncoraAtual.Motivo
            };
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside the lines.
        /// </summary>
        private int ValidarIndice(int indice)
        {
            if (indice < 0 || indice >= linhasOriginais.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(indice));
            }

            return indice;
        }

        /// <summary>
        /// Uses long arithmetic so a very large SaltoMaximoNaRecuperacao cannot overflow before the
        /// clamp to the last line.
        /// </summary>
        private int ObterFimBuscaRecuperacao()
        {
            var fim = (long)indiceLinhaAtual + opcoes.SaltoMaximoNaRecuperacao;
            return (int)Math.Min(linhas.Length - 1L, fim);
        }

        private static void ValidarOpcoes(OpcoesAlinhadorIncrementalMusica opcoes)
        {
            if (double.IsNaN(opcoes.LimiarAceitacao) ||
                double.IsInfinity(opcoes.LimiarAceitacao) ||
                opcoes.LimiarAceitacao is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(opcoes.LimiarAceitacao));
            }

            if (opcoes.LinhasFuturasNaBuscaLocal < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(opcoes.LinhasFuturasNaBuscaLocal));
            }

            if (opcoes.FalhasAntesDaRecuperacao < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(opcoes.FalhasAntesDaRecuperacao));
            }

            // Since SaltoMaximoNaRecuperacao must exceed LinhasFuturasNaBuscaLocal, the global
            // window always reaches past the local one unless both are cut at the last line.
            if (opcoes.SaltoMaximoNaRecuperacao <= opcoes.LinhasFuturasNaBuscaLocal)
            {
                throw new ArgumentOutOfRangeException(nameof(opcoes.SaltoMaximoNaRecuperacao));
            }

            // MinimoAudioNovoPorEvidencia and JanelaReafirmacaoLinhaConsumida may be zero;
            // ValidadeDaEvidencia must be positive.
            if (opcoes.MinimoAudioNovoPorEvidencia < TimeSpan.Zero ||
                opcoes.ValidadeDaEvidencia <= TimeSpan.Zero ||
                opcoes.JanelaReafirmacaoLinhaConsumida < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(opcoes));
            }
        }

        /// <summary>
        /// Resets every pending field, so the next pending move starts from an empty window queue.
        /// </summary>
        private void LimparPendencia()
        {
            indicePendente = -1;
            evidenciasPendentes = 0;
            evidenciasNecessariasPendentes = 0;
            pendenciaEhRecuperacao = false;
            timestampUltimaEvidenciaPositiva = null;
            timestampUltimaJanelaPendencia = null;
            historicoEvidenciasPendencia.Clear();
        }

        private void LimparHistoricoAncorasLexicais()
        {
            historicoAncorasLexicais.Clear();
            timestampUltimaJanelaAncora = null;
        }

        /// <summary>
        /// Tokens and Pesos are parallel arrays, and PesoTotal is the sum of Pesos.
        /// </summary>
        private sealed class LinhaPreparada
        {
            public string[] Tokens { get; init; } = Array.Empty<string>();
            public double[] Pesos { get; init; } = Array.Empty<double>();
            public double PesoTotal { get; init; }
        }

        private sealed class Candidato
        {
            public int Indice { get; init; }
            public int IndiceInicioContexto { get; init; }
            public int QuantidadeLinhasContexto => Indice - IndiceInicioContexto + 1;
            public double ScoreLinhaAlvo { get; init; }
            public double ScoreContexto { get; init; }
            public double ScoreTransicao { get; init; }
            /// <summary>
            /// Set after creation by SelecionarCandidato.
            /// </summary>
            public double Margem { get; set; }
            public double PesoCorrespondente { get; init; }
            public double PesoTotalLinha { get; init; }
            public int TotalTokens { get; init; }
            public int TokensCorrespondentes { get; init; }
            public int TokensExatos { get; init; }
            public int TokensDistintivos { get; init; }
            public int TotalTokensDistintivos { get; init; }
            public bool OmissaoUnicaEhPoucoDistintiva { get; init; }
            public bool TextoAlvoRepetido { get; init; }
            /// <summary>
            /// Set after creation by TentarLocalizarRepeticaoFuturaDaLinhaConsumida.
            /// </summary>
            public bool RepeticaoDaLinhaConsumida { get; set; }
            /// <summary>
            /// Positions in the heard tokens of the first and last matched token, or -1 when
            /// nothing matched.
            /// </summary>
            public int PrimeiroTokenCorrespondente { get; init; } = -1;
            public int UltimoTokenCorrespondente { get; init; } = -1;
        }

        /// <summary>
        /// A pair from EncontrarMelhorParAncora: the two target words, how many matched exactly,
        /// how many are distinctive, and its weight.
        /// </summary>
        private sealed record ParAncoraLexical(
            string[] Palavras,
            int Exatas,
            int Distintivas,
            double Peso);
    }
}
