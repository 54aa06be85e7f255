/*
 * Translates text with an M2M100 model split into two ONNX sessions, an encoder and a decoder, and
 * uses the tokenizer at both ends. Traduzir turns the text into ids, runs the encoder once, then
 * greedily decodes one token at a time. Each decoder step feeds the whole prefix generated so far
 * back in, since no cache is kept between steps. The decoder prefix lives in a pooled buffer that
 * is cleared and returned at the end. The instance owns the sessions and the tokenizer, and
 * Dispose releases all three.
 */
using System.Buffers;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RalveLix.M2M100Worker;

internal sealed class TradutorM2M100Onnx : ITradutorM2M100, IDisposable
{
    /// <summary>
    /// The same id both starts the decoder prefix and marks its end. The end check only looks at
    /// tokens the decoder predicts, never at the seeded prefix.
    /// </summary>
    private const long DecoderStartTokenId = 2;
    private const long EosTokenId = 2;

    private readonly int _maximoTokensSaida;
    private readonly TokenizerM2M100 _tokenizer;
    private readonly InferenceSession _sessaoEncoder;
    private readonly InferenceSession _sessaoDecoder;

    internal TradutorM2M100Onnx(
        ArquivosModeloM2M100 arquivos,
        int maximoTokensSaida,
        SessionOptions opcoesSessao)
    {
        ArgumentNullException.ThrowIfNull(arquivos);
        ArgumentNullException.ThrowIfNull(opcoesSessao);

        // Accepts 1 through OpcoesWorkerM2M100.LimiteMaximoTokens. The limit also sizes the pooled
        // decoder buffer.
        if (maximoTokensSaida is < 1 or > OpcoesWorkerM2M100.LimiteMaximoTokens)
        {
            throw new ArgumentOutOfRangeException(nameof(maximoTokensSaida));
        }

        _maximoTokensSaida = maximoTokensSaida;
        TokenizerM2M100? tokenizer = null;
        InferenceSession? sessaoEncoder = null;
        InferenceSession? sessaoDecoder = null;

        try
        {
            tokenizer = new TokenizerM2M100(arquivos);
            sessaoEncoder = new InferenceSession(arquivos.Encoder, opcoesSessao);
            sessaoDecoder = new InferenceSession(arquivos.Decoder, opcoesSessao);
            _tokenizer = tokenizer;
            _sessaoEncoder = sessaoEncoder;
            _sessaoDecoder = sessaoDecoder;
        }
        catch
        {
            sessaoDecoder?.Dispose();
            sessaoEncoder?.Dispose();
            tokenizer?.Dispose();
            throw;
        }
    }

    public string Traduzir(
        string texto,
        string idiomaOrigem,
        string idiomaDestino,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Valida o idioma antes de gastar tempo com o encoder.
        var idIdiomaDestino = _tokenizer.ObterIdIdioma(idiomaDestino);
        var idsEntrada = _tokenizer.Codificar(texto, idiomaOrigem);
        // The input is one unpadded sequence, so every position is attended and the mask is all
        // ones. The same mask is passed to every decoder step.
        var mascaraAtencao = new long[idsEntrada.Length];
        Array.Fill(mascaraAtencao, 1L);

        var estadoEncoder = ExecutarEncoder(idsEntrada, mascaraAtencao);

        // Two extra slots hold the start token and the target-language token. For example, a limit
        // of 128 rents at least 130 longs. The pool may hand back a longer array, so only
        // quantidadeDecoder marks the valid part.
        var comprimentoMaximoSequencia = _maximoTokensSaida + 2;
        var bufferDecoder = ArrayPool<long>.Shared.Rent(comprimentoMaximoSequencia);

        try
        {
            // O decoder começa com o BOS e o token do idioma forçado.
            bufferDecoder[0] = DecoderStartTokenId;
            bufferDecoder[1] = idIdiomaDestino;
            var quantidadeDecoder = 2;

            // Greedy decoding runs for at most _maximoTokensSaida steps. If no end token appears,
            // the output is simply cut at the limit.
            for (var passo = 0; passo < _maximoTokensSaida; passo++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var proximoToken = ExecutarPassoDecoder(
                    bufferDecoder,
                    quantidadeDecoder,
                    estadoEncoder,
                    mascaraAtencao);

                // The end token is never stored, so it does not reach Decodificar.
                if (proximoToken == EosTokenId)
                {
                    break;
                }

                bufferDecoder[quantidadeDecoder++] = proximoToken;
            }

            // Skips the two seeded tokens and decodes only the generated ones. If the first
            // prediction is the end token, this segment is empty.
            return _tokenizer.Decodificar(
                new ArraySegment<long>(bufferDecoder, 2, quantidadeDecoder - 2));
        }
        finally
        {
            // The buffer is zeroed before it goes back to the shared pool, so this translation's
            // token ids do not carry over to the next renter.
            ArrayPool<long>.Shared.Return(bufferDecoder, clearArray: true);
        }
    }

    public void Dispose()
    {
        _sessaoDecoder.Dispose();
        _sessaoEncoder.Dispose();
        _tokenizer.Dispose();
    }

