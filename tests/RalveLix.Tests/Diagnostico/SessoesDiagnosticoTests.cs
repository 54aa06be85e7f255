/*
 * Exercises the two diagnostic recorders through their public calls: the musical session writes a
 * package that can be replayed, and the live session writes NDJSON event files. A session is
 * opened with IniciarAsync and fed through TentarRegistrar* calls, which return an enqueue result
 * and do not block. It is closed with FinalizarAsync, whose result carries the paths and counters
 * the assertions read. The musical package is then read back by LeitorReplayDiagnosticoMusica and
 * replayed in recording order. Audio uses 16 kHz, 16-bit mono, which is 32000 bytes per second.
 */
using System.Text.Json;
using NAudio.Wave;

namespace RalveLix.Tests.Diagnostico;

public sealed class SessoesDiagnosticoTests : IDisposable
{
    /// <summary>
    /// 16000 samples per second × 2 bytes × 1 channel = 32000 bytes per second, so below 3200 bytes
    /// are 0.1 s, 24000 are 0.75 s and 16000 are 0.5 s.
    /// </summary>
    private static readonly WaveFormat Formato = new(16000, 16, 1);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own base folder. Retention
    /// rules therefore see only the sessions that test creates, and Dispose removes them all.
    /// </summary>
    private readonly string pastaBase = Directory.CreateTempSubdirectory("ralvelix-diagnostico-").FullName;

    public void Dispose() => Directory.Delete(pastaBase, recursive: true);

    [Fact]
    public async Task PacoteGravadoPelaSessaoMusicalReproduzOsReconhecimentosEmOrdem()
    {
        // The same snapshot is later compared by CriadoUtc, which shows the package keeps this
        // snapshot rather than building a new one.
        SnapshotLetrasDiagnosticoMusica letras = SnapshotLetrasDiagnosticoMusica.Criar(
            [new MusicaItem { Ordem = 1, Titulo = "Hino", Slides = ["Santo, santo, santo", "Deus onipotente"] }]);
        ResultadoSessaoDiagnosticoMusica resultado = await GravarSessaoMusicalAsync(letras);

        // CarregarAsync is given the session folder here and the manifest path in the limits test,
        // so it accepts either.
        PacoteReplayDiagnosticoMusica pacote = await LeitorReplayDiagnosticoMusica.CarregarAsync(resultado.DiretorioSessao);
        var recebidos = new List<ReconhecimentoReplayDiagnosticoMusica>();
        // The callback only collects, in delivery order, and returns an already completed
        // ValueTask.
        await ReprodutorReplayDiagnosticoMusica.ReproduzirReconhecimentosAsync(pacote, (reconhecimento, _) =>
        {
            recebidos.Add(reconhecimento);
            return ValueTask.CompletedTask;
        });

        Assert.True(resultado.Sucesso);
        Assert.Equal(["Santo, santo, santo", "Deus onipotente"], recebidos.Select(r => r.TextoBruto));
        // IndiceSlide is nullable; mapping null to -1 makes a missing index fail the comparison
        // instead of throwing.
        Assert.Equal([0, 1], recebidos.Select(r => r.IndiceSlide ?? -1));
        Assert.True(recebidos[0].Ordem < recebidos[1].Ordem);
        // The audio window must carry a UTC instant and sit before the first recognition in the
        // package's ordering.
        Assert.Contains(pacote.Eventos, e => e is { Tipo: "janela_audio", InstanteUtc: not null } && e.Ordem < recebidos[0].Ordem);
        Assert.Equal(letras.CriadoUtc, pacote.SnapshotLetras.CriadoUtc);
        // Exactly one continuous block, holding the whole 0.1 s (3200 bytes) the helper wrote.
        Assert.Equal(3200, Assert.Single(pacote.BlocosAudioContinuo).QuantidadeBytes);
    }

    [Fact]
    public async Task SessaoAoVivoGravaNdjsonSemAChaveNemOToken()
    {
        SessaoDiagnosticoAoVivo sessao = await SessaoDiagnosticoAoVivo.IniciarAsync(
            new ConfiguracaoDiagnosticoAoVivo { DiretorioBase = pastaBase });
        // Each text carries a credential-like pattern; the label and the value must together
        // become one [REMOVIDO] marker.
        sessao.TentarRegistrarTraducao(new DiagnosticoTraducaoAoVivo
        {
            SequenciaBloco = 1,
            IdiomaFonte = "pt",
            IdiomaDestino = "en",
            TextoAceito = "a chave api_key=0123456789abcdef0123456789abcdef ficou",
            Traducao = "the token Bearer abcDEF123456789xyz stayed",
            LatenciaMs = 12.5,
        });
        ResultadoSessaoDiagnosticoAoVivo resultado = await sessao.FinalizarAsync();

        // Every line is a standalone JSON object with a "tipo" field, and Single requires exactly
        // one translation record.
        string[] linhas = File.ReadAllLines(resultado.ArquivosEventos[0]);
        JsonElement traducao = linhas.Select(l => JsonDocument.Parse(l).RootElement)
            .Single(e => e.GetProperty("tipo").GetString() == "traducao");
        Assert.Equal("a chave [REMOVIDO] ficou", traducao.GetProperty("textoAceito").GetString());
        Assert.Equal("the token [REMOVIDO] stayed", traducao.GetProperty("traducao").GetString());
        // The raw lines are searched too, so the secret values may not survive in any other field
        // either.
        Assert.DoesNotContain(linhas, l => l.Contains("0123456789abcdef") || l.Contains("abcDEF123456789xyz"));
    }

