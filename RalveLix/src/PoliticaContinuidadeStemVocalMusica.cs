namespace RalveLix;

/// <summary>
/// Política pura para remover trechos de sobreposição de um background exato sem perder áudio novo entre stems.
/// </summary>
internal static class PoliticaContinuidadeStemVocalMusica
{
    /// <summary>
    /// Obtém a quantidade de áudio que o primeiro stem válido de um background precisa descartar no início.
    ///
    /// O primeiro stem já começa exatamente onde a direita reenviou a sobreposição. Cortar a janela inteira adiciona
    /// um silêncio artificial igual a toda a sobreposição. Os demais stems continuam usando apenas o crescimento.
    /// </summary>
    /// <param name="primeiroStemUtil">Indica se este é o primeiro stem válido do background.</param>
    /// <param name="segundosSobreposicao">Duração fixa da sobreposição configurada.</param>
    /// <returns>Quantidade, em segundos, que deve ser descartada antes de concatenar este stem.</returns>
    public static double ObterSegundosDescartarNoInicio(
        bool primeiroStemUtil,
        double segundosSobreposicao)
    {
        // NaN, infinity or a negative overlap throws instead of producing a meaningless trim.
        if (!double.IsFinite(segundosSobreposicao) || segundosSobreposicao < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(segundosSobreposicao));
        }

        // Example with a 2 s overlap: the first useful stem trims 0 s, and every later stem trims
        // 2 s before concatenation.
        return primeiroStemUtil ? 0 : segundosSobreposicao;
    }
}
