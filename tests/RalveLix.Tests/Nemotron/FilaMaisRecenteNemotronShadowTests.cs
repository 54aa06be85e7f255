/*
 * Exercises FilaMaisRecenteNemotronShadow, a bounded queue that keeps the newest blocks.
 * Enqueueing into a full queue still succeeds and hands back the evicted oldest block. Concluir
 * closes the queue to writers, and LerAsync returns null once the queue is completed or disposed
 * and empty. Every read is capped by WaitAsync, so a reader that never wakes fails the test
 * instead of hanging it.
 */
namespace RalveLix.Tests.Nemotron;

public class FilaMaisRecenteNemotronShadowTests
{
    /// <summary>
    /// Capacity 4 as PrepararNemotronShadowMusicaAsync creates it: a full queue hands back the oldest
    /// block, and after completion the reader drains what is left before it sees the end.
    /// </summary>
    [Fact]
    public async Task FilaCheiaDescartaOMaisAntigoEDepoisDeConcluidaSoEsvazia()
    {
        using var fila = new FilaMaisRecenteNemotronShadow<string>(4);
        var descartados = new List<string?>();

        foreach (var bloco in new[] { "1", "2", "3", "4", "5", "6" })
        {
            Assert.True(fila.TentarEnfileirar(bloco, out var descartado));
            descartados.Add(descartado);
        }
        fila.Concluir();

        // With capacity 4, blocks 5 and 6 evict 1 and 2. After Concluir a new block is refused and
        // nothing is evicted.
        Assert.Equal([null, null, null, null, "1", "2"], descartados);
        Assert.False(fila.TentarEnfileirar("7", out var naoDescartado));
        Assert.Null(naoDescartado);
        var lidos = new List<string?>();
        for (int i = 0; i < 5; i++)
            lidos.Add(await fila.LerAsync(CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["3", "4", "5", "6", null], lidos);
    }

    [Fact]
    public async Task LeitorEmEsperaAcordaComONovoBlocoEComAConclusao()
    {
        using var fila = new FilaMaisRecenteNemotronShadow<string>(4);

        var primeiro = fila.LerAsync(CancellationToken.None).AsTask();
        Assert.False(primeiro.IsCompleted);
        fila.TentarEnfileirar("a", out _);
        Assert.Equal("a", await primeiro.WaitAsync(TimeSpan.FromSeconds(10)));

        var fim = fila.LerAsync(CancellationToken.None).AsTask();
        fila.Concluir();
        // A second Concluir must neither throw nor change the outcome.
        fila.Concluir();
        Assert.Null(await fim.WaitAsync(TimeSpan.FromSeconds(10)));

        // The using declaration disposes again at scope end, so a second Dispose must be
        // tolerated.
        fila.Dispose();
        Assert.False(fila.TentarEnfileirar("b", out _));

        using var descartada = new FilaMaisRecenteNemotronShadow<string>(4);
        var emEspera = descartada.LerAsync(CancellationToken.None).AsTask();
        descartada.Dispose();
        Assert.Null(await emEspera.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
