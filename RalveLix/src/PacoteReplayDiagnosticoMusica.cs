/*
 * A replay package for a music diagnostic session holds the session's events, lyric snapshot and
 * continuous audio blocks, and turns its recognition events into typed records. Each event of type
 * "reconhecimento" goes through CriarReconhecimento, which reads text fields from the event's data
 * dictionary and parses the numeric ones in invariant culture. Events that cannot be mapped are
 * dropped.
 */
using System.Globalization;

namespace RalveLix;

public sealed record PacoteReplayDiagnosticoMusica(
    int VersaoEsquema,
    string DiretorioSessao,
    string CaminhoManifesto,
    IReadOnlyList<EventoReplayDiagnosticoMusica> Eventos,
    SnapshotLetrasDiagnosticoMusica SnapshotLetras,
    string CaminhoAudioContinuo,
    IReadOnlyList<BlocoAudioContinuoReplayDiagnosticoMusica> BlocosAudioContinuo)
{
    public IReadOnlyList<ReconhecimentoReplayDiagnosticoMusica> ObterReconhecimentos()
    {
        // The type match is ordinal and case-sensitive. Null results are filtered out, Cast then
        // narrows the nullable type, and ToArray returns a fixed snapshot.
        return Eventos
            .Where(e => string.Equals(e.Tipo, "reconhecimento", StringComparison.Ordinal))
            .Select(CriarReconhecimento)
            .Where(r => r is not null)
            .Cast<ReconhecimentoReplayDiagnosticoMusica>()
            .ToArray();
    }

    private static ReconhecimentoReplayDiagnosticoMusica? CriarReconhecimento(
        EventoReplayDiagnosticoMusica evento)
    {
        // An event needs both a start time and a "textoBruto" key, or it is discarded.
        if (evento.Inicio is not { } inicio
            || !evento.Dados.TryGetValue("textoBruto", out var textoBruto))
        {
            return null;
        }

        // Missing optional fields get placeholder text in the constructor below. A missing or
        // invalid latency becomes zero milliseconds.
        evento.Dados.TryGetValue("motor", out var motor);
        evento.Dados.TryGetValue("fonteAudio", out var fonte);
        evento.Dados.TryGetValue("textoNormalizado", out var normalizado);

        return new ReconhecimentoReplayDiagnosticoMusica(
            evento.NumeroLinha,
            evento.Ordem,
            inicio,
            evento.Sequencia,
            motor ?? "nao-informado",
            fonte ?? "nao-informada",
            textoBruto ?? "",
            normalizado,
            TimeSpan.FromMilliseconds(ObterDouble(evento.Dados, "latenciaMs") ?? 0),
            ObterInt(evento.Dados, "indiceMusica"),
            ObterInt(evento.Dados, "indiceSlide"),
            ObterDouble(evento.Dados, "confianca"),
            ObterDouble(evento.Dados, "scoreLexical"),
            ObterDouble(evento.Dados, "margemPrimeiroSegundo"));
    }

    private static int? ObterInt(
        IReadOnlyDictionary<string, string> dados,
        string chave)
    {
        // Gives null when the key is absent or the value is not an integer. For example, "3" gives
        // 3, while "3.0" gives null.
        return dados.TryGetValue(chave, out var valor)
            && int.TryParse(
                valor,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var convertido)
            ? convertido
            : null;
    }

    private static double? ObterDouble(
        IReadOnlyDictionary<string, string> dados,
        string chave)
    {
        // Thousands separators are not allowed, so "1,5" gives null. "NaN" parses but fails
        // IsFinite, so it also gives null.
        return dados.TryGetValue(chave, out var valor)
            && double.TryParse(
                valor,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var convertido)
            && double.IsFinite(convertido)
            ? convertido
            : null;
    }
}
