/*
 * Runs the worker's NDJSON loop. It first writes a ready line with the backend name, then reads
 * one request per input line, translates it and answers with one output line. Requests are handled
 * one at a time, in arrival order. Protocol errors become error responses with their own id, while
 * any other failure is logged to the error writer and answered with a fixed message. The loop ends
 * when the input closes or the token is cancelled.
 */
using System.Diagnostics;

namespace RalveLix.M2M100Worker;

/// <summary>
/// Dono do contrato NDJSON do worker. Requisições pertencem a uma única thread
/// e são respondidas em ordem; o cancelamento encerra o laço de modo
/// cooperativo.
/// </summary>
internal static class LoopWorkerM2M100
{
    /// <summary>
    /// Backend identifier reported in the ready message.
    /// </summary>
    internal const string Backend = "m2m100-418m-onnx-cpu";

    internal static async Task ExecutarAsync(
        TextReader entrada,
        TextWriter saida,
        TextWriter erros,
        ITradutorM2M100 tradutor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entrada);
        ArgumentNullException.ThrowIfNull(saida);
        ArgumentNullException.ThrowIfNull(erros);
        ArgumentNullException.ThrowIfNull(tradutor);

        // The ready line goes out before any input is read.
        await EscreverAsync(saida, ProtocoloWorkerM2M100.CriarPronto(Backend));

        while (!cancellationToken.IsCancellationRequested)
        {
            // A null line means the input was closed, which ends the worker normally.
            var linha = await entrada.ReadLineAsync(cancellationToken);
            if (linha is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(linha))
            {
                continue;
            }

            // The id stays 0 until parsing succeeds, so a generic failure during parsing is
            // answered with id 0.
            var id = 0L;
            try
            {
                var solicitacao = ProtocoloWorkerM2M100.LerSolicitacao(linha);
                id = solicitacao.Id;

                var cronometro = Stopwatch.StartNew();
                // An exact ordinal match of source and target skips the model and echoes the text
                // unchanged.
                var traduzido = string.Equals(
                    solicitacao.IdiomaOrigem,
                    solicitacao.IdiomaDestino,
                    StringComparison.Ordinal)
                    ? solicitacao.Texto
                    : tradutor.Traduzir(
                    solicitacao.Texto,
                    solicitacao.IdiomaOrigem,
                    solicitacao.IdiomaDestino,
                    cancellationToken);
                cronometro.Stop();

                // A blank result, including an echoed blank text, goes to the generic failure
                // handler below.
                if (string.IsNullOrWhiteSpace(traduzido))
                {
                    throw new InvalidOperationException("O modelo retornou uma tradução vazia.");
                }

                await EscreverAsync(
                    saida,
                    ProtocoloWorkerM2M100.CriarResultado(
                        solicitacao.Id,
                        traduzido.Trim(),
                        cronometro.ElapsedMilliseconds));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token ends the loop. An OperationCanceledException
                // from any other source falls through to the generic handler.
                return;
            }
            catch (ErroProtocoloWorkerM2M100 erro)
            {
                // Protocol errors carry their own id and message, which are sent back unchanged.
                await EscreverAsync(saida, ProtocoloWorkerM2M100.CriarErro(erro.Id, erro.Message));
            }
            catch (Exception erro)
            {
                // Exception details go only to the error writer, and the response gets a fixed
                // message.
                await erros.WriteLineAsync($"Falha de inferência {erro.GetType().Name}: {erro.Message}");
                await erros.FlushAsync();
                await EscreverAsync(
                    saida,
                    ProtocoloWorkerM2M100.CriarErro(id, "Falha na inferência do modelo M2M100."));
            }
        }
    }

    /// <summary>
    /// Flushing after each line lets the reader see every response as soon as it is written.
    /// </summary>
    private static async Task EscreverAsync(TextWriter saida, string mensagem)
    {
        await saida.WriteLineAsync(mensagem);
        await saida.FlushAsync();
    }
}
