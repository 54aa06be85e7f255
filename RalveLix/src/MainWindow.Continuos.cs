/*
 * Builds the diagnostic records for the continuous music-following display. One method gathers
 * five inputs into a single event of string key/value pairs, and two helpers turn lexical
 * stabilization results into compact text. The event is logged only when a diagnostic session can
 * supply a timestamp, and all numbers are written with the invariant culture so the logs read the
 * same on any machine locale.
 */
using System.Globalization;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace RalveLix;

public partial class MainWindow
{
    /// <summary>
    /// Logs one event that ties a pending window to each stage that followed it: the alignment
    /// decision, the page anticipation decision, the candidate page eligibility check and what the
    /// interface actually applied. The expected audio generation comes from the window, while the
    /// current one comes from the shared geracaoAudioMusica counter. Comparing the two shows
    /// whether newer audio superseded the window before it was applied. Interlocked.Read gives an
    /// untorn 64-bit read while other threads may update that counter.
    /// </summary>
    private void RegistrarAplicacaoExibicaoContinuoDiagnosticoMusica(
        JanelaPendenteAcompanhamentoContinuo janela,
        ResultadoAlinhamentoIncrementalMusica decisao,
        ResultadoAntecipacaoPaginaMusica decisaoPagina,
        AvaliacaoCandidataPaginaContinuo avaliacaoCandidataPagina,
        ResultadoAplicacaoExibicaoContinuo aplicacao)
    {
        // When no diagnostic session or elapsed instant is available, nothing is recorded. The
        // dictionary is never built, so the logging does no work when diagnostics are off.
        if (!TentarObterInstanteEventoDiagnosticoMusica(
            out var sessao,
            out var elapsed))
        {
            return;
        }

        // The return value of TentarRegistrarEvento is ignored, so a failed recording does not
        // affect display logic. Booleans and enums use plain ToString, so they appear as names
        // such as "True". When BlocoSolicitado is null, both requested-block entries are stored as
        // null values rather than omitted. Reasons such as Motivo and MotivoAplicacao pass through
        // unchanged.
        sessao.TentarRegistrarEvento(
            "aplicacao-exibicao-qwen-continuo",
            elapsed,
            janela.Sequencia,
            new Dictionary<string, string>
            {
                ["geracaoAudioEsperada"] =
                    janela.GeracaoAudio.ToString(
                        CultureInfo.InvariantCulture),
                ["geracaoAudioAtual"] =
                    Interlocked.Read(
                        ref geracaoAudioMusica).ToString(
                            CultureInfo.InvariantCulture),
                ["estadoAlinhamento"] =
                    decisao.Estado.ToString(),
                ["relocalizouParaTras"] =
                    decisao.RelocalizouParaTras.ToString(),
                ["reidentificouMusica"] =
                    decisao.ReidentificouMusica.ToString(),
                ["antecipouProximaMusicaPorConclusao"] =
                    decisao.AntecipouProximaMusicaPorConclusao.ToString(),
                ["reidentificacaoMusicaAtiva"] =
                    decisao.ReidentificacaoMusicaAtiva.ToString(),
                ["reidentificacaoMusicaAmbigua"] =
                    decisao.ReidentificacaoMusicaAmbigua.ToString(),
                ["identificadorMusicaAtual"] =
                    decisao.IdentificadorMusicaAtual.ToString(
                        CultureInfo.InvariantCulture),
                ["identificadorMusicaCandidata"] =
                    decisao.IdentificadorMusicaCandidata.ToString(
                        CultureInfo.InvariantCulture),
                ["linhasConsecutivasReidentificacao"] =
                    decisao.LinhasConsecutivasReidentificacao.ToString(
                        CultureInfo.InvariantCulture),
                ["linhasNecessariasReidentificacao"] =
                    decisao.LinhasNecessariasReidentificacao.ToString(
                        CultureInfo.InvariantCulture),
                ["cursorConfirmadoGlobal"] =
                    decisao.IndiceLinhaAtual.ToString(
                        CultureInfo.InvariantCulture),
                ["candidataGlobal"] =
                    decisao.IndiceLinhaCandidata.ToString(
                        CultureInfo.InvariantCulture),
                ["paginaSolicitada"] =
                    decisaoPagina.DeveAtualizarPagina.ToString(),
                ["inicioBlocoControlador"] =
                    decisaoPagina.InicioPagina.ToString(
                        CultureInfo.InvariantCulture),
                ["candidataElegivelAntecipacao"] =
                    avaliacaoCandidataPagina.Elegivel.ToString(),
                ["motivoElegibilidadeCandidata"] =
                    avaliacaoCandidataPagina.Motivo,
                ["interfaceDescartouDecisao"] =
                    aplicacao.InterfaceDescartouDecisao.ToString(),
                ["motivoAplicacao"] =
                    aplicacao.MotivoAplicacao,
                ["indiceMusicaExibidaAntes"] =
                    aplicacao.IndiceMusicaAntes.ToString(
                        CultureInfo.InvariantCulture),
                ["inicioBlocoExibidoAntes"] =
                    aplicacao.InicioBlocoAntes.ToString(
                        CultureInfo.InvariantCulture),
                ["indiceMusicaExibidaDepois"] =
                    aplicacao.IndiceMusicaDepois.ToString(
                        CultureInfo.InvariantCulture),
                ["inicioBlocoExibidoDepois"] =
                    aplicacao.InicioBlocoDepois.ToString(
                        CultureInfo.InvariantCulture),
                ["atualizouCursorInterface"] =
                    aplicacao.AtualizouPosicao.ToString(),
                ["atualizouPaginaInterface"] =
                    aplicacao.AtualizouPagina.ToString(),
                ["produziuPedidoHolyrics"] =
                    aplicacao.ProduziuPedidoHolyrics.ToString(),
                ["chamouAgendamentoHolyrics"] =
                    aplicacao.ChamouAgendamentoHolyrics.ToString(),
                ["motivoSupressaoHolyrics"] =
                    aplicacao.MotivoSupressaoHolyrics,
                ["musicaBlocoSolicitado"] =
                    aplicacao.BlocoSolicitado?.Musica.Titulo,
                ["inicioBlocoSolicitado"] =
                    aplicacao.BlocoSolicitado?.IndiceInicio.ToString(
                        CultureInfo.InvariantCulture)
            });
    }

