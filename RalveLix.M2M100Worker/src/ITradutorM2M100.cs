namespace RalveLix.M2M100Worker;

/// <summary>
/// Contract for one complete translation of a short text; the language codes are resolved by the
/// implementation's tokenizer.
/// </summary>
internal interface ITradutorM2M100
{
    /// <summary>
    /// Realiza uma inferência completa: texto UTF-8 -&gt; SentencePiece IDs -&gt; ONNX -&gt; argmax -&gt; texto final.
    /// </summary>
    string Traduzir(
        string texto,
        string idiomaOrigem,
        string idiomaDestino,
        CancellationToken cancellationToken);
}