    private DenseTensor<float> ExecutarEncoder(long[] idsEntrada, long[] mascaraAtencao)
    {
        using var saidaEncoder = _sessaoEncoder.Run(
            new[]
            {
                NamedOnnxValue.CreateFromTensor(
                    "input_ids",
                    CriarTensorLong(idsEntrada)),
                NamedOnnxValue.CreateFromTensor(
                    "attention_mask",
                    CriarTensorLong(mascaraAtencao))
            },
            new[] { "last_hidden_state" });

        // First throws if the session returned no output with this name.
        var tensorEncoder = saidaEncoder
            .First(saida => string.Equals(saida.Name, "last_hidden_state", StringComparison.Ordinal))
            .AsTensor<float>();

        // Materializar antes de liberar o resultado evita depender do ciclo de vida interno do NamedOnnxValue.
        return new DenseTensor<float>(tensorEncoder.ToArray(), tensorEncoder.Dimensions.ToArray(), reverseStride: false);
    }

    private long ExecutarPassoDecoder(
        long[] bufferDecoder,
        int quantidadeDecoder,
        DenseTensor<float> estadoEncoder,
        long[] mascaraAtencao)
    {
        using var saidaDecoder = _sessaoDecoder.Run(
            new[]
            {
                NamedOnnxValue.CreateFromTensor(
                    "input_ids",
                    CriarTensorLong(bufferDecoder, quantidadeDecoder)),
                NamedOnnxValue.CreateFromTensor(
                    "encoder_hidden_states",
                    estadoEncoder),
                NamedOnnxValue.CreateFromTensor(
                    "encoder_attention_mask",
                    CriarTensorLong(mascaraAtencao))
            },
            new[] { "logits" });

        var logits = saidaDecoder
            .First(saida => string.Equals(saida.Name, "logits", StringComparison.Ordinal))
            .AsTensor<float>();

        // The logits at the last filled position predict the next token. For example, with five
        // ids in the prefix, position 4 is read.
        return Argmax(logits, quantidadeDecoder - 1);
    }

    // O buffer alugado do decoder pode ter comprimento físico maior que a parte válida; a sobrecarga
    // com comprimento cria o tensor apenas sobre o trecho informado, sem copiar os dados.
    private static DenseTensor<long> CriarTensorLong(long[] dados)
    {
        Memory<long> memoria = dados;
        ReadOnlySpan<int> dimensoes = [1, dados.Length];
        return new DenseTensor<long>(memoria, dimensoes, reverseStride: false);
    }

    private static DenseTensor<long> CriarTensorLong(long[] dados, int comprimento)
    {
        // Passing only the valid length keeps any extra tail of the pooled array out of the
        // tensor's shape.
        Memory<long> memoria = new(dados, 0, comprimento);
        ReadOnlySpan<int> dimensoes = [1, comprimento];
        return new DenseTensor<long>(memoria, dimensoes, reverseStride: false);
    }

    private static long Argmax(Tensor<float> logits, int posicao)
    {
        // Expects logits shaped batch, sequence, vocabulary, with the position inside the sequence
        // length.
        if (logits.Dimensions.Length != 3 || posicao < 0 || posicao >= logits.Dimensions[1])
        {
            throw new InvalidDataException(
                "O decoder retornou logits com dimensões inesperadas.");
        }

        var tamanhoVocabulario = logits.Dimensions[2];
        if (tamanhoVocabulario <= 0)
        {
            throw new InvalidDataException(
                "O decoder retornou um vocabulário vazio.");
        }

        // A saída total é (batch, posição, vocabulário) em ordem C por default. Este caminho
        // direto busca apenas a última posição preenchida, evitando milhares de lookups tipados.
        if (logits is DenseTensor<float> logitsDensos)
        {
            // Reads row-major data with an implied batch index of 0. With a vocabulary of 10 and
            // position 4, the slice covers elements 40 through 49.
            var logitsPosicao = logitsDensos.Buffer.Span.Slice(
                posicao * tamanhoVocabulario,
                tamanhoVocabulario);

            var melhorContinuo = 0;
            for (var indiceContinuo = 1; indiceContinuo < logitsPosicao.Length; indiceContinuo++)
            {
                // The strict comparison keeps the lowest index when values tie.
                if (logitsPosicao[indiceContinuo] > logitsPosicao[melhorContinuo])
                {
                    melhorContinuo = indiceContinuo;
                }
            }

            return melhorContinuo;
        }

        // This fallback handles any other Tensor implementation through the typed indexer. It
        // gives the same result as the dense path for ordinary float values.
        var melhorLogit = float.NegativeInfinity;
        var melhorToken = 0;

        for (var tokenIndex = 0; tokenIndex < tamanhoVocabulario; tokenIndex++)
        {
            var valorLogit = logits[0, posicao, tokenIndex];
            if (valorLogit > melhorLogit)
            {
                melhorLogit = valorLogit;
                melhorToken = tokenIndex;
            }
        }

        return melhorToken;
    }
}