    /// <summary>
    /// Renders each stabilized token as "normalized:confirmations[hypothesis ids]" and joins the
    /// tokens with " | ". For example, a token "amor" confirmed twice by hypotheses 3 and 5,
    /// followed by "paz" confirmed once by hypothesis 7, gives "amor:2[3,5] | paz:1[7]". An empty
    /// token list yields an empty string.
    /// </summary>
    private static string FormatarTokensEstabilizadosDiagnostico(
        ResultadoEstabilizacaoLexicalMusica resultado)
        => string.Join(
            " | ",
            resultado.Tokens.Select(token =>
                token.Normalizado +
                ":" + token.Confirmacoes.ToString(CultureInfo.InvariantCulture) + "[" +
                string.Join(
                    ",",
                    token.HipotesesQueConfirmaram.Select(id =>
                        id.ToString(CultureInfo.InvariantCulture))) +
                "]"));

    /// <summary>
    /// Like the token formatter, but covers every piece of evidence, including rejected ones, and
    /// inserts the accept/reject verdict between the text and the count. The ids come from each
    /// source's HipoteseId in source order, so a hypothesis contributing twice appears twice. For
    /// example, accepted "luz" with 2 confirmations from hypotheses 1 and 4 renders as
    /// "luz:aceito:2[1,4]".
    /// </summary>
    private static string FormatarEvidenciasEstabilizacaoDiagnostico(
        ResultadoEstabilizacaoLexicalMusica resultado)
        => string.Join(
            " | ",
            resultado.Evidencias.Select(evidencia =>
                evidencia.Normalizado + ":" +
                (evidencia.Aceito ? "aceito" : "rejeitado") + ":" +
                evidencia.Confirmacoes.ToString(
                    CultureInfo.InvariantCulture) + "[" +
                string.Join(
                    ",",
                    evidencia.Fontes.Select(fonte =>
                        fonte.HipoteseId.ToString(
                            CultureInfo.InvariantCulture))) + "]"));

}
