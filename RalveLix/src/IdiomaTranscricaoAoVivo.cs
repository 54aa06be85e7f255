/*
 * Defines the language verdicts for live transcription segments and a record holding each
 * segment's text, verdict, acceptance, confidence, per-language evidence and reason.
 */
namespace RalveLix
{
    internal enum ClassificacaoIdiomaAoVivo
    {
        Indeterminada,
        Portugues,
        Ingles,
        Misto
    }

    internal sealed record DiagnosticoSegmentoIdiomaAoVivo(
        String Texto,
        ClassificacaoIdiomaAoVivo Classificacao,
        Boolean Aceito,
        Double Confianca,
        Double EvidenciaPortugues,
        Double EvidenciaIngles,
        String Motivo
    );
}
