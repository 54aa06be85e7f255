/*
 * Guards a lexical song matcher: each transcribed vocal interval arrives with a candidate song and
 * slide, and the tracker decides whether the displayed position is reaffirmed, kept, left pending
 * or moved. Observar first syncs its reference with the caller's current indices, skips silent and
 * already-seen observations, and sorts the candidate into no match, same position, or a move. A
 * move must stay within the local neighbourhood and pass score, order, margin and weight
 * thresholds. It is confirmed only after enough consecutive consistent observations build up in
 * the pending fields, unless one complete vocal segment is strong enough on its own. The pending
 * state is dropped after 30 seconds, after a gap in observation ids, after two consecutive
 * unmatched observations, or whenever the position changes externally.
 */
#nullable enable

using System;
using System.Linq;

namespace RalveLix
{
    // =====================================================================
    // RASTREADOR TEMPORAL
    // =====================================================================

    /// <summary>
    /// Decide se o alinhador lexical pode mudar músicas ou slides.
    ///
    /// O trecho reproduzido na tela continua correto enquanto não houver uma
    /// correspondência firme da frase inteira. Assim, overlap visual, backing vocal,
    /// refrão parecido ou palavra isolada não derrubam a música atual.
    /// </summary>
    public sealed class RastreadorTemporalMusica
    {
        /// <summary>
        /// Largest forward slide jump inside one song accepted without recovery mode.
        /// </summary>
        private const int AvancoMaximoSlides = 2;
        private const double ScoreMuitoForte = 0.90;
        private const double ScoreMinimoTrocaMusica = 0.90;
        /// <summary>
        /// Smallest lead over the second best candidate; a smaller lead is tolerated only when the
        /// score reaches ScoreMuitoForte.
        /// </summary>
        private const double MargemMinima = 0.08;
        private const double PesoInformativoMinimo = 1.5d;
        private const double ScoreMinimoRecuperacao = 0.86d;
        private const double OrdemMinimaParaAvanco = 0.45d;
        /// <summary>
        /// Pending evidence older than this, measured with UtcNow from its last update, is dropped.
        /// </summary>
        private static readonly TimeSpan ValidadePendencia = TimeSpan.FromSeconds(30);

        private readonly OpcoesRastreadorTemporalMusica opcoes;
        /// <summary>
        /// Reference position last seen from the caller or last confirmed here; used to detect
        /// external jumps.
        /// </summary>
        private bool temReferencia;
        private int musicaReferencia = -1;
        private int slideReferencia = -1;
        /// <summary>
        /// Pending candidate: its song, first slide, window end, text and whether it can continue a
        /// chain of segments.
        /// </summary>
        private int musicaPendente = -1;
        private int slidePendente = -1;
        private int slideFimPendente = -1;
        private string textoPendente = string.Empty;
        private bool pendenciaUtilParaCadeiaDeSegmentos;
        private int confirmacoesPendentes;
        private DateTimeOffset? instanteUltimaPendencia;
        /// <summary>
        /// Consecutive vocal observations without a usable match; reset by any match.
        /// </summary>
        private int observacoesVocaisSemCorrespondencia;
        /// <summary>
        /// Last positive observation id handled; -1 means none.
        /// </summary>
        private long ultimaObservacaoProcessada = -1;

        public RastreadorTemporalMusica(OpcoesRastreadorTemporalMusica? opcoes = null)
        {
            this.opcoes = opcoes ?? new OpcoesRastreadorTemporalMusica();

            // The acceptance threshold must be a finite score in [0, 1].
            if (double.IsNaN(this.opcoes.LimiarAceitacao) ||
                double.IsInfinity(this.opcoes.LimiarAceitacao) ||
                this.opcoes.LimiarAceitacao < 0d ||
                this.opcoes.LimiarAceitacao > 1d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(OpcoesRastreadorTemporalMusica.LimiarAceitacao));
            }
        }

        /// <summary>
        /// Limpa todo o estado de rastreamento.
        /// Chame ao iniciar a cerimônia ou quando o usuário seleciona um ponto manual.
        /// </summary>
        public void Resetar()
        {
            temReferencia = false;
            musicaReferencia = -1;
            slideReferencia = -1;
            observacoesVocaisSemCorrespondencia = 0;
            ultimaObservacaoProcessada = -1;
            LimparPendencia();
        }

