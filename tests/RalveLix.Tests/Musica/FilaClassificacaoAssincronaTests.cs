/*
 * Tests a bounded asynchronous classification queue tied to a generation. Iniciar sets the
 * generation, TentarEnfileirar accepts only requests of that generation up to capacity, and a
 * worker classifies each request and passes every conclusion, success or failure, to the consumer
 * in order. ConcluirAsync drains the queue and leaves it inactive, CancelarAsync stops in-flight
 * work without delivering it, and DisposeAsync leaves it permanently discarded.
 */
namespace RalveLix.Tests.Musica;

public class FilaClassificacaoAssincronaTests
{
    private static SolicitacaoClassificacaoAssincrona<string> Pedido(long geracao, long id, string texto) => new(geracao, id, texto);

    /// <summary>
    /// Capacity 2 as IniciarFilaVetoFalaExtraMusica creates it; a failed classification still reaches
    /// the consumer, as a failure, and the next request is processed.
    /// </summary>
    [Fact]
    public async Task CadaPedidoDaGeracaoChegaAoConsumidorEmOrdemMesmoQuandoAClassificacaoFalha()
    {
        var conclusoes = new List<ConclusaoClassificacaoAssincrona<string, int>>();
        // Capacity 2; the classifier throws for "erro" and otherwise returns the text length.
        await using var fila = new FilaClassificacaoAssincrona<string, int>(
            2,
            (pedido, _) => pedido.Entrada == "erro" ? throw new InvalidOperationException("falhou") : ValueTask.FromResult(pedido.Entrada.Length),
            (conclusao, _) => { conclusoes.Add(conclusao); return ValueTask.CompletedTask; });
        fila.Iniciar(7);

        Assert.True(fila.TentarEnfileirar(Pedido(7, 1, "erro")));
        Assert.True(fila.TentarEnfileirar(Pedido(7, 2, "letra")));
        // WaitAsync bounds the wait, so a stuck worker fails the test instead of hanging it.
        await fila.ConcluirAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal([1L, 2L], conclusoes.Select(c => c.Id));
        Assert.False(conclusoes[0].ConcluidaComSucesso);
        Assert.IsType<InvalidOperationException>(conclusoes[0].Erro);
        // "letra" has five characters.
        Assert.Equal(5, conclusoes[1].Resultado);
        Assert.Equal(EstadoFilaClassificacaoAssincrona.Inativa, fila.Estado);
        // After draining, further requests are refused as inactive.
        Assert.False(fila.TentarEnfileirar(Pedido(7, 3, "x"), out var motivo));
        Assert.Equal(MotivoRejeicaoFilaClassificacaoAssincrona.FilaInativa, motivo);
    }

    [Fact]
    public async Task PedidoDeOutraGeracaoOuAlemDaCapacidadeEhRecusadoECancelarNaoEntregaOEmCurso()
    {
        var iniciou = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var entregues = 0;
        // Capacity 1; the classifier waits indefinitely until its token is cancelled.
        var fila = new FilaClassificacaoAssincrona<string, int>(
            1,
            async (_, token) => { iniciou.TrySetResult(); await Task.Delay(Timeout.Infinite, token); return 0; },
            (_, _) => { entregues++; return ValueTask.CompletedTask; });
        fila.Iniciar(3);

        Assert.True(fila.TentarEnfileirar(Pedido(3, 1, "a")));
        // Once the worker has taken "a", "b" fits in the single slot and "c" is refused as full.
        await iniciou.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(fila.TentarEnfileirar(Pedido(3, 2, "b")));
        Assert.False(fila.TentarEnfileirar(Pedido(3, 3, "c"), out var cheia));
        // Generation 2 differs from the current 3 and is refused regardless of capacity.
        Assert.False(fila.TentarEnfileirar(Pedido(2, 4, "d"), out var antiga));
        Assert.Equal(MotivoRejeicaoFilaClassificacaoAssincrona.FilaCheia, cheia);
        Assert.Equal(MotivoRejeicaoFilaClassificacaoAssincrona.GeracaoDivergente, antiga);

        // Cancelling ends the indefinite delay through the token, so the consumer is never called.
        await fila.CancelarAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, entregues);
        Assert.Equal(EstadoFilaClassificacaoAssincrona.Inativa, fila.Estado);

        // A new session can start once the previous worker has ended.
        fila.Iniciar(4);
        Assert.Equal(4, fila.GeracaoAtual);
        await fila.DisposeAsync();
        Assert.False(fila.TentarEnfileirar(Pedido(4, 5, "e"), out var descartada));
        Assert.Equal(MotivoRejeicaoFilaClassificacaoAssincrona.Descartada, descartada);
        Assert.Equal(EstadoFilaClassificacaoAssincrona.Descartada, fila.Estado);
    }

    [Fact]
    public async Task FalhaDoConsumidorEncerraOWorkerEChegaAQuemAguardaAConclusao()
    {
        var liberar = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The consumer throws on every conclusion.
        var fila = new FilaClassificacaoAssincrona<string, int>(
            2,
            async (_, _) => { await liberar.Task; return 1; },
            (_, _) => throw new IOException("consumidor"));
        fila.Iniciar(1);
        fila.TentarEnfileirar(Pedido(1, 1, "a"));
        // ConcluirAsync is called before the classifier is released, so the consumer's failure
        // surfaces through that task.
        Task conclusao = fila.ConcluirAsync();
        liberar.SetResult();

        await Assert.ThrowsAsync<IOException>(() => conclusao.WaitAsync(TimeSpan.FromSeconds(10)));
        // The queue still ends inactive after the worker fails.
        Assert.Equal(EstadoFilaClassificacaoAssincrona.Inativa, fila.Estado);
        await fila.DisposeAsync();
    }
}
