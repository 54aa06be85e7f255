/*
 * Tracks sung phrases in a stream of audio blocks and decides when the lyrics screen should move
 * forward. Each call to Processar passes one block's voice flag and real duration through a state
 * machine: AguardandoVocal or PausaConfirmada, then ConfirmandoInicio, VocalAtivo,
 * ConfirmandoPausa and back to PausaConfirmada. A phrase is counted only if its pause is
 * confirmed, its voiced time reaches the minimum and it is not marked as extra speech. Once the
 * count reaches LinhasPorTela the advance is armed, and the next vocal start confirmed after a
 * pause consumes it, either at once or after the interval is classified. Classification can arrive
 * late through ClassificarIntervaloAtual while the interval is open, or through
 * ResolverClassificacaoAposPausa after its pause, which undoes or restores the count; every public
 * result is a snapshot built from the same fields.
 */
using System;

namespace RalveLix;

/// <summary>
/// Snapshot of the tracker after one call; the confirmation, discard and advance flags describe
/// only what happened during that call, while the counters and state repeat the tracker's current
/// values.
/// </summary>
public readonly record struct DecisaoRastreadorPausasMusica(
    EstadoRastreadorPausasMusica Estado,
    bool InicioVocalConfirmado,
    bool FimVocalConfirmado,
    bool IntervaloCurtoDescartado,
    bool IntervaloExtraDescartado,
    bool DeveAvancarTela,
    int QuantidadeLinhasAvanco,
    int FrasesConcluidasNaTela,
    int LinhasPorTela,
    bool AvancoArmado,
    bool AguardandoClassificacaoParaAvanco,
    bool IntervaloAtualMarcadoComoExtra);

public sealed class RastreadorPausasMusica
{
    /// <summary>
    /// Duration thresholds checked by ValidarOpcoes; all three must be strictly positive, so every
    /// candidate needs at least one block to confirm.
    /// </summary>
    private readonly OpcoesRastreadorPausasMusica opcoes;

    private EstadoRastreadorPausasMusica estado;
    /// <summary>
    /// Voiced time accumulated while a start is being confirmed; on confirmation it becomes
    /// duracaoVocalAtual, so the confirmation time counts toward the minimum phrase length.
    /// </summary>
    private TimeSpan duracaoInicioCandidato;
    private TimeSpan duracaoVocalAtual;
    /// <summary>
    /// Silence accumulated since the phrase went quiet; cleared if voice returns before the pause
    /// is confirmed.
    /// </summary>
    private TimeSpan duracaoPausaCandidata;
    /// <summary>
    /// True when the candidate start left PausaConfirmada; it picks the state a false start falls
    /// back to and whether a confirmed start may consume an armed advance.
    /// </summary>
    private bool inicioCandidatoAposPausa;
    private bool intervaloAtualMarcadoComoExtra;
    /// <summary>
    /// This flag and the next record the fate of the phrase closed by the last confirmed pause, so
    /// the count can be undone or restored at most once each way.
    /// </summary>
    private bool ultimaFraseConfirmadaFoiContabilizada;
    private bool ultimaFraseConfirmadaFoiDescartadaComoExtra;
    /// <summary>
    /// Kept equal to frasesConcluidasNaTela &gt;= LinhasPorTela after every change to either value.
    /// </summary>
    private bool avancoArmado;
    /// <summary>
    /// An armed advance is held until the current interval is classified as lyrics or extra speech.
    /// </summary>
    private bool avancoPendenteClassificacao;
    private bool intervaloAtualFoiClassificado;
    /// <summary>
    /// Set when a start after a pause is confirmed with the advance armed; ConsumirAvancoArmado
    /// clears it, so one interval advances at most once.
    /// </summary>
    private bool intervaloAtualPodeConsumirAvanco;
    /// <summary>
    /// Copy taken when the pause is confirmed, because the per-interval flags are cleared at that
    /// point and ResolverClassificacaoAposPausa still needs it.
    /// </summary>
    private bool intervaloConcluidoPodiaConsumirAvanco;
    private int frasesConcluidasNaTela;

    public RastreadorPausasMusica(int linhasPorTela, OpcoesRastreadorPausasMusica? opcoes = null)
    {
        if (linhasPorTela < 1)
            throw new ArgumentOutOfRangeException(nameof(linhasPorTela));

        this.opcoes = opcoes ?? new OpcoesRastreadorPausasMusica();
        ValidarOpcoes(this.opcoes);
        LinhasPorTela = linhasPorTela;
    }

