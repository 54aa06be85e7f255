/*
 * Round-trips ConfiguracaoApp through ArmazenamentoConfiguracao in a fresh temporary folder that
 * Dispose deletes. The tests check that saved values come back unchanged with empty credentials
 * and one file on disk; that a stored secret which cannot be unprotected loads as empty and marked
 * unreadable while other fields survive; and that a missing or truncated file yields the defaults.
 */
using System.IO;
using System.Text.Json;

namespace RalveLix.Tests.Configuracao;

public sealed class ArmazenamentoConfiguracaoTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string pasta = Directory.CreateTempSubdirectory("configuracao-").FullName;

    public void Dispose() => Directory.Delete(pasta, recursive: true);

    /// <summary>
    /// The RalveLix subfolder is not created here; Salvar creates it in the first test, and the
    /// other tests create it themselves when they write a file.
    /// </summary>
    private string Caminho => Path.Combine(pasta, "RalveLix", "configuracao.json");

    [Fact]
    public void ConfiguracaoSalvaVoltaIgualNoProximoCarregamento()
    {
        var configuracao = new ConfiguracaoApp
        {
            HolyricsPorta = "9091",
            EnviarHolyrics = true,
            ModeloWhisper = "LargeV3Turbo",
            ModoTraducaoAoVivo = "InglesParaPortugues",
            ProvedorTraducaoAoVivo = "M2M100Local",
            FonteWhisperMusica = "Vocal",
            LinhasPorTelaMusica = 3,
            PercentualMinimoCorrespondenciaMusica = 72.5,
            TemaEscuro = true,
        };

        new ArmazenamentoConfiguracao(Caminho).Salvar(configuracao);
        var armazenamento = new ArmazenamentoConfiguracao(Caminho);
        ConfiguracaoApp carregada = armazenamento.Carregar();

        // Comparing the serialised JSON checks every public property at once, without
        // ConfiguracaoApp needing its own equality.
        Assert.Equal(JsonSerializer.Serialize(configuracao), JsonSerializer.Serialize(carregada));
        Assert.Equal(EstadoCredencialPersistida.Vazia, armazenamento.EstadoHolyricsToken);
        Assert.Equal(EstadoCredencialPersistida.Vazia, armazenamento.EstadoTradutorAzureChave);
        // Only configuracao.json is left in the folder, so saving leaves no extra file behind.
        Assert.Equal(["configuracao.json"], Directory.EnumerateFiles(Path.GetDirectoryName(Caminho)!).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("AAECAwQFBgc=")] // base64 that is not a protected blob of this user
    [InlineData("token em texto puro")] // not even base64
    public void SegredoQueNaoPodeSerDesprotegidoVoltaVazioEIlegivel(string tokenGravado)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Caminho)!);
        var json = JsonSerializer.SerializeToNode(new ConfiguracaoApp { HolyricsPorta = "9091" })!;
        // The token is written straight into the JSON, without Salvar, to store a value that was
        // never protected for this user.
        json["HolyricsToken"] = tokenGravado;
        File.WriteAllText(Caminho, json.ToJsonString());
        var armazenamento = new ArmazenamentoConfiguracao(Caminho);

        ConfiguracaoApp carregada = armazenamento.Carregar();

        Assert.Equal(string.Empty, carregada.HolyricsToken);
        Assert.Equal(EstadoCredencialPersistida.Ilegivel, armazenamento.EstadoHolyricsToken);
        Assert.Equal(EstadoCredencialPersistida.Vazia, armazenamento.EstadoTradutorAzureChave);
        Assert.Equal("9091", carregada.HolyricsPorta);
    }

    [Theory]
    [InlineData(null)] // first run: no file yet
    [InlineData("{ \"HolyricsPorta\": ")] // a settings file cut short
    public void ArquivoAusenteOuCorrompidoDaOsPadroes(string? conteudo)
    {
        if (conteudo is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Caminho)!);
            File.WriteAllText(Caminho, conteudo);
        }

        ConfiguracaoApp carregada = new ArmazenamentoConfiguracao(Caminho).Carregar();

        // A missing file and unparseable JSON both load as a default ConfiguracaoApp instead of
        // throwing.
        Assert.Equal(JsonSerializer.Serialize(new ConfiguracaoApp()), JsonSerializer.Serialize(carregada));
    }
}
