/*
 * Records a live-session diagnostic trail as newline-delimited JSON, split across size-capped
 * files inside a per-session directory. IniciarAsync creates the directory, holds an open marker
 * file, writes and flushes an "inicio" event, prunes older session directories and then starts a
 * single background worker. The TentarRegistrar* methods validate input, truncate text, stamp a
 * base event and push it onto a bounded channel without waiting, reporting the outcome as
 * ResultadoRegistroDiagnosticoAoVivo. The worker numbers each event, runs the secret-cleaning
 * pass, serializes and writes it, rotating files by size. FinalizarAsync runs its core once
 * however often it is called: it completes the channel and waits for the worker, which writes
 * eventos-final.ndjson with counters, releases the marker and prunes again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RalveLix;

/// <summary>
/// Grava trechos de execução do fluxo Ao Vivo em um NDJSON assíncrono.
/// O caminho crítico apenas coloca instantâneos imutáveis na fila; o worker aplica
/// limites de storage, limpeza de segredos e escrita sequencial em arquivo.
/// </summary>
public sealed class SessaoDiagnosticoAoVivo : IAsyncDisposable
{
    /// <summary>
    /// Stamped into every event by CriarEventoBase as versaoEsquema.
    /// </summary>
    private const int VersaoEsquema = 1;
    /// <summary>
    /// Prefix shared by session-directory naming, the retention scan pattern and the deletion
    /// guard; TentarExcluirDiretorioSeguro refuses any directory whose name lacks it.
    /// </summary>
    private const string PrefixoDiretorioSessao = "ao-vivo-";
    /// <summary>
    /// Marker file that a running session keeps open; SessaoEstaAtiva treats a marker that cannot
    /// be opened exclusively as a live session.
    /// </summary>
    private const string NomeMarcadorSessaoAtiva = ".sessao-ativa.lock";
    /// <summary>
    /// UTF-8 without a byte-order mark, used both for writing and for GetByteCount, so the byte
    /// counts behind the size limits match what lands in the files.
    /// </summary>
    private static readonly UTF8Encoding Utf8SemBom = new(false);
    /// <summary>
    /// camelCase names plus omission of null properties mean each event type emits only the fields
    /// it filled, e.g. a "fila" event carries no segmentos or traducao keys.
    /// </summary>
    private static readonly JsonSerializerOptions OpcoesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private readonly ConfiguracaoDiagnosticoAoVivo configuracao;
    private readonly ContextoDiagnosticoAoVivo contexto;
    private readonly Channel<EventoPersistido> fila;
    /// <summary>
    /// Paths of the NDJSON files opened, in order, plus eventos-final.ndjson at the end; copied
    /// into the result when the worker finishes.
    /// </summary>
    private readonly List<string> arquivosEventos = [];
    /// <summary>
    /// Guards only the lazy creation of tarefaFinalizacao.
    /// </summary>
    private readonly object lockFinalizacao = new();
    private Task<ResultadoSessaoDiagnosticoAoVivo>? tarefaWorker;
    private Task<ResultadoSessaoDiagnosticoAoVivo>? tarefaFinalizacao;
    /// <summary>
    /// The writer, indiceArquivo, eventosDesdeFlush and bytesArquivoAtual are touched by
    /// IniciarAsync before the worker starts and afterwards by the worker alone, so they are not
    /// synchronized.
    /// </summary>
    private StreamWriter? escritor;
    /// <summary>
    /// Held open for the whole session; closing and deleting it is what lets retention treat the
    /// directory as finished.
    /// </summary>
    private FileStream? marcadorSessaoAtiva;
    private int indiceArquivo;
    private int eventosDesdeFlush;
    private long bytesArquivoAtual;
    /// <summary>
    /// Moved from 0 to 1 by FinalizarCoreAsync and to 2 once the worker result is available;
    /// TentarEnfileirar rejects any value other than 0.
    /// </summary>
    private int estado; // 0 aberta, 1 encerrando, 2 encerrada.
    /// <summary>
    /// Number of producers between their state check and TryWrite; FinalizarCoreAsync waits for it
    /// to reach zero before completing the channel.
    /// </summary>
    private int produtoresAtivos;
    /// <summary>
    /// Set to 1 when the worker catches an exception; from then on registrations return
    /// SessaoFinalizada and EstaAtiva is false.
    /// </summary>
    private int workerFalhou;
    /// <summary>
    /// Shared event-number counter: the "inicio" event takes 1, queued events take the next values
    /// in worker order, and the "fim" event takes the last.
    /// </summary>
    private long proximaSequenciaEvento;
    /// <summary>
    /// These counters are reported in the "fim" event and in ResultadoSessaoDiagnosticoAoVivo, and
    /// are updated with Interlocked because registration methods and the worker run on different
    /// threads.
    /// </summary>
    private long eventosAceitos;
    private long eventosGravados;
    private long eventosDescartadosFila;
    private long eventosDescartadosLimite;
    private long eventosInvalidos;
    private long eventosResumidos;
    /// <summary>
    /// Already passed through the secret cleaner when assigned, which is why GravarEventoFinalAsync
    /// writes it unchanged.
    /// </summary>
    private string? erroWorker;

    private SessaoDiagnosticoAoVivo(
        ConfiguracaoDiagnosticoAoVivo configuracao,
        ContextoDiagnosticoAoVivo contexto,
        string diretorioSessao)
    {
        this.configuracao = configuracao;
        // The context is cleaned once here; the same instance is attached to the "inicio" event
        // and cleaned again on persistence.
        this.contexto = SanitizarContexto(contexto);
        DiretorioSessao = diretorioSessao;
        // Producers call TryWrite, so FullMode.Wait never blocks them: with CapacidadeFila events
        // pending, TryWrite returns false and the event is counted as dropped. SingleReader
        // matches the one worker loop; disabling synchronous continuations keeps the worker's
        // continuation off producer threads.
        fila = Channel.CreateBounded<EventoPersistido>(new BoundedChannelOptions(configuracao.CapacidadeFila)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    }

    public string DiretorioSessao { get; }
    /// <summary>
    /// True only while the session is open and the worker has not failed; a session that is
    /// finalizing already reports false.
    /// </summary>
    public bool EstaAtiva => Volatile.Read(ref estado) == 0 && Volatile.Read(ref workerFalhou) == 0;
    /// <summary>
    /// The one counter readable while the session runs; the others are exposed only through the
    /// final result.
    /// </summary>
    public long EventosDescartadosFila => Interlocked.Read(ref eventosDescartadosFila);

    public static async Task<SessaoDiagnosticoAoVivo> IniciarAsync(
        ConfiguracaoDiagnosticoAoVivo? configuracao = null,
        ContextoDiagnosticoAoVivo? contexto = null,
        CancellationToken cancellationToken = default)
    {
        configuracao ??= new ConfiguracaoDiagnosticoAoVivo();
        contexto ??= new ContextoDiagnosticoAoVivo();
        // Validar runs before any directory is created.
        configuracao.Validar();
        cancellationToken.ThrowIfCancellationRequested();

        // Resolved to a full path because retention and deletion later compare paths against this
        // base by prefix.
        var diretorioBase = Path.GetFullPath(configuracao.DiretorioBase);
        Directory.CreateDirectory(diretorioBase);
        // Name is the prefix, a local timestamp to milliseconds and the first 8 hex characters of
        // a new GUID, e.g. ao-vivo-<timestamp>-1a2b3c4d; the GUID part keeps two sessions started
        // in the same millisecond apart.
        var nome = PrefixoDiretorioSessao + DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss_fff") + "-" +
                   Guid.NewGuid().ToString("N")[..8];
        // An empty cleaned label adds nothing, so the name then ends at the GUID part.
        var rotulo = SanitizarNomeArquivo(configuracao.RotuloSessao);
        if (rotulo.Length > 0) nome += "-" + rotulo;

        var diretorioSessao = Path.Combine(diretorioBase, nome);
        Directory.CreateDirectory(diretorioSessao);
        var sessao = new SessaoDiagnosticoAoVivo(configuracao, contexto, diretorioSessao);
        try
        {
            // Until the marker exists, another session's retention pass would see this directory
            // as inactive; creating it before any event file narrows that window.
            sessao.marcadorSessaoAtiva = CriarMarcadorSessaoAtiva(diretorioSessao);
            await sessao.AbrirProximoArquivoAsync(cancellationToken).ConfigureAwait(false);
            // Numbered here directly because the worker is not running yet, so it takes 1; it is
            // the only event carrying the session context.
            var inicio = sessao.CriarEventoBase("inicio") with
            {
                SequenciaEvento = Interlocked.Increment(ref sessao.proximaSequenciaEvento),
                Sessao = sessao.contexto
            };
            // The forced flush puts the start event on disk at once; a false return (event too
            // large for any file) aborts the start.
            if (!await sessao.GravarEventoAsync(inicio, true, cancellationToken).ConfigureAwait(false))
                throw new IOException("Nao foi possivel persistir o inicio do diagnostico Ao Vivo.");

            // Retention runs only after a successful start and explicitly protects the new
            // directory.
            AplicarRetencao(diretorioBase, configuracao, diretorioSessao);
            // Starting the worker last means the writer fields are never shared between this
            // method and the worker; CancellationToken.None keeps start-up cancellation from
            // stopping it.
            sessao.tarefaWorker = Task.Run(sessao.ProcessarFilaAsync, CancellationToken.None);
            return sessao;
        }
        catch
        {
            // Cleanup closes the first file, releases the marker and removes the directory through
            // the guarded delete before rethrowing.
            await sessao.FecharEscritorAsync().ConfigureAwait(false);
            sessao.LiberarMarcadorSessaoAtiva();
            TentarExcluirDiretorioSeguro(diretorioBase, diretorioSessao);
            throw;
        }
    }

    /// <summary>
    /// Any negative sequence, invalid latency, invalid queue state or null or invalid segment
    /// rejects the whole block: nothing is enqueued and eventosInvalidos grows.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarBloco(DiagnosticoBlocoAoVivo bloco)
    {
        ArgumentNullException.ThrowIfNull(bloco);
        if (bloco.SequenciaBloco < 0 || bloco.Segmentos is null || !LatenciasValidas(bloco.Latencias) ||
            !FilaValida(bloco.Fila) || bloco.Segmentos.Any(segmento => segmento is null || !SegmentoValido(segmento)))
        {
            Interlocked.Increment(ref eventosInvalidos);
            return ResultadoRegistroDiagnosticoAoVivo.DadosInvalidos;
        }

        // Only the first LimiteSegmentosPorBloco segments are kept; with 30 segments and a limit
        // of 20, SegmentosOmitidos becomes 10. Texts are only truncated here; secret cleaning is
        // left to the worker.
        var segmentos = bloco.Segmentos.Take(configuracao.LimiteSegmentosPorBloco)
            .Select(CopiarSegmentoLimitado)
            .ToArray();
        // CriarEventoBase stamps the timestamp now, on the caller's thread, while the event number
        // is assigned later by the worker.
        var evento = CriarEventoBase("bloco") with
        {
            SequenciaBloco = bloco.SequenciaBloco,
            IdiomaFonte = CopiarTextoLimitado(bloco.IdiomaFonte, 32),
            IdiomaWhisperReportado = CopiarTextoLimitado(bloco.IdiomaWhisperReportado, 32),
            TextoWhisperBruto = CopiarTextoLimitado(bloco.TextoWhisperBruto, configuracao.LimiteCaracteresPorTexto),
            Segmentos = segmentos,
            SegmentosOmitidos = Math.Max(0, bloco.Segmentos.Count - segmentos.Length),
            TextoAceito = CopiarTextoLimitado(bloco.TextoAceito, configuracao.LimiteCaracteresPorTexto),
            Latencias = bloco.Latencias,
            Fila = CopiarFilaLimitada(bloco.Fila)
        };
        return TentarEnfileirar(evento);
    }

    /// <summary>
    /// A translation carries a single latency, stored as TraducaoMs in a fresh latency record.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarTraducao(DiagnosticoTraducaoAoVivo traducao)
    {
        ArgumentNullException.ThrowIfNull(traducao);
        if (traducao.SequenciaBloco < 0 || !DuracaoValida(traducao.LatenciaMs) || !FilaValida(traducao.Fila))
        {
            Interlocked.Increment(ref eventosInvalidos);
            return ResultadoRegistroDiagnosticoAoVivo.DadosInvalidos;
        }

        var evento = CriarEventoBase("traducao") with
        {
            SequenciaBloco = traducao.SequenciaBloco,
            IdiomaFonte = CopiarTextoLimitado(traducao.IdiomaFonte, 32),
            IdiomaDestino = CopiarTextoLimitado(traducao.IdiomaDestino, 32),
            TextoAceito = CopiarTextoLimitado(traducao.TextoAceito, configuracao.LimiteCaracteresPorTexto),
            Traducao = CopiarTextoLimitado(traducao.Traducao, configuracao.LimiteCaracteresPorTexto),
            Latencias = new LatenciasDiagnosticoAoVivo { TraducaoMs = traducao.LatenciaMs },
            Fila = CopiarFilaLimitada(traducao.Fila),
            Erro = CopiarTextoLimitado(traducao.Erro, 2048)
        };
        return TentarEnfileirar(evento);
    }

    /// <summary>
    /// SequenciaBloco is optional here: a null value passes the is &lt; 0 test and only negatives
    /// are rejected, while Estado must be present and valid.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarFila(DiagnosticoFilaAoVivo diagnostico)
    {
        ArgumentNullException.ThrowIfNull(diagnostico);
        if (diagnostico.SequenciaBloco is < 0 || diagnostico.Estado is null || !FilaValida(diagnostico.Estado))
        {
            Interlocked.Increment(ref eventosInvalidos);
            return ResultadoRegistroDiagnosticoAoVivo.DadosInvalidos;
        }

        var evento = CriarEventoBase("fila") with
        {
            SequenciaBloco = diagnostico.SequenciaBloco,
            Fila = CopiarFilaLimitada(diagnostico.Estado)
        };
        return TentarEnfileirar(evento);
    }

    /// <summary>
    /// A status code present outside 0..999 is rejected; the whole incoming record is stored with
    /// only its message truncated.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarHolyrics(DiagnosticoHolyricsAoVivo diagnostico)
    {
        ArgumentNullException.ThrowIfNull(diagnostico);
        if (diagnostico.SequenciaBloco is < 0 ||
            !DuracaoValida(diagnostico.LatenciaMs) ||
            diagnostico.CodigoStatus is < 0 or > 999)
        {
            Interlocked.Increment(ref eventosInvalidos);
            return ResultadoRegistroDiagnosticoAoVivo.DadosInvalidos;
        }

        var evento = CriarEventoBase("holyrics") with
        {
            SequenciaBloco = diagnostico.SequenciaBloco,
            Holyrics = diagnostico with { Mensagem = CopiarTextoLimitado(diagnostico.Mensagem, 2048) }
        };
        return TentarEnfileirar(evento);
    }

    /// <summary>
    /// Only a negative block sequence is rejected; etapa, type and message are truncated to 96, 160
    /// and 2048 characters.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarErro(DiagnosticoErroAoVivo diagnostico)
    {
        ArgumentNullException.ThrowIfNull(diagnostico);
        if (diagnostico.SequenciaBloco is < 0)
        {
            Interlocked.Increment(ref eventosInvalidos);
            return ResultadoRegistroDiagnosticoAoVivo.DadosInvalidos;
        }

        var evento = CriarEventoBase("erro") with
        {
            SequenciaBloco = diagnostico.SequenciaBloco,
            Etapa = CopiarTextoLimitado(diagnostico.Etapa, 96),
            TipoErro = CopiarTextoLimitado(diagnostico.Tipo, 160),
            Erro = CopiarTextoLimitado(diagnostico.Mensagem, 2048)
        };
        return TentarEnfileirar(evento);
    }

    /// <summary>
    /// Builds the record from the exception's full type name and message only; no stack trace or
    /// inner exceptions are stored.
    /// </summary>
    public ResultadoRegistroDiagnosticoAoVivo TentarRegistrarErro(string etapa, Exception erro, long? sequenciaBloco = null)
    {
        ArgumentNullException.ThrowIfNull(erro);
        return TentarRegistrarErro(new DiagnosticoErroAoVivo
        {
            SequenciaBloco = sequenciaBloco,
            Etapa = etapa,
            Tipo = erro.GetType().FullName,
            Mensagem = erro.Message
        });
    }

    /// <summary>
    /// All callers share one FinalizarCoreAsync task created under lockFinalizacao; a cancellable
    /// token only stops this caller's wait, not the finalization.
    /// </summary>
    public Task<ResultadoSessaoDiagnosticoAoVivo> FinalizarAsync(
        CancellationToken cancellationToken = default)
    {
        Task<ResultadoSessaoDiagnosticoAoVivo> tarefa;
        lock (lockFinalizacao)
        {
            tarefaFinalizacao ??= FinalizarCoreAsync();
            tarefa = tarefaFinalizacao;
        }

        return cancellationToken.CanBeCanceled ? tarefa.WaitAsync(cancellationToken) : tarefa;
    }

    /// <summary>
    /// Disposal is finalization without a token, so it waits for the worker to finish writing.
    /// </summary>
    public async ValueTask DisposeAsync() =>
        await FinalizarAsync().ConfigureAwait(false);

    private async Task<ResultadoSessaoDiagnosticoAoVivo> FinalizarCoreAsync()
    {
        // CompareExchange moves only from open to closing, so a repeated call cannot pull state 2
        // back to 1.
        Interlocked.CompareExchange(ref estado, 1, 0);
        // Waits for producers that already passed the state check to finish TryWrite; completing
        // the channel earlier would make their TryWrite fail and count as a full-queue drop.
        while (Volatile.Read(ref produtoresAtivos) != 0)
            await Task.Yield();

        // After completion the worker drains what is still queued and then leaves its loop.
        fila.Writer.TryComplete();
        // Reached only when the worker was never started; IniciarAsync sets it before returning
        // the session.
        var worker = tarefaWorker ?? throw new InvalidOperationException("A sessao de diagnostico nao foi iniciada.");
        var resultado = await worker.ConfigureAwait(false);
        Volatile.Write(ref estado, 2);
        return resultado;
    }

    private ResultadoRegistroDiagnosticoAoVivo TentarEnfileirar(EventoPersistido evento)
    {
        // Cheap early exit for a closed or failed session without touching produtoresAtivos.
        if (Volatile.Read(ref estado) != 0 || Volatile.Read(ref workerFalhou) != 0)
            return ResultadoRegistroDiagnosticoAoVivo.SessaoFinalizada;

        Interlocked.Increment(ref produtoresAtivos);
        try
        {
            // Rechecked after the increment, closing the gap where finalization begins between the
            // first check and the increment.
            if (Volatile.Read(ref estado) != 0 || Volatile.Read(ref workerFalhou) != 0)
                return ResultadoRegistroDiagnosticoAoVivo.SessaoFinalizada;

            // TryWrite never waits; false means the channel is at capacity or already completed.
            if (!fila.Writer.TryWrite(evento))
            {
                Interlocked.Increment(ref eventosDescartadosFila);
                return ResultadoRegistroDiagnosticoAoVivo.FilaCheia;
            }

            Interlocked.Increment(ref eventosAceitos);
            return ResultadoRegistroDiagnosticoAoVivo.Aceito;
        }
        finally
        {
            Interlocked.Decrement(ref produtoresAtivos);
        }
    }

    /// <summary>
    /// Single consumer: numbers, writes and counts each event in arrival order, then writes the
    /// final summary and returns the session result.
    /// </summary>
    private async Task<ResultadoSessaoDiagnosticoAoVivo> ProcessarFilaAsync()
    {
        try
        {
            await foreach (var evento in fila.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Numbering at dequeue rather than at registration keeps event numbers increasing
                // in file order even when several producers race.
                var comSequencia = evento with
                {
                    SequenciaEvento = Interlocked.Increment(ref proximaSequenciaEvento)
                };
                // A false result means the event exceeded the storage limits and was counted
                // there, not as written.
                if (await GravarEventoAsync(comSequencia, false).ConfigureAwait(false))
                    Interlocked.Increment(ref eventosGravados);
            }
        }
        catch (Exception erro)
        {
            // On failure the loop stops, events still queued are not written, and the error text
            // goes through the secret cleaner before it can reach the final event.
            erroWorker = SanitizadorSegredosDiagnosticoAoVivo.Limpar(
                erro.GetType().Name + ": " + erro.Message,
                2048);
            // From here TentarEnfileirar refuses new events.
            Volatile.Write(ref workerFalhou, 1);
        }
        finally
        {
            try
            {
                // Runs in finally, so closing the current file and writing the separate summary
                // file are attempted after a failed loop as well.
                await FecharEscritorAsync().ConfigureAwait(false);
                await GravarEventoFinalAsync().ConfigureAwait(false);
            }
            catch (Exception erroFinal)
            {
                // An error while closing or writing the summary is appended to any earlier one,
                // e.g. "IOException: A | IOException: B", and the combined text is cleaned and
                // limited to 2048 again; a null cleaner result becomes "[ERRO OMITIDO]".
                var mensagem = SanitizadorSegredosDiagnosticoAoVivo.Limpar(
                    erroFinal.GetType().Name + ": " + erroFinal.Message,
                    2048) ?? "[ERRO OMITIDO]";
                erroWorker = string.IsNullOrWhiteSpace(erroWorker)
                    ? mensagem
                    : SanitizadorSegredosDiagnosticoAoVivo.Limpar(erroWorker + " | " + mensagem, 2048);
                Volatile.Write(ref workerFalhou, 1);
            }
        }

        // The marker is released before the closing retention pass, which still excludes this
        // directory as diretorioProtegido.
        LiberarMarcadorSessaoAtiva();
        AplicarRetencao(Path.GetFullPath(configuracao.DiretorioBase), configuracao, DiretorioSessao);
        return new ResultadoSessaoDiagnosticoAoVivo(
            DiretorioSessao,
            arquivosEventos.ToArray(),
            Interlocked.Read(ref eventosAceitos),
            Interlocked.Read(ref eventosGravados),
            Interlocked.Read(ref eventosDescartadosFila),
            Interlocked.Read(ref eventosDescartadosLimite),
            Interlocked.Read(ref eventosInvalidos),
            Interlocked.Read(ref eventosResumidos),
            Volatile.Read(ref workerFalhou) == 0,
            erroWorker);
    }

    /// <summary>
    /// Used by IniciarAsync for the start event and afterwards only by the worker; returns false
    /// without writing when the event cannot fit.
    /// </summary>
    private async Task<bool> GravarEventoAsync(
        EventoPersistido evento,
        bool forcarFlush,
        CancellationToken cancellationToken = default)
    {
        // Cleaning happens here, off the producers' path, so they only pay for truncation.
        evento = SanitizarEventoParaPersistencia(evento);
        var json = SerializarLimitado(evento);
        // The extra byte is the "\n" line end, e.g. 99 JSON bytes cost 100.
        var quantidadeBytes = Utf8SemBom.GetByteCount(json) + 1L;
        // An event larger than a whole file could never be written, so it is dropped instead of
        // forcing a rotation.
        if (quantidadeBytes > configuracao.TamanhoMaximoArquivoBytes)
        {
            Interlocked.Increment(ref eventosDescartadosLimite);
            return false;
        }

        // Rotation happens only when the current file already has data: with a 1000-byte limit,
        // 950 bytes written and a 100-byte event, 1050 exceeds the limit, so the next file is
        // opened; an empty file accepts any event that passed the check above.
        if (bytesArquivoAtual > 0 && bytesArquivoAtual + quantidadeBytes > configuracao.TamanhoMaximoArquivoBytes)
        {
            // indiceArquivo counts from 1, so with MaximoArquivosPorSessao = 3 rotation stops once
            // file 0002 is open (eventos-final is the third) and further events are dropped.
            if (indiceArquivo >= configuracao.MaximoArquivosPorSessao - 1)
            {
                Interlocked.Increment(ref eventosDescartadosLimite);
                return false;
            }

            await FecharEscritorAsync().ConfigureAwait(false);
            await AbrirProximoArquivoAsync(cancellationToken).ConfigureAwait(false);
        }

        // The writer is null only after FecharEscritorAsync; the throw reaches the worker's catch.
        var escritorAtual = escritor ?? throw new InvalidOperationException("Arquivo NDJSON fechado.");
        await escritorAtual.WriteLineAsync(json.AsMemory(), cancellationToken).ConfigureAwait(false);
        bytesArquivoAtual += quantidadeBytes;
        eventosDesdeFlush++;
        // Flushing every EventosEntreFlush events bounds how much buffered output is at stake; the
        // start event forces the flush.
        if (forcarFlush || eventosDesdeFlush >= configuracao.EventosEntreFlush)
        {
            await escritorAtual.FlushAsync(cancellationToken).ConfigureAwait(false);
            eventosDesdeFlush = 0;
        }
        return true;
    }

    /// <summary>
    /// When the full JSON plus newline exceeds TamanhoMaximoEventoBytes, an "evento-resumido" stub
    /// replaces it, keeping timestamp, both sequence numbers and the original type but no content.
    /// </summary>
    private string SerializarLimitado(EventoPersistido evento)
    {
        var json = JsonSerializer.Serialize(evento, OpcoesJson);
        if (Utf8SemBom.GetByteCount(json) + 1 <= configuracao.TamanhoMaximoEventoBytes)
            return json;

        Interlocked.Increment(ref eventosResumidos);
        // The stub's own size is not checked against the limit again.
        return JsonSerializer.Serialize(CriarEventoBase("evento-resumido") with
        {
            TimestampUtc = evento.TimestampUtc,
            SequenciaEvento = evento.SequenciaEvento,
            SequenciaBloco = evento.SequenciaBloco,
            TipoOriginal = evento.Tipo,
            Erro = "Conteudo resumido por exceder o limite configurado do evento."
        }, OpcoesJson);
    }

    /// <summary>
    /// Opens eventos-0001.ndjson, eventos-0002.ndjson and so on; CreateNew throws if the name
    /// already exists. Size and flush counters restart for the new file.
    /// </summary>
    private async Task AbrirProximoArquivoAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        indiceArquivo++;
        var caminho = Path.Combine(DiretorioSessao, $"eventos-{indiceArquivo:0000}.ndjson");
        // FileShare.Read lets the file be read while it is still being written.
        var fluxo = new FileStream(
            caminho,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 16 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // A "\n" line end keeps the one-byte newline on every platform, matching the +1 in the
        // size accounting.
        escritor = new StreamWriter(fluxo, Utf8SemBom) { NewLine = "\n" };
        bytesArquivoAtual = 0;
        eventosDesdeFlush = 0;
        arquivosEventos.Add(caminho);
    }

    /// <summary>
    /// Clearing the field before closing makes a second call a no-op; the writer is disposed even
    /// if the flush throws.
    /// </summary>
    private async Task FecharEscritorAsync()
    {
        var atual = escritor;
        escritor = null;
        if (atual is null) return;

        try
        {
            await atual.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            await atual.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The summary goes to its own eventos-final.ndjson, outside the rotation and
    /// MaximoArquivosPorSessao check; FileMode.Create overwrites a file of that name.
    /// </summary>
    private async Task GravarEventoFinalAsync()
    {
        var caminho = Path.Combine(DiretorioSessao, "eventos-final.ndjson");
        // Takes the next number after the last written event, so "fim" is numbered last.
        var sequencia = Interlocked.Increment(ref proximaSequenciaEvento);
        var json = JsonSerializer.Serialize(CriarEventoBase("fim") with
        {
            SequenciaEvento = sequencia,
            Resumo = new ResumoPersistido(
                Interlocked.Read(ref eventosAceitos),
                Interlocked.Read(ref eventosGravados),
                Interlocked.Read(ref eventosDescartadosFila),
                Interlocked.Read(ref eventosDescartadosLimite),
                Interlocked.Read(ref eventosInvalidos),
                Interlocked.Read(ref eventosResumidos)),
            Erro = erroWorker
        }, OpcoesJson);
        // If the summary with its error text would not fit in a file, it is rebuilt without
        // counters and with a fixed message.
        if (Utf8SemBom.GetByteCount(json) + 1L > configuracao.TamanhoMaximoArquivoBytes)
        {
            json = JsonSerializer.Serialize(CriarEventoBase("fim") with
            {
                SequenciaEvento = sequencia,
                Erro = "Resumo final reduzido por limite de armazenamento."
            }, OpcoesJson);
        }

        await using var fluxo = new FileStream(
            caminho,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var final = new StreamWriter(fluxo, Utf8SemBom) { NewLine = "\n" };
        await final.WriteLineAsync(json).ConfigureAwait(false);
        await final.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        // Added only after the write and flush succeed, so the result lists the final file only
        // when it was written.
        arquivosEventos.Add(caminho);
    }

    /// <summary>
    /// Every event starts from these three fields; the timestamp is taken when the event object is
    /// created.
    /// </summary>
    private EventoPersistido CriarEventoBase(string tipo) =>
        new()
        {
            VersaoEsquema = VersaoEsquema,
            Tipo = tipo,
            TimestampUtc = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Cleans and limits each text field; LinhasPorTela outside 1..6, e.g. 0 or 7, becomes null and
    /// is omitted from the JSON.
    /// </summary>
    private ContextoDiagnosticoAoVivo SanitizarContexto(ContextoDiagnosticoAoVivo origem) =>
        origem with
        {
            IdiomaFonte = LimparTextoCurto(origem.IdiomaFonte, 32),
            IdiomaDestino = LimparTextoCurto(origem.IdiomaDestino, 32),
            ModeloWhisper = LimparTextoCurto(origem.ModeloWhisper, 160),
            ProvedorTraducao = LimparTextoCurto(origem.ProvedorTraducao, 160),
            DispositivoAudio = LimparTextoCurto(origem.DispositivoAudio, 256),
            LinhasPorTela = origem.LinhasPorTela is >= 1 and <= 6 ? origem.LinhasPorTela : null
        };

    /// <summary>
    /// Worker-side pass: every text field goes through the secret cleaner with the same limits used
    /// for truncation, and a Tipo the cleaner turns into null falls back to "evento".
    /// </summary>
    private EventoPersistido SanitizarEventoParaPersistencia(EventoPersistido evento)
    {
        return evento with
        {
            Tipo = LimparTextoCurto(evento.Tipo, 64) ?? "evento",
            TipoOriginal = LimparTextoCurto(evento.TipoOriginal, 64),
            Sessao = evento.Sessao is null ? null : SanitizarContexto(evento.Sessao),
            IdiomaFonte = LimparTextoCurto(evento.IdiomaFonte, 32),
            IdiomaDestino = LimparTextoCurto(evento.IdiomaDestino, 32),
            IdiomaWhisperReportado = LimparTextoCurto(evento.IdiomaWhisperReportado, 32),
            TextoWhisperBruto = LimparTextoLongo(evento.TextoWhisperBruto),
            Segmentos = evento.Segmentos?.Take(configuracao.LimiteSegmentosPorBloco).Select(SanitizarSegmento).ToArray(),
            TextoAceito = LimparTextoLongo(evento.TextoAceito),
            Traducao = LimparTextoLongo(evento.Traducao),
            Fila = SanitizarFila(evento.Fila),
            Holyrics = evento.Holyrics is null
                ? null
                : evento.Holyrics with { Mensagem = LimparErro(evento.Holyrics.Mensagem) },
            Etapa = LimparTextoCurto(evento.Etapa, 96),
            TipoErro = LimparTextoCurto(evento.TipoErro, 160),
            Erro = LimparErro(evento.Erro)
        };
    }

    /// <summary>
    /// Producer-side copy: truncation only, no cleaning.
    /// </summary>
    private DecisaoSegmentoDiagnosticoAoVivo CopiarSegmentoLimitado(DecisaoSegmentoDiagnosticoAoVivo segmento) =>
        segmento with
        {
            Texto = CopiarTextoLimitado(segmento.Texto, configuracao.LimiteCaracteresPorTexto),
            Classificacao = CopiarTextoLimitado(segmento.Classificacao, 64),
            Motivo = CopiarTextoLimitado(segmento.Motivo, 512)
        };

    /// <summary>
    /// Copies the state with Acao truncated to 160 characters; a null state stays null.
    /// </summary>
    private static EstadoFilaDiagnosticoAoVivo? CopiarFilaLimitada(EstadoFilaDiagnosticoAoVivo? estadoFila) =>
        estadoFila is null ? null : estadoFila with { Acao = CopiarTextoLimitado(estadoFila.Acao, 160) };

    private DecisaoSegmentoDiagnosticoAoVivo SanitizarSegmento(DecisaoSegmentoDiagnosticoAoVivo segmento) =>
        segmento with
        {
            Texto = LimparTextoLongo(segmento.Texto),
            Classificacao = LimparTextoCurto(segmento.Classificacao, 64),
            Motivo = LimparTextoCurto(segmento.Motivo, 512)
        };

    private EstadoFilaDiagnosticoAoVivo? SanitizarFila(EstadoFilaDiagnosticoAoVivo? estadoFila) =>
        estadoFila is null ? null : estadoFila with { Acao = LimparTextoCurto(estadoFila.Acao, 160) };

    private string? LimparTextoLongo(string? valor) =>
        SanitizadorSegredosDiagnosticoAoVivo.Limpar(valor, configuracao.LimiteCaracteresPorTexto);

    private static string? LimparTextoCurto(string? valor, int limite) =>
        SanitizadorSegredosDiagnosticoAoVivo.Limpar(valor, limite);

    private static string? LimparErro(string? valor) =>
        SanitizadorSegredosDiagnosticoAoVivo.Limpar(valor, 2048);

    /// <summary>
    /// Plain prefix truncation, e.g. "abcdef" with limit 4 gives "abcd"; null passes through.
    /// </summary>
    private static string? CopiarTextoLimitado(string? valor, int limite) =>
        valor is null || valor.Length <= limite ? valor : valor[..limite];

    /// <summary>
    /// Missing values are allowed; confidence must be finite in 0..1 and both evidence values
    /// finite and non-negative.
    /// </summary>
    private static bool SegmentoValido(DecisaoSegmentoDiagnosticoAoVivo segmento) =>
        ProbabilidadeValida(segmento.Confianca) &&
        EvidenciaValida(segmento.EvidenciaPortugues) &&
        EvidenciaValida(segmento.EvidenciaIngles);

    /// <summary>
    /// A null latency record is valid; otherwise each present duration must be finite and
    /// non-negative, so -1 or NaN rejects the block.
    /// </summary>
    private static bool LatenciasValidas(LatenciasDiagnosticoAoVivo? latencias) =>
        latencias is null || (
            DuracaoValida(latencias.CapturaMs) &&
            DuracaoValida(latencias.WhisperMs) &&
            DuracaoValida(latencias.FiltroMs) &&
            DuracaoValida(latencias.TraducaoMs) &&
            DuracaoValida(latencias.HolyricsMs) &&
            DuracaoValida(latencias.TotalMs));

    /// <summary>
    /// Counts must be non-negative and pending cannot exceed capacity, e.g. Pendentes 5 with
    /// Capacidade 4 is rejected.
    /// </summary>
    private static bool FilaValida(EstadoFilaDiagnosticoAoVivo? fila) =>
        fila is null || (
            fila.Pendentes >= 0 &&
            fila.Capacidade >= 0 &&
            fila.Pendentes <= fila.Capacidade &&
            fila.Descartados >= 0);

    private static bool DuracaoValida(double? valor) =>
        !valor.HasValue || (double.IsFinite(valor.Value) && valor.Value >= 0);

    private static bool ProbabilidadeValida(double? valor) =>
        !valor.HasValue || (double.IsFinite(valor.Value) && valor.Value is >= 0 and <= 1);

    private static bool EvidenciaValida(double? valor) =>
        !valor.HasValue || (double.IsFinite(valor.Value) && valor.Value >= 0);

    /// <summary>
    /// Cleans and limits the label to 48 characters, drops invalid and control characters, turns
    /// whitespace into '-' and trims '-' and '.', e.g. "  my label. " becomes "my-label".
    /// </summary>
    private static string SanitizarNomeArquivo(string? valor)
    {
        var limpo = SanitizadorSegredosDiagnosticoAoVivo.Limpar(valor, 48)?.Trim() ?? string.Empty;
        var invalidos = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(limpo.Length);
        foreach (var caractere in limpo)
        {
            if (!invalidos.Contains(caractere) && !char.IsControl(caractere))
                builder.Append(char.IsWhiteSpace(caractere) ? '-' : caractere);
        }
        return builder.ToString().Trim('-', '.');
    }

    /// <summary>
    /// Created with CreateNew and kept open with FileShare.Read; writes the process id and start
    /// time, forces them to disk and rewinds.
    /// </summary>
    private static FileStream CriarMarcadorSessaoAtiva(string diretorioSessao)
    {
        var caminho = Path.Combine(diretorioSessao, NomeMarcadorSessaoAtiva);
        var fluxo = new FileStream(
            caminho,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.Read,
            bufferSize: 512,
            FileOptions.WriteThrough);
        var conteudo = Utf8SemBom.GetBytes(
            $"pid={Environment.ProcessId}\n" +
            $"inicioUtc={DateTimeOffset.UtcNow:O}\n");
        fluxo.Write(conteudo);
        fluxo.Flush(flushToDisk: true);
        fluxo.Position = 0;
        return fluxo;
    }

    /// <summary>
    /// Interlocked.Exchange ensures only one caller closes and deletes the marker, whether from the
    /// start-up failure path or the worker; errors while closing or deleting are ignored.
    /// </summary>
    private void LiberarMarcadorSessaoAtiva()
    {
        var marcador = Interlocked.Exchange(ref marcadorSessaoAtiva, null);
        if (marcador is null) return;
        try
        {
            marcador.Dispose();
        }
        catch
        {
            // Nao interrompe o encerramento do pipeline.
        }

        try
        {
            File.Delete(Path.Combine(DiretorioSessao, NomeMarcadorSessaoAtiva));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The owning session holds the marker open, so opening it with FileShare.None fails with
    /// IOException; a leftover marker with no open handle opens fine and, like a missing marker,
    /// counts as inactive.
    /// </summary>
    private static bool SessaoEstaAtiva(string diretorio)
    {
        var marcador = Path.Combine(diretorio, NomeMarcadorSessaoAtiva);
        if (!File.Exists(marcador)) return false;
        try
        {
            using var _ = new FileStream(
                marcador,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Na duvida, mantenha a sessao fora da retencao automatica.
            return true;
        }
    }

    /// <summary>
    /// Deletes the oldest inactive session directories until both the count and total size are
    /// within limits; every failure is swallowed.
    /// </summary>
    private static void AplicarRetencao(
        string diretorioBase,
        ConfiguracaoDiagnosticoAoVivo configuracao,
        string diretorioProtegido)
    {
        try
        {
            var baseCompleta = GarantirSeparadorFinal(Path.GetFullPath(diretorioBase));
            var protegido = Path.GetFullPath(diretorioProtegido);
            // Only direct children with the session prefix that resolve under the base and are not
            // reparse points are considered.
            var diretorios = Directory.EnumerateDirectories(diretorioBase, PrefixoDiretorioSessao + "*", SearchOption.TopDirectoryOnly)
                .Select(caminho => new DirectoryInfo(caminho))
                .Where(info => !info.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                               GarantirSeparadorFinal(info.FullName).StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase))
                .Select(info => new InfoDiretorio(info.FullName, info.LastWriteTimeUtc, CalcularTamanhoSeguro(info.FullName), SessaoEstaAtiva(info.FullName)))
                .OrderByDescending(info => info.AlteradoUtc)
                .ToList();
            var total = diretorios.Sum(info => info.Bytes);
            var quantidade = diretorios.Count;
            // Oldest first: with MaximoSessoesConservadas 3 and five directories under the size
            // limit, the two oldest deletable ones are removed. Skipped directories still count
            // toward the totals, so the loop can end above the limits.
            foreach (var info in diretorios.OrderBy(info => info.AlteradoUtc))
            {
                // Stops as soon as both limits are met.
                if (quantidade <= configuracao.MaximoSessoesConservadas && total <= configuracao.LimiteTotalBytes)
                    break;

                if (string.Equals(Path.GetFullPath(info.Caminho), protegido, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (info.Ativa) continue;

                // Totals drop only when the deletion succeeded.
                if (!TentarExcluirDiretorioSeguro(diretorioBase, info.Caminho)) continue;
                total -= info.Bytes;
                quantidade--;
            }
        }
        catch
        {
            // Retencao nunca deve interromper captura, Whisper ou Holyrics.
        }
    }

    /// <summary>
    /// Iterative walk with an explicit stack that skips reparse-point files and directories; an
    /// overflow from checked or any enumeration error ends only the current directory's
    /// contribution.
    /// </summary>
    private static long CalcularTamanhoSeguro(string diretorio)
    {
        long total = 0;
        var pendentes = new Stack<string>();
        pendentes.Push(diretorio);
        while (pendentes.Count > 0)
        {
            var atual = pendentes.Pop();
            try
            {
                foreach (var arquivo in Directory.EnumerateFiles(atual))
                {
                    var info = new FileInfo(arquivo);
                    if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) total = checked(total + info.Length);
                }

                foreach (var subdiretorio in Directory.EnumerateDirectories(atual))
                {
                    var info = new DirectoryInfo(subdiretorio);
                    if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) pendentes.Push(subdiretorio);
                }
            }
            catch
            {
                // Diagnostico parcial nao deve impedir as demais tentativas de retencao.
            }
        }
        return total;
    }

    /// <summary>
    /// Deletes recursively only when the target resolves inside the base, its name has the session
    /// prefix and it is not a reparse point; any failure returns false.
    /// </summary>
    private static bool TentarExcluirDiretorioSeguro(string diretorioBase, string alvo)
    {
        try
        {
            var baseCompleta = GarantirSeparadorFinal(Path.GetFullPath(diretorioBase));
            var caminhoAlvo = Path.GetFullPath(alvo);
            var info = new DirectoryInfo(caminhoAlvo);
            if (!GarantirSeparadorFinal(caminhoAlvo).StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase) ||
                !info.Name.StartsWith(PrefixoDiretorioSessao, StringComparison.Ordinal) ||
                info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }

            info.Delete(true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The trailing separator makes prefix tests exact: without it a base of /data/diag would also
    /// match /data/diagnostico.
    /// </summary>
    private static string GarantirSeparadorFinal(string caminho) =>
        caminho.EndsWith(Path.DirectorySeparatorChar) || caminho.EndsWith(Path.AltDirectorySeparatorChar)
            ? caminho
            : caminho + Path.DirectorySeparatorChar;

    /// <summary>
    /// One flat record for every event type; unused properties stay null and are left out by
    /// OpcoesJson.
    /// </summary>
    private sealed record EventoPersistido
    {
        public int VersaoEsquema { get; init; }
        public string Tipo { get; init; } = string.Empty;
        public string? TipoOriginal { get; init; }
        public DateTimeOffset TimestampUtc { get; init; }
        public long SequenciaEvento { get; init; }
        public long? SequenciaBloco { get; init; }
        public ContextoDiagnosticoAoVivo? Sessao { get; init; }
        public string? IdiomaFonte { get; init; }
        public string? IdiomaDestino { get; init; }
        public string? IdiomaWhisperReportado { get; init; }
        public string? TextoWhisperBruto { get; init; }
        public IReadOnlyList<DecisaoSegmentoDiagnosticoAoVivo>? Segmentos { get; init; }
        public int? SegmentosOmitidos { get; init; }
        public string? TextoAceito { get; init; }
        public string? Traducao { get; init; }
        public LatenciasDiagnosticoAoVivo? Latencias { get; init; }
        public EstadoFilaDiagnosticoAoVivo? Fila { get; init; }
        public DiagnosticoHolyricsAoVivo? Holyrics { get; init; }
        public string? Etapa { get; init; }
        public string? TipoErro { get; init; }
        public string? Erro { get; init; }
        public ResumoPersistido? Resumo { get; init; }
    }

    /// <summary>
    /// Counters copied into the "fim" event.
    /// </summary>
    private sealed record ResumoPersistido(
        long EventosAceitos,
        long EventosGravados,
        long EventosDescartadosFila,
        long EventosDescartadosLimite,
        long EventosInvalidos,
        long EventosResumidos);

    /// <summary>
    /// Snapshot of a candidate directory taken once per retention pass.
    /// </summary>
    private sealed record InfoDiretorio(string Caminho, DateTime AlteradoUtc, long Bytes, bool Ativa);
}

/// <summary>
/// Aceito means queued, not yet written; FilaCheia means TryWrite failed; DadosInvalidos means
/// validation failed; SessaoFinalizada means the session is closing or its worker failed.
/// </summary>
public enum ResultadoRegistroDiagnosticoAoVivo
{
    Aceito,
    FilaCheia,
    DadosInvalidos,
    SessaoFinalizada
}
