/*
 * Drives the lyric-following pieces with a six-line song. MusicaMatcher finds a slide for
 * recognised text, and RastreadorTemporalMusica decides whether the position may move. For each
 * rolling window, the estabilizador's text feeds AlinhadorIncrementalLetraMusica, whose current
 * line feeds AntecipadorPaginaLetraMusica. The tests cover confirmation, recovery of a distant
 * jump, repeated or voiceless observations, text normalisation and out-of-order observations.
 */
namespace RalveLix.Tests.Musica;

public class AcompanhamentoLetraMusicaTests
{
    /// <summary>
    /// Acceptance threshold shared by the tracker, the aligner and the slide update in the first
    /// test.
    /// </summary>
    private const double Limiar = 0.80;

    private static readonly string[] Letra =
    [
        "Caminharei pelas montanhas distantes",
        "Cantarei ao romper da madrugada",
        "Levantarei bandeiras sobre as cidades",
        "Esperarei ventos soprando mansamente",
        "Plantarei sementes junto aos riachos",
        "Colherei frutos maduros no verão",
    ];

    private static List<MusicaItem> Culto() => [new MusicaItem { Titulo = "Estrada", Slides = [.. Letra] }];

    private static RastreadorTemporalMusica CriarRastreador() =>
        new(new OpcoesRastreadorTemporalMusica { LimiarAceitacao = Limiar });

    [Fact]
    public void MatcherERastreadorTemporalAcompanhamCadaFraseReconhecida()
    {
        var musicas = Culto();
        var rastreador = CriarRastreador();
        int slide = 0;
        long id = 0;
        var estados = new List<EstadoRastreamentoMusica>();

        foreach (string frase in Letra.Skip(1).Select(linha => linha.ToUpperInvariant().Replace("Ã", "A") + "!"))
        {
            ResultadoMusica resultado = MusicaMatcher.EncontrarLocal(frase, musicas, 0, slide);
            // The observation id increases each time, so no observation counts as a repeat.
            var decisao = rastreador.Observar(resultado, 0, slide, true, ++id, false, true);
            estados.Add(decisao.Estado);
            // The slide moves only when the tracker allows it and the lexical score reaches 0.80,
            // and the next search starts from the new slide.
            if (decisao.DeveAtualizarPosicao && resultado.ScoreLexical >= Limiar)
                slide = resultado.IndiceSlide;
        }

        Assert.All(estados, estado => Assert.Equal(EstadoRastreamentoMusica.Confirmado, estado));
        Assert.Equal(Letra.Length - 1, slide);
    }

    [Fact]
    public void EstabilizadorAlinhadorEAntecipadorAvancamLinhasEPaginas()
    {
        var alinhador = new AlinhadorIncrementalLetraMusica(
            Letra, 0, new OpcoesAlinhadorIncrementalMusica { LimiarAceitacao = Limiar }, new int[Letra.Length], 2);
        var estabilizador = new EstabilizadorLexicalHipotesesMusica(
            new OpcoesEstabilizadorLexicalHipotesesMusica { QuantidadeMinimaHipotesesParaEmitir = 2 });
        var antecipador = new AntecipadorPaginaLetraMusica(Letra.Length, 0, 2, 0, null);
        var paginas = new List<int>();
        long sequencia = 0;

        // Each line is heard in three overlapping rolling windows, 1.25 s apart, as the windower cuts them.
        foreach (string linha in Letra)
        {
            for (int janela = 0; janela < 3; janela++)
            {
                sequencia++;
                // Window n ends at 6 + 1.25·n s and starts 6 s earlier: n = 1 covers 1.25–7.25 s,
                // n = 2 covers 2.5–8.5 s.
                TimeSpan fim = TimeSpan.FromSeconds(6 + 1.25 * sequencia);
                var estabilizacao = estabilizador.Adicionar(new HipoteseRollingLexicalMusica(
                    sequencia, DateTimeOffset.UtcNow, fim - TimeSpan.FromSeconds(6), fim, linha, "pt"));
                var alinhamento = alinhador.Observar(new ObservacaoAsrIncrementalMusica(
                    sequencia, fim, estabilizacao.TextoEstabilizado, !string.IsNullOrWhiteSpace(estabilizacao.TextoEstabilizado)));
                // Only these three states count as confirmed evidence; any other state is sent as
                // Nenhuma with line -1.
                bool confirmado = alinhamento.Estado is EstadoAlinhamentoIncrementalMusica.Reafirmada
                    or EstadoAlinhamentoIncrementalMusica.Avancou or EstadoAlinhamentoIncrementalMusica.Recuperou;
                var pagina = antecipador.Observar(new ObservacaoAntecipacaoPaginaMusica(
                    sequencia,
                    fim,
                    alinhamento.IndiceLinhaAtual,
                    confirmado ? TipoEvidenciaAntecipacaoPaginaMusica.Confirmada : TipoEvidenciaAntecipacaoPaginaMusica.Nenhuma,
                    confirmado ? alinhamento.IndiceLinhaAtual : -1));
                if (pagina.DeveAtualizarPagina)
                    paginas.Add(pagina.InicioPagina);
            }
        }

        Assert.Equal(Letra.Length - 1, alinhador.IndiceLinhaAtual);
        Assert.Equal([2, 4], paginas);
    }

