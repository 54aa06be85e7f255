/*
 * Keeps Whisper GGML models as files in one folder, with file names taken from
 * CatalogoModelosWhisper. GarantirDisponivelAsync downloads a model only when its file is missing
 * or empty, through an injectable stream opener that defaults to the Whisper.net GGML downloader
 * without quantization. The body is copied into a uniquely named temporary file, which is then
 * moved over the final name. A file counts as valid when it exists and is not empty, with no size
 * or hash check, and AbrirFactory opens a WhisperFactory only for a file that passes that test.
 */
using System.IO;
using Whisper.net;
using Whisper.net.Ggml;

namespace RalveLix;

/// <summary>
/// Gerencia os modelos Whisper em uma pasta local.
/// </summary>
internal sealed class GerenciadorModelosWhisper
{
    private readonly string pastaModelos;
    /// <summary>
    /// Returns the body stream for a GGML model type; tests can supply their own.
    /// </summary>
    private readonly Func<GgmlType, CancellationToken, Task<Stream>> abrirDownload;

    public GerenciadorModelosWhisper(
        string pastaModelos,
        Func<GgmlType, CancellationToken, Task<Stream>>? abrirDownload = null)
    {
        if (string.IsNullOrWhiteSpace(pastaModelos))
            throw new ArgumentException("A pasta dos modelos Whisper deve ser informada.", nameof(pastaModelos));

        // Made absolute once so later paths ignore changes of the current directory.
        this.pastaModelos = Path.GetFullPath(pastaModelos);
        this.abrirDownload = abrirDownload ?? AbrirDownloadPadraoAsync;
    }

    /// <summary>
    /// Obtém o caminho do arquivo local de um modelo.
    /// </summary>
    public string ObterCaminho(TipoModeloWhisper tipo)
    {
        DescritorModeloWhisper descritor = CatalogoModelosWhisper.Obter(tipo);
        return Path.Combine(pastaModelos, descritor.NomeArquivo);
    }

    /// <summary>
    /// Verifica se o modelo está presente e tem conteúdo não vazio.
    /// </summary>
    public bool ModeloDisponivel(TipoModeloWhisper tipo)
    {
        return ArquivoModeloValido(ObterCaminho(tipo));
    }

    /// <summary>
    /// Baixa o modelo apenas quando ele ainda não existe e retorna o caminho final.
    /// </summary>
    public async Task<string> GarantirDisponivelAsync(
        TipoModeloWhisper tipo,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        DescritorModeloWhisper descritor = CatalogoModelosWhisper.Obter(tipo);
        string caminhoDestino = ObterCaminho(descritor.Tipo);
        // Any non-empty file is returned at once, with no network access.
        if (ArquivoModeloValido(caminhoDestino))
            return caminhoDestino;

        Directory.CreateDirectory(pastaModelos);
        // The GUID suffix gives parallel calls for the same model separate temporaries; with
        // CreateNew none overwrites another's.
        string caminhoTemporario = caminhoDestino + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            await using Stream origem = await abrirDownload(descritor.TipoGgml, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            await using (var destino = new FileStream(
                caminhoTemporario,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81_920,
                useAsync: true))
            {
                // Copies and flushes while the file is open; the move waits until the using has
                // closed it.
                await origem.CopyToAsync(destino, cancellationToken);
                await destino.FlushAsync(cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // An empty body becomes an error instead of an empty model file.
            if (!ArquivoModeloValido(caminhoTemporario))
                throw new InvalidDataException("O download do modelo Whisper terminou vazio.");

            // overwrite: true replaces a file another call may have published in the meantime.
            File.Move(caminhoTemporario, caminhoDestino, overwrite: true);
            if (!ArquivoModeloValido(caminhoDestino))
                throw new InvalidDataException("O modelo Whisper nao foi criado apos o download.");

            return caminhoDestino;
        }
        finally
        {
            // Delete errors are swallowed; after a successful move the temporary is already gone.
            try
            {
                if (File.Exists(caminhoTemporario))
                    File.Delete(caminhoTemporario);
            }
            catch
            {
                // Mantém a exceção original do download sem mascarar o erro principal.
            }
        }
    }

    /// <summary>
    /// Abre a fábrica Whisper para o modelo solicitado.
    /// </summary>
    public WhisperFactory AbrirFactory(TipoModeloWhisper tipo)
    {
        string caminho = ObterCaminho(tipo);
        if (!ArquivoModeloValido(caminho))
            throw new FileNotFoundException("O modelo Whisper selecionado nao esta disponivel.", caminho);

        return WhisperFactory.FromPath(caminho);
    }

    internal static bool ArquivoModeloValido(string caminho)
    {
        try
        {
            // Any error while checking, such as an invalid path or denied access, counts as not
            // valid rather than throwing.
            return File.Exists(caminho) && new FileInfo(caminho).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static Task<Stream> AbrirDownloadPadraoAsync(
        GgmlType tipo,
        CancellationToken cancellationToken)
    {
        // Always requests the unquantized model.
        return WhisperGgmlDownloader.Default
            .GetGgmlModelAsync(tipo, QuantizationType.NoQuantization, cancellationToken);
    }
}
