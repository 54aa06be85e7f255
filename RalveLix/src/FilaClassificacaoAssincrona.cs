/*
 * Runs a bounded queue that feeds requests one at a time to a classification delegate and hands
 * each success or failure to a consumer delegate. Each Iniciar creates an Execucao with its own
 * generation number, channel and cancellation source, and only requests stamped with that
 * generation are accepted. ConcluirAsync closes the channel so queued items drain, while
 * CancelarAsync and DisposeAsync also cancel the token; all of them hand back the worker task.
 * Every state change happens under one lock. The worker clears the current run itself when it
 * ends, and only then can Iniciar start another.
 */
using System.Threading.Channels;

namespace RalveLix
{
    public enum EstadoFilaClassificacaoAssincrona
    {
        Inativa,
        Executando,
        Concluindo,
        Cancelando,
        Descartada
    }

    public enum MotivoRejeicaoFilaClassificacaoAssincrona
    {
        Nenhum,
        FilaInativa,
        GeracaoDivergente,
        FilaCheia,
        Descartada
    }

    /// <summary>
    /// Fila cancelavel e observavel de classificacao assincrona.
    /// O worker processa uma solicitacao por vez e comunica cada resultado ao consumidor indicado.
    /// Cancelamento e descarte tambem aguardam o encerramento do worker.
    /// </summary>
    public sealed class FilaClassificacaoAssincrona<TEntrada, TResultado> : IAsyncDisposable
    {
        /// <summary>
        /// Holds everything that belongs to one run, so a later run never shares a channel or token
        /// with an earlier one.
        /// </summary>
        private sealed class Execucao
        {
            public Execucao(long geracao, int capacidade)
            {
                Geracao = geracao;
                FonteCancelamento = new CancellationTokenSource();
                // SingleReader matches the one worker, while many producers may write. With
                // FullMode Wait, TryWrite returns false at capacity instead of dropping items,
                // which TentarEnfileirar reports as FilaCheia.
                Canal = Channel.CreateBounded<SolicitacaoClassificacaoAssincrona<TEntrada>>(
                    new BoundedChannelOptions(capacidade)
                    {
                        SingleReader = true,
                        SingleWriter = false,
                        AllowSynchronousContinuations = false,
                        FullMode = BoundedChannelFullMode.Wait
                    }
                );
            }
            public long Geracao { get; }
            public CancellationTokenSource FonteCancelamento { get; }
            public Channel<SolicitacaoClassificacaoAssincrona<TEntrada>> Canal { get; }
            /// <summary>
            /// Set by the worker under the lock once its loop has ended; from then on, enqueue,
            /// conclude and cancel no longer change this run.
            /// </summary>
            public Boolean Finalizando { get; set; }
            public Task TarefaWorker { get; set; } = Task.CompletedTask;
            /// <summary>
            /// Holds the CancelAsync task so the worker can await it before disposing the token
            /// source.
            /// </summary>
            public Task TarefaCancelamento { get; set; } = Task.CompletedTask;
        }

        private readonly Int32 capacidade;
        private readonly Func<SolicitacaoClassificacaoAssincrona<TEntrada>, CancellationToken, ValueTask<TResultado>> classificarAsync;
        private readonly Func<ConclusaoClassificacaoAssincrona<TEntrada, TResultado>, CancellationToken, ValueTask> consumirConclusaoAsync;
        private readonly Object gate = new Object();
        private Execucao? execucaoAtual;
        private EstadoFilaClassificacaoAssincrona estado = EstadoFilaClassificacaoAssincrona.Inativa;
        private Boolean descartada;

        public FilaClassificacaoAssincrona(
            Int32 capacidade,
            Func<SolicitacaoClassificacaoAssincrona<TEntrada>, CancellationToken, ValueTask<TResultado>> classificarAsync,
            Func<ConclusaoClassificacaoAssincrona<TEntrada, TResultado>, CancellationToken, ValueTask> consumirConclusaoAsync
        )
        {
            if (capacidade < 1)
                throw new ArgumentOutOfRangeException(nameof(capacidade));

            this.classificarAsync = classificarAsync ?? throw new ArgumentNullException(nameof(classificarAsync));
            this.consumirConclusaoAsync = consumirConclusaoAsync
                ?? throw new ArgumentNullException(nameof(consumirConclusaoAsync));
            this.capacidade = capacidade;
        }

