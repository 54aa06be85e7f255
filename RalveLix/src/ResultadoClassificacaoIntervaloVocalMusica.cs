/*
 * Holds the result of classifying a vocal interval in music as lyrics, extra speech or uncertain,
 * with the ASR probability, text-similarity scores and word counts behind that decision.
 */
namespace RalveLix;

public readonly record struct ResultadoClassificacaoIntervaloVocalMusica(
    ClassificacaoIntervaloVocalMusica Classificacao,
    double ProbabilidadeAsr,
    double Similaridade,
    double F1,
    double Jaccard,
    double SimilaridadeOrdem,
    int QuantidadePalavras,
    int QuantidadePalavrasUteis,
    int QuantidadePalavrasUteisCorrespondentes,
    double CoberturaPalavrasUteis,
    string TextoReconhecidoNormalizado,
    string ReferenciaMaisProximaNormalizada);

public enum ClassificacaoIntervaloVocalMusica
{
    Incerto,
    Letra,
    FalaExtra
}
