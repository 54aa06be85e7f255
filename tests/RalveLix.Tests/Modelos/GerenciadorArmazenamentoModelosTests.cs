/*
 * Tests GerenciadorArmazenamentoModelos, which inventories model files under one root from a list
 * of definitions, each naming file or folder targets, and removes a model's targets on request.
 * Files left over from interrupted work are matched by temporary-name patterns and grouped under a
 * reserved id. Each test writes fake model files of known sizes into its own temporary root, so
 * byte counts can be checked exactly. Removal is guarded by per-instance usage registrations, and
 * the constructor rejects definitions that collide or point outside the root.
 */
using System.IO;

namespace RalveLix.Tests.Modelos;

public sealed class GerenciadorArmazenamentoModelosTests : IDisposable
{
    private readonly string raiz = Directory.CreateTempSubdirectory("modelos-").FullName;

    public void Dispose() => Directory.Delete(raiz, recursive: true);

    /// <summary>
    /// Four definitions. qwen3-asr has two file targets inside a subfolder and an expected size of
    /// 0; m2m100 is a whole folder.
    /// </summary>
    private static DefinicaoModeloArmazenado[] Definicoes() =>
    [
        new("whisper-base", "Whisper Base", "Transcricao", 147_951_465,
            new AlvoArmazenamentoModelo("ggml-base.bin", TipoAlvoArmazenamentoModelo.Arquivo)),
        new("whisper-small", "Whisper Small", "Transcricao", 487_601_967,
            new AlvoArmazenamentoModelo("ggml-small.bin", TipoAlvoArmazenamentoModelo.Arquivo)),
        new("m2m100", "M2M100 418M", "Traducao local", 633_171_806,
            new AlvoArmazenamentoModelo(GerenciadorModeloM2M100.NomePastaModelo, TipoAlvoArmazenamentoModelo.Pasta)),
        new("qwen3-asr", "Qwen3 ASR", "Reconhecimento de musica", 0,
            new AlvoArmazenamentoModelo("qwen3-asr/encoder.onnx", TipoAlvoArmazenamentoModelo.Arquivo),
            new AlvoArmazenamentoModelo("qwen3-asr/decoder.onnx", TipoAlvoArmazenamentoModelo.Arquivo)),
    ];

    /// <summary>
    /// The temporary pattern matches "*.tmp-*" only directly under the root, not in subfolders.
    /// </summary>
    private GerenciadorArmazenamentoModelos CriarGerenciador() =>
        new(raiz, Definicoes(), [new PadraoTemporarioModelo(".", "*.tmp-*", recursivo: false)]);

    private void Criar(string relativo, int bytes)
    {
        string caminho = Path.Combine(raiz, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllBytes(caminho, new byte[bytes]);
    }

    /// <summary>
    /// Sizes: whisper-base 100 bytes, complete. m2m100 has 40 + 10 = 50 bytes. qwen3-asr has only
    /// its 20-byte encoder, so it is incomplete. ggml-small.bin is absent and only a 30-byte
    /// temporary file exists.
    /// </summary>
    private void CriarModelos()
    {
        Criar("ggml-base.bin", 100);
        Criar(Path.Combine(GerenciadorModeloM2M100.NomePastaModelo, "encoder_model.onnx"), 40);
        Criar(Path.Combine(GerenciadorModeloM2M100.NomePastaModelo, "vocab.json"), 10);
        Criar(Path.Combine("qwen3-asr", "encoder.onnx"), 20);
        Criar("ggml-small.bin.tmp-0123", 30);
    }

    [Fact]
    public async Task InventarioMedeOsModelosERemocaoLiberaUmDeles()
    {
        CriarModelos();
        var gerenciador = CriarGerenciador();
        // This instance's own registration does not block its own removal; it is released at the
        // end.
        var registro = gerenciador.RegistrarUsoDaInstancia();

        var antes = await gerenciador.ObterInventarioAsync();
        // The upper-case id still finds m2m100, so the id lookup ignores case.
        var remocao = await gerenciador.RemoverAsync("M2M100");
        var depois = await gerenciador.ListarAsync();
        await registro.DisposeAsync();

        // whisper-small is not listed because its target is absent; its temporary file is counted
        // under the reserved temporaries id instead.
        Assert.Equal(
            [
                ("whisper-base", EstadoArmazenamentoModelo.Completo, 100L),
                ("m2m100", EstadoArmazenamentoModelo.Completo, 50L),
                ("qwen3-asr", EstadoArmazenamentoModelo.Incompleto, 20L),
                (GerenciadorArmazenamentoModelos.IdTemporarios, EstadoArmazenamentoModelo.Temporario, 30L),
            ],
            antes.Itens.Select(item => (item.Id, item.Estado, item.BytesNoDisco)));
        // 100 + 50 + 20 + 30 = 200 bytes.
        Assert.Equal(200, antes.BytesTotais);
        Assert.Equal((50L, 1), (remocao.BytesRemovidos, remocao.QuantidadeAlvos));
        Assert.False(Directory.Exists(Path.Combine(raiz, GerenciadorModeloM2M100.NomePastaModelo)));
        Assert.DoesNotContain(depois, item => item.Id == "m2m100");
        Assert.True(File.Exists(Path.Combine(raiz, "ggml-base.bin")));
        // After removal only these three entries remain in the root, sorted ordinally.
        Assert.Equal(["ggml-base.bin", "ggml-small.bin.tmp-0123", "qwen3-asr"],
            Directory.EnumerateFileSystemEntries(raiz).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task RemocaoDeIdDesconhecidoFalhaSemTocarNosArquivos()
    {
        CriarModelos();

        // The unknown id throws KeyNotFoundException before anything is deleted.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => CriarGerenciador().RemoverAsync("whisper-large"));

        // Four items are still listed: the three models present plus the temporaries entry.
        Assert.Equal(4, (await CriarGerenciador().ListarAsync()).Count);
    }

    [Fact]
    public async Task ModeloEmUsoPorOutraInstanciaNaoERemovido()
    {
        CriarModelos();
        // A registration made by a different manager instance over the same root blocks removal
        // from another instance.
        using var outraInstancia = CriarGerenciador().RegistrarUsoDaInstancia();

        await Assert.ThrowsAsync<ModeloEmUsoPorOutraInstanciaException>(() => CriarGerenciador().RemoverAsync("whisper-base"));

        Assert.True(File.Exists(Path.Combine(raiz, "ggml-base.bin")));
    }

    [Theory]
    [InlineData("whisper-base", "ggml-large.bin")] // repeated id
    [InlineData("__temporarios__", "ggml-large.bin")] // reserved id
    [InlineData("whisper-large", "m2m100-418m-int8/extra.onnx")] // inside another model's folder
    [InlineData("whisper-large", "../fora.bin")] // outside the root
    public void DefinicaoConflitanteOuForaDaRaizERecusada(string id, string relativo)
    {
        // Appends a fifth definition whose id or target clashes with the fixed four or leaves the
        // root.
        var definicoes = Definicoes().Append(new DefinicaoModeloArmazenado(id, "Outro", "Teste", 1,
            new AlvoArmazenamentoModelo(relativo, TipoAlvoArmazenamentoModelo.Arquivo)));

        // This constructor call passes no temporary patterns, and the conflict is rejected at
        // construction time.
        Assert.Throws<ArgumentException>(() => new GerenciadorArmazenamentoModelos(raiz, definicoes));
    }
}
