/*
 * Checks that TxtMusicaReader turns a plain-text song into a MusicaItem. Leading 'Campo: valor'
 * lines give the title and artist, and the remaining non-blank lines become slides. A file with no
 * lyric lines is rejected. Each test writes into its own temporary folder, which Dispose deletes
 * recursively.
 */
using System.IO;

namespace RalveLix.Tests.Musica;

public sealed class TxtMusicaReaderTests : IDisposable
{
    private readonly string pasta = Directory.CreateTempSubdirectory("txt-musica-").FullName;

    public void Dispose() => Directory.Delete(pasta, recursive: true);

    private string Escrever(string nome, string conteudo)
    {
        string caminho = Path.Combine(pasta, nome);
        File.WriteAllText(caminho, conteudo);
        return caminho;
    }

    [Fact]
    public async Task LeTituloArtistaESlidesIgnorandoCamposEVazios()
    {
        // The input mixes \r\n, a bare \r and \n endings, padded text and blank lines, and Tom and
        // BPM must not turn into slides.
        string caminho = Escrever("estrada.txt",
            "Título: Estrada Antiga\r\nArtista: Coral da Vila\r\nTom: D\r\nBPM: 72\r\n\r\n" +
            "  Caminharei pelas montanhas  \r\n\r\nCantarei ao romper da madrugada\rColherei frutos\n");

        MusicaItem musica = await TxtMusicaReader.LerAsync(caminho);

        Assert.Equal("Estrada Antiga", musica.Titulo);
        Assert.Equal("Coral da Vila", musica.Artista);
        Assert.Equal(caminho, musica.ArquivoOrigem);
        Assert.Equal(["Caminharei pelas montanhas", "Cantarei ao romper da madrugada", "Colherei frutos"], musica.Slides);
        Assert.Equal(string.Join(Environment.NewLine, musica.Slides), musica.Letra);
    }

    [Fact]
    public async Task ArquivoSoComCabecalhoNaoViraMusica()
    {
        string caminho = Escrever("vazia.txt", "Título: Sem letra\nAutor: Ninguem\n\n   \n");

        // ThrowsAsync here demands exactly Exception, not a subclass.
        var erro = await Assert.ThrowsAsync<Exception>(() => TxtMusicaReader.LerAsync(caminho));

        Assert.Contains("Nenhuma linha", erro.Message);
    }
}