    public int LinhasPorTela { get; private set; }
    public EstadoRastreadorPausasMusica Estado => estado;
    public int FrasesConcluidasNaTela => frasesConcluidasNaTela;
    public bool AvancoArmado => avancoArmado;
    public bool AguardandoClassificacaoParaAvanco => avancoPendenteClassificacao;
    public bool IntervaloAtualMarcadoComoExtra => intervaloAtualMarcadoComoExtra;

    /// <summary>
    /// Re-arms or disarms immediately: with 3 phrases counted, lowering the value from 4 to 3 arms
    /// the advance, raising it back disarms it.
    /// </summary>
    public void AtualizarLinhasPorTela(int linhasPorTela)
    {
        if (linhasPorTela < 1)
            throw new ArgumentOutOfRangeException(nameof(linhasPorTela));

        LinhasPorTela = linhasPorTela;
        avancoArmado = frasesConcluidasNaTela >= LinhasPorTela;
    }

    /// <summary>
    /// Processa o bloco atual usando a duração real do áudio. O bloco pode ser menor que o passo
    /// nominal, por exemplo no tail/flush ao final da música.
    /// </summary>
    public DecisaoRastreadorPausasMusica Processar(bool haVocal, TimeSpan duracaoBloco)
    {
        return Processar(haVocal, duracaoBloco, marcarIntervaloComoExtra: false);
    }

    /// <summary>
    /// Processa o bloco informando se a detecção vocal já marcou este intervalo como extra.
    /// Isso evita que uma fala conhecida que atravessou o fim de uma pausa avance a tela.
    /// </summary>
    public DecisaoRastreadorPausasMusica Processar(
        bool haVocal,
        TimeSpan duracaoBloco,
        bool marcarIntervaloComoExtra)
    {
        // Zero or negative durations are rejected, since each block must move the accumulated
        // timers forward.
        if (duracaoBloco <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duracaoBloco), "A duracao real do bloco deve ser positiva.");

        bool inicioConfirmado = false;
        bool fimConfirmado = false;
        bool intervaloCurtoDescartado = false;
        bool intervaloExtraDescartado = false;
        bool deveAvancar = false;
        int quantidadeLinhasAvanco = 0;

        if (haVocal)
        {
            ProcessarBlocoComVocal(duracaoBloco, marcarIntervaloComoExtra, ref inicioConfirmado, out deveAvancar, out quantidadeLinhasAvanco);
        }
        else
        {
            // The mark is recorded before the silence is processed, so if this block confirms the
            // pause the phrase is discarded as extra instead of counted; in ConfirmandoInicio the
            // silence clears the candidate and its mark anyway.
            if (marcarIntervaloComoExtra && estado is EstadoRastreadorPausasMusica.VocalAtivo or EstadoRastreadorPausasMusica.ConfirmandoPausa)
            {
                intervaloAtualMarcadoComoExtra = true;
                intervaloAtualFoiClassificado = true;
                avancoPendenteClassificacao = false;
            }

            ProcessarBlocoSemVocal(duracaoBloco, out fimConfirmado, out intervaloCurtoDescartado, out intervaloExtraDescartado);
        }

