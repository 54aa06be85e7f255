using System.Threading;

namespace RalveLix;

/// <summary>
/// Fila limitada que preserva os itens mais recentes, devolvendo o mais antigo
/// quando descartado. A liberacao do semaforo acontece fora da trava.
/// </summary>
internal sealed class FilaMaisRecenteNemotronShadow<T> : IDisposable
    where T : class
{
    private readonly Queue<T> itens;
    private readonly int capacidade;
    private readonly object trava = new();
    private readonly SemaphoreSlim sinal = new(0);
    private bool concluida;
    private bool descartada;

    internal FilaMaisRecenteNemotronShadow(int capacidade)
    {
        // The capacity must be between 1 and 128. The queue is allocated once at that size.
        if (capacidade is < 1 or > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(capacidade));
        }

        this.capacidade = capacidade;
        itens = new(capacidade);
    }

    internal int Quantidade
    {
        get
        {
            lock (trava)
            {
                return itens.Count;
            }
        }
    }

    internal bool TentarEnfileirar(T item, out T? itemDescartado)
    {
        ArgumentNullException.ThrowIfNull(item);
        itemDescartado = null;
        bool sinalizar = false;

        lock (trava)
        {
            if (concluida || descartada)
            {
                return false;
            }

            // When the queue is full, the oldest item is removed and returned to the caller. The
            // count of items does not change, so no new signal is released.
            if (itens.Count == capacidade)
            {
                itemDescartado = itens.Dequeue();
            }
            else
            {
                sinalizar = true;
            }

            itens.Enqueue(item);
        }

        // The semaphore is released outside the lock, so a woken reader does not immediately block
        // on the lock this method still holds. The semaphore count follows the number of queued
        // items.
        if (sinalizar)
        {
            sinal.Release();
        }
        return true;
    }

    internal async ValueTask<T?> LerAsync(CancellationToken token)
    {
        while (true)
        {
            await sinal.WaitAsync(token).ConfigureAwait(false);
            lock (trava)
            {
                // Items still queued are returned before completion is reported, so a reader
                // drains the queue before it receives null.
                if (itens.Count > 0)
                {
                    return itens.Dequeue();
                }
                if (concluida || descartada)
                {
                    return null;
                }
            }
        }
    }

    internal void Concluir()
    {
        bool sinalizar;
        lock (trava)
        {
            // Only the first call to Concluir releases the extra signal that lets a waiting reader
            // see completion. Later calls, and calls after Dispose, release nothing.
            sinalizar = !concluida && !descartada;
            concluida = true;
        }

        if (sinalizar)
        {
            sinal.Release();
        }
    }

    public void Dispose()
    {
        lock (trava)
        {
            if (descartada)
            {
                return;
            }
            descartada = true;
            concluida = true;
            itens.Clear();
        }
        // The semaphore is released and disposed outside the lock and only once, because the
        // descartada flag makes any later call return early. The release wakes a reader still
        // waiting, which then returns null.
        sinal.Release();
        sinal.Dispose();
    }
}
