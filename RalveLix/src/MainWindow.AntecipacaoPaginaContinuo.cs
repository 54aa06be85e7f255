/*
 * Feeds captured music audio through a gain conditioner and two matching windowers, and queues
 * each original/conditioned window pair for the continuous lyric-following pipeline. Each
 * alignment decision then becomes a page-anticipator observation and a UI application.
 * AdicionarBlocoAcompanhamentoContinuoMusica holds a lock and rebuilds the audio cores when the
 * wave format changes. ObservarAntecipacaoPaginaAcompanhamentoContinuo maps the aligner's global
 * line index through mapaLetraAcompanhamentoContinuo and keeps one anticipator per song.
 * MostrarDecisaoAcompanhamentoContinuoMusicaAsync runs the UI step on the dispatcher and reads
 * back its after-values. The authoritative index, song, page start and version counter record the
 * last position that was actually confirmed.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpCompress.Archives;
using System.Windows;
using System.Windows.Controls;
using Whisper.net;
using Whisper.net.Ggml;
using Whisper.net.LibraryLoader;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Turns one captured block into pending windows. The caller passes the audio generation it
    /// captured under. If the generation has since moved on, or a resync is running, the block is
    /// dropped without counting it as discarded. Every window built here carries the same format,
    /// generation, isolation flag, separation model and conditioner metrics.
    /// </summary>
    private void AdicionarBlocoAcompanhamentoContinuoMusica(
        byte[] audio,
        WaveFormat formato,
        long geracaoEsperada,
        bool vocalFoiIsolado = false,
        TipoModeloSeparacaoVocal? modeloSeparacao = null)
    {
        // An empty block cannot complete a window, so the method returns before taking the lock.
        if (audio.Length == 0) return;

        // The format check, the conditioner, both windowers and the enqueue share this lock. That
        // way the two windowers receive the same blocks in the same order. If two callers
        // interleaved, windows cut from different audio could end up paired.
        lock (lockAcompanhamentoContinuoMusica)
        {
            // Generation mismatch example: a block captured at generation 3 arrives after a reset
            // has moved geracaoAudioMusica to 4, so it is ignored here.
            if (!aceitarJanelasAcompanhamentoContinuoMusica ||
                filaAcompanhamentoContinuoMusica == null ||
                Volatile.Read(ref ressincronizacaoAcompanhamentoContinuoEmAndamento) != 0 ||
                geracaoEsperada != Interlocked.Read(ref geracaoAudioMusica))
            {
                return;
            }

            // O formato pode variar entre dispositivos ou remontagens futuras.
            // Os dois lados precisam mudar juntos; caso contrário as janelas
            // perdem o pareamento estrutural original/condicionado.
            if (formatoAcompanhamentoContinuoMusica == null ||
                !FormatosAcompanhamentoContinuoCompativeis(formatoAcompanhamentoContinuoMusica, formato))
            {
                // The aligner's line is read before the cores are torn down, so the aligner and
                // the page anticipator can be put back at the same place. The value is 0 when no
                // aligner exists.
                var linhaAtualAntesDaTrocaDeFormato = alinhadorIncrementalContinuoMusica?.IndiceLinhaAtual ?? 0;
                // Setting formatoAcompanhamentoContinuoMusica to null is what drives the rebuild.
                // Clearing and recreating both happen under the lock, so no other caller sees the
                // null cores that the null-forgiving dereferences below would hit.
                LimparNucleosAudioAcompanhamentoContinuo();
                estabilizadorLexicalContinuoMusica?.Resetar("O formato do áudio mudou; evidências anteriores foram descartadas.");
                // Rebuilding with the new format also resets both windowers together, so their
                // window sequences restart in step.
                CriarNucleosAudioAcompanhamentoContinuo(formato);
                alinhadorIncrementalContinuoMusica?.ReposicionarAutomaticamente(linhaAtualAntesDaTrocaDeFormato);
                // Because preservarInicioAtual is true, the current page start survives when the
                // anticipator already tracks the same song. The pending windows queued under the
                // old format are drained and counted as discarded right after this.
                ReiniciarAntecipadorPaginaAcompanhamentoContinuo(linhaAtualAntesDaTrocaDeFormato, preservarInicioAtual: true);

                // Esse descarte é lógico: ele protege o acoplamento entre os dois
                // janelamentos, não o pipeline operacional de áudio antigo.
                while (filaAcompanhamentoContinuoMusica.Reader.TryRead(out _))
                    janelasDescartadasAcompanhamentoContinuo++;
            }

            // The conditioner runs first so that the conditioned audio fed to its windower covers
            // the same samples as the original fed to the other windower. The conditioner's
            // metrics are attached to every window this block produces.
            var condicionado = condicionadorAudioContinuoMusica!.Processar(audio);
            var janelasOriginais = janeladorOriginalContinuoMusica!.Adicionar(audio);
            var janelasCondicionadas = janeladorCondicionadoContinuoMusica!.Adicionar(condicionado.Audio);
            // Both windowers share the same format and options and receive inputs built from the
            // same block, so they should close the same number of windows. A mismatch throws while
            // the lock is held, and none of this block's windows are enqueued.
            if (janelasOriginais.Count != janelasCondicionadas.Count)
                throw new InvalidOperationException("As janelas original e condicionada perderam alinhamento.");

            // When this block closes two or more windows, all of them stay queued because each is
            // a step in the same batch. With a single window, any older pending windows are
            // flushed so the consumer sees only the newest audio.
            var preservarPendentesDoMesmoLote = janelasCondicionadas.Count > 1;
            for (var i = 0; i < janelasCondicionadas.Count; i++)
            {
                var original = janelasOriginais[i];
                var condicionada = janelasCondicionadas[i];
                // The sequence, start, end and partial flag come from the conditioned window. The
                // original contributes only its audio. The timestamp records, in Stopwatch ticks,
                // the moment each window was queued.
                var janela = new JanelaPendenteAcompanhamentoContinuo(
                    original.Audio,
                    condicionada.Audio,
                    formato,
                    condicionada.Sequencia,
                    condicionada.Inicio,
                    condicionada.Fim,
                    condicionada.EhParcial,
                    geracaoEsperada,
                    vocalFoiIsolado,
                    modeloSeparacao,
                    condicionado.Metricas,
                    Stopwatch.GetTimestamp());
                // This call happens inside the lock, which is what serializes the non-atomic
                // increments of janelasDescartadasAcompanhamentoContinuo made by the callee.
                EnfileirarJanelaMaisRecente(filaAcompanhamentoContinuoMusica, janela, preservarPendentesDoMesmoLote);
            }
        }
    }

    /// <summary>
    /// Queues a window with a newest-wins policy. If preservarPendentesDoMesmoLote is false,
    /// everything still pending is drained first. A failed TryWrite, for example on a full channel,
    /// triggers one eviction of the item at the head followed by one retry. Each item removed, and
    /// the new window itself if the retry also fails, adds one to the discard counter.
    /// </summary>
    private void EnfileirarJanelaMaisRecente(
        Channel<JanelaPendenteAcompanhamentoContinuo> fila,
        JanelaPendenteAcompanhamentoContinuo janela,
        bool preservarPendentesDoMesmoLote)
    {
        if (!preservarPendentesDoMesmoLote)
        {
            // This drain keeps an unpreserved window from waiting behind stale audio. Each window
            // removed counts as one discard.
            while (fila.Reader.TryRead(out _))
                janelasDescartadasAcompanhamentoContinuo++;
        }

        if (fila.Writer.TryWrite(janela))
            return;

        // Makes room by dropping the oldest queued window, and only one, before the single retry.
        if (fila.Reader.TryRead(out _))
            janelasDescartadasAcompanhamentoContinuo++;
        // If the second write also fails, the incoming window is lost and counted, so the counter
        // covers every window that never reaches the consumer.
        if (!fila.Writer.TryWrite(janela))
            janelasDescartadasAcompanhamentoContinuo++;
    }

    /// <summary>
    /// Converts an aligner decision into an observation for the page anticipator. It returns the
    /// anticipator's result and also outputs the song the page belongs to and a candidate
    /// evaluation used for diagnostics. Three early paths observe with evidence Nenhuma: the
    /// previous song's conclusion, a confirmed backward relocation, and a relocation or
    /// reidentification still in progress. Otherwise the evidence is chosen in this priority:
    /// last-line conclusion, then confirmed position, then ready candidate.
    /// </summary>
    private ResultadoAntecipacaoPaginaMusica ObservarAntecipacaoPaginaAcompanhamentoContinuo(
        JanelaPendenteAcompanhamentoContinuo janela,
        ResultadoAlinhamentoIncrementalMusica decisao,
        string textoEstabilizado,
        string textoBrutoAceito,
        out MusicaItem musicaPagina,
        out AvaliacaoCandidataPaginaContinuo avaliacaoCandidataPagina)
    {
        var indiceConfirmado = decisao.IndiceLinhaAtual;
        // IndiceLinhaAtual is a global index into the lyric map, which spans every loaded song. If
        // it falls out of range, the aligner and the map disagree, and the method throws rather
        // than clamping.
        if (indiceConfirmado < 0 || indiceConfirmado >= mapaLetraAcompanhamentoContinuo.Count)
            throw new InvalidOperationException("O alinhador retornou uma posicao fora da letra carregada.");

        var posicaoConfirmada = mapaLetraAcompanhamentoContinuo[indiceConfirmado];
        // When the aligner opened the next song by concluding the previous one, a fresh
        // anticipator is built. Its page start is the confirmed slide rounded down to a page
        // multiple; with 4 lines per page, slide 5 gives start 4.
        if (decisao.AntecipouProximaMusicaPorConclusao)
        {
            antecipadorPaginaContinuoMusica = CriarAntecipadorPaginaAcompanhamentoContinuo(posicaoConfirmada, posicaoConfirmada.IndiceSlide);
            indiceMusicaAntecipadorPaginaContinuo = posicaoConfirmada.IndiceMusica;
            avaliacaoCandidataPagina = new AvaliacaoCandidataPaginaContinuo(
                false,
                false,
                false,
                false,
                false,
                "o primeiro bloco foi aberto pela conclusao da musica anterior");
            musicaPagina = posicaoConfirmada.Musica;
            return antecipadorPaginaContinuoMusica.Observar(new ObservacaoAntecipacaoPaginaMusica(
                janela.Sequencia,
                janela.Fim,
                posicaoConfirmada.IndiceSlide,
                TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma));
        }

        // A confirmed return to an earlier line gets the same fresh anticipator, so the
        // authoritative block is shown before any new anticipation can begin.
        if (decisao.RelocalizouParaTras)
        {
            antecipadorPaginaContinuoMusica = CriarAntecipadorPaginaAcompanhamentoContinuo(
                posicaoConfirmada,
                posicaoConfirmada.IndiceSlide);
            indiceMusicaAntecipadorPaginaContinuo = posicaoConfirmada.IndiceMusica;
            avaliacaoCandidataPagina = new AvaliacaoCandidataPaginaContinuo(
                false,
                false,
                false,
                false,
                false,
                "o retorno confirmado será exibido antes de uma nova antecipação");
            musicaPagina = posicaoConfirmada.Musica;
            return antecipadorPaginaContinuoMusica.Observar(new ObservacaoAntecipacaoPaginaMusica(
                janela.Sequencia,
                janela.Fim,
                posicaoConfirmada.IndiceSlide,
                TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma));
        }

        // Each anticipator tracks a single song. It is recreated when none exists or when the
        // confirmed line belongs to another song.
        if (antecipadorPaginaContinuoMusica == null ||
            indiceMusicaAntecipadorPaginaContinuo != posicaoConfirmada.IndiceMusica)
        {
            antecipadorPaginaContinuoMusica = CriarAntecipadorPaginaAcompanhamentoContinuo(
                posicaoConfirmada,
                posicaoConfirmada.IndiceSlide);
            indiceMusicaAntecipadorPaginaContinuo = posicaoConfirmada.IndiceMusica;
        }

        if (decisao.RelocalizacaoParaTrasAtiva ||
            decisao.ReidentificacaoMusicaAtiva ||
            decisao.Estado == EstadoAlinhamentoIncrementalMusica.RelocalizacaoPendente)
        {
            // Retrocessos e reidentificações são inerentemente evidenciais: um
            // único bloco antigo ou a mera maturidade do candidato novo não basta
            // para abrir o slide confirmado. Quando uma antecipação individual já
            // havia começado, volta exatamente ao início do bloco autoritativo;
            // o estado do pipeline, porém, não é invalidado.
            antecipadorPaginaContinuoMusica.Reposicionar(
                antecipadorPaginaContinuoMusica.InicioPagina,
                antecipadorPaginaContinuoMusica.LinhasPorPagina,
                posicaoConfirmada.IndiceSlide);
            // The first flag is true to mark the evaluation as pending, and every other flag is
            // false, so nothing in this branch can become eligible for anticipation.
            avaliacaoCandidataPagina = new AvaliacaoCandidataPaginaContinuo(
                true,
                false,
                false,
                false,
                false,
                decisao.ReidentificacaoMusicaAtiva
                    ? "a identificação global de música ainda aguarda a trajetória segura"
                    : "o retorno anterior ainda aguarda a linha consecutiva de confirmação");
            musicaPagina = posicaoConfirmada.Musica;
            return antecipadorPaginaContinuoMusica.Observar(new ObservacaoAntecipacaoPaginaMusica(
                janela.Sequencia,
                janela.Fim,
                posicaoConfirmada.IndiceSlide,
                TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma));
        }

        // Nenhuma with candidate -1 is the default observation whenever no branch below finds
        // enough evidence.
        var evidencia = TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma;
        var indiceCandidato = -1;
        // Confirmado covers the states where the cursor actually settled this window. Pendente
        // deliberately leaves out RelocalizacaoPendente, which the earlier branch has already
        // handled.
        var confirmado = decisao.Estado is
            EstadoAlinhamentoIncrementalMusica.Reafirmada or
            EstadoAlinhamentoIncrementalMusica.Avancou or
            EstadoAlinhamentoIncrementalMusica.Recuperou;
        var pendente = decisao.Estado is
            EstadoAlinhamentoIncrementalMusica.EvidenciaPendente or
            EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente;
        // Candidato is null when the candidate index is negative or falls outside the map.
        var candidato = decisao.IndiceLinhaCandidata >= 0 &&
            decisao.IndiceLinhaCandidata < mapaLetraAcompanhamentoContinuo.Count
            ? mapaLetraAcompanhamentoContinuo[decisao.IndiceLinhaCandidata]
            : null;
        var ultimaLinhaVisivel = antecipadorPaginaContinuoMusica.IndiceUltimaLinhaVisivel;
        // Posição lógica na tela: as últimas linhas de um bloco retido sobrevivem ao relógio do
        // antecipador. Antecipar apenas as duas últimas linhas evita adiantar demais um slide que
        // continuaria visualmente retido no antecipador de página.
        var inicioConsiderado = Math.Max(
            antecipadorPaginaContinuoMusica.InicioPagina,
            ultimaLinhaVisivel - 1);
        // This evaluation is measured against the whole visible block, from the page start to the
        // last visible line, not against the narrower considered range.
        avaliacaoCandidataPagina = AvaliarCandidataPendenteParaAntecipacao(
            posicaoConfirmada,
            candidato,
            decisao,
            antecipadorPaginaContinuoMusica.InicioPagina,
            ultimaLinhaVisivel);
        if (avaliacaoCandidataPagina.MotivoAmbiguo && antecipadorPaginaContinuoMusica.EstaArmado)
        {
            // Um candidato ambiguo pode aparecer no buffer em janelas alternadas.
            // Sem reposicionar, o relogio da antecipacao cresceria a cada aparicao
            // do candidato sem que nenhuma janela ambigua fosse observada.
            antecipadorPaginaContinuoMusica.Reposicionar(
                antecipadorPaginaContinuoMusica.InicioPagina,
                antecipadorPaginaContinuoMusica.LinhasPorPagina,
                posicaoConfirmada.IndiceSlide);
        }
        // This tests the confirmed slide, not the candidate, against the considered range. The
        // test passes only when the cursor already sits in the last two visible lines.
        var candidatoDentroDoBlocoConsiderado =
            posicaoConfirmada.IndiceSlide >= inicioConsiderado &&
            posicaoConfirmada.IndiceSlide <= ultimaLinhaVisivel;
        // True only when the candidate maps into the confirmed song and lands exactly on the last
        // visible line.
        var candidatoEhUltimaLinhaVisivelDoBlocoConsiderado =
            decisao.IndiceLinhaCandidata >= 0 &&
            decisao.IndiceLinhaCandidata < mapaLetraAcompanhamentoContinuo.Count &&
            mapaLetraAcompanhamentoContinuo[decisao.IndiceLinhaCandidata].IndiceMusica == posicaoConfirmada.IndiceMusica &&
            mapaLetraAcompanhamentoContinuo[decisao.IndiceLinhaCandidata].IndiceSlide == ultimaLinhaVisivel;
        // Uses the decision's overall Score. The conclusion check below uses ScoreLinhaAlvo
        // instead.
        var evidenciaUnicaDaUltimaLinhaFicouMuitoForte =
            candidatoEhUltimaLinhaVisivelDoBlocoConsiderado &&
            antecipadorPaginaContinuoMusica.EhEvidenciaUnicaMuitoForteDaUltimaLinha(
                ultimaLinhaVisivel,
                decisao.Score,
                LimiarCorrespondenciaMusicaSessao,
                decisao.Margem);
        // A last-line conclusion requires three things. First, either the candidate is on the last
        // line or the cursor is inside the considered range. Second, the raw accepted text
        // completes that line's phrase. Third, either the state is confirmed, or the motive is
        // non-blocking and the target line's score counts as very strong single evidence.
        var ultimaLinhaTemConclusaoIncremental =
            (candidatoEhUltimaLinhaVisivelDoBlocoConsiderado || candidatoDentroDoBlocoConsiderado) &&
            antecipadorPaginaContinuoMusica.EhFraseCompletaDaUltimaLinha(
                ultimaLinhaVisivel,
                textoBrutoAceito,
                posicaoConfirmada.Musica.Slides[ultimaLinhaVisivel]) &&
            (confirmado ||
                (!MotivoBloqueiaAntecipacaoCandidata(decisao.Motivo) &&
                    antecipadorPaginaContinuoMusica.EhEvidenciaUnicaMuitoForteDaUltimaLinha(
                        ultimaLinhaVisivel,
                        decisao.ScoreLinhaAlvo,
                        LimiarCorrespondenciaMusicaSessao,
                        decisao.Margem)));
        // Reaching the last line by Avancou or Recuperou counts here. Reafirmada does not, so a
        // cursor simply resting on the line is not enough.
        var estavaNaUltimaLinhaVisivel = posicaoConfirmada.IndiceSlide == ultimaLinhaVisivel &&
            decisao.Estado is EstadoAlinhamentoIncrementalMusica.Avancou or
                EstadoAlinhamentoIncrementalMusica.Recuperou;
        // ultimaLinhaVisivel indexes the song's Slides directly, so it must be a valid slide index
        // of the confirmed song.
        var textoUltimaLinhaVisivel = posicaoConfirmada.Musica.Slides[ultimaLinhaVisivel];
        var ultimaLinhaTemNovidadeLexicalAparadaEntreBlocos = antecipadorPaginaContinuoMusica.EhPalavraFinalDistintivaDaUltimaLinha(
            posicaoConfirmada.IndiceSlide,
            textoEstabilizado,
            textoUltimaLinhaVisivel,
            [.. posicaoConfirmada.Musica.Slides.Skip(antecipadorPaginaContinuoMusica.InicioPagina)
                .Take(ultimaLinhaVisivel - antecipadorPaginaContinuoMusica.InicioPagina + 1)]);
        // Last-line evidence takes priority over plain confirmation. In that case the observed
        // candidate is the last visible line rather than the confirmed slide, so the anticipator
        // can open the next page.
        if (ultimaLinhaTemConclusaoIncremental ||
            (candidatoDentroDoBlocoConsiderado &&
                (evidenciaUnicaDaUltimaLinhaFicouMuitoForte || estavaNaUltimaLinhaVisivel || ultimaLinhaTemNovidadeLexicalAparadaEntreBlocos)))
        {
            evidencia = TipoEvidenciaAntecipacaoPaginaMusica.ConclusaoUltimaLinha;
            indiceCandidato = ultimaLinhaVisivel;
        }
        else if (confirmado)
        {
            // The cursor settled without concluding the block, so the confirmed slide itself
            // becomes the candidate.
            evidencia = TipoEvidenciaAntecipacaoPaginaMusica.Confirmada;
            indiceCandidato = posicaoConfirmada.IndiceSlide;
        }
        else if (pendente && candidato != null)
        {
            // This is a weaker path than AtingiuEvidenciasNecessarias: the candidate stays in the
            // confirmed song and its own slide has very strong single evidence.
            var mesmaMusicaComEvidenciasMinimas =
                candidato.IndiceMusica == posicaoConfirmada.IndiceMusica &&
                antecipadorPaginaContinuoMusica.EhEvidenciaUnicaMuitoForteDaUltimaLinha(
                    candidato.IndiceSlide,
                    decisao.Score,
                    LimiarCorrespondenciaMusicaSessao,
                    decisao.Margem);
            // A pending recovery whose candidate lies outside the shown block must wait for the
            // cursor to confirm it. It is never anticipated from the display target.
            var candidatoAceitaPartirDoAlvoDaExibicao =
                decisao.Estado == EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente &&
                avaliacaoCandidataPagina.ForaDoBlocoAtual;
            // Ambiguity always vetoes. Otherwise any one of the aligner's evidence count, the
            // strong same-song evidence or the evaluation's eligibility is enough.
            var candidatoPronta =
                !avaliacaoCandidataPagina.MotivoAmbiguo &&
                !candidatoAceitaPartirDoAlvoDaExibicao &&
                (decisao.AtingiuEvidenciasNecessarias ||
                    mesmaMusicaComEvidenciasMinimas ||
                    avaliacaoCandidataPagina.Elegivel);
            // A candidata nao precisa ficar fora do bloco confirmado. Como ja esta na
            // musica autoritativa e confortavelmente depois da ultima linha visivel, ela
            // pode abrir o proximo slide mesmo quando a posicao da legenda continua no
            // mesmo indice. Uma tela sem sobreposicao perderia todas as linhas cantadas.
            // A guarda fica em "imediatamente depois": um erro grosseiro, com varias
            // paginas de distancia, NAO abre uma pagina escondida — continua dependente
            // de confirmacao normal.
            var ultimaLinhaPossivelPorMusica = Math.Min(
                posicaoConfirmada.Musica.Slides.Count - 1,
                ultimaLinhaVisivel + Math.Max(1, linhasPorPaginaAcompanhamentoContinuo));
            if (candidato.IndiceMusica == posicaoConfirmada.IndiceMusica &&
                candidato.IndiceSlide <= ultimaLinhaPossivelPorMusica &&
                candidatoPronta)
            {
                evidencia = TipoEvidenciaAntecipacaoPaginaMusica.Candidata;
                indiceCandidato = candidato.IndiceSlide;
            }
        }

        // Every non-early path observes the confirmed slide together with the chosen evidence and
        // candidate index. The anticipator decides from these whether the page changes.
        var resultadoPagina = antecipadorPaginaContinuoMusica.Observar(new ObservacaoAntecipacaoPaginaMusica(
            janela.Sequencia,
            janela.Fim,
            posicaoConfirmada.IndiceSlide,
            evidencia,
            indiceCandidato));
        musicaPagina = posicaoConfirmada.Musica;
        return resultadoPagina;
    }

    /// <summary>
    /// Judges whether a pending candidate may open the next block. It returns the flags and a
    /// diagnostic naming the first failed condition. Eligibility needs all of the following:
    /// EvidenciaPendente, a candidate outside the visible block inside the immediately next block
    /// of the same song, no ambiguous motive, at least one evidence, a strong score and a safe
    /// margin.
    /// </summary>
    private AvaliacaoCandidataPaginaContinuo AvaliarCandidataPendenteParaAntecipacao(
        PosicaoLetraAcompanhamentoContinuo confirmada,
        PosicaoLetraAcompanhamentoContinuo? candidata,
        ResultadoAlinhamentoIncrementalMusica decisao,
        int inicioBlocoAtual,
        int ultimaLinhaVisivel)
    {
        // Unlike the caller's pendente, this set includes RelocalizacaoPendente, so such decisions
        // get a diagnostic instead of the "not pending" message.
        var pendente = decisao.Estado is
            EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente or
            EstadoAlinhamentoIncrementalMusica.RelocalizacaoPendente or
            EstadoAlinhamentoIncrementalMusica.EvidenciaPendente;
        // Both the main motive and the lexical anchor motive are checked. Ambiguity flagged by
        // either one blocks anticipation.
        var motivoAmbiguo = MotivoBloqueiaAntecipacaoCandidata(decisao.Motivo) ||
            MotivoBloqueiaAntecipacaoCandidata(decisao.MotivoAncoraLexical);
        // With no pending decision or no mapped candidate, only the pending and ambiguous flags
        // can be true, and eligibility is false.
        if (!pendente || candidata == null)
        {
            return new AvaliacaoCandidataPaginaContinuo(
                pendente,
                false,
                false,
                motivoAmbiguo,
                false,
                motivoAmbiguo
                    ? "a decisao ambigua nao pode antecipar a pagina"
                    : pendente
                        ? "a decisao pendente nao possui candidata mapeada"
                        : "a decisao nao esta pendente");
        }

        var mesmaMusica = candidata.IndiceMusica == confirmada.IndiceMusica;
        var foraDoBlocoAtual = candidata.IndiceSlide < inicioBlocoAtual ||
            candidata.IndiceSlide > ultimaLinhaVisivel;
        var proximaLinhaEsperada = ultimaLinhaVisivel + 1;
        var ultimaLinhaPossivelPorMusica = Math.Min(
            confirmada.Musica.Slides.Count - 1,
            ultimaLinhaVisivel + Math.Max(1, linhasPorPaginaAcompanhamentoContinuo));
        var pertenceAoProximoBloco = mesmaMusica &&
            candidata.IndiceSlide >= proximaLinhaEsperada &&
            candidata.IndiceSlide <= ultimaLinhaPossivelPorMusica;
        // Only EvidenciaPendente can be eligible. A candidate in RecuperacaoPendente or
        // RelocalizacaoPendente that passes the position checks gets the "waiting for cursor
        // confirmation" diagnostic.
        var faltamProgressosConsecutivos = decisao.Estado == EstadoAlinhamentoIncrementalMusica.EvidenciaPendente;
        // The score floor is 0.72, or the session threshold when that is higher. The margin
        // between candidates must be at least 0.08.
        var scoreForte = decisao.Score >= Math.Max(LimiarCorrespondenciaMusicaSessao, 0.72);
        var margemSegura = decisao.Margem >= 0.08;
        var possuiEvidenciaLexical = decisao.PalavrasAncoraDetectadas.Count >= 2 || decisao.Evidencias >= 1;
        var elegivel = faltamProgressosConsecutivos &&
            foraDoBlocoAtual &&
            pertenceAoProximoBloco &&
            !motivoAmbiguo &&
            decisao.Evidencias >= 1 &&
            possuiEvidenciaLexical &&
            scoreForte &&
            margemSegura;

        // The diagnostic checks follow the same order as the conditions. When every named check
        // passes but eligibility is still false, the remaining cause is missing evidence, which
        // the final message reports.
        var diagnostico = elegivel
            ? "candidata local do proximo bloco passou score, margem, ordem temporal e atraso de seguranca"
            : motivoAmbiguo
                ? "candidata nao antecipada porque a decisao e ambigua"
                : !mesmaMusica
                    ? "candidata pertence a outra musica"
                    : !foraDoBlocoAtual
                        ? "candidata ainda esta no bloco exibido"
                        : !pertenceAoProximoBloco
                            ? "candidata nao pertence ao proximo bloco imediato"
                            : !faltamProgressosConsecutivos
                                ? "recuperacao distante aguarda confirmacao do cursor"
                                : !scoreForte
                                    ? "score da candidata abaixo do piso seguro de antecipacao"
                                    : !margemSegura
                                        ? "margem da candidata insuficiente para antecipar"
                                        : "candidata ainda nao trouxe evidencia lexical estruturada";

        return new AvaliacaoCandidataPaginaContinuo(
            faltamProgressosConsecutivos,
            foraDoBlocoAtual,
            pertenceAoProximoBloco,
            motivoAmbiguo,
            elegivel,
            diagnostico);
    }

    /// <summary>
    /// A case-insensitive substring match anywhere in the motive, so any text containing one of the
    /// three fragments blocks anticipation. Null, empty or whitespace-only motives never block.
    /// </summary>
    private static bool MotivoBloqueiaAntecipacaoCandidata(string? motivo)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            return false;
        return motivo.Contains("ambig", StringComparison.OrdinalIgnoreCase) ||
            motivo.Contains("refr", StringComparison.OrdinalIgnoreCase) ||
            motivo.Contains("concorrent", StringComparison.OrdinalIgnoreCase);
    }

    private AntecipadorPaginaLetraMusica CriarAntecipadorPaginaAcompanhamentoContinuo(
        PosicaoLetraAcompanhamentoContinuo posicao,
        int inicioPagina)
    {
        // Clamps the start into the song's slide range and then rounds it down to a page multiple;
        // with 4 lines per page, start 9 becomes 8. Math.Clamp throws when the song has no slides,
        // because the maximum would be below the minimum.
        var inicio = Math.Clamp(inicioPagina, 0, posicao.Musica.Slides.Count - 1);
        // The page size is forced to at least 1 so the rounding below never divides by zero.
        var linhas = Math.Max(1, linhasPorPaginaAcompanhamentoContinuo);
        inicio = (inicio / linhas) * linhas;
        return new AntecipadorPaginaLetraMusica(
            posicao.Musica.Slides.Count,
            inicio,
            linhas,
            posicao.IndiceSlide,
            null);
    }

    /// <summary>
    /// Rebuilds the anticipator for a global line index. An out-of-range index clears it and sets
    /// the tracked song to -1. The start comes from the explicit value, otherwise from the
    /// confirmed slide. The current page start wins when preservarInicioAtual is set and the
    /// anticipator already tracks the same song. Creation always rounds the result down to a page
    /// boundary.
    /// </summary>
    private void ReiniciarAntecipadorPaginaAcompanhamentoContinuo(
        int indiceConfirmadoGlobal,
        bool preservarInicioAtual,
        int? inicioPaginaExplicito = null)
    {
        if (indiceConfirmadoGlobal < 0 || indiceConfirmadoGlobal >= mapaLetraAcompanhamentoContinuo.Count)
        {
            antecipadorPaginaContinuoMusica = null;
            indiceMusicaAntecipadorPaginaContinuo = -1;
            return;
        }

        var posicao = mapaLetraAcompanhamentoContinuo[indiceConfirmadoGlobal];
        var inicio = inicioPaginaExplicito ?? posicao.IndiceSlide;
        if (preservarInicioAtual &&
            antecipadorPaginaContinuoMusica != null &&
            indiceMusicaAntecipadorPaginaContinuo == posicao.IndiceMusica)
        {
            inicio = antecipadorPaginaContinuoMusica.InicioPagina;
        }

        antecipadorPaginaContinuoMusica = CriarAntecipadorPaginaAcompanhamentoContinuo(posicao, inicio);
        indiceMusicaAntecipadorPaginaContinuo = posicao.IndiceMusica;
    }

    /// <summary>
    /// Records the authoritative index, song and page start. The version counter is bumped only
    /// when at least one of them changes. The page start is the confirmed slide rounded down to a
    /// page multiple (slide 10 with 4 lines gives 8). When the anticipator tracks the same song,
    /// its own start is used instead.
    /// </summary>
    private void AtualizarEstadoAutoritativoAcompanhamentoContinuo(int indiceConfirmadoGlobal)
    {
        if (indiceConfirmadoGlobal < 0 ||
            indiceConfirmadoGlobal >= mapaLetraAcompanhamentoContinuo.Count)
        {
            return;
        }

        var posicao = mapaLetraAcompanhamentoContinuo[indiceConfirmadoGlobal];
        var linhasPorPagina = Math.Max(1, linhasPorPaginaAcompanhamentoContinuo);
        var inicioPagina = (posicao.IndiceSlide / linhasPorPagina) * linhasPorPagina;
        if (antecipadorPaginaContinuoMusica != null &&
            indiceMusicaAntecipadorPaginaContinuo == posicao.IndiceMusica)
        {
            inicioPagina = antecipadorPaginaContinuoMusica.InicioPagina;
        }

        // If all three values match what is already stored, the method returns before bumping the
        // version, so readers comparing versions see no spurious change.
        if (indiceAutoritativoAcompanhamentoContinuo == indiceConfirmadoGlobal &&
            indiceMusicaAutoritativaAcompanhamentoContinuo == posicao.IndiceMusica &&
            inicioPaginaAutoritativaAcompanhamentoContinuo == inicioPagina)
        {
            return;
        }

        indiceAutoritativoAcompanhamentoContinuo = indiceConfirmadoGlobal;
        indiceMusicaAutoritativaAcompanhamentoContinuo = posicao.IndiceMusica;
        inicioPaginaAutoritativaAcompanhamentoContinuo = inicioPagina;
        // The increment is atomic so a reader on another thread that compares versions observes
        // the bump as a single step.
        Interlocked.Increment(ref versaoEstadoAutoritativoAcompanhamentoContinuo);
    }

    /// <summary>
    /// Prepares the display strings and the position to apply, then runs the UI application on the
    /// dispatcher. It logs any page change or request that was suppressed, and returns the before
    /// and after values the UI step wrote back.
    /// </summary>
    private async Task<ResultadoAplicacaoExibicaoContinuo> MostrarDecisaoAcompanhamentoContinuoMusicaAsync(
        JanelaPendenteAcompanhamentoContinuo janela,
        string texto,
        ResultadoFiltroIdiomaLetraMusica filtroIdioma,
        ResultadoEstabilizacaoLexicalMusica estabilizacaoLexical,
        ResultadoAlinhamentoIncrementalMusica decisao,
        PosicaoLetraAcompanhamentoContinuo candidata,
        ResultadoAntecipacaoPaginaMusica decisaoPagina,
        MusicaItem musicaPagina,
        AvaliacaoCandidataPaginaContinuo avaliacaoCandidataPagina,
        bool qwenIgnoradoPorQuaseSilencio,
        TimeSpan processamento,
        TimeSpan esperaFila)
    {
        // Priority for the hypothesis text: a skipped near-silent window first, then the language
        // filter's block message, then an empty marker, then the accepted text.
        var hipoteseAceitaExibicao = qwenIgnoradoPorQuaseSilencio
            ? "(janela quase silenciosa; Qwen não acionado)"
            : filtroIdioma.FoiBloqueado
                ? filtroIdioma.Mensagem
                : string.IsNullOrWhiteSpace(filtroIdioma.TextoAceito)
                    ? "(vazio)"
                    : filtroIdioma.TextoAceito;
        var textoEstavelExibicao = string.IsNullOrWhiteSpace(texto)
            ? $"(vazio; {FormatarMotivoEstabilizacaoLexical(estabilizacaoLexical)})"
            : texto;

        // By default the UI applies the candidate position. Only the confirmed backward relocation
        // and reidentification cases below override it with the aligner's current line.
        var posicaoParaAplicar = candidata;
        if (decisao.RelocalizouParaTras || decisao.ReidentificouMusica)
        {
            // O alinhador confirmou uma posição autoritativa anterior (retorno real do refrão) ou
            // uma identificação geral de que a faixa mudou. Reverter incondicionalmente para a candidata
            // pendente pode desalinhar a página na UI.
            if (decisao.IndiceLinhaAtual >= 0 && decisao.IndiceLinhaAtual < mapaLetraAcompanhamentoContinuo.Count)
            {
                posicaoParaAplicar = mapaLetraAcompanhamentoContinuo[decisao.IndiceLinhaAtual];
            }
        }

        // The UI step runs in AplicacaoExibicaoContinuo.AplicarDecisaoNaInterface
        // (MainWindow.ClassesAninhadas.cs) against this window's state; its after-values are read
        // back below.
        var aplicacao = new AplicacaoExibicaoContinuo
        {
            janelaPrincipal = this,
            janela = janela,
            texto = texto,
            filtroIdioma = filtroIdioma,
            estabilizacaoLexical = estabilizacaoLexical,
            decisao = decisao,
            candidata = candidata,
            posicaoParaAplicar = posicaoParaAplicar,
            decisaoPagina = decisaoPagina,
            musicaPagina = musicaPagina,
            avaliacaoCandidataPagina = avaliacaoCandidataPagina,
            qwenIgnoradoPorQuaseSilencio = qwenIgnoradoPorQuaseSilencio,
            processamento = processamento,
            esperaFila = esperaFila,
            hipoteseAceitaExibicao = hipoteseAceitaExibicao,
            textoEstavelExibicao = textoEstavelExibicao,
            textoParaEnviar = string.Empty,
            motivoAplicacao = "nenhuma alteracao de bloco",
            origemPedidoHolyrics = "alinhamento-qwen-continuo",
            indiceMusicaAntes = -1,
            inicioBlocoAntes = -1,
            indiceMusicaDepois = -1,
            inicioBlocoDepois = -1
        };
        // Awaiting InvokeAsync runs the application on the UI thread. The aplicacao fields are
        // read only after it has finished, so the values below reflect what the UI step set.
        await Dispatcher.InvokeAsync(aplicacao.AplicarDecisaoNaInterface);

        // When the UI rejected the decision while a page change was due, the rejection reason
        // becomes the suppression reason. The missed page change is logged with no block.
        if (aplicacao.interfaceDescartouDecisao)
        {
            if (decisaoPagina.DeveAtualizarPagina)
            {
                aplicacao.motivoSupressaoHolyrics = aplicacao.motivoAplicacao;
                RegistrarPedidoHolyricsSuprimidoDiagnosticoMusica(null, janela.GeracaoAudio, $"troca de pagina nao aplicada: {aplicacao.motivoAplicacao}");
            }
        }
        // Logs with the block that would have been sent, but only when the UI produced a request
        // and a suppression reason is set.
        if (aplicacao.produziuPedidoHolyrics && aplicacao.motivoSupressaoHolyrics is not null)
            RegistrarPedidoHolyricsSuprimidoDiagnosticoMusica(aplicacao.blocoParaEnviar, janela.GeracaoAudio, aplicacao.motivoSupressaoHolyrics);

        return new ResultadoAplicacaoExibicaoContinuo(
            aplicacao.interfaceDescartouDecisao,
            aplicacao.motivoAplicacao,
            aplicacao.indiceMusicaAntes,
            aplicacao.inicioBlocoAntes,
            aplicacao.indiceMusicaDepois,
            aplicacao.inicioBlocoDepois,
            aplicacao.atualizouPosicao,
            aplicacao.atualizouPagina,
            aplicacao.produziuPedidoHolyrics,
            aplicacao.chamouAgendamentoHolyrics,
            aplicacao.motivoSupressaoHolyrics,
            aplicacao.blocoParaEnviar);
    }

    /// <summary>
    /// Explains why the UI dropped a decision by checking causes in a fixed order and reporting the
    /// first one that matches. The generation check comes first, so stale audio is reported even
    /// when the mode has also changed.
    /// </summary>
    private string ObterMotivoDescarteInterfaceContinuo(long geracaoEsperada)
    {
        if (geracaoEsperada != Interlocked.Read(ref geracaoAudioMusica))
            return "geracao de audio obsoleta antes de aplicar a decisao";
        if (!modoMusicaAtivo) return "modo musica ja nao estava ativo";
        if (!UsarPipelineContinuoMusica) return "pipeline continuo ja nao estava ativo";
        if (Volatile.Read(ref ressincronizacaoAcompanhamentoContinuoEmAndamento) != 0)
            return "ressincronizacao manual em andamento";
        return "decisao descartada por estado divergente da interface";
    }

    /// <summary>
    /// The guarded arms are tried in order. Conclusion takes precedence over reidentification for
    /// Avancou, and reidentification over backward relocation for Recuperou. Pending states show
    /// progress, for example "confirmando 1/3".
    /// </summary>
    private static string FormatarEstadoAcompanhamentoContinuo(ResultadoAlinhamentoIncrementalMusica decisao) =>
        decisao.Estado switch
        {
            EstadoAlinhamentoIncrementalMusica.Avancou when decisao.AntecipouProximaMusicaPorConclusao
                => "primeiro bloco da proxima musica antecipado",
            EstadoAlinhamentoIncrementalMusica.Avancou when decisao.ReidentificouMusica
                => "proxima musica identificada no primeiro bloco",
            EstadoAlinhamentoIncrementalMusica.Avancou => "posicao confirmada",
            EstadoAlinhamentoIncrementalMusica.Recuperou when decisao.ReidentificouMusica
                => "musica identificada pela trajetoria da letra",
            EstadoAlinhamentoIncrementalMusica.Recuperou when decisao.RelocalizouParaTras
                => "retorno anterior confirmado",
            EstadoAlinhamentoIncrementalMusica.Recuperou => "posicao recuperada",
            EstadoAlinhamentoIncrementalMusica.Reafirmada => "posicao mantida",
            EstadoAlinhamentoIncrementalMusica.EvidenciaPendente or
                EstadoAlinhamentoIncrementalMusica.RecuperacaoPendente or
                EstadoAlinhamentoIncrementalMusica.RelocalizacaoPendente
                => $"confirmando {decisao.Evidencias}/{decisao.EvidenciasNecessarias}",
            _ => "sem troca"
        };

    /// <summary>
    /// Unlisted motives fall back to the enum member's name. During warm-up the count is shown
    /// against 2, for example "aquecendo 1/2".
    /// </summary>
    private static string FormatarMotivoEstabilizacaoLexical(ResultadoEstabilizacaoLexicalMusica resultado)
        => resultado.Motivo switch
        {
            MotivoEstabilizacaoLexicalMusica.AguardandoAquecimento
                => $"aquecendo {resultado.HipotesesConsideradas}/2",
            MotivoEstabilizacaoLexicalMusica.HipoteseAtualVazia => "hipótese atual vazia",
            MotivoEstabilizacaoLexicalMusica.SemConsensoSuficiente => "sem repetição suficiente",
            MotivoEstabilizacaoLexicalMusica.ConsensoDuranteAquecimento => "2-de-2 no aquecimento",
            MotivoEstabilizacaoLexicalMusica.ConsensoDoisDeTres => "2-de-3 confirmado",
            MotivoEstabilizacaoLexicalMusica.ReiniciadoManualmente => "reiniciado",
            MotivoEstabilizacaoLexicalMusica.DescontinuidadeDetectada => "reiniciado por descontinuidade",
            _ => resultado.Motivo.ToString()
        };

    /// <summary>
    /// Every motive not listed, consensus results included, maps to the same "no stable speech"
    /// status.
    /// </summary>
    private static string FormatarStatusEstabilizacaoLexical(ResultadoEstabilizacaoLexicalMusica resultado)
        => resultado.Motivo switch
        {
            MotivoEstabilizacaoLexicalMusica.AguardandoAquecimento => "aguardando a segunda hipótese",
            MotivoEstabilizacaoLexicalMusica.SemConsensoSuficiente => "hipótese instável ignorada",
            MotivoEstabilizacaoLexicalMusica.ReiniciadoManualmente or
                MotivoEstabilizacaoLexicalMusica.DescontinuidadeDetectada
                => "consenso reiniciado após descontinuidade",
            _ => "sem fala estável nesta janela"
        };

    /// <summary>
    /// Returns an empty string when no anchors were detected. The line number is shown 1-based; for
    /// example, anchors a and b on index 2 with votes 1/2 give "Âncoras detectadas: a + b · linha 3
    /// · voto 1/2 · em observação". The line and vote parts are omitted when negative or when no
    /// votes are needed.
    /// </summary>
    private static string FormatarResumoAncorasLexicais(ResultadoAlinhamentoIncrementalMusica decisao)
    {
        if (decisao.PalavrasAncoraDetectadas.Count == 0)
            return string.Empty;

        var palavras = string.Join(" + ", decisao.PalavrasAncoraDetectadas);
        var linha = decisao.IndiceLinhaAncora < 0 ? string.Empty : $" · linha {decisao.IndiceLinhaAncora + 1}";
        var votos = decisao.VotosAncoraNecessarios <= 0 ? string.Empty : $" · voto {decisao.VotosAncora}/{decisao.VotosAncoraNecessarios}";
        var estado = decisao.UsouAncoraLexical
            ? " · aceita por âncora lexical"
            : " · em observação";
        var motivo = string.IsNullOrWhiteSpace(decisao.MotivoAncoraLexical)
            ? string.Empty
            : "\n" + decisao.MotivoAncoraLexical;

        return "Âncoras detectadas: " + palavras + linha + votos + estado + motivo;
    }

    /// <summary>
    /// Records the format first, then builds the conditioner and both windowers for it. The
    /// windowers get identical option values, which keeps their window boundaries in step as the
    /// count check in AdicionarBlocoAcompanhamentoContinuoMusica requires.
    /// </summary>
    private void CriarNucleosAudioAcompanhamentoContinuo(WaveFormat formato)
    {
        formatoAcompanhamentoContinuoMusica = formato;
        condicionadorAudioContinuoMusica = new CondicionadorAudioMusica(
            formato,
            new OpcoesCondicionadorAudioMusica
            {
                RmsAlvoDbFs = -20.0,
                LimiarSilencioDbFs = -78.0,
                GanhoMaximoDb = 42.0,
                GanhoInicialDb = 12.0,
                VelocidadeAumentoGanhoDbPorSegundo = 12.0,
                VelocidadeReducaoGanhoDbPorSegundo = 24.0,
                TetoLimitadorDbFs = -1.0
            });
        // The same options instance is shared by both windowers, so window length, interval and
        // first partial length cannot diverge between the original and conditioned streams.
        var opcoesJanelas = new OpcoesJaneladorAudioContinuoMusica
        {
            DuracaoJanela = TimeSpan.FromSeconds(6),
            IntervaloJanelas = TimeSpan.FromSeconds(1.25),
            DuracaoPrimeiraJanelaParcial = TimeSpan.FromSeconds(3)
        };
        janeladorOriginalContinuoMusica = new JaneladorAudioContinuoMusica(formato, opcoesJanelas);
        janeladorCondicionadoContinuoMusica = new JaneladorAudioContinuoMusica(formato, opcoesJanelas);
    }

    /// <summary>
    /// Nulls every core together. The null format forces the next block's format check to rebuild,
    /// so the cores must be recreated before any further Processar or Adicionar call.
    /// </summary>
    private void LimparNucleosAudioAcompanhamentoContinuo()
    {
        condicionadorAudioContinuoMusica = null;
        janeladorOriginalContinuoMusica = null;
        janeladorCondicionadoContinuoMusica = null;
        formatoAcompanhamentoContinuoMusica = null;
    }
}
