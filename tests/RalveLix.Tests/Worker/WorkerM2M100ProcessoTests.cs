/*
 * Drives the worker over its line-based JSON protocol. Iniciar launches it through the dotnet
 * host, EnviarAsync writes one request per line to standard input, and LerMensagemAsync parses
 * each output line with ProtocoloWorkerM2M100. Every wait is capped at Limite, so a stalled
 * process fails the test.
 */
using System.Diagnostics;
using System.Text;
using RalveLix.M2M100Worker;

namespace RalveLix.Tests.Worker;

/// <summary>
/// Starts the built worker (copied to the test output by the project reference) as a real process
/// on the tiny model in Dados/ModeloM2M100Minimo, whose greedy decoding returns the source pieces.
/// </summary>
public sealed class WorkerM2M100ProcessoTests
{
    internal static readonly string PastaModeloMinimo =
        Path.Combine(AppContext.BaseDirectory, "Dados", "ModeloM2M100Minimo");

    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task TraduzSolicitacoesComOModeloEResponde()
    {
        using var processo = Iniciar("--model-dir", PastaModeloMinimo);
        try
        {
            var pronto = await LerMensagemAsync(processo);
            Assert.Equal(("ready", "m2m100-418m-onnx-cpu"), (pronto.Tipo, pronto.Backend));

            // All three requests go out before any reply is read. Replies must come back in
            // request order, each carrying its id, and tags such as en-US and pt_BR are accepted.
            await EnviarAsync(processo, 7, "Bom dia, mundo.", "pt", "en");
            await EnviarAsync(processo, 8, "Peace be with you.", "en-US", "pt_BR");
            await EnviarAsync(processo, 9, "   ", "pt", "en");

            var primeiro = await LerMensagemAsync(processo);
            var segundo = await LerMensagemAsync(processo);
            var erro = await LerMensagemAsync(processo);
            Assert.Equal(("result", 7L, "Bom dia, mundo."), (primeiro.Tipo, primeiro.Id, primeiro.Texto));
            Assert.Equal(("result", 8L, "Peace be with you."), (segundo.Tipo, segundo.Id, segundo.Texto));
            Assert.Equal(("error", 9L, "O campo 'text' está vazio."), (erro.Tipo, erro.Id, erro.Erro));

            // Closing standard input ends the session, and the worker must then exit with code 0.
            processo.StandardInput.Close();
            await processo.WaitForExitAsync().WaitAsync(Limite);
            Assert.Equal(0, processo.ExitCode);
        }
        finally
        {
            // Kills the worker if an assertion failed while it was still running.
            if (!processo.HasExited)
            {
                processo.Kill();
            }
        }
    }

    /// <summary>
    /// In the first case -h comes last yet wins over the invalid thread count 0, giving exit code
    /// 0. An out-of-range --max-output-tokens gives exit code 2.
    /// </summary>
    [Theory]
    [InlineData(0, "--intra-op-threads", "0", "-h")]
    [InlineData(2, "--model-dir", "x", "--max-output-tokens", "0")]
    public async Task SaiComOCodigoDaAjudaOuDoArgumentoInvalido(int codigoEsperado, params string[] argumentos)
    {
        using var processo = Iniciar(argumentos);
        // Standard error is drained before waiting for exit, so a full pipe cannot stall the
        // worker. Both cases print usage there and nothing on standard output.
        var erros = await processo.StandardError.ReadToEndAsync().WaitAsync(Limite);
        await processo.WaitForExitAsync().WaitAsync(Limite);

        Assert.Equal(codigoEsperado, processo.ExitCode);
        Assert.Contains("--model-dir <pasta>", erros);
        Assert.Equal(string.Empty, await processo.StandardOutput.ReadToEndAsync());
    }

    private static Process Iniciar(params string[] argumentos)
    {
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise dotnet is
        // looked up on the path. UTF-8 without a byte-order mark keeps the first request line
        // starting with '{'.
        var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };
        inicio.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalveLix.M2M100Worker.dll"));
        foreach (var argumento in argumentos)
        {
            inicio.ArgumentList.Add(argumento);
        }

        return Process.Start(inicio) ?? throw new InvalidOperationException("O worker não iniciou.");
    }

    private static async Task EnviarAsync(Process processo, long id, string texto, string origem, string destino)
    {
        // The $$ raw string keeps single braces literal and interpolates {{...}}. Text goes in
        // unescaped, so it must contain no quotes or backslashes.
        await processo.StandardInput.WriteLineAsync(
            $$"""{"type":"translate","protocol":1,"id":{{id}},"text":"{{texto}}","sourceLanguage":"{{origem}}","targetLanguage":"{{destino}}"}""");
        await processo.StandardInput.FlushAsync();
    }

    private static async Task<MensagemWorkerM2M100> LerMensagemAsync(Process processo)
    {
        // A null line means standard output closed, so the exception carries what the worker wrote
        // to standard error.
        var linha = await processo.StandardOutput.ReadLineAsync().WaitAsync(Limite)
            ?? throw new InvalidOperationException(
                "O worker encerrou a saída: " + await processo.StandardError.ReadToEndAsync());
        return ProtocoloWorkerM2M100.LerMensagemParaTeste(linha);
    }
}
