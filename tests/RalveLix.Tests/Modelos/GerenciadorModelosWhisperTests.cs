/*
 * Tests GerenciadorModelosWhisper, which keeps ggml-<type>.bin files in one folder. It downloads
 * them through an injected delegate that receives the GgmlType and returns a stream. The tests
 * check that a present non-empty file is reused, that an empty file is replaced, and that failed
 * downloads leave nothing behind. They also check that a settings key maps to a catalogue entry
 * and back through the list index.
 */
using System.IO;
using System.Net.Http;
using Whisper.net.Ggml;

namespace RalveLix.Tests.Modelos;

public sealed class GerenciadorModelosWhisperTests : IDisposable
{
    private readonly string pasta = Directory.CreateTempSubdirectory("whisper-").FullName;

    public void Dispose() => Directory.Delete(pasta, recursive: true);

    [Fact]
    public async Task ModeloAusenteOuVazioEhBaixadoEOPresenteEhMantido()
    {
        var pedidos = new List<GgmlType>();
        // Records each requested type; every download yields the same three bytes.
        var gerenciador = new GerenciadorModelosWhisper(pasta, (tipo, _) =>
        {
            pedidos.Add(tipo);
            return Task.FromResult<Stream>(new MemoryStream([1, 2, 3]));
        });

        string caminho = await gerenciador.GarantirDisponivelAsync(TipoModeloWhisper.Small);
        Assert.Equal(Path.Combine(pasta, "ggml-small.bin"), caminho);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(caminho));
        // A repeated call returns the same path without a new request, as the final request list
        // shows.
        Assert.Equal(caminho, await gerenciador.GarantirDisponivelAsync(TipoModeloWhisper.Small));

        // An empty leftover at the final name does not count as a model.
        File.WriteAllBytes(gerenciador.ObterCaminho(TipoModeloWhisper.LargeV3Turbo), []);
        Assert.False(gerenciador.ModeloDisponivel(TipoModeloWhisper.LargeV3Turbo));
        await gerenciador.GarantirDisponivelAsync(TipoModeloWhisper.LargeV3Turbo);

        // Only Small and LargeV3Turbo were requested; the second Small call fetched nothing.
        Assert.Equal([GgmlType.Small, GgmlType.LargeV3Turbo], pedidos);
        Assert.Equal(3, new FileInfo(Path.Combine(pasta, "ggml-large-v3-turbo.bin")).Length);
        // Exactly two files remain, so no temporary file survives a successful download.
        Assert.Equal(2, Directory.GetFiles(pasta).Length);
    }

    /// <summary>Stream that yields one byte and then loses the connection.</summary>
    private sealed class FluxoInterrompido : Stream
    {
        private bool entregou;
        /// <summary>
        /// The first call returns one byte at offset; every later call throws, simulating a dropped
        /// connection mid-download.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (entregou) throw new IOException("conexao perdida");
            entregou = true;
            buffer[offset] = 1;
            return 1;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Theory]
    [InlineData("vazio", typeof(InvalidDataException))]
    [InlineData("interrompido", typeof(IOException))]
    [InlineData("sem-rede", typeof(HttpRequestException))]
    public async Task DownloadQueFalhaNaoDeixaArquivoParcial(string falha, Type excecao)
    {
        // Three failures: an empty stream must be rejected with InvalidDataException, while the
        // IOException and the HttpRequestException surface unchanged.
        var gerenciador = new GerenciadorModelosWhisper(pasta, (_, _) => falha switch
        {
            "vazio" => Task.FromResult<Stream>(new MemoryStream()),
            "interrompido" => Task.FromResult<Stream>(new FluxoInterrompido()),
            _ => Task.FromException<Stream>(new HttpRequestException("sem rede")),
        });

        await Assert.ThrowsAsync(excecao, () => gerenciador.GarantirDisponivelAsync(TipoModeloWhisper.Medium));

        Assert.False(gerenciador.ModeloDisponivel(TipoModeloWhisper.Medium));
        // The folder is empty afterwards: neither the final file nor a partial one remains.
        Assert.Empty(Directory.GetFileSystemEntries(pasta));
    }

    /// <summary>
    /// Settings load the model by key and save it by list index; anything unknown falls back to Base.
    /// </summary>
    [Theory]
    [InlineData(" small ", "Small")]
    [InlineData("QwenAsrGgufHibridoOuro17B", "Base")]
    [InlineData("", "Base")]
    public void ChaveSalvaVoltaAoMesmoModeloPeloIndiceDaLista(string chave, string chaveEsperada)
    {
        // Goes key → type → list index → entry. The key " small " still resolves, so spaces are
        // trimmed and case is ignored; unknown or empty keys resolve to Base.
        int indice = CatalogoModelosWhisper.ObterIndice(CatalogoModelosWhisper.ObterPorChave(chave).Tipo);

        Assert.Equal(chaveEsperada, CatalogoModelosWhisper.ObterPorIndice(indice).ChaveConfiguracao);
    }
}
