/*
 * Runs a local translation worker as a child process and talks to it over redirected stdin and
 * stdout, one JSON object per line. The constructor starts the process, keeps the last stderr line
 * for messages and starts LerRespostasAsync, which passes each stdout line to TratarLinha. A ready
 * line completes the startup signal that IniciarAsync awaits, and other lines complete the pending
 * request whose id they carry. When stdout ends, the read loop records a shutdown failure and
 * fails startup and every request still pending with it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RalveLix;

/// <summary>
/// Cliente do worker M2M100 local: inicia o processo, espera a linha <c>ready</c> e troca
/// solicitações NDJSON <c>translate</c> casando <c>result</c>/<c>error</c> pelo id.
/// Sem <c>ready</c> ou resposta no prazo: <see cref="TimeoutException"/>; resposta <c>error</c>
/// ou worker encerrado: <see cref="InvalidOperationException"/>.
/// </summary>
internal sealed class TradutorLocalSidecar : ITradutorTextoAoVivo
{
    private const int VersaoProtocolo = 1;
    private static readonly TimeSpan TempoEsperaEncerramento = TimeSpan.FromSeconds(3);
    private static readonly UTF8Encoding Utf8SemBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly ConfiguracaoTradutorLocalSidecar configuracao;
    private readonly Process processo;
    /// <summary>
    /// Requests waiting for a reply, keyed by id; an entry leaves when its reply arrives, when the
    /// read loop fails it at shutdown, or in TraduzirAsync's finally, whichever comes first.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<string>> pendentes = new();
    /// <summary>
    /// Completed by a ready line with the expected protocol and failed by a mismatch or by
    /// shutdown; RunContinuationsAsynchronously keeps IniciarAsync's continuation off the read
    /// loop's thread.
    /// </summary>
    private readonly TaskCompletionSource pronto = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Serialises writes so two concurrent requests never interleave their lines on stdin.
    /// </summary>
    private readonly SemaphoreSlim travaEscrita = new(1, 1);
    private readonly Task tarefaLeitura;
    /// <summary>
    /// The first Interlocked.Increment gives 1, so no request ever uses id 0, the value TratarLinha
    /// takes for a reply without an id.
    /// </summary>
    private long ultimoId;
    private volatile string ultimaLinhaErro = "";
    /// <summary>
    /// Set by the read loop once stdout ends, so that later TraduzirAsync calls fail at once
    /// instead of waiting for their timeout.
    /// </summary>
    private volatile InvalidOperationException? falhaEncerramento;
    /// <summary>
    /// Switched from 0 to 1 by Interlocked.Exchange so that the body of DisposeAsync runs only
    /// once.
    /// </summary>
    private int descartado;

    /// <summary>
    /// Caminho do worker copiado pelo build ao lado do executável do app.
    /// </summary>
    internal static string CaminhoWorkerPadrao => Path.Combine(
        AppContext.BaseDirectory,
        "RalveLix.M2M100Worker" + (OperatingSystem.IsWindows() ? ".exe" : ""));

    /// <summary>
    /// Private, so callers go through IniciarAsync, which waits for the ready line; the worker runs
    /// in its executable's folder.
    /// </summary>
    private TradutorLocalSidecar(ConfiguracaoTradutorLocalSidecar configuracao)
    {
        this.configuracao = configuracao;
        // The UTF-8 encoding without BOM keeps a byte-order mark from preceding the first JSON
        // line written to the worker.
        var inicio = new ProcessStartInfo(configuracao.CaminhoExecutavel)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8SemBom,
            StandardOutputEncoding = Utf8SemBom,
            StandardErrorEncoding = Utf8SemBom,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(configuracao.CaminhoExecutavel)) ?? "",
        };
        foreach (string argumento in configuracao.Argumentos)
            inicio.ArgumentList.Add(argumento);

        processo = new Process { StartInfo = inicio };
        // stderr é drenado para o worker nunca bloquear; só a última linha entra nas mensagens.
        processo.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                ultimaLinhaErro = e.Data.Trim();
        };
        processo.Start();
        // BeginErrorReadLine is valid only after Start; the handler was attached before, so it
        // sees every stderr line.
        processo.BeginErrorReadLine();
        // From here the read loop alone reads stdout; its task is awaited in DisposeAsync.
        tarefaLeitura = Task.Run(LerRespostasAsync);
    }

    /// <summary>
    /// Inicia o worker e retorna depois da linha <c>ready</c>, dentro de TempoLimiteInicializacao.
    /// </summary>
    internal static async Task<TradutorLocalSidecar> IniciarAsync(
        ConfiguracaoTradutorLocalSidecar configuracao,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuracao);
        // The process is already running when the constructor returns, so each failure path below
        // disposes it before rethrowing.
        var tradutor = new TradutorLocalSidecar(configuracao);
        try
        {
            // WaitAsync throws TimeoutException when the limit passes and
            // OperationCanceledException on cancellation; a shutdown or protocol mismatch surfaces
            // as the exception set on pronto.
            await tradutor.pronto.Task
                .WaitAsync(configuracao.TempoLimiteInicializacao, cancellationToken)
                .ConfigureAwait(false);
            return tradutor;
        }
        catch (TimeoutException)
        {
            // The worker is stopped first, then the timeout is rethrown with the limit in whole
            // seconds, e.g. 29.6 s is shown as 30 s.
            await tradutor.DisposeAsync().ConfigureAwait(false);
            throw new TimeoutException(
                $"O tradutor local não ficou pronto em {configuracao.TempoLimiteInicializacao.TotalSeconds:0} s.");
        }
        catch
        {
            await tradutor.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<string> TraduzirAsync(
        string texto,
        string idiomaOrigem,
        string idiomaDestino,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(descartado != 0, this);
        long id = Interlocked.Increment(ref ultimoId);
        var resposta = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives before the await below still finds
        // its completion source.
        pendentes[id] = resposta;
        try
        {
            // Worker já encerrado: a leitura não responderá mais esta solicitação.
            if (falhaEncerramento is { } falha)
                throw falha;

            // The anonymous type's property names become the field names of the line; id is
            // written as a JSON number.
            string linha = JsonSerializer.Serialize(new
            {
                type = "translate",
                protocol = VersaoProtocolo,
                id,
                text = texto,
                sourceLanguage = idiomaOrigem,
                targetLanguage = idiomaDestino,
            });
            // Cancellation while waiting for the lock throws before anything is written; the
            // finally below still removes the pending entry.
            await travaEscrita.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A broken pipe surfaces as IOException and reaches the caller as
                // InvalidOperationException, the same type used when the worker ends.
                await processo.StandardInput.WriteLineAsync(linha.AsMemory(), cancellationToken).ConfigureAwait(false);
                await processo.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("O tradutor local foi encerrado.", ex);
            }
            finally
            {
                travaEscrita.Release();
            }

            // The timeout covers only the wait for the reply, not the write;
            // OperationCanceledException passes through unchanged.
            return await resposta.Task
                .WaitAsync(configuracao.TempoLimiteTraducao, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(
                $"O tradutor local não respondeu em {configuracao.TempoLimiteTraducao.TotalSeconds:0} s.");
        }
        finally
        {
            // Runs on every path after registration, so a late reply for a timed-out or cancelled
            // id finds nothing and is dropped by TratarLinha.
            pendentes.TryRemove(id, out _);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, without waiting for the first disposal to finish.
        if (Interlocked.Exchange(ref descartado, 1) != 0)
            return;

        // Fechar a entrada encerra o laço do worker; se não sair no prazo, o processo é morto.
        try
        {
            // IOException from closing a broken pipe is ignored; the bounded wait below deals with
            // the process either way.
            processo.StandardInput.Close();
        }
        catch (IOException)
        {
        }

        try
        {
            // Gives the worker three seconds to leave on its own before it is killed.
            await processo.WaitForExitAsync()
                .WaitAsync(TempoEsperaEncerramento)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            try
            {
                // Kills the worker and its child processes; an InvalidOperationException from Kill
                // is ignored and the wait below follows anyway.
                processo.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            await processo.WaitForExitAsync().ConfigureAwait(false);
        }

        // Awaited after the exit so the read loop has failed every pending request before the
        // process and the lock are disposed.
        await tarefaLeitura.ConfigureAwait(false);
        processo.Dispose();
        travaEscrita.Dispose();
    }

    /// <summary>
    /// ReadLineAsync returns null at end of stream, which ends the loop, and an IOException ends it
    /// too; either way the shutdown failure follows.
    /// </summary>
    private async Task LerRespostasAsync()
    {
        try
        {
            while (await processo.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } linha)
                TratarLinha(linha);
        }
        catch (IOException)
        {
        }

        // Saída encerrada: nada mais será respondido.
        var falha = new InvalidOperationException(await DescreverEncerramentoAsync().ConfigureAwait(false));
        // Set before the pending requests are failed, so a request registered after the loop below
        // still sees the failure in TraduzirAsync.
        falhaEncerramento = falha;
        // Has no effect once ready has arrived; it only fails a startup that is still waiting.
        pronto.TrySetException(falha);
        // TryRemove guards against TraduzirAsync removing the same id at the same time; only the
        // side that removes the entry completes it.
        foreach (long id in pendentes.Keys)
        {
            if (pendentes.TryRemove(id, out TaskCompletionSource<string>? resposta))
                resposta.TrySetException(falha);
        }
    }

    /// <summary>
    /// Lines that are not JSON, or whose fields have the wrong kind (GetString, GetInt32 or
    /// GetInt64 throwing InvalidOperationException or FormatException), are skipped without
    /// completing anything.
    /// </summary>
    private void TratarLinha(string linha)
    {
        string? tipo;
        long id;
        string? texto;
        string? erro;
        try
        {
            using JsonDocument documento = JsonDocument.Parse(linha);
            JsonElement raiz = documento.RootElement;
            tipo = raiz.TryGetProperty("type", out JsonElement valor) ? valor.GetString() : null;
            if (tipo == "ready")
            {
                // A ready line with a missing or different protocol fails startup, e.g. protocol 2
                // against VersaoProtocolo 1.
                if (raiz.TryGetProperty("protocol", out valor) && valor.GetInt32() == VersaoProtocolo)
                    pronto.TrySetResult();
                else
                    pronto.TrySetException(new InvalidOperationException(
                        "O tradutor local usa outra versão de protocolo."));
                return;
            }

            // A missing id maps to 0, which is never registered, so such a line is dropped below.
            id = raiz.TryGetProperty("id", out valor) ? valor.GetInt64() : 0;
            texto = raiz.TryGetProperty("text", out valor) ? valor.GetString() : null;
            erro = raiz.TryGetProperty("error", out valor) ? valor.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return;
        }

        // Respostas com id 0 (solicitação ilegível) ou já expiradas não têm quem esperar.
        if (!pendentes.TryRemove(id, out TaskCompletionSource<string>? resposta))
            return;

        // Any type other than result, including error or no type at all, fails the request; a
        // result without text yields an empty string.
        if (tipo == "result")
            resposta.TrySetResult(texto ?? "");
        else
            resposta.TrySetException(new InvalidOperationException(
                "O tradutor local falhou: " + (erro ?? "resposta inesperada.")));
    }

    /// <summary>
    /// Builds a message such as "O tradutor local foi encerrado (código 1): &lt;last stderr
    /// line&gt;"; without an exit within three seconds the code part is left out, and without
    /// stderr output the message ends with a period.
    /// </summary>
    private async Task<string> DescreverEncerramentoAsync()
    {
        string mensagem = "O tradutor local foi encerrado";
        try
        {
            // Também espera o fim do stderr, para a última linha do worker entrar na mensagem.
            await processo.WaitForExitAsync().WaitAsync(TempoEsperaEncerramento).ConfigureAwait(false);
            // ExitCode is read only after WaitForExitAsync has completed, when it is available.
            mensagem += $" (código {processo.ExitCode})";
        }
        catch (TimeoutException)
        {
        }

        return ultimaLinhaErro.Length > 0 ? $"{mensagem}: {ultimaLinhaErro}" : mensagem + ".";
    }
}
