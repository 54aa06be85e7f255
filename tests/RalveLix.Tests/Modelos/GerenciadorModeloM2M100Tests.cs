/*
 * Tests GerenciadorModeloM2M100 against an in-memory downloader. The catalogue pins every artefact
 * to a commit URL, a byte size and a SHA-256 digest. The fake downloader writes the bytes
 * registered in servidos for the requested URL and logs each request in pedidos. Catalogo must run
 * before Criar, so that servidos holds every URL the manager may ask for.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalveLix.Tests.Modelos;

public sealed class GerenciadorModeloM2M100Tests : IDisposable
{
    /// <summary>
    /// Forty hex characters used as the commit segment of each artefact URL.
    /// </summary>
    private const string Commit = "0123456789abcdef0123456789abcdef01234567";

    /// <summary>
    /// The model folder sits inside a fresh temporary folder; Dispose deletes that parent,
    /// including anything written beside the model folder.
    /// </summary>
    private readonly string pasta = Path.Combine(Directory.CreateTempSubdirectory("m2m100-").FullName, GerenciadorModeloM2M100.NomePastaModelo);
    private readonly Dictionary<Uri, byte[]> servidos = [];
    private readonly List<Uri> pedidos = [];

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(pasta)!, recursive: true);

    /// <summary>
    /// Five artefacts; index 3 is vocab.json, which the tests damage or remove.
    /// </summary>
    private static readonly (TipoArtefatoModeloM2M100 Tipo, string Nome)[] Arquivos =
    [
        (TipoArtefatoModeloM2M100.Encoder, "encoder_model.onnx"),
        (TipoArtefatoModeloM2M100.Decoder, "decoder_model.onnx"),
        (TipoArtefatoModeloM2M100.SentencePiece, "sentencepiece.bpe.model"),
        (TipoArtefatoModeloM2M100.Vocabulario, "vocab.json"),
        (TipoArtefatoModeloM2M100.TokensAdicionados, "added_tokens.json"),
    ];

    /// <summary>
    /// A catalogue pinned to the bytes this test serves for each artefact.
    /// </summary>
    private List<ArtefatoModeloM2M100> Catalogo()
    {
        var catalogo = new List<ArtefatoModeloM2M100>();
        foreach (var (tipo, nome) in Arquivos)
        {
            // The content is derived from the name, so each artefact has distinct bytes and a
            // distinct digest.
            byte[] conteudo = Encoding.UTF8.GetBytes($"conteudo de teste de {nome}");
            var url = new Uri($"https://modelos.test/org/m2m100/resolve/{Commit}/{nome}?download=true");
            servidos[url] = conteudo;
            catalogo.Add(new ArtefatoModeloM2M100(tipo, nome, url, conteudo.Length, Convert.ToHexString(SHA256.HashData(conteudo))));
        }
        return catalogo;
    }

    private GerenciadorModeloM2M100 Criar(IReadOnlyList<ArtefatoModeloM2M100> catalogo) =>
        GerenciadorModeloM2M100.CriarParaTestes(pasta, catalogo, async (url, destino, cancelamento) =>
        {
            pedidos.Add(url);
            // Writes into the destination stream the manager hands over; a URL not registered in
            // servidos would throw KeyNotFoundException here.
            await destino.WriteAsync(servidos[url], cancelamento);
        });

    [Fact]
    public async Task BaixaOsArtefatosQueFaltamEValidaOModelo()
    {
        var catalogo = Catalogo();
        var gerenciador = Criar(catalogo);

        var antes = await gerenciador.ValidarModeloAsync();
        ConfiguracaoArtefatosM2M100 configuracao = await gerenciador.GarantirDisponivelAsync();
        // Zeros of the same size, so only the digest can reveal the damage.
        File.WriteAllBytes(configuracao.CaminhoVocabulario, new byte[catalogo[3].TamanhoEsperado]);
        // The second call re-fetches only the damaged vocabulary, because the other four still
        // match size and digest.
        await gerenciador.GarantirDisponivelAsync();
        var depois = await gerenciador.ValidarModeloAsync();

        Assert.False(antes.Valido);
        Assert.Contains("vocab.json: arquivo ausente", antes.DescreverFalhas());
        Assert.True(depois.Valido);
        Assert.Equal(string.Empty, depois.DescreverFalhas());
        Assert.Equal(Path.Combine(pasta, "decoder_model.onnx"), configuracao.CaminhoDecoder);
        Assert.Equal(servidos[catalogo[3].Url], File.ReadAllBytes(configuracao.CaminhoVocabulario));
        // Five first downloads, then only the damaged vocabulary again.
        Assert.Equal([.. catalogo.Select(a => a.Url), catalogo[3].Url], pedidos);
    }

    [Theory]
    [InlineData(0)] // same size, other bytes
    [InlineData(1)] // one byte too many
    [InlineData(-1)] // one byte short
    public async Task DownloadQueNaoConfereComOCatalogoNaoEPublicado(int diferencaTamanho)
    {
        var catalogo = Catalogo();
        byte[] original = servidos[catalogo[0].Url];
        // With 0, every byte is XORed with 0xFF, keeping the length but changing the digest. With
        // ±1, a zero-filled buffer one byte longer or shorter is used.
        servidos[catalogo[0].Url] = diferencaTamanho == 0
            ? original.Select(b => (byte)(b ^ 0xFF)).ToArray()
            : new byte[original.Length + diferencaTamanho];

        await Assert.ThrowsAsync<InvalidDataException>(() => Criar(catalogo).GarantirDisponivelAsync());

        // The folder is empty, so no partial or temporary file is left behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(pasta));
    }

    [Theory]
    [InlineData("http://modelos.test/org/m2m100/resolve/" + Commit + "/vocab.json")] // not HTTPS
    [InlineData("https://modelos.test/org/m2m100/resolve/main/vocab.json")] // branch, not a commit
    [InlineData(null)] // an artefact missing
    public void CatalogoSemPinoOuIncompletoERecusado(string? urlVocabulario)
    {
        var catalogo = Catalogo();
        // null drops vocab.json from the catalogue; otherwise only its URL is replaced, through a
        // record with-expression.
        if (urlVocabulario is null)
            catalogo.RemoveAt(3);
        else
            catalogo[3] = catalogo[3] with { Url = new Uri(urlVocabulario) };

        // Criar itself throws, before any download is attempted.
        Assert.Throws<ArgumentException>(() => Criar(catalogo));
    }
}