        public Int32 Capacidade => capacidade;

        public EstadoFilaClassificacaoAssincrona Estado
        {
            get
            {
                lock (gate)
                    return estado;
            }
        }

        /// <summary>
        /// Null when no run is active, including once the worker of the last run has finished.
        /// </summary>
        public Int64? GeracaoAtual
        {
            get
            {
                lock (gate)
                    return execucaoAtual?.Geracao;
            }
        }

        public void Iniciar(Int64 geracao)
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(descartada, this);

                // A second call throws until the previous worker has cleared execucaoAtual, which
                // happens only when it finishes, not when ConcluirAsync or CancelarAsync is
                // called.
                if (execucaoAtual is not null)
                    throw new InvalidOperationException("A fila ja possui uma execucao ativa.");

                var execucao = new Execucao(geracao, capacidade);
                execucaoAtual = execucao;
                estado = EstadoFilaClassificacaoAssincrona.Executando;
                // The assignment happens inside the lock, so a concurrent ConcluirAsync or
                // CancelarAsync always returns the real worker task rather than the default
                // completed one.
                execucao.TarefaWorker = Task.Run(() => ExecutarWorkerAsync(execucao));
            }
        }

        public Boolean TentarEnfileirar(SolicitacaoClassificacaoAssincrona<TEntrada> solicitacao)
            => TentarEnfileirar(solicitacao, out _);

        public Boolean TentarEnfileirar(
            SolicitacaoClassificacaoAssincrona<TEntrada> solicitacao,
            out MotivoRejeicaoFilaClassificacaoAssincrona motivo
        )
        {
            lock (gate)
            {
                if (descartada)
                {
                    motivo = MotivoRejeicaoFilaClassificacaoAssincrona.Descartada;
                    return false;
                }

                var execucao = execucaoAtual;
                // Once the state is Concluindo or Cancelando, new requests are rejected as
                // inactive even while the worker is still draining.
                if (execucao is null
                    || execucao.Finalizando
                    || estado != EstadoFilaClassificacaoAssincrona.Executando)
                {
                    motivo = MotivoRejeicaoFilaClassificacaoAssincrona.FilaInativa;
                    return false;
                }

                // For example, a run started with generation 5 rejects a request stamped with
                // generation 4.
                if (solicitacao.Geracao != execucao.Geracao)
                {
                    motivo = MotivoRejeicaoFilaClassificacaoAssincrona.GeracaoDivergente;
                    return false;
                }

                // Non-blocking, so a full channel fails at once instead of waiting for the worker
                // to free a slot.
                if (!execucao.Canal.Writer.TryWrite(solicitacao))
                {
                    motivo = MotivoRejeicaoFilaClassificacaoAssincrona.FilaCheia;
                    return false;
                }

                motivo = MotivoRejeicaoFilaClassificacaoAssincrona.Nenhum;
                return true;
            }
        }

        public Task ConcluirAsync()
        {
            lock (gate)
            {
                var execucao = execucaoAtual;
                if (execucao is null)
                    return Task.CompletedTask;

                // Acts only from Executando, so repeated calls or a call after cancellation just
                // return the same worker task. Completing the writer lets ReadAllAsync end once
                // the remaining items are processed.
                if (!execucao.Finalizando && estado == EstadoFilaClassificacaoAssincrona.Executando)
                {
                    estado = EstadoFilaClassificacaoAssincrona.Concluindo;
                    execucao.Canal.Writer.TryComplete();
                }

                return execucao.TarefaWorker;
            }
        }

        public Task CancelarAsync()
        {
            lock (gate)
            {
                var execucao = execucaoAtual;
                if (execucao is null)
                    return Task.CompletedTask;

                // Also applies from Concluindo, so a drain in progress can be escalated to
                // cancellation; items still queued are then not processed.
                if (!execucao.Finalizando && estado != EstadoFilaClassificacaoAssincrona.Cancelando)
                {
                    estado = EstadoFilaClassificacaoAssincrona.Cancelando;
                    execucao.Canal.Writer.TryComplete();
                    // The cancel task is stored rather than awaited, because awaiting is not
                    // allowed inside a lock; the worker awaits it before disposing the source.
                    execucao.TarefaCancelamento = execucao.FonteCancelamento.CancelAsync();
                }

                return execucao.TarefaWorker;
            }
        }

        public async ValueTask DisposeAsync()
        {
            Task tarefaWorker;

            lock (gate)
            {
                // A second call returns at once without waiting for the worker.
                if (descartada)
                    return;

                descartada = true;
                var execucao = execucaoAtual;
                if (execucao is null)
                {
                    estado = EstadoFilaClassificacaoAssincrona.Descartada;
                    return;
                }

                // Disposal always cancels rather than drains. The state becomes Descartada only
                // when the worker finishes.
                estado = EstadoFilaClassificacaoAssincrona.Cancelando;
                execucao.Canal.Writer.TryComplete();
                execucao.TarefaCancelamento = execucao.FonteCancelamento.CancelAsync();
                tarefaWorker = execucao.TarefaWorker;
            }

            await tarefaWorker.ConfigureAwait(false);
        }

        private async Task ExecutarWorkerAsync(Execucao execucao)
        {
            var tokenCancelamento = execucao.FonteCancelamento.Token;
            Exception? excecaoWorker = null;

            try
            {
                // The enumeration ends when the writer is completed and the channel is empty, or
                // throws OperationCanceledException when the token fires.
                await foreach (var solicitacao in execucao.Canal.Reader.ReadAllAsync(tokenCancelamento).ConfigureAwait(false))
                {
                    ConclusaoClassificacaoAssincrona<TEntrada, TResultado> conclusao;
                    try
                    {
                        var resultado = await classificarAsync(solicitacao, tokenCancelamento)
                            .ConfigureAwait(false);
                        // A classifier that ignores the token may still return after cancellation.
                        // This check discards that result instead of reporting it as a success.
                        tokenCancelamento.ThrowIfCancellationRequested();
                        conclusao = ConclusaoClassificacaoAssincrona<TEntrada, TResultado>
                            .CriarSucesso(solicitacao, resultado);
                    }
                    catch (OperationCanceledException)
                        when (tokenCancelamento.IsCancellationRequested)
                    {
                        // Cancellation ends the loop without notifying the consumer about this
                        // request. An OperationCanceledException raised while the token is not
                        // cancelled falls to the next catch and becomes a failure conclusion.
                        break;
                    }
                    catch (Exception excecao)
                    {
                        // Any other classifier exception becomes a failure conclusion, and the
                        // loop goes on to the next request.
                        conclusao = ConclusaoClassificacaoAssincrona<TEntrada, TResultado>
                            .CriarFalha(solicitacao, excecao);
                    }

                    // Prevents a conclusion from being delivered after cancellation has been
                    // requested.
                    tokenCancelamento.ThrowIfCancellationRequested();
                    // Consumer exceptions are not caught inside the loop, so they stop the worker
                    // and are captured below.
                    await consumirConclusaoAsync(conclusao, tokenCancelamento).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
                when (tokenCancelamento.IsCancellationRequested)
            {
            }
            catch (Exception excecao)
            {
                // Kept so the run is cleaned up before the exception is rethrown to whoever awaits
                // the worker task.
                excecaoWorker = excecao;
            }

            Task tarefaCancelamento;
            lock (gate)
            {
                // After this, CancelarAsync can no longer replace TarefaCancelamento, so the task
                // read next is final.
                execucao.Finalizando = true;
                tarefaCancelamento = execucao.TarefaCancelamento;
            }

            try
            {
                await tarefaCancelamento.ConfigureAwait(false);
            }
            finally
            {
                lock (gate)
                {
                    // Touches shared state only if this run is still the current one.
                    if (ReferenceEquals(execucaoAtual, execucao))
                    {
                        execucaoAtual = null;
                        // Inativa lets Iniciar be called again; Descartada applies if DisposeAsync
                        // ran in the meantime.
                        estado = descartada
                            ? EstadoFilaClassificacaoAssincrona.Descartada
                            : EstadoFilaClassificacaoAssincrona.Inativa;
                    }
                }
                execucao.FonteCancelamento.Dispose();
            }

            if (excecaoWorker is not null)
            {
                // Rethrows with the original stack trace, so the worker task returned by
                // ConcluirAsync or CancelarAsync, or awaited by DisposeAsync, faults with that
                // exception.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(excecaoWorker)
                    .Throw();
            }
        }
    }
}
