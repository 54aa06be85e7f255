/*
 * Starts the real M2M100 worker through TradutorLocalSidecar and checks translation, error
 * replies, a failed start and a startup timeout. Each test instance owns a temporary models
 * folder. CriarGerenciadorComModeloMinimo copies the small test model into the folder
 * GerenciadorModeloM2M100 reports, so the worker can load it.
 */
using System.Runtime.CompilerServices;

namespace RalveLix.Tests.Traducao;

public sealed class TradutorLocalSidecarTests : IDisposable
{
    private readonly string pastaModelos = Directory.CreateTempSubdirectory("ralvelix-m2m100-").FullName;

    public void Dispose() => Directory.Delete(pastaModelos, recursive: true);

    [Fact]
    public async Task TraduzPeloWorkerAoLadoDoExecutavel()
    {
        GerenciadorModeloM2M100 gerenciador = CriarGerenciadorComModeloMinimo();
        DescritorModoTraducaoAoVivo modo = CatalogoModosTraducaoAoVivo.Obter(ModoTraducaoAoVivo.PortuguesParaIngles);

        await using TradutorLocalSidecar tradutor = await TradutorLocalSidecar.IniciarAsync(
            gerenciador.CriarConfiguracaoSidecar(TradutorLocalSidecar.CaminhoWorkerPadrao),
            CancellationToken.None);

        // O decoder mínimo ecoa as peças de origem.
        Assert.Equal("Bom dia, mundo.", await tradutor.TraduzirAsync("Bom dia, mundo.", modo.IdiomaOrigem, modo.IdiomaDestino, CancellationToken.None));
        // A second request on the same process must also succeed, so one sidecar serves many
        // calls.
        Assert.Equal("Vamos cantar juntos.", await tradutor.TraduzirAsync("Vamos cantar juntos.", modo.IdiomaOrigem, modo.IdiomaDestino, CancellationToken.None));
    }

    [Fact]
    public async Task RespostaDeErroDoWorkerViraInvalidOperationException()
    {
        GerenciadorModeloM2M100 gerenciador = CriarGerenciadorComModeloMinimo();
        await using TradutorLocalSidecar tradutor = await TradutorLocalSidecar.IniciarAsync(
            gerenciador.CriarConfiguracaoSidecar(TradutorLocalSidecar.CaminhoWorkerPadrao),
            CancellationToken.None);

        InvalidOperationException erro = await Assert.ThrowsAsync<InvalidOperationException>(
            () => tradutor.TraduzirAsync("Bonjour", "fr", "en", CancellationToken.None));

        Assert.Contains("Os idiomas devem ser 'pt' ou 'en'.", erro.Message);
        // The worker's error reply for an unsupported pair becomes an exception, yet the same
        // sidecar still translates afterwards.
        Assert.Equal("Bom dia, mundo.", await tradutor.TraduzirAsync("Bom dia, mundo.", "pt", "en", CancellationToken.None));
    }

    [Fact]
    public async Task WorkerSemModeloFalhaComAMensagemDoWorker()
    {
        // The manager points at an empty models folder, so the worker ends with exit code 1 and
        // startup fails with that code in the message.
        var configuracao = GerenciadorModeloM2M100.Criar(pastaModelos)
            .CriarConfiguracaoSidecar(TradutorLocalSidecar.CaminhoWorkerPadrao);

        InvalidOperationException erro = await Assert.ThrowsAsync<InvalidOperationException>(
            () => TradutorLocalSidecar.IniciarAsync(configuracao, CancellationToken.None));

        Assert.Contains("código 1", erro.Message);
        Assert.Contains("Falha ao iniciar o worker M2M100", erro.Message);
    }

    [Fact]
    public async Task WorkerQueNuncaFicaProntoEsgotaOTempoDeInicializacao()
    {
        // Any command that stays alive 30 s without signalling readiness serves here. The
        // one-second startup limit must end the wait with TimeoutException.
        var configuracao = OperatingSystem.IsWindows()
            ? new ConfiguracaoTradutorLocalSidecar("powershell", ["-NoProfile", "-Command", "Start-Sleep 30"], TimeSpan.FromSeconds(1))
            : new ConfiguracaoTradutorLocalSidecar("sleep", ["30"], TimeSpan.FromSeconds(1));

        await Assert.ThrowsAsync<TimeoutException>(
            () => TradutorLocalSidecar.IniciarAsync(configuracao, CancellationToken.None));
    }

    private GerenciadorModeloM2M100 CriarGerenciadorComModeloMinimo()
    {
        GerenciadorModeloM2M100 gerenciador = GerenciadorModeloM2M100.Criar(pastaModelos);
        Directory.CreateDirectory(gerenciador.ObterPastaModelo());
        foreach (string arquivo in Directory.GetFiles(PastaModeloMinimo(), "*.*"))
            File.Copy(arquivo, Path.Combine(gerenciador.ObterPastaModelo(), Path.GetFileName(arquivo)));

        return gerenciador;
    }

    /// <summary>
    /// CallerFilePath is filled at compile time with this source file's path, so the model is read
    /// from the Dados folder in the test source tree, not the build output.
    /// </summary>
    private static string PastaModeloMinimo([CallerFilePath] string arquivoFonte = "")
        => Path.Combine(Path.GetDirectoryName(arquivoFonte)!, "..", "Dados", "ModeloM2M100Minimo");
}