        /// <summary>
        /// Processa uma transcrição e retorna se o trecho atual deve mudar.
        /// Se <c>haVoz</c> for falso, o trecho anterior é preservado durante a pausa.
        ///
        /// <c>permitirRecuperacao</c>: habilite somente depois que o app detectar
        /// perda de sincronia, permitindo saltos maiores dentro do TXT.
        ///
        /// <c>segmentoVocalCompleto</c>: habilite quando o candidato único veio
        /// de uma sentença vocal inteira. O avanço de um slide por um único
        /// segmento ainda exige 90% de evidência e ordem das palavras, evitando
        /// confirmar um verso curto por encostar em outro trecho parecido do TXT.
        ///
        /// <c>idObservacao</c>: identifica o intervalo vocal avaliado. O app pode
        /// guardar uma única melhor opção temporal e ainda consome cada voz apenas
        /// uma vez, mesmo que ela volte em uma segunda passada.
        /// </summary>
        public DecisaoRastreamentoMusica Observar(
            ResultadoMusica? correspondencia,
            int indiceMusicaAtual,
            int indiceSlideAtual,
            bool haVoz,
            long idObservacao = 0,
            bool permitirRecuperacao = false,
            bool segmentoVocalCompleto = false)
        {
            // Any difference from the reference clears pending evidence before this observation is
            // judged.
            SincronizarReferencia(indiceMusicaAtual, indiceSlideAtual);

            if (!haVoz)
            {
                return CriarDecisao(
                    EstadoRastreamentoMusica.SemVoz,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    "intervalo sem voz");
            }

            // Only positive ids are deduplicated; the default 0 never is.
            if (idObservacao > 0 && idObservacao == ultimaObservacaoProcessada)
            {
                return CriarDecisao(
                    EstadoRastreamentoMusica.Rejeitado,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    "intervalo vocal já contabilizado",
                    confirmacoesPendentes);
            }

            if (idObservacao > 0)
            {
                // A skipped id breaks consecutiveness: after id 5, id 6 keeps the pending evidence
                // but id 7 clears it.
                if (ultimaObservacaoProcessada > 0 &&
                    idObservacao > ultimaObservacaoProcessada + 1)
                {
                    LimparPendencia();
                }

                ultimaObservacaoProcessada = idObservacao;
            }

            DateTimeOffset agora = DateTimeOffset.UtcNow;
            if (instanteUltimaPendencia.HasValue &&
                agora - instanteUltimaPendencia.Value > ValidadePendencia)
            {
                LimparPendencia();
            }

            // The first unmatched observation keeps the pending evidence; a second in a row clears
            // it.
            if (correspondencia?.Musica == null ||
                correspondencia.IndiceMusica < 0 ||
                correspondencia.IndiceSlide < 0)
            {
                observacoesVocaisSemCorrespondencia++;
                if (observacoesVocaisSemCorrespondencia >= 2)
                {
                    // Uma pausa curta (uma voz sem vizinhança própria) não apaga
                    // a pendência: coros lentos podem ter intervalos de silêncio
                    // entre frases do mesmo verso.
                    LimparPendencia();
                }

                return CriarDecisao(
                    EstadoRastreamentoMusica.SemCorrespondencia,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    "nenhum verso local compatível");
            }

            observacoesVocaisSemCorrespondencia = 0;

            // Across songs the slide delta is the target slide itself: from song 2 slide 7 to song
            // 3 slide 0 gives deltas 1 and 0, which the neighbourhood check allows.
            int deltaMusica = correspondencia.IndiceMusica - indiceMusicaAtual;
            int deltaSlide = deltaMusica == 0
                ? correspondencia.IndiceSlide - indiceSlideAtual
                : correspondencia.IndiceSlide;

            if (deltaMusica == 0 && deltaSlide == 0)
            {
                // Hearing the current line again cancels any pending move, even if the
                // reaffirmation itself is rejected.
                LimparPendencia();

                var reafirmacao = AvaliarReafirmacao(correspondencia);
                bool aceitarReafirmacao = reafirmacao.Aceita;
                string motivo = reafirmacao.Motivo;
                // A rejected reaffirmation reports Rejeitado but keeps the current indices.
                if (!aceitarReafirmacao)
                {
                    return CriarDecisao(EstadoRastreamentoMusica.Rejeitado,
                        correspondencia, indiceMusicaAtual, indiceSlideAtual,
                        motivo);
                }

                return CriarDecisao(
                    EstadoRastreamentoMusica.Reafirmado,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    "posição atual reafirmada");
            }

            if (!MovimentoPermitido(deltaMusica, deltaSlide, permitirRecuperacao))
            {
                LimparPendencia();
                return CriarDecisao(
                    EstadoRastreamentoMusica.Rejeitado,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    "salto fora da vizinhança local");
            }

            // Returns whether the move is acceptable and how many consecutive observations it
            // needs.
            var evidencia = AvaliarEvidencia(
                correspondencia, deltaMusica, deltaSlide, permitirRecuperacao);
            bool aceitarMovimento = evidencia.Aceita;
            int confirmacoesNecessarias = evidencia.ConfirmacoesNecessarias;
            string motivoEvidencia = evidencia.Motivo;
            if (!aceitarMovimento)
            {
                LimparPendencia();
                return CriarDecisao(
                    EstadoRastreamentoMusica.Rejeitado,
                    correspondencia,
                    indiceMusicaAtual,
                    indiceSlideAtual,
                    motivoEvidencia,
                    confirmacoesNecessarias: confirmacoesNecessarias);
            }

            // A single strong complete segment for the next slide confirms immediately; the
            // reference is updated so the caller's next call with these indices does not clear
            // anything.
            if (segmentoVocalCompleto &&
                EhConfirmacaoUnicaSeguraPorSegmento(
                    correspondencia, deltaMusica, deltaSlide))
            {
                musicaReferencia = correspondencia.IndiceMusica;
                slideReferencia = correspondencia.IndiceSlide;
                LimparPendencia();
                return CriarDecisao(
                    EstadoRastreamentoMusica.Confirmado,
                    correspondencia,
                    musicaReferencia,
                    slideReferencia,
                    "próxima linha confirmada por segmento vocal completo, forte e não ambíguo",
                    confirmacoes: 1,
                    confirmacoesNecessarias: 1,
                    confirmacaoUnicaPorSegmento: true);
            }

            int inicio = ObterInicioCorrespondencia(correspondencia);
            int fim = ObterFimCorrespondencia(correspondencia);
            // A chain continues the pending candidate when both are complete segments in the
            // reference song, the new slide is later, its window starts between the pending slide
            // and one past its end, and the text differs; for example pending slides 4 to 5 accept
            // a match at slide 6 whose window starts at 5.
            bool evidenciaUtilParaCadeia = segmentoVocalCompleto &&
                EhEvidenciaUtilParaCadeiaDeSegmentos(correspondencia);
            bool prosseguimentoDeCadeia =
                segmentoVocalCompleto &&
                pendenciaUtilParaCadeiaDeSegmentos &&
                evidenciaUtilParaCadeia &&
                musicaPendente == correspondencia.IndiceMusica &&
                correspondencia.IndiceSlide > slidePendente &&
                inicio <= slideFimPendente + 1 &&
                inicio >= slidePendente &&
                !string.Equals(
                    textoPendente,
                    correspondencia.Texto,
                    StringComparison.OrdinalIgnoreCase);
            // The same slide, the next slide, or a chain continuation count as one pending
            // candidate; anything else restarts the count at 1.
            bool mesmaPendencia =
                musicaPendente == correspondencia.IndiceMusica &&
                ((slidePendente == correspondencia.IndiceSlide) ||
                 (slidePendente + 1 == correspondencia.IndiceSlide) ||
                 prosseguimentoDeCadeia);

            // True when the observation moved one slide ahead of the pending slide without being a
            // chain.
            bool observacaoSlideAnterior = mesmaPendencia &&
                slidePendente != correspondencia.IndiceSlide;

            if (mesmaPendencia)
            {
                // Uma pendência da mesma música ainda pode receber mais um
                // testemunho. Quando a observação passa para o slide seguinte,
                // exige-se mais confirmação, porque já existe um slide anterior
                // parecido.
                confirmacoesPendentes++;
                musicaPendente = correspondencia.IndiceMusica;
                slidePendente = correspondencia.IndiceSlide;
                slideFimPendente = fim;
                textoPendente = correspondencia.Texto;
                pendenciaUtilParaCadeiaDeSegmentos = evidenciaUtilParaCadeia;
            }
            else
            {
                musicaPendente = correspondencia.IndiceMusica;
                slidePendente = correspondencia.IndiceSlide;
                slideFimPendente = fim;
                textoPendente = correspondencia.Texto;
                pendenciaUtilParaCadeiaDeSegmentos = evidenciaUtilParaCadeia;
                confirmacoesPendentes = 1;
            }

            if (observacaoSlideAnterior && !prosseguimentoDeCadeia)
            {
                // Moving one slide further needs at least three observations, since a similar
                // earlier slide already matched.
                confirmacoesNecessarias = Math.Max(confirmacoesNecessarias, 3);
            }

            if (prosseguimentoDeCadeia)
            {
                // Um verso curto pode precisar de segmentos consecutivos em casos
                // ambíguos, mas a continuação do mesmo verso pela próxima linha
                // não deve exigir dois confirmadores adicionais.
                confirmacoesNecessarias = 2;
            }

            // Refreshed on every pending update, so the 30 second window restarts with each
            // consistent observation.
            instanteUltimaPendencia = agora;

            // With 2 needed, the first observation returns Pendente with the candidate's indices
            // while the reference stays put; the next consistent one returns Confirmado.
            if (confirmacoesPendentes < confirmacoesNecessarias)
            {
                return CriarDecisao(
                    EstadoRastreamentoMusica.Pendente,
                    correspondencia,
                    correspondencia.IndiceMusica,
                    correspondencia.IndiceSlide,
                    "aguardando confirmação temporal",
                    confirmacoesPendentes,
                    confirmacoesNecessarias);
            }

            // Saved before LimparPendencia resets the counter to zero.
            int confirmacoesUsadas = confirmacoesPendentes;
            musicaReferencia = correspondencia.IndiceMusica;
            slideReferencia = correspondencia.IndiceSlide;
            LimparPendencia();

            return CriarDecisao(
                EstadoRastreamentoMusica.Confirmado,
                correspondencia,
                musicaReferencia,
                slideReferencia,
                "avanço confirmado por observações vocais consecutivas",
                confirmacoesUsadas,
                confirmacoesNecessarias,
                false,
                prosseguimentoDeCadeia);
        }

