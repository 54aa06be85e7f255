/*
 * Holds the data types used to manage model storage: definitions of stored models with their file
 * or folder targets, patterns for temporary files, inventory items with sizes formatted for
 * display, the inventory total, removal results and a usage registration that keeps a marker
 * stream open. Every displayed size is formatted by
 * GerenciadorArmazenamentoModelos.FormatarTamanho. The inventory adds its items' bytes on disk
 * through SomarComSaturacao. Disposing a registration hands its marker stream back to the owning
 * manager through LiberarRegistroUso.
 */
using System.IO;

namespace RalveLix;

internal sealed record AlvoArmazenamentoModelo(
    string CaminhoRelativo,
    TipoAlvoArmazenamentoModelo Tipo);

internal sealed class DefinicaoModeloArmazenado
{
    public string Id { get; }
    public string Nome { get; }
    public string Finalidade { get; }
    public long BytesEstimados { get; }
    public IReadOnlyList<AlvoArmazenamentoModelo> Alvos { get; }

    public DefinicaoModeloArmazenado(
        string id,
        string nome,
        string finalidade,
        long bytesEstimados,
        params AlvoArmazenamentoModelo[] alvos)
    {
        Id = id;
        Nome = nome;
        Finalidade = finalidade;
        BytesEstimados = bytesEstimados;
        // The targets are copied into a new array and wrapped read-only, so later changes to the
        // caller's array do not reach Alvos; a null params array throws ArgumentNullException.
        Alvos = Array.AsReadOnly((alvos ?? throw new ArgumentNullException(nameof(alvos))).ToArray());
    }
}

internal sealed class PadraoTemporarioModelo
{
    public string DiretorioRelativo { get; }
    public string Padrao { get; }
    public bool Recursivo { get; }

    public PadraoTemporarioModelo(
        string diretorioRelativo,
        string padrao,
        bool recursivo = true)
    {
        DiretorioRelativo = diretorioRelativo;
        Padrao = padrao;
        Recursivo = recursivo;
    }
}

internal sealed class ItemArmazenamentoModelo
{
    public string Id { get; }
    public string Nome { get; }
    public string Finalidade { get; }
    public long BytesEstimados { get; }
    public long BytesNoDisco { get; }
    public string TamanhoEstimado { get; }
    public string TamanhoNoDisco { get; }
    public EstadoArmazenamentoModelo Estado { get; }
    public bool Removivel { get; }

    internal ItemArmazenamentoModelo(
        string id,
        string nome,
        string finalidade,
        long bytesEstimados,
        long bytesNoDisco,
        EstadoArmazenamentoModelo estado,
        bool removivel = true)
    {
        Id = id;
        Nome = nome;
        Finalidade = finalidade;
        BytesEstimados = bytesEstimados;
        BytesNoDisco = bytesNoDisco;
        // An estimate of zero or less shows "Nao informada" instead of a size, while the bytes on
        // disk are formatted even when zero, so a missing model still shows a size.
        TamanhoEstimado = bytesEstimados > 0
            ? GerenciadorArmazenamentoModelos.FormatarTamanho(bytesEstimados)
            : "Nao informada";
        TamanhoNoDisco = GerenciadorArmazenamentoModelos.FormatarTamanho(bytesNoDisco);
        Estado = estado;
        Removivel = removivel;
    }
}

internal sealed class InventarioArmazenamentoModelos
{
    public IReadOnlyList<ItemArmazenamentoModelo> Itens { get; }
    public long BytesTotais { get; }
    public string TamanhoTotal { get; }

    internal InventarioArmazenamentoModelos(IReadOnlyList<ItemArmazenamentoModelo> itens)
    {
        Itens = itens;
        // Starts from 0 and folds each item's BytesNoDisco in through SomarComSaturacao; an empty
        // list gives a total of 0.
        BytesTotais = itens.Aggregate(
            0L,
            static (total, item) => GerenciadorArmazenamentoModelos.SomarComSaturacao(
                total,
                item.BytesNoDisco));
        TamanhoTotal = GerenciadorArmazenamentoModelos.FormatarTamanho(BytesTotais);
    }
}

internal sealed class ResultadoRemocaoModelo
{
    public string Id { get; }
    public long BytesRemovidos { get; }
    public string TamanhoRemovido { get; }
    public int QuantidadeAlvos { get; }

    internal ResultadoRemocaoModelo(string id, long bytesRemovidos, int quantidadeAlvos)
    {
        Id = id;
        BytesRemovidos = bytesRemovidos;
        TamanhoRemovido = GerenciadorArmazenamentoModelos.FormatarTamanho(bytesRemovidos);
        QuantidadeAlvos = quantidadeAlvos;
    }
}

internal sealed class ModeloEmUsoPorOutraInstanciaException : IOException
{
    public ModeloEmUsoPorOutraInstanciaException()
        : base("Outro processo do Scribelyrics esta usando os modelos. Feche a outra instancia antes de remover arquivos.")
    {
    }
}

internal sealed class RegistroUsoArmazenamentoModelos :
    IDisposable,
    IAsyncDisposable
{
    private GerenciadorArmazenamentoModelos? proprietario;
    private FileStream? marcador;

    internal string Caminho { get; }

    internal RegistroUsoArmazenamentoModelos(
        GerenciadorArmazenamentoModelos proprietario,
        string caminho,
        FileStream marcador)
    {
        this.proprietario = proprietario;
        Caminho = caminho;
        this.marcador = marcador;
    }

    public void Dispose()
    {
        // Both fields are swapped to null atomically, so when Dispose is called again or
        // concurrently, only one call receives the marker stream; a call that finds it already
        // taken returns at once.
        GerenciadorArmazenamentoModelos? proprietarioAtual =
            Interlocked.Exchange(ref proprietario, null);
        FileStream? marcadorAtual = Interlocked.Exchange(ref marcador, null);

        if (marcadorAtual is null)
        {
            return;
        }

        // Two racing calls can split the fields: one takes the owner and the other the stream. The
        // call holding the stream then closes it itself, so it is still released.
        if (proprietarioAtual is null)
        {
            marcadorAtual.Dispose();
            return;
        }

        // Release of the marker stream is left to the owner, which receives this registration
        // together with the stream it held.
        proprietarioAtual.LiberarRegistroUso(this, marcadorAtual);
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose runs on a thread-pool thread, so the caller's thread does not block while the
        // owner releases the marker.
        await Task.Run(Dispose).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}

internal enum TipoAlvoArmazenamentoModelo
{
    Arquivo,
    Pasta
}

internal enum EstadoArmazenamentoModelo
{
    Completo,
    Incompleto,
    Temporario
}