    [Fact]
    public async Task SessaoMusicalCortaERecusaOQuePassaDosLimites()
    {
        // Events are limited to 2 s, and both window audio and continuous audio to 1 s of session
        // time.
        await using SessaoDiagnosticoMusica sessao = await SessaoDiagnosticoMusica.IniciarAsync(new ConfiguracaoDiagnosticoMusica
        {
            DiretorioBase = pastaBase,
            DuracaoMaxima = TimeSpan.FromSeconds(2),
            DuracaoMaximaAudio = TimeSpan.FromSeconds(1),
            DuracaoMaximaAudioContinuo = TimeSpan.FromSeconds(1),
        });
        byte[] umSegundo = new byte[32000];
        byte[] tresQuartos = new byte[24000];

        // This window starts at 0.5 s and carries 1 s of audio, so it runs past the 1 s audio
        // limit. It is still accepted, and its stored mix is cut, as checked at the end.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.Aceito, RegistrarJanela(sessao, 1, TimeSpan.FromSeconds(0.5), umSegundo));
        // A window starting exactly at 1 s is refused, so the limit excludes its own end point.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada, RegistrarJanela(sessao, 2, TimeSpan.FromSeconds(1), umSegundo));
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.Aceito, sessao.TentarRegistrarEvento("decisao-pausas", TimeSpan.FromSeconds(1.5)));
        // The same boundary rule holds for events: 1.5 s is inside 2 s, while 2 s itself is out.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada, sessao.TentarRegistrarEvento("decisao-pausas", TimeSpan.FromSeconds(2)));
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.Aceito, sessao.TentarRegistrarAudioContinuo(TimeSpan.Zero, tresQuartos, Formato));
        // This chunk starts at 0.75 s and would end at 1.5 s. It is accepted, but only the 0.25 s
        // up to the limit is kept, which is 8000 bytes.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.Aceito, sessao.TentarRegistrarAudioContinuo(TimeSpan.FromSeconds(0.75), tresQuartos, Formato));
        // This chunk starts beyond the 1 s limit, so it is refused and nothing of it is stored.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada, sessao.TentarRegistrarAudioContinuo(TimeSpan.FromSeconds(1.5), tresQuartos, Formato));
        ResultadoSessaoDiagnosticoMusica resultado = await sessao.FinalizarAsync();

        PacoteReplayDiagnosticoMusica pacote = await LeitorReplayDiagnosticoMusica.CarregarAsync(resultado.CaminhoManifesto);
        // Traced: 24000 bytes from the first chunk, then 32000 × 0.25 = 8000 bytes from the cut
        // second one.
        Assert.Equal([24000, 8000], pacote.BlocosAudioContinuo.Select(b => b.QuantidadeBytes));
        // Only one mix.wav exists anywhere under the session, because the refused window wrote
        // none.
        string janela = Assert.Single(Directory.GetFiles(sessao.DiretorioSessao, "mix.wav", SearchOption.AllDirectories));
        using var wav = new WaveFileReader(janela);
        // WaveFileReader.Length counts only data bytes. 16000 bytes is 0.5 s, the span from the
        // 0.5 s window start to the 1 s audio limit.
        Assert.Equal(16000, wav.Length);
    }

    [Fact]
    public async Task SessaoAoVivoRespeitaOsLimitesDeArmazenamento()
    {
        string antiga = Directory.CreateDirectory(Path.Combine(pastaBase, "ao-vivo-antiga")).FullName;
        // Back-dating the folder by a day makes it older than the new session, so with
        // MaximoSessoesConservadas = 1 starting the session must delete it.
        Directory.SetLastWriteTimeUtc(antiga, DateTime.UtcNow.AddDays(-1));
        SessaoDiagnosticoAoVivo sessao = await SessaoDiagnosticoAoVivo.IniciarAsync(new ConfiguracaoDiagnosticoAoVivo
        {
            DiretorioBase = pastaBase,
            TamanhoMaximoArquivoBytes = 1024,
            TamanhoMaximoEventoBytes = 512,
            MaximoArquivosPorSessao = 3,
            MaximoSessoesConservadas = 1,
        });
        // 600 characters exceed the 512-byte event limit, so this block is written as an
        // "evento-resumido" record instead of being dropped.
        sessao.TentarRegistrarBloco(new DiagnosticoBlocoAoVivo { SequenciaBloco = 1, TextoAceito = new string('x', 600) });
        // Nine 100-character blocks fill the 1024-byte files. Once the three-file allowance is
        // used up, the remaining blocks are discarded and counted.
        for (int bloco = 2; bloco <= 10; bloco++)
            sessao.TentarRegistrarBloco(new DiagnosticoBlocoAoVivo { SequenciaBloco = bloco, TextoAceito = new string('y', 100) });
        ResultadoSessaoDiagnosticoAoVivo resultado = await sessao.FinalizarAsync();

        Assert.False(Directory.Exists(antiga));
        // Files are numbered from 0001, and the last file allowed is named eventos-final rather
        // than eventos-0003.
        Assert.Equal(["eventos-0001.ndjson", "eventos-0002.ndjson", "eventos-final.ndjson"], resultado.ArquivosEventos.Select(Path.GetFileName));
        Assert.All(resultado.ArquivosEventos, arquivo => Assert.True(new FileInfo(arquivo).Length <= 1024));
        Assert.Contains("\"tipo\":\"evento-resumido\"", File.ReadAllText(resultado.ArquivosEventos[0]));
        Assert.Equal(1, resultado.EventosResumidos);
        Assert.True(resultado.EventosDescartadosLimite > 0);
        // Each of the ten blocks is either written (the summarised one included) or counted as
        // discarded; none goes missing uncounted.
        Assert.Equal(10, resultado.EventosGravados + resultado.EventosDescartadosLimite);
    }

    [Fact]
    public async Task FilaCheiaRecusaSemBloquearEContaOsDescartes()
    {
        SessaoDiagnosticoMusica musical = await SessaoDiagnosticoMusica.IniciarAsync(
            new ConfiguracaoDiagnosticoMusica { DiretorioBase = pastaBase, CapacidadeFila = 1 });
        int aceitosMusica = 0;
        // The loop registers until the first refusal. The 100,000 cap keeps the test finite if a
        // refusal never comes.
        while (aceitosMusica < 100_000 && musical.TentarRegistrarEvento("decisao-pausas") == ResultadoEnfileiramentoDiagnostico.Aceito)
            aceitosMusica++;
        ResultadoSessaoDiagnosticoMusica resultadoMusica = await musical.FinalizarAsync();

        SessaoDiagnosticoAoVivo aoVivo = await SessaoDiagnosticoAoVivo.IniciarAsync(
            new ConfiguracaoDiagnosticoAoVivo { DiretorioBase = pastaBase, CapacidadeFila = 1 });
        int aceitosAoVivo = 0;
        while (aceitosAoVivo < 100_000 && aoVivo.TentarRegistrarFila(new DiagnosticoFilaAoVivo()) == ResultadoRegistroDiagnosticoAoVivo.Aceito)
            aceitosAoVivo++;
        ResultadoSessaoDiagnosticoAoVivo resultadoAoVivo = await aoVivo.FinalizarAsync();

        // Exactly the one refusal that ended each loop is counted, and every accepted record
        // reaches disk, so finishing drains the queue.
        Assert.Equal(1, resultadoMusica.RegistrosDescartadosFilaCheia);
        Assert.Equal(aceitosMusica, resultadoMusica.EventosGravados);
        Assert.Equal(1, resultadoAoVivo.EventosDescartadosFila);
        Assert.Equal(aceitosAoVivo, resultadoAoVivo.EventosGravados);
    }

    [Fact]
    public async Task SessaoFinalizadaRecusaNovosRegistros()
    {
        SessaoDiagnosticoMusica musical = await SessaoDiagnosticoMusica.IniciarAsync(new ConfiguracaoDiagnosticoMusica
        {
            DiretorioBase = pastaBase,
            DuracaoMaximaAudioContinuo = TimeSpan.FromSeconds(1),
        });
        SessaoDiagnosticoAoVivo aoVivo = await SessaoDiagnosticoAoVivo.IniciarAsync(
            new ConfiguracaoDiagnosticoAoVivo { DiretorioBase = pastaBase });
        // Both sessions are finished before any registration is tried.
        await musical.FinalizarAsync();
        await aoVivo.FinalizarAsync();
        byte[] audio = new byte[3200];

        // After finishing, every kind of registration reports SessaoFinalizada, even with a
        // timestamp that is inside the limits.
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.SessaoFinalizada, musical.TentarRegistrarEvento("decisao-pausas", TimeSpan.Zero));
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.SessaoFinalizada, RegistrarJanela(musical, 1, TimeSpan.Zero, audio));
        Assert.Equal(ResultadoEnfileiramentoDiagnostico.SessaoFinalizada, musical.TentarRegistrarAudioContinuo(TimeSpan.Zero, audio, Formato));
        Assert.Equal(ResultadoRegistroDiagnosticoAoVivo.SessaoFinalizada, aoVivo.TentarRegistrarBloco(new DiagnosticoBlocoAoVivo { SequenciaBloco = 1 }));
        Assert.False(musical.EstaAtiva || aoVivo.EstaAtiva);
        // The musical event log ends with a "sessao_finalizada" record.
        Assert.Equal("sessao_finalizada", JsonDocument.Parse(File.ReadLines(Path.Combine(musical.DiretorioSessao, "eventos.ndjson")).Last())
            .RootElement.GetProperty("tipo").GetString());
        // Finishing the live session removes its lock file.
        Assert.False(File.Exists(Path.Combine(aoVivo.DiretorioSessao, ".sessao-ativa.lock")));
    }

    /// <summary>
    /// Three tamperings: the lyrics content is changed, the manifest's event path is pointed one
    /// folder up, and the "documentos" key is renamed. Each one must make loading fail with
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("letras.json", "\"conteudoCanonico\": \"", "\"conteudoCanonico\": \"alterado ")]
    [InlineData("manifesto.json", "\"eventos\": \"eventos.ndjson\"", "\"eventos\": \"../eventos.ndjson\"")]
    [InlineData("manifesto.json", "\"documentos\"", "\"outros\"")]
    public async Task ReplayRecusaPacoteAlterado(string arquivo, string original, string alterado)
    {
        ResultadoSessaoDiagnosticoMusica resultado = await GravarSessaoMusicalAsync(
            SnapshotLetrasDiagnosticoMusica.Criar([new MusicaItem { Titulo = "Hino", Slides = ["Santo"] }]));
        string caminho = Path.Combine(resultado.DiretorioSessao, arquivo);
        // A plain text replacement of every occurrence; if the original text were absent, the file
        // would stay intact and the expected exception would not come.
        File.WriteAllText(caminho, File.ReadAllText(caminho).Replace(original, alterado));

        await Assert.ThrowsAsync<InvalidDataException>(() => LeitorReplayDiagnosticoMusica.CarregarAsync(resultado.DiretorioSessao));
    }

    /// <summary>Grava como a janela principal: áudio contínuo, uma janela do mix e dois reconhecimentos.</summary>
    private async Task<ResultadoSessaoDiagnosticoMusica> GravarSessaoMusicalAsync(SnapshotLetrasDiagnosticoMusica letras)
    {
        // await using disposes the session after FinalizarAsync has returned its result.
        await using SessaoDiagnosticoMusica sessao = await SessaoDiagnosticoMusica.IniciarAsync(new ConfiguracaoDiagnosticoMusica
        {
            DiretorioBase = pastaBase,
            SnapshotLetras = letras,
            DuracaoMaximaAudioContinuo = TimeSpan.FromSeconds(30),
        });
        byte[] audio = new byte[3200];
        // The offset-and-count overload writes the whole 3200-byte buffer, which is 0.1 s.
        sessao.TentarRegistrarAudioContinuo(TimeSpan.Zero, audio, 0, audio.Length, Formato);
        RegistrarJanela(sessao, 1, TimeSpan.Zero, audio);
        RegistrarReconhecimento(sessao, "Santo, santo, santo", 0);
        RegistrarReconhecimento(sessao, "Deus onipotente", 1);
        return await sessao.FinalizarAsync();
    }

    /// <summary>
    /// Passes the same bytes and format for both audio arguments, and tags the window's flow in the
    /// metadata dictionary.
    /// </summary>
    private static ResultadoEnfileiramentoDiagnostico RegistrarJanela(
        SessaoDiagnosticoMusica sessao, long sequencia, TimeSpan inicio, byte[] audio) =>
        sessao.TentarRegistrarJanela(sequencia, inicio, audio, Formato, audio, Formato, false, "mix-original",
            null, null, null, 0, new Dictionary<string, string> { ["fluxo"] = "pausas-mix-final" });

    /// <summary>
    /// Timestamps each recognition with the session's TempoDecorrido at the moment of the call. The
    /// text is normalised with MusicaMatcher.Normalizar, the normaliser tested in the music tests.
    /// </summary>
    private static void RegistrarReconhecimento(SessaoDiagnosticoMusica sessao, string texto, int indiceSlide) =>
        sessao.TentarRegistrarReconhecimento("whisper", "mix-original", texto, TimeSpan.FromMilliseconds(120),
            sessao.TempoDecorrido, null, MusicaMatcher.Normalizar(texto), 0, indiceSlide, 0.8, 0.2, 0.8, 0.85, 0.05, 0.5);
}