        /// <summary>
        /// Accepts only the next slide of the same song, with at least 4 tokens, a score of at
        /// least the larger of the threshold and 0.90, order of at least 0.88, informative weight
        /// of at least 1.5, no repetition flag, and either no runner-up or a lead of at least 0.10.
        /// </summary>
        private bool EhConfirmacaoUnicaSeguraPorSegmento(
            ResultadoMusica correspondencia,
            int distanciaMusica,
            int distanciaSlide)
        {
            if (distanciaMusica != 0 || distanciaSlide != 1)
            {
                return false;
            }

            if (correspondencia.QuantidadeTokensOuvidos < 4 ||
                correspondencia.ScoreLexical <
                    Math.Max(opcoes.LimiarAceitacao, ScoreMuitoForte) ||
                correspondencia.SimilaridadeOrdem < 0.88 ||
                correspondencia.PesoInformativoCorrespondente < PesoInformativoMinimo ||
                correspondencia.MelhorCandidato?.EhRepeticao == true)
            {
                return false;
            }

            return correspondencia.SegundoMelhor == null ||
                correspondencia.Margem >= 0.10;
        }

        /// <summary>
        /// Decides whether a complete segment can start or extend a chain; it must belong to the
        /// reference song, have 2 or more tokens, order of at least 0.70 and no repetition flag.
        /// </summary>
        private bool EhEvidenciaUtilParaCadeiaDeSegmentos(
            ResultadoMusica correspondencia)
        {
            if (correspondencia.IndiceMusica != musicaReferencia ||
                correspondencia.QuantidadeTokensOuvidos < 2 ||
                correspondencia.SimilaridadeOrdem < 0.70 ||
                correspondencia.MelhorCandidato?.EhRepeticao == true)
            {
                return false;
            }

            // Two tokens pass only as a near exact short phrase; three or more pass with a
            // moderate score and weight.
            bool frasePequenaExata =
                correspondencia.QuantidadeTokensOuvidos == 2 &&
                correspondencia.ScoreLexical >= 0.985 &&
                correspondencia.SimilaridadeOrdem >= 0.95 &&
                correspondencia.PesoInformativoCorrespondente >= 0.80;
            bool evidenciaFraseIntegra =
                correspondencia.QuantidadeTokensOuvidos >= 3 &&
                correspondencia.ScoreLexical >=
                    Math.Max(opcoes.LimiarAceitacao, 0.75) &&
                correspondencia.PesoInformativoCorrespondente >= 1.25;
            if (!frasePequenaExata && !evidenciaFraseIntegra)
            {
                return false;
            }

            // The lead over the runner-up must be 0.075, or only 0.05 when the score reaches 0.98.
            return correspondencia.SegundoMelhor == null ||
                correspondencia.Margem >= 0.075 ||
                (correspondencia.ScoreLexical >= 0.98 &&
                 correspondencia.Margem >= 0.05);
        }

