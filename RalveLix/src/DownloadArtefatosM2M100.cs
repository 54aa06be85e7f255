using System.Net.Http;
using System.Security.Cryptography;

namespace RalveLix;

/// <summary>
/// Enumera os artefatos obrigatorios que precisam ser aceitos explicitamente
/// antes do download do modelo de traducao.
/// </summary>
internal enum TipoArtefatoModeloM2M100
{
    /// <summary>
    /// Modelo ONNX <c>encoder_model.onnx</c>.
    /// </summary>
    Encoder,

    /// <summary>
    /// Modelo ONNX <c>decoder_model.onnx</c>.
    /// </summary>
    Decoder,

    /// <summary>
    /// Arquivo SentencePiece <c>sentencepiece.bpe.model</c>.
    /// </summary>
    SentencePiece,

    /// <summary>
    /// Metadados de idiomas e tokens de controle do modelo.
    /// </summary>
    Vocabulario,

    /// <summary>
    /// Metadados de tokens adicionados pelo modelo.
    /// </summary>
    TokensAdicionados
}

/// <summary>
/// Representa um artefato versionado e verificavel do modelo de traducao.
/// </summary>
/// <param name="Tipo">Papel funcional do artefato no pipeline de inferencia.</param>
/// <param name="NomeArquivo">Nome final obrigatorio nao vazio do arquivo.</param>
/// <param name="Url">Endereco HTTPS obrigatorio do checkpoint citado e que referencia a tag do modelo.</param>
/// <param name="TamanhoEsperado">Tamanho maior que zero em bytes revisado pelo checkpoint citado.</param>
/// <param name="Sha256Esperado">HASH obrigatorio que o artefato explicita ou o registro Git LFS do checkpoint.</param>
internal sealed record ArtefatoModeloM2M100(
    TipoArtefatoModeloM2M100 Tipo,
    string NomeArquivo,
    Uri Url,
    long TamanhoEsperado,
    string Sha256Esperado);

/// <summary>
/// Representa os caminhos validados dos artefatos de um checkpoint M2M.
/// </summary>
/// <param name="PastaModelo">Pasta final, validada e nao vazia do modelo carregado.</param>
/// <param name="CaminhoEncoder">Arquivo ONNX, existente e nao vazio, do encoder.</param>
/// <param name="CaminhoDecoder">Arquivo ONNX, existente e nao vazio, do decoder.</param>
/// <param name="CaminhoSentencePiece">Arquivo SentencePiece existente e nao vazio.</param>
/// <param name="CaminhoVocabulario">Metadado de idiomas e tokens de controle existente e nao vazio.</param>
/// <param name="CaminhoTokensAdicionados">Metadado de tokens adicionados existente e nao vazio.</param>
internal sealed record ConfiguracaoArtefatosM2M100(
    string PastaModelo,
    string CaminhoEncoder,
    string CaminhoDecoder,
    string CaminhoSentencePiece,
    string CaminhoVocabulario,
    string CaminhoTokensAdicionados);

/// <summary>
/// Representa o resultado da validacao de um unico artefato obrigatorio.
/// </summary>
/// <param name="Artefato">Artefato nao nulo avaliado.</param>
/// <param name="Caminho">Caminho absoluto resolvido para o artefato.</param>
/// <param name="Valido">Informa se o arquivo existe, tem tamanho esperado e HASH correto.</param>
/// <param name="Erro">Motivo da invalidez quando <paramref name="Valido"/> e falso.</param>
internal sealed record ResultadoValidacaoArtefatoM2M100(
    ArtefatoModeloM2M100 Artefato,
    string Caminho,
    bool Valido,
    string? Erro);

/// <summary>
/// Consolida o resultado de todos os artefatos obrigatorios do modelo.
/// </summary>
internal sealed class ResultadoValidacaoModeloM2M100
{
    /// <summary>
    /// Obtem os resultados individuais na ordem de avaliacao.
    /// </summary>
    public IReadOnlyList<ResultadoValidacaoArtefatoM2M100> Artefatos { get; }

    /// <summary>
    /// Obtem um valor que informa se todos os artefatos passaram na validacao.
    /// </summary>
    public bool Valido => Artefatos.All(artefato => artefato.Valido);

    /// <summary>
    /// Inicializa uma nova consolidacao de resultados.
    /// </summary>
    /// <param name="artefatos">Resultados individuais nao nulos.</param>
    public ResultadoValidacaoModeloM2M100(IEnumerable<ResultadoValidacaoArtefatoM2M100> artefatos)
    {
        // A null sequence is rejected here instead of failing inside ToArray. An empty sequence is
        // accepted, and then Valido is true, because All over no items returns true, and
        // DescreverFalhas returns an empty string. A caller that has to insist on every required
        // artefact must check Artefatos.Count itself.
        ArgumentNullException.ThrowIfNull(artefatos);
        // Copies the sequence into an array once, so a lazy query is evaluated a single time and
        // later changes to the caller's collection cannot alter the result. Valido and
        // DescreverFalhas both read this snapshot, so they always agree on the same items, kept in
        // the order the caller supplied them.
        Artefatos = Array.AsReadOnly(artefatos.ToArray());
    }

    /// <summary>
    /// Descreve apenas os artefatos invalidos sem expor conteudo interno do modelo.
    /// </summary>
    /// <returns>Texto de falhas; vazio quando o conjunto e valido.</returns>
    public string DescreverFalhas() => string.Join(
        Environment.NewLine,
        Artefatos
            .Where(artefato => !artefato.Valido)
            .Select(artefato => $"{artefato.Artefato.NomeArquivo}: {artefato.Erro ?? "falha desconhecida"}")
            .ToArray());
}