        return new DecisaoRastreadorPausasMusica(
            estado,
            inicioConfirmado,
            fimConfirmado,
            intervaloCurtoDescartado,
            intervaloExtraDescartado,
            deveAvancar,
            quantidadeLinhasAvanco,
            frasesConcluidasNaTela,
            LinhasPorTela,
            avancoArmado,
            avancoPendenteClassificacao,
            intervaloAtualMarcadoComoExtra);
    }

    /// <summary>
    /// Resultado tardio da classificação do intervalo atual. Se a pausa já foi confirmada quando
    /// o resultado chega, o chamador deve usar ResolverClassificacaoAposPausa.
    /// </summary>
    public DecisaoRastreadorPausasMusica ClassificarIntervaloAtual(bool ehFalaExtra)
    {
        bool deveAvancar = false;
        int quantidadeLinhasAvanco = 0;

        // Outside an open interval the call changes nothing and reports no advance; after a
        // confirmed pause, ResolverClassificacaoAposPausa handles it.
        if (estado is EstadoRastreadorPausasMusica.ConfirmandoInicio
            or EstadoRastreadorPausasMusica.VocalAtivo
            or EstadoRastreadorPausasMusica.ConfirmandoPausa)
        {
            intervaloAtualFoiClassificado = true;
            intervaloAtualMarcadoComoExtra = ehFalaExtra;

            // Extra speech drops the pending advance but keeps it armed, so the next interval
            // after a pause can still consume it.
            if (ehFalaExtra)
            {
                avancoPendenteClassificacao = false;
            }
            else if (avancoArmado && intervaloAtualPodeConsumirAvanco
                && (avancoPendenteClassificacao || opcoes.AguardarClassificacaoAntesDeAvancar))
            {
                ConsumirAvancoArmado(out deveAvancar, out quantidadeLinhasAvanco);
            }
        }

        return CriarDecisao(
            inicioVocalConfirmado: false,
            fimVocalConfirmado: false,
            intervaloCurtoDescartado: false,
            intervaloExtraDescartado: false,
            deveAvancar,
            quantidadeLinhasAvanco);
    }

    /// <summary>Marca imediatamente o intervalo atual como fala extra, antes da pausa confirmar.</summary>
    public bool MarcarIntervaloAtualComoExtra()
    {
        // Returns false and changes nothing while no interval is open.
        if (estado is not (EstadoRastreadorPausasMusica.ConfirmandoInicio
            or EstadoRastreadorPausasMusica.VocalAtivo
            or EstadoRastreadorPausasMusica.ConfirmandoPausa))
        {
            return false;
        }

        intervaloAtualMarcadoComoExtra = true;
        intervaloAtualFoiClassificado = true;
        avancoPendenteClassificacao = false;
        return true;
    }

    /// <summary>
    /// Cancela a marcação de fala extra enquanto o intervalo atual ainda está em confirmação.
    /// Quando uma frase da schedule atravessa o fim de uma pausa e a fala extra chega depois,
    /// o chamador pode restaurar o estado antes de a pausa ser confirmada. Uma pausa já
    /// confirmada é tratada por ResolverClassificacaoAposPausa para não restaurar contagem depois
    /// da troca de tela acontecer.
    /// </summary>
    public bool CancelarMarcacaoIntervaloExtra()
    {
        // Only an interval that is currently marked can be unmarked; otherwise nothing changes and
        // false is returned.
        if (!intervaloAtualMarcadoComoExtra || estado is not (EstadoRastreadorPausasMusica.ConfirmandoInicio
            or EstadoRastreadorPausasMusica.VocalAtivo
            or EstadoRastreadorPausasMusica.ConfirmandoPausa))
        {
            return false;
        }

        // Clearing the classified flag makes the interval unclassified again, so a later start
        // confirmation or classification decides the advance.
        intervaloAtualMarcadoComoExtra = false;
        intervaloAtualFoiClassificado = false;

        // When the start is already confirmed and the armed advance was held back by the mark, the
        // advance goes back to waiting for classification.
        if (opcoes.AguardarClassificacaoAntesDeAvancar
            && estado is EstadoRastreadorPausasMusica.VocalAtivo or EstadoRastreadorPausasMusica.ConfirmandoPausa
            && avancoArmado
            && intervaloAtualPodeConsumirAvanco)
        {
            avancoPendenteClassificacao = true;
        }

        return true;
    }

    /// <summary>
    /// Removes the count of the phrase closed by the last pause; for example with LinhasPorTela 2
    /// and a count of 2, the count drops to 1 and the advance disarms.
    /// </summary>
    public bool AnularUltimaFraseConfirmadaComoExtra()
    {
        // Requires the phrase to have been counted, so a second call, a short discarded phrase or
        // a phrase already marked extra return false.
        if (estado != EstadoRastreadorPausasMusica.PausaConfirmada
            || !ultimaFraseConfirmadaFoiContabilizada
            || frasesConcluidasNaTela <= 0)
        {
            return false;
        }

        frasesConcluidasNaTela--;
        ultimaFraseConfirmadaFoiContabilizada = false;
        ultimaFraseConfirmadaFoiDescartadaComoExtra = true;
        avancoArmado = frasesConcluidasNaTela >= LinhasPorTela;
        avancoPendenteClassificacao = false;
        return true;
    }

    /// <summary>
    /// Inverse of AnularUltimaFraseConfirmadaComoExtra; it also applies to a phrase that was marked
    /// extra when its pause was confirmed, counting it now.
    /// </summary>
    public bool RestaurarUltimaFraseDescartadaComoLetra()
    {
        if (estado != EstadoRastreadorPausasMusica.PausaConfirmada
            || !ultimaFraseConfirmadaFoiDescartadaComoExtra
            || ultimaFraseConfirmadaFoiContabilizada)
        {
            return false;
        }

        frasesConcluidasNaTela++;
        ultimaFraseConfirmadaFoiContabilizada = true;
        ultimaFraseConfirmadaFoiDescartadaComoExtra = false;
        avancoArmado = frasesConcluidasNaTela >= LinhasPorTela;
        return true;
    }

    /// <summary>
    /// Settles a classification that arrives after the pause; in any other state it returns a
    /// snapshot with no changes and no flags set.
    /// </summary>
    public DecisaoRastreadorPausasMusica ResolverClassificacaoAposPausa(bool ehFalaExtra)
    {
        if (estado != EstadoRastreadorPausasMusica.PausaConfirmada)
            return CriarDecisao(false, false, false, false, false, 0);

        // The return values are ignored: if nothing could be undone or restored, the count stays
        // as it is.
        if (ehFalaExtra)
            AnularUltimaFraseConfirmadaComoExtra();
        else
            RestaurarUltimaFraseDescartadaComoLetra();

        bool deveAvancar = false;
        int quantidadeLinhasAvanco = 0;

        // Consumes the advance only for lyrics and only if the closed interval was eligible when
        // its pause was confirmed.
        if (!ehFalaExtra && avancoArmado && intervaloConcluidoPodiaConsumirAvanco)
            ConsumirAvancoArmado(out deveAvancar, out quantidadeLinhasAvanco);

        // IntervaloExtraDescartado mirrors ehFalaExtra, whether or not a count was removed by this
        // call.
        return CriarDecisao(false, false, false, ehFalaExtra, deveAvancar, quantidadeLinhasAvanco);
    }

    /// <summary>
    /// Full reset, including the phrase count and the armed advance.
    /// </summary>
    public void Resetar()
    {
        estado = EstadoRastreadorPausasMusica.AguardandoVocal;
        duracaoInicioCandidato = TimeSpan.Zero;
        duracaoVocalAtual = TimeSpan.Zero;
        duracaoPausaCandidata = TimeSpan.Zero;
        inicioCandidatoAposPausa = false;
        intervaloAtualMarcadoComoExtra = false;
        ultimaFraseConfirmadaFoiContabilizada = false;
        ultimaFraseConfirmadaFoiDescartadaComoExtra = false;
        avancoArmado = false;
        avancoPendenteClassificacao = false;
        intervaloAtualFoiClassificado = false;
        intervaloAtualPodeConsumirAvanco = false;
        intervaloConcluidoPodiaConsumirAvanco = false;
        frasesConcluidasNaTela = 0;
    }

    /// <summary>
    /// Drops any partial signal but keeps frasesConcluidasNaTela; if the count already fills the
    /// screen, it resumes in PausaConfirmada with the advance armed so the next confirmed start is
    /// treated as coming after a pause and can move the screen.
    /// </summary>
    public void ReiniciarSinalPreservandoProgresso()
    {
        var preservarPausa = frasesConcluidasNaTela >= LinhasPorTela;

        estado = preservarPausa
            ? EstadoRastreadorPausasMusica.PausaConfirmada
            : EstadoRastreadorPausasMusica.AguardandoVocal;

        duracaoInicioCandidato = TimeSpan.Zero;
        duracaoVocalAtual = TimeSpan.Zero;
        duracaoPausaCandidata = TimeSpan.Zero;
        inicioCandidatoAposPausa = false;
        intervaloAtualMarcadoComoExtra = false;
        ultimaFraseConfirmadaFoiContabilizada = false;
        ultimaFraseConfirmadaFoiDescartadaComoExtra = false;
        avancoPendenteClassificacao = false;
        intervaloAtualFoiClassificado = false;
        intervaloAtualPodeConsumirAvanco = false;
        intervaloConcluidoPodiaConsumirAvanco = false;
        avancoArmado = preservarPausa;
    }

    /// <summary>
    /// Candidate starts fall through to the start-confirmation check below; VocalAtivo and
    /// ConfirmandoPausa only extend the current phrase and return.
    /// </summary>
    private void ProcessarBlocoComVocal(
        TimeSpan duracaoBloco,
        bool marcarIntervaloComoExtra,
        ref bool inicioConfirmado,
        out bool deveAvancar,
        out int quantidadeLinhasAvanco)
    {
        deveAvancar = false;
        quantidadeLinhasAvanco = 0;

        switch (estado)
        {
            case EstadoRastreadorPausasMusica.AguardandoVocal:
                // A start from AguardandoVocal is not after a pause, so its confirmation can never
                // consume an advance.
                IniciarCandidatoVocal(duracaoBloco, aposPausa: false, marcarIntervaloComoExtra);
                break;

            case EstadoRastreadorPausasMusica.PausaConfirmada:
                IniciarCandidatoVocal(duracaoBloco, aposPausa: true, marcarIntervaloComoExtra);
                break;

            case EstadoRastreadorPausasMusica.ConfirmandoInicio:
                if (marcarIntervaloComoExtra)
                {
                    intervaloAtualMarcadoComoExtra = true;
                    intervaloAtualFoiClassificado = true;
                    avancoPendenteClassificacao = false;
                }

                // Saturating sum keeps very long streams from throwing on TimeSpan overflow.
                duracaoInicioCandidato = SomarSemEstourar(duracaoInicioCandidato, duracaoBloco);
                break;

            case EstadoRastreadorPausasMusica.VocalAtivo:
                if (marcarIntervaloComoExtra)
                {
                    intervaloAtualMarcadoComoExtra = true;
                    intervaloAtualFoiClassificado = true;
                    avancoPendenteClassificacao = false;
                }

                duracaoVocalAtual = SomarSemEstourar(duracaoVocalAtual, duracaoBloco);
                return;

            case EstadoRastreadorPausasMusica.ConfirmandoPausa:
                // A fala foi interrompida pouco antes do fim do intervalo. O silêncio parcial não é
                // promovido a fim dessa fala; a continuação volta para VocalAtivo.
                estado = EstadoRastreadorPausasMusica.VocalAtivo;
                if (marcarIntervaloComoExtra)
                {
                    intervaloAtualMarcadoComoExtra = true;
                    intervaloAtualFoiClassificado = true;
                    avancoPendenteClassificacao = false;
                }

                // The partial silence is discarded, not added to the phrase's voiced time.
                duracaoPausaCandidata = TimeSpan.Zero;
                duracaoVocalAtual = SomarSemEstourar(duracaoVocalAtual, duracaoBloco);
                return;
        }

        // With a 300 ms start threshold and 100 ms blocks, the third consecutive voiced block
        // confirms the start; a block of 300 ms or more confirms it on its own.
        if (duracaoInicioCandidato < opcoes.DuracaoConfirmacaoInicio)
            return;

        bool inicioAposPausa = inicioCandidatoAposPausa;

        estado = EstadoRastreadorPausasMusica.VocalAtivo;
        // The candidate's voiced time carries over, so a phrase of confirmation plus later blocks
        // is measured as a whole.
        duracaoVocalAtual = duracaoInicioCandidato;
        duracaoInicioCandidato = TimeSpan.Zero;
        duracaoPausaCandidata = TimeSpan.Zero;
        inicioCandidatoAposPausa = false;
        inicioConfirmado = true;
        // Eligibility is fixed here: only a start after a pause that finds the advance already
        // armed may consume it.
        intervaloAtualPodeConsumirAvanco = inicioAposPausa && avancoArmado;

        if (inicioAposPausa)
        {
            ultimaFraseConfirmadaFoiContabilizada = false;
            ultimaFraseConfirmadaFoiDescartadaComoExtra = false;

            // O intervalo já sabia, antes mesmo da confirmação terminar, que era extra. Por isso
            // o avanço armado não pode escapar só porque a classificação da frase antiga
            // chegou depois.
            if (avancoArmado)
            {
                // Without waiting for classification, the advance is consumed at once; otherwise
                // an interval marked extra drops it, an interval already classified as lyrics
                // consumes it, and an unclassified one leaves it waiting.
                if (!opcoes.AguardarClassificacaoAntesDeAvancar)
                {
                    ConsumirAvancoArmado(out deveAvancar, out quantidadeLinhasAvanco);
                }
                else if (intervaloAtualMarcadoComoExtra)
                {
                    avancoPendenteClassificacao = false;
                }
                else if (intervaloAtualFoiClassificado)
                {
                    ConsumirAvancoArmado(out deveAvancar, out quantidadeLinhasAvanco);
                }
                else
                {
                    avancoPendenteClassificacao = true;
                }
            }
        }
    }

    /// <summary>
    /// Silence closes phrases: it cancels an unconfirmed start, opens a pause candidate after
    /// voice, and once the pause threshold is reached counts or discards the phrase.
    /// </summary>
    private void ProcessarBlocoSemVocal(
        TimeSpan duracaoBloco,
        out bool fimConfirmado,
        out bool intervaloCurtoDescartado,
        out bool intervaloExtraDescartado)
    {
        fimConfirmado = false;
        intervaloCurtoDescartado = false;
        intervaloExtraDescartado = false;

        switch (estado)
        {
            case EstadoRastreadorPausasMusica.AguardandoVocal:
            case EstadoRastreadorPausasMusica.PausaConfirmada:
                return;

            case EstadoRastreadorPausasMusica.ConfirmandoInicio:
                // O gap entre palavras da MESMA frase da música não pode ser contado como
                // segundo intervalo. Um novo vocal iniciado em PausaConfirmada volta a ser frase inicial.
                estado = inicioCandidatoAposPausa
                    ? EstadoRastreadorPausasMusica.PausaConfirmada
                    : EstadoRastreadorPausasMusica.AguardandoVocal;

                duracaoInicioCandidato = TimeSpan.Zero;
                duracaoVocalAtual = TimeSpan.Zero;
                inicioCandidatoAposPausa = false;
                intervaloAtualMarcadoComoExtra = false;
                intervaloAtualFoiClassificado = false;
                avancoPendenteClassificacao = false;
                intervaloAtualPodeConsumirAvanco = false;
                return;

            case EstadoRastreadorPausasMusica.VocalAtivo:
                estado = EstadoRastreadorPausasMusica.ConfirmandoPausa;
                // The first silent block opens the pause with its own duration, not zero.
                duracaoPausaCandidata = duracaoBloco;
                break;

            case EstadoRastreadorPausasMusica.ConfirmandoPausa:
                duracaoPausaCandidata = SomarSemEstourar(duracaoPausaCandidata, duracaoBloco);
                break;
        }

        // With a 500 ms pause threshold and 200 ms blocks, the pause is confirmed on the third
        // silent block (200, 400, 600 ms).
        if (duracaoPausaCandidata < opcoes.DuracaoConfirmacaoPausa)
            return;

        estado = EstadoRastreadorPausasMusica.PausaConfirmada;
        // Saved before the per-interval flags are cleared at the end of this method.
        intervaloConcluidoPodiaConsumirAvanco = intervaloAtualPodeConsumirAvanco;

        // A phrase shorter than the minimum is dropped without a count, and neither undo nor
        // restore applies to it afterwards.
        if (duracaoVocalAtual < opcoes.DuracaoMinimaVocal)
        {
            intervaloCurtoDescartado = true;
            ultimaFraseConfirmadaFoiContabilizada = false;
            ultimaFraseConfirmadaFoiDescartadaComoExtra = false;
        }
        else
        {
            fimConfirmado = true;

            // The end is still reported as confirmed, but the phrase is not counted;
            // RestaurarUltimaFraseDescartadaComoLetra can count it later.
            if (intervaloAtualMarcadoComoExtra)
            {
                intervaloExtraDescartado = true;
                ultimaFraseConfirmadaFoiContabilizada = false;
                ultimaFraseConfirmadaFoiDescartadaComoExtra = true;
            }
            else
            {
                frasesConcluidasNaTela++;
                ultimaFraseConfirmadaFoiContabilizada = true;
                ultimaFraseConfirmadaFoiDescartadaComoExtra = false;
                avancoArmado = frasesConcluidasNaTela >= LinhasPorTela;
            }
        }

        // Every interval timer and per-interval flag is cleared so the next voiced block starts a
        // fresh candidate.
        duracaoInicioCandidato = TimeSpan.Zero;
        duracaoVocalAtual = TimeSpan.Zero;
        duracaoPausaCandidata = TimeSpan.Zero;
        inicioCandidatoAposPausa = false;
        intervaloAtualMarcadoComoExtra = false;
        intervaloAtualFoiClassificado = false;
        avancoPendenteClassificacao = false;
        intervaloAtualPodeConsumirAvanco = false;
    }

    /// <summary>
    /// A mark given at the first block counts as a classification, so a confirmed start after a
    /// pause can act on it without waiting.
    /// </summary>
    private void IniciarCandidatoVocal(TimeSpan duracaoBloco, bool aposPausa, bool marcarIntervaloComoExtra)
    {
        estado = EstadoRastreadorPausasMusica.ConfirmandoInicio;
        duracaoInicioCandidato = duracaoBloco;
        duracaoVocalAtual = TimeSpan.Zero;
        duracaoPausaCandidata = TimeSpan.Zero;
        inicioCandidatoAposPausa = aposPausa;
        intervaloAtualMarcadoComoExtra = marcarIntervaloComoExtra;
        intervaloAtualFoiClassificado = marcarIntervaloComoExtra;
        avancoPendenteClassificacao = false;
        intervaloAtualPodeConsumirAvanco = false;
    }

    /// <summary>
    /// Moves a full screen and subtracts it from the count: with LinhasPorTela 4 and 5 phrases, it
    /// advances 4 lines and leaves 1, disarmed; with 8 phrases it leaves 4 and stays armed; the
    /// count is clamped at zero.
    /// </summary>
    private void ConsumirAvancoArmado(out bool deveAvancar, out int quantidadeLinhasAvanco)
    {
        deveAvancar = true;
        quantidadeLinhasAvanco = LinhasPorTela;
        frasesConcluidasNaTela = Math.Max(0, frasesConcluidasNaTela - LinhasPorTela);
        avancoArmado = frasesConcluidasNaTela >= LinhasPorTela;
        avancoPendenteClassificacao = false;
        intervaloAtualPodeConsumirAvanco = false;
    }

    private DecisaoRastreadorPausasMusica CriarDecisao(
        bool inicioVocalConfirmado,
        bool fimVocalConfirmado,
        bool intervaloCurtoDescartado,
        bool intervaloExtraDescartado,
        bool deveAvancar,
        int quantidadeLinhasAvanco)
    {
        return new DecisaoRastreadorPausasMusica(
            estado,
            inicioVocalConfirmado,
            fimVocalConfirmado,
            intervaloCurtoDescartado,
            intervaloExtraDescartado,
            deveAvancar,
            quantidadeLinhasAvanco,
            frasesConcluidasNaTela,
            LinhasPorTela,
            avancoArmado,
            avancoPendenteClassificacao,
            intervaloAtualMarcadoComoExtra);
    }

    /// <summary>
    /// Returns TimeSpan.MaxValue instead of letting the addition throw OverflowException; the
    /// positive-duration check in Processar keeps the increment positive.
    /// </summary>
    private static TimeSpan SomarSemEstourar(TimeSpan atual, TimeSpan incremento)
    {
        return atual.Ticks > long.MaxValue - incremento.Ticks
            ? TimeSpan.MaxValue
            : atual + incremento;
    }

    private static void ValidarOpcoes(OpcoesRastreadorPausasMusica opcoes)
    {
        if (opcoes.DuracaoConfirmacaoInicio <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(opcoes.DuracaoConfirmacaoInicio));

        if (opcoes.DuracaoMinimaVocal <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(opcoes.DuracaoMinimaVocal));

        if (opcoes.DuracaoConfirmacaoPausa <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(opcoes.DuracaoConfirmacaoPausa));
    }
}

/// <summary>
/// AguardandoVocal is the default, so a new tracker starts waiting for voice; Inativo is the name
/// MainWindow reads for that same state.
/// </summary>
public enum EstadoRastreadorPausasMusica
{
    AguardandoVocal,
    Inativo = AguardandoVocal,
    ConfirmandoInicio,
    VocalAtivo,
    ConfirmandoPausa,
    PausaConfirmada
}