        /// <summary>
        /// Falls back to the matched slide when the window start is negative.
        /// </summary>
        private static int ObterInicioCorrespondencia(
            ResultadoMusica correspondencia) =>
            correspondencia.IndiceInicioJanela < 0
                ? correspondencia.IndiceSlide
                : correspondencia.IndiceInicioJanela;

        /// <summary>
        /// The end is never before the matched slide.
        /// </summary>
        private static int ObterFimCorrespondencia(
            ResultadoMusica correspondencia) =>
            Math.Max(
                correspondencia.IndiceSlide,
                correspondencia.IndiceSlideFim);

        /// <summary>
        /// Same song: 1 or 2 slides forward, or further in recovery. Other song: never backward;
        /// without recovery only the next song at slide 0 or 1; in recovery any later song and
        /// slide.
        /// </summary>
        private static bool MovimentoPermitido(
            int distanciaMusica,
            int distanciaSlide,
            bool permitirRecuperacao)
        {
            if (distanciaMusica == 0)
            {
                return distanciaSlide >= 1 &&
                    (permitirRecuperacao || distanciaSlide <= AvancoMaximoSlides);
            }

            if (distanciaMusica < 0 || distanciaSlide < 0)
            {
                return false;
            }

            // Primeiro slide de outra música é vizinho, mas a confirmação muda.
            return permitirRecuperacao ||
                (distanciaMusica == 1 && distanciaSlide <= 1);
        }