    [Fact]
    public void SaltoDistanteSoSeConfirmaNaRecuperacaoComTresObservacoes()
    {
        var musicas = Culto();
        var rastreador = CriarRastreador();

        ResultadoMusica recuperado = MusicaMatcher.EncontrarRecuperacao(Letra[4], musicas, 0, 0);
        // A fresh tracker that is not allowed to recover rejects the jump from slide 0 to slide 4.
        var semRecuperacao = CriarRastreador().Observar(recuperado, 0, 0, true, 1, permitirRecuperacao: false, segmentoVocalCompleto: true);
        // The same tracker with recovery allowed, ids 1 to 3: pending, pending, then confirmed on
        // the third observation.
        var estados = Enumerable.Range(1, 3)
            .Select(id => rastreador.Observar(recuperado, 0, 0, true, id, permitirRecuperacao: true, segmentoVocalCompleto: true))
            .Select(decisao => decisao.Estado)
            .ToArray();

        Assert.Equal(4, recuperado.IndiceSlide);
        Assert.Equal(EstadoRastreamentoMusica.Rejeitado, semRecuperacao.Estado);
        Assert.Equal(
            [EstadoRastreamentoMusica.Pendente, EstadoRastreamentoMusica.Pendente, EstadoRastreamentoMusica.Confirmado],
            estados);
    }

    [Fact]
    public void IntervaloRepetidoOuSemVozNaoMoveAPosicao()
    {
        var musicas = Culto();
        var rastreador = CriarRastreador();
        ResultadoMusica resultado = MusicaMatcher.EncontrarLocal(Letra[1], musicas, 0, 0);

        // haVoz false gives SemVoz whatever the match; this observation uses id 1.
        var semVoz = rastreador.Observar(resultado, 0, 0, haVoz: false, idObservacao: 1);
        var primeira = rastreador.Observar(resultado, 0, 0, true, 2);
        // Repeating id 2 is rejected and does not move the position.
        var repetida = rastreador.Observar(resultado, 0, 0, true, 2);

        Assert.Equal(EstadoRastreamentoMusica.SemVoz, semVoz.Estado);
        Assert.Equal(EstadoRastreamentoMusica.Pendente, primeira.Estado);
        Assert.Equal(EstadoRastreamentoMusica.Rejeitado, repetida.Estado);
        Assert.False(repetida.DeveAtualizarPosicao);
    }

    [Theory]
    [InlineData("Canção, SENHOR!", "cancao senhor")]
    public void NormalizacaoIgnoraAcentosCaixaEPontuacao(string texto, string esperado)
    {
        // "Canção, SENHOR!" loses accents, case, the comma and the exclamation mark, keeping one
        // space.
        Assert.Equal(esperado, MusicaMatcher.Normalizar(texto));
    }

    [Theory]
    [InlineData(5, 11.0, 1)] // same id again
    [InlineData(6, 9.0, 1)] // audio time going back
    [InlineData(6, 11.0, 0)] // confirmed line going back
    public void AntecipadorIgnoraObservacaoForaDeOrdem(long id, double segundos, int linhaConfirmada)
    {
        var antecipador = new AntecipadorPaginaLetraMusica(Letra.Length, 0, 2, 0, null);
        var armada = antecipador.Observar(new ObservacaoAntecipacaoPaginaMusica(
            5, TimeSpan.FromSeconds(10), 1, TipoEvidenciaAntecipacaoPaginaMusica.Confirmada, 1));

        var resultado = antecipador.Observar(new ObservacaoAntecipacaoPaginaMusica(
            id, TimeSpan.FromSeconds(segundos), linhaConfirmada, TipoEvidenciaAntecipacaoPaginaMusica.Confirmada, linhaConfirmada));

        Assert.Equal(EstadoAntecipacaoPaginaMusica.Armada, armada.Estado);
        Assert.Equal(EstadoAntecipacaoPaginaMusica.Pendente, armada.Estado); // what the countdown reads
        Assert.Equal(EstadoAntecipacaoPaginaMusica.Ignorada, resultado.Estado);
        // The page start stays at 0 after the ignored observation.
        Assert.Equal(0, resultado.InicioPagina);
    }
}
