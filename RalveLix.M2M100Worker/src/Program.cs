/*
 * Starts the translation worker and maps how startup ends to an exit code: 0 for help or a normal
 * finish, 2 for bad arguments, 1 for any other failure. It parses options, validates the model
 * directory, builds ONNX Runtime session options and a translator, then hands standard input,
 * output and error to the loop until it returns.
 */
using System.Text;
using Microsoft.ML.OnnxRuntime;

namespace RalveLix.M2M100Worker;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so no BOM bytes are read or written ahead of the first
        // protocol line.
        Console.InputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // Help is checked before parsing, so it works even when the other arguments would fail
        // validation. It is written to stderr, leaving stdout to the loop's output.
        if (args.Any(OpcoesWorkerM2M100.EhArgumentoAjuda))
        {
            await Console.Error.WriteLineAsync(OpcoesWorkerM2M100.TextoAjuda);
            return 0;
        }

        try
        {
            var opcoes = OpcoesWorkerM2M100.Analisar(args);
            var arquivos = ArquivosModeloM2M100.Validar(opcoes.DiretorioModelo);
            // Using declarations dispose in reverse order when the try block ends: the translator
            // first, then the session options it was built with.
            using var opcoesSessao = CriarOpcoesSessao(opcoes);
            using var tradutor = new TradutorM2M100Onnx(
                arquivos,
                opcoes.MaximoTokensSaida,
                opcoesSessao);

            await LoopWorkerM2M100.ExecutarAsync(
                Console.In,
                Console.Out,
                Console.Error,
                tradutor,
                CancellationToken.None);
            return 0;
        }
        catch (ErroArgumentosWorkerM2M100 erro)
        {
            await Console.Error.WriteLineAsync(erro.Message);
            await Console.Error.WriteLineAsync();
            await Console.Error.WriteLineAsync(OpcoesWorkerM2M100.TextoAjuda);
            // Exit code 2 keeps argument errors apart from other startup failures, which return 1.
            return 2;
        }
        catch (Exception erro)
        {
            await Console.Error.WriteLineAsync("Falha ao iniciar o worker M2M100: " + erro.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds single-threaded sequential execution between operators, with intra-operator
    /// parallelism taken from the options. Full graph optimization is on, and only warnings and
    /// above are logged.
    /// </summary>
    private static SessionOptions CriarOpcoesSessao(OpcoesWorkerM2M100 opcoes)
    {
        return new SessionOptions
        {
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = opcoes.ThreadsInferencia,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING
        };
    }
}