        /// <summary>
        /// Picks base requirements from the kind of move, then raises them for thin evidence; for
        /// example one slide forward with 2 tokens and weight 1.2 needs a score of at least 0.90
        /// and 3 observations.
        /// </summary>
        private (bool Aceita, int ConfirmacoesNecessarias, string Motivo) AvaliarEvidencia(
            ResultadoMusica correspondencia,
            int distanciaMusica,
            int distanciaSlide,
            bool permitirRecuperacao)
        {
            int necessarias;
            double limiar;

            if (distanciaMusica > 0)
            {
                // Um único verso curto próximo do fim pode ser parecido com um
                // refrão ou com o primeiro verso da próxima música. Para trocar
                // de música, exigimos mais confirmações e evidência muito forte.
                necessarias = permitirRecuperacao ? 3 : 2;
                limiar = Math.Max(opcoes.LimiarAceitacao, ScoreMinimoTrocaMusica);
            }
            else if (distanciaSlide == 1)
            {
                necessarias = 2;
                limiar = opcoes.LimiarAceitacao;
            }
            else if (permitirRecuperacao && distanciaMusica == 0 && distanciaSlide > AvancoMaximoSlides)
            {
                // Só existe depois de um desvio confirmado. A recuperação pode
                // procurar mais longe, mas precisa de três observações coerentes
                // e evidência muito forte antes de remover todo o cronograma.
                necessarias = 3;
                limiar = Math.Max(opcoes.LimiarAceitacao, ScoreMinimoRecuperacao);
            }
            else
            {
                necessarias = 2;
                limiar = opcoes.LimiarAceitacao;
            }

            // Fewer than two distinct tokens is rejected whatever the score.
            if (correspondencia.QuantidadeTokensOuvidos < 2)
            {
                return (
                    false,
                    necessarias,
                    "fragmento vocal sem palavras distintas suficientes");
            }

            if (correspondencia.PesoInformativoCorrespondente < PesoInformativoMinimo)
            {
                // Fragmentos pouco informativos exigem evidência muito forte
                // e uma observação a mais.
                limiar = Math.Max(limiar, ScoreMuitoForte);
                necessarias = Math.Max(necessarias, 3);
            }

            if (correspondencia.QuantidadeTokensOuvidos == 2)
            {
                // Dois tokens podem caber em quase qualquer verso curto, por
                // isso só uma correspondência muito forte é aceita.
                limiar = Math.Max(limiar, ScoreMuitoForte);
                necessarias = Math.Max(necessarias, 2);
            }

            if (correspondencia.ScoreLexical < limiar)
            {
                return (
                    false,
                    necessarias,
                    $"evidência lexical {correspondencia.ScoreLexical * 100.0:0.0}% " +
                        $"abaixo do limite {limiar * 100.0:0.0}%");
            }

            if (correspondencia.SimilaridadeOrdem < OrdemMinimaParaAvanco)
            {
                return (
                    false,
                    necessarias,
                    "as palavras não seguem a ordem do verso no TXT");
            }

            // Ambiguity with a runner-up is ignored once the score reaches ScoreMuitoForte.
            if (correspondencia.SegundoMelhor != null &&
                correspondencia.Margem < MargemMinima &&
                correspondencia.ScoreLexical < ScoreMuitoForte)
            {
                return (
                    false,
                    necessarias,
                    "dois versos locais produziram resultados ambíguos");
            }

            return (true, necessarias, string.Empty);
        }

        /// <summary>
        /// Same checks as for a move but against the plain threshold; it only affects the reported
        /// state, never the position.
        /// </summary>
        private (bool Aceita, string Motivo) AvaliarReafirmacao(
            ResultadoMusica correspondencia)
        {
            if (correspondencia.QuantidadeTokensOuvidos < 2)
            {
                return (
                    false,
                    "a posição atual apareceu em um fragmento curto demais");
            }

            if (correspondencia.ScoreLexical < opcoes.LimiarAceitacao)
            {
                return (
                    false,
                    $"similaridade {correspondencia.ScoreLexical * 100.0:0.0}% " +
                        $"abaixo do limite {opcoes.LimiarAceitacao * 100.0:0.0}%");
            }

            if (correspondencia.SimilaridadeOrdem < OrdemMinimaParaAvanco)
            {
                return (
                    false,
                    "as palavras não seguem a ordem do verso no TXT");
            }

            // A long, exact, well ordered phrase may reaffirm the line even with low informative
            // weight.
            bool fraseLongaExataBemOrdenada =
                correspondencia.QuantidadeTokensOuvidos >= 4 &&
                correspondencia.ScoreLexical >=
                    Math.Max(opcoes.LimiarAceitacao, 0.92) &&
                correspondencia.SimilaridadeOrdem >= 0.90;
            if (correspondencia.PesoInformativoCorrespondente < PesoInformativoMinimo &&
                !fraseLongaExataBemOrdenada)
            {
                return (
                    false,
                    "a hipótese ainda não contém palavras suficientes da linha atual");
            }

            if (correspondencia.SegundoMelhor != null &&
                correspondencia.Margem < MargemMinima &&
                correspondencia.ScoreLexical < ScoreMuitoForte)
            {
                return (
                    false,
                    "a linha atual ficou ambígua com outro trecho próximo");
            }

            return (true, string.Empty);
        }

        /// <summary>
        /// The first call always adopts the caller's position; later calls adopt it whenever it
        /// differs from the reference.
        /// </summary>
        private void SincronizarReferencia(int musica, int slide)
        {
            if (!temReferencia || musicaReferencia != musica || slideReferencia != slide)
            {
                temReferencia = true;
                musicaReferencia = musica;
                slideReferencia = slide;
                // Um salto manual não deve completar automaticamente uma
                // observação antiga que ficou pendente antes do salto.
                LimparPendencia();
            }
        }

        /// <summary>
        /// Also clears the timestamp, so expiry applies only while a candidate is pending.
        /// </summary>
        private void LimparPendencia()
        {
            musicaPendente = -1;
            slidePendente = -1;
            slideFimPendente = -1;
            textoPendente = string.Empty;
            pendenciaUtilParaCadeiaDeSegmentos = false;
            confirmacoesPendentes = 0;
            instanteUltimaPendencia = null;
        }

        /// <summary>
        /// Defaults leave the confirmation counts at zero and both segment flags false for
        /// decisions that confirm nothing.
        /// </summary>
        private static DecisaoRastreamentoMusica CriarDecisao(
            EstadoRastreamentoMusica estado,
            ResultadoMusica? correspondencia,
            int indiceMusica,
            int indiceSlide,
            string motivo,
            int confirmacoes = 0,
            int confirmacoesNecessarias = 0,
            bool confirmacaoUnicaPorSegmento = false,
            bool cadeiaDeSegmentos = false) =>
            new DecisaoRastreamentoMusica
            {
                Estado = estado,
                Correspondencia = correspondencia,
                IndiceMusica = indiceMusica,
                IndiceSlide = indiceSlide,
                Motivo = motivo,
                Confirmacoes = confirmacoes,
                ConfirmacoesNecessarias = confirmacoesNecessarias,
                ConfirmacaoUnicaPorSegmento = confirmacaoUnicaPorSegmento,
                CadeiaDeSegmentos = cadeiaDeSegmentos
            };
    }
}
