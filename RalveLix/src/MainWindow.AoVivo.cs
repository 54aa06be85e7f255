using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using Whisper.net;

namespace RalveLix;

public partial class MainWindow : Window
{
    private const int CapacidadeFilaSaidaAoVivo = 4;
    private const int LimiteHistoricoTextoAoVivo = 200;

    private DescritorModoTraducaoAoVivo modoTraducaoAoVivoSessao =
        CatalogoModosTraducaoAoVivo.Obter(CatalogoModosTraducaoAoVivo.Padrao);
    private readonly SemaphoreSlim travaEnvioHolyricsAoVivo = new(1, 1);
    private long marcaLegendaHolyrics;
    private int descontinuidadesProcessadasAoVivo;

    // ==========================================
    // AO VIVO · BLOCOS DE ÁUDIO
    // ==========================================

    /// <summary>
    /// Takes one block from bufferAudioAoVivo (all that is left when final) and hands it on: to the
    /// music path in music mode; otherwise VAD, Whisper, overlap dedup and the live output queue.
    /// </summary>
    private async Task ProcessarBufferAoVivo(bool final, CancellationToken token)
    {
        WaveFormat? formato = formatoCapturaAtual;
        if (formato is null)
            return;

        byte[] audio;
        bool descontinuo;
        lock (bufferLock)
        {
            double segundos = !modoMusicaAtivo
                ? SegundosPorBlocoFala
                : UsarModoPausasMusica ? SegundosPorBlocoPausas : SegundosPorBlocoMusica;
            long tamanho = final
                ? bufferAudioAoVivo.Length
                : Math.Min(bufferAudioAoVivo.Length, (long)(formato.AverageBytesPerSecond * segundos));
            tamanho -= tamanho % formato.BlockAlign;
            if (tamanho <= 0)
                return;

            byte[] conteudo = bufferAudioAoVivo.ToArray();
            audio = conteudo[..(int)tamanho];
            bufferAudioAoVivo.SetLength(0);
            bufferAudioAoVivo.Position = 0;
            bufferAudioAoVivo.Write(conteudo, (int)tamanho, conteudo.Length - (int)tamanho);

            // LimitarBufferAudioAoVivo counts every cut of old audio; a new count means this block
            // does not follow the previous one.
            descontinuo = descontinuidadesBufferAudioAoVivo != descontinuidadesProcessadasAoVivo;
            descontinuidadesProcessadasAoVivo = descontinuidadesBufferAudioAoVivo;
        }

        if (modoMusicaAtivo)
        {
            await ProcessarBlocoMusicaAsync(audio, formato, final, descontinuo, token);
            return;
        }

        if (whisperProcessorTempoReal is not { } whisper)
            return;

        long sequenciaBloco = ++numeroBloco;
        if (descontinuo)
        {
            // Neither the audio overlap nor the previous text joins a block after a cut, and a new
            // continuity makes the output restart its rolling caption.
            sobreposicaoAudio = Array.Empty<byte>();
            ultimoTextoAoVivo = "";
            Interlocked.Increment(ref continuidadeSaidaAoVivo);
        }

        long inicio = Stopwatch.GetTimestamp();
        try
        {
            using var wav = new MemoryStream(
                ConverterBufferCapturadoParaWhisper(AdicionarSobreposicao(audio, formato), formato));

            if (vadProcessorTempoReal is { } vad)
            {
                IReadOnlyList<VadSegmentData> falas;
                try
                {
                    falas = await vad.DetectSpeechAsync(wav, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    RegistrarErroDiagnosticoAoVivo("detector-voz", ex);
                    var falha = new FalhaDetectorVoz { ex = ex, janela = this };
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        falha.ExibirFalha();
                        BtnPararCaptura_Click(this, new RoutedEventArgs());
                    });
                    return;
                }

                // A block without speech is not sent to Whisper, which tends to invent text on
                // silence; it also leaves no text for the next block's overlap.
                if (falas.Count == 0)
                {
                    ultimoTextoAoVivo = "";
                    RegistrarBlocoDiagnosticoAoVivo(sequenciaBloco, "", "", "", inicio);
                    return;
                }

                wav.Position = 0;
            }

            var texto = new StringBuilder();
            string idiomaReportado = "";
            await foreach (SegmentData segmento in whisper.ProcessAsync(wav, token))
            {
                texto.Append(segmento.Text);
                if (idiomaReportado.Length == 0)
                    idiomaReportado = segmento.Language ?? "";
            }

            string textoWhisper = texto.ToString().Trim();
            string textoNovo = RemoverSobreposicaoTexto(ultimoTextoAoVivo, textoWhisper);
            ultimoTextoAoVivo = textoWhisper;
            RegistrarBlocoDiagnosticoAoVivo(sequenciaBloco, idiomaReportado, textoWhisper, textoNovo, inicio);

            if (textoNovo.Length == 0 || filaSaidaAoVivo is not { } fila)
                return;

            Interlocked.Increment(ref pendentesFilaSaidaAoVivo);
            var item = new ItemSaidaAoVivo(
                Interlocked.Increment(ref sequenciaSaidaAoVivo),
                sequenciaBloco,
                Interlocked.Read(ref epocaConteudoAoVivo),
                Interlocked.Read(ref continuidadeSaidaAoVivo),
                textoNovo);
            if (!fila.Writer.TryWrite(item))
                Interlocked.Decrement(ref pendentesFilaSaidaAoVivo);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarErroDiagnosticoAoVivo("transcricao", ex);
            throw;
        }
    }

    /// <summary>
    /// Processes what is left in the buffer after capture stopped, as one final block.
    /// </summary>
    private Task ProcessarAudio() => ProcessarBufferAoVivo(true, CancellationToken.None);

    private string ObterIdiomaWhisperAoVivo() =>
        CatalogoModosTraducaoAoVivo.ObterPorIndice(cmbTraducaoAoVivo.SelectedIndex).IdiomaOrigem;

    // ==========================================
    // AO VIVO · SAÍDA (TRADUÇÃO, TELA, HOLYRICS)
    // ==========================================

    /// <summary>
    /// Starts the live output of a session: the diagnostic session when chosen, the translator of
    /// the chosen provider, the rolling caption, the queue and its consumer ProcessarSaidaAoVivoAsync.
    /// Each part is stored as soon as it exists, so EncerrarSaidaAoVivoAsync releases it on failure.
    /// </summary>
    private async Task PrepararSaidaAoVivoAsync(CancellationToken token)
    {
        DescritorModoTraducaoAoVivo modo = CatalogoModosTraducaoAoVivo.ObterPorIndice(cmbTraducaoAoVivo.SelectedIndex);
        DescritorProvedorTraducaoAoVivo provedor =
            CatalogoProvedoresTraducaoAoVivo.ObterPorIndice(cmbProvedorTraducaoAoVivo.SelectedIndex);
        // cmbLinhasAoVivo lists 1 to 6 lines in order.
        int linhas = Math.Clamp(
            cmbLinhasAoVivo.SelectedIndex + 1,
            FormatadorLegendaRolanteAoVivo.MinimoLinhas,
            FormatadorLegendaRolanteAoVivo.MaximoLinhas);
        modoTraducaoAoVivoSessao = modo;
        provedorTraducaoAoVivoSessao = provedor;

        if (chkDiagnosticoAoVivo.IsChecked == true)
        {
            sessaoDiagnosticoAoVivo = await SessaoDiagnosticoAoVivo.IniciarAsync(
                new ConfiguracaoDiagnosticoAoVivo(),
                new ContextoDiagnosticoAoVivo
                {
                    IdiomaFonte = modo.IdiomaOrigem,
                    IdiomaDestino = modo.IdiomaDestino,
                    ModeloWhisper = tipoModeloWhisperSelecionado.ToString(),
                    IdiomaWhisperForcado = true,
                    ProvedorTraducao = modo.UsaTradutorExterno ? provedor.ChaveConfiguracao : null,
                    DispositivoAudio = (cmbDispositivos.SelectedItem as MMDevice)?.FriendlyName,
                    LinhasPorTela = linhas,
                    TraducaoAtiva = modo.UsaTradutorExterno,
                    EnvioHolyricsAtivo = holyricsAtivo
                },
                token);
        }

        if (modo.UsaTradutorExterno)
        {
            AtualizarStatusTraducaoAoVivo($"Preparando {provedor.NomeExibicao}...", false);
            if (provedor.Provedor == ProvedorTraducaoAoVivo.M2M100Local)
            {
                txtStatus.Text = "Verificando modelo de tradução local...";
                await gerenciadorModeloM2M100.GarantirDisponivelAsync(token);
                txtStatus.Text = "Iniciando tradutor local...";
                tradutorTextoAoVivo = await TradutorLocalSidecar.IniciarAsync(
                    gerenciadorModeloM2M100.CriarConfiguracaoSidecar(TradutorLocalSidecar.CaminhoWorkerPadrao),
                    token);
            }
            else
            {
                tradutorTextoAoVivo = new TradutorAzure(
                    txtTradutorAzureEndpoint.Text,
                    txtTradutorAzureChave.Password,
                    txtTradutorAzureRegiao.Text);
            }
        }

        long geracao = Interlocked.Increment(ref geracaoSaidaAoVivo);
        Interlocked.Exchange(ref sequenciaSaidaAoVivo, 0);
        Interlocked.Exchange(ref pendentesFilaSaidaAoVivo, 0);
        Interlocked.Exchange(ref descartadosFilaSaidaAoVivo, 0);
        controleEnvioHolyricsAoVivo.Invalidar(true);

        // When the consumer falls behind, the oldest text is dropped; the sequence jump tells the
        // consumer to resume from the newest.
        Channel<ItemSaidaAoVivo> fila = Channel.CreateBounded<ItemSaidaAoVivo>(
            new BoundedChannelOptions(CapacidadeFilaSaidaAoVivo)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true
            },
            DescartarItemSaidaAoVivo);
        var cancelamento = new CancellationTokenSource();
        var formatador = new FormatadorLegendaRolanteAoVivo(linhas);
        ITradutorTextoAoVivo? tradutor = tradutorTextoAoVivo;
        formatadorLegendaAoVivo = formatador;
        filaSaidaAoVivo = fila;
        cancelamentoSaidaAoVivo = cancelamento;
        tarefaSaidaAoVivo = Task.Run(() => ProcessarSaidaAoVivoAsync(
            fila.Reader, geracao, modo, tradutor, formatador, cancelamento.Token));

        AtualizarStatusTraducaoAoVivo(
            modo.UsaTradutorExterno
                ? $"Tradução pronta · {provedor.NomeExibicao}"
                : $"Sem tradução · {modo.NomeExibicao}",
            false);
    }

    /// <summary>
    /// Ends the live output. With aguardarPendencias the queue is drained and the last caption
    /// send finishes; without it everything pending is dropped. Then the translator is disposed and
    /// the diagnostic session is finished. A second call finds nothing left to end.
    /// </summary>
    private async Task EncerrarSaidaAoVivoAsync(bool aguardarPendencias)
    {
        Channel<ItemSaidaAoVivo>? fila = filaSaidaAoVivo;
        Task? tarefa = tarefaSaidaAoVivo;
        CancellationTokenSource? cancelamento = cancelamentoSaidaAoVivo;
        ITradutorTextoAoVivo? tradutor = tradutorTextoAoVivo;
        filaSaidaAoVivo = null;
        tarefaSaidaAoVivo = null;
        cancelamentoSaidaAoVivo = null;
        tradutorTextoAoVivo = null;
        formatadorLegendaAoVivo = null;

        if (!aguardarPendencias)
        {
            // A new generation makes the consumer, pending screen updates and caption sends drop
            // what they hold.
            Interlocked.Increment(ref geracaoSaidaAoVivo);
            controleEnvioHolyricsAoVivo.Invalidar(true);
            cancelamento?.Cancel();
        }

        fila?.Writer.TryComplete();
        if (tarefa is not null)
        {
            try
            {
                await tarefa;
            }
            catch (Exception ex)
            {
                if (ex is not OperationCanceledException)
                    RegistrarErroDiagnosticoAoVivo("saida", ex);
            }
        }

        if (aguardarPendencias)
        {
            await travaEnvioHolyricsAoVivo.WaitAsync();
            travaEnvioHolyricsAoVivo.Release();
        }

        cancelamento?.Dispose();
        if (tradutor is not null)
        {
            try
            {
                await tradutor.DisposeAsync();
            }
            catch (Exception ex)
            {
                RegistrarErroDiagnosticoAoVivo("encerrar-tradutor", ex);
            }
        }

        SessaoDiagnosticoAoVivo? sessao = sessaoDiagnosticoAoVivo;
        sessaoDiagnosticoAoVivo = null;
        if (sessao is null)
            return;

        try
        {
            ResultadoSessaoDiagnosticoAoVivo resultado = await sessao.FinalizarAsync();
            AtualizarStatusTraducaoAoVivo(
                resultado.Sucesso
                    ? "Diagnóstico Ao Vivo salvo em " + resultado.DiretorioSessao
                    : "Falha ao salvar o diagnóstico Ao Vivo: " + resultado.ErroSanitizado,
                !resultado.Sucesso);
        }
        catch (Exception ex)
        {
            AtualizarStatusTraducaoAoVivo("Falha ao salvar o diagnóstico Ao Vivo: " + ex.Message, true);
        }
    }

    private void DescartarItemSaidaAoVivo(ItemSaidaAoVivo item)
    {
        Interlocked.Decrement(ref pendentesFilaSaidaAoVivo);
        RegistrarFilaDiagnosticoAoVivo(
            item.SequenciaBloco,
            "descartado-fila-cheia",
            Interlocked.Increment(ref descartadosFilaSaidaAoVivo));
    }

    /// <summary>
    /// Shows one output text on the UI thread (ItemSaidaAoVivoPendente.Exibir).
    /// </summary>
    private void ExibirSaidaTraducaoAoVivo(
        ItemSaidaAoVivo item,
        string textoSaida,
        long geracao,
        DescritorModoTraducaoAoVivo modo)
    {
        new ItemSaidaAoVivoPendente
        {
            item = item,
            textoSaida = textoSaida,
            contexto = new SaidaAoVivoContexto { geracao = geracao, janela = this, modo = modo }
        }.Exibir();
    }

    /// <summary>
    /// Appends a text to the live transcript, which keeps the last LimiteHistoricoTextoAoVivo
    /// texts.
    /// </summary>
    private void AdicionarTextoTranscricaoAoVivo(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return;

        historicoTextoAoVivo.Add(texto.Trim());
        if (historicoTextoAoVivo.Count > LimiteHistoricoTextoAoVivo)
            historicoTextoAoVivo.RemoveAt(0);

        txtTranscricao.Text = string.Join(" ", historicoTextoAoVivo);
        txtTranscricao.ScrollToEnd();
    }

    private void AtualizarStatusTraducaoAoVivo(string mensagem, bool aviso)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(() => AtualizarStatusTraducaoAoVivo(mensagem, aviso));
            return;
        }

        txtStatusTraducaoAoVivo.Text = mensagem;
        DefinirRecursoDinamico(
            txtStatusTraducaoAoVivo,
            TextBlock.ForegroundProperty,
            aviso ? "WarningBrush" : "TextSecondaryBrush");
    }

    /// <summary>
    /// A failed translation shows the source text in the transcript (never on Holyrics) and the
    /// reason in the translation status, unless the item went stale meanwhile.
    /// </summary>
    private async Task MostrarFalhaTraducaoAoVivoAsync(
        string textoFonte,
        string mensagem,
        long geracao,
        long epocaConteudo)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            if (geracao != Interlocked.Read(ref geracaoSaidaAoVivo) ||
                epocaConteudo != Interlocked.Read(ref epocaConteudoAoVivo))
            {
                return;
            }

            AdicionarTextoTranscricaoAoVivo(textoFonte);
            AtualizarStatusTraducaoAoVivo("✗ Tradução falhou; exibindo o texto original: " + mensagem, true);
        });
    }

    /// <summary>
    /// A fixed text per kind of failure, so no key, address or service detail reaches the screen.
    /// </summary>
    private static string ObterMensagemSeguraTraducao(Exception ex) => ex switch
    {
        TimeoutException or TaskCanceledException => "o tradutor não respondeu a tempo",
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            "chave ou região do Microsoft Translator recusada",
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } =>
            "limite de uso do Microsoft Translator atingido",
        HttpRequestException { StatusCode: { } status } => $"falha HTTP {(int)status} na tradução",
        HttpRequestException => "sem conexão com o Microsoft Translator",
        InvalidOperationException => "o tradutor local falhou ou foi encerrado",
        _ => "falha na tradução"
    };

    // ==========================================
    // AO VIVO · HOLYRICS
    // ==========================================

    /// <summary>
    /// Reserves the caption in controleEnvioHolyricsAoVivo and sends it in the background, one send
    /// at a time. Called under lockEstadoProcessamentoSaidaAoVivo, so it never waits.
    /// </summary>
    private void AgendarEnvioHolyricsAoVivo(string legenda, long geracao, long sequenciaBloco)
    {
        ReservaEnvioHolyricsAoVivo reserva = controleEnvioHolyricsAoVivo.TentarReservar(legenda);
        if (!reserva.Aceita)
        {
            sessaoDiagnosticoAoVivo?.TentarRegistrarHolyrics(new DiagnosticoHolyricsAoVivo
            {
                SequenciaBloco = sequenciaBloco,
                Mensagem = reserva.MotivoSupressao ?? ""
            });
            return;
        }

        _ = EnviarLegendaHolyricsAoVivoAsync(
            legenda,
            reserva.Versao,
            Volatile.Read(ref versaoLegendaHolyrics),
            geracao,
            sequenciaBloco);
    }

    /// <summary>
    /// A send whose reservation, caption version or output generation is no longer current when
    /// its turn comes is dropped unsent. Every path calls Concluir once for its version.
    /// </summary>
    private async Task EnviarLegendaHolyricsAoVivoAsync(
        string legenda,
        long versao,
        int versaoLegenda,
        long geracao,
        long sequenciaBloco)
    {
        await travaEnvioHolyricsAoVivo.WaitAsync();
        long inicio = Stopwatch.GetTimestamp();
        bool tentado = false;
        bool enviou = false;
        string mensagem = "legenda substituída por outra mais recente";
        try
        {
            if (!controleEnvioHolyricsAoVivo.EhVersaoAtual(versao) ||
                versaoLegenda != Volatile.Read(ref versaoLegendaHolyrics) ||
                geracao != Interlocked.Read(ref geracaoSaidaAoVivo))
            {
                return;
            }

            tentado = true;
            enviou = await EnviarLegendaHolyricsAsync(legenda, false);
            mensagem = enviou ? "✓ Legenda enviada ao Holyrics" : "✗ O Holyrics não confirmou a legenda";
        }
        catch (Exception ex)
        {
            mensagem = "✗ " + ObterMensagemSeguraHolyrics(ex);
        }
        finally
        {
            controleEnvioHolyricsAoVivo.Concluir(versao, legenda, enviou);
            travaEnvioHolyricsAoVivo.Release();
            sessaoDiagnosticoAoVivo?.TentarRegistrarHolyrics(new DiagnosticoHolyricsAoVivo
            {
                SequenciaBloco = sequenciaBloco,
                Tentado = tentado,
                Sucesso = enviou,
                LatenciaMs = tentado ? Stopwatch.GetElapsedTime(inicio).TotalMilliseconds : null,
                Mensagem = mensagem
            });
            if (tentado)
                _ = Dispatcher.InvokeAsync(() => txtStatusHolyrics.Text = mensagem);
        }
    }

    /// <summary>
    /// Shows a caption on Holyrics with the session's address, port, token and display mode. A
    /// caption not kept visible is hidden after TempoOcultarLegendaMs unless another one followed.
    /// </summary>
    private async Task<bool> EnviarLegendaHolyricsAsync(string texto, bool manterVisivel)
    {
        long marca = Interlocked.Increment(ref marcaLegendaHolyrics);
        (string acao, object dados) = CriarPedidoLegendaHolyrics(texto, holyricsUsarQuickPresentation);
        bool enviou = await ChamarAcaoHolyricsAsync(holyricsIp, holyricsPorta, holyricsToken, acao, dados);
        if (enviou && !manterVisivel)
            _ = OcultarLegendaHolyricsAposPausaAsync(marca);

        return enviou;
    }

    private async Task OcultarLegendaHolyricsAposPausaAsync(long marca)
    {
        await Task.Delay(TempoOcultarLegendaMs);
        // Checked and hidden under the live sends' lock, so no newer caption lands in between.
        await travaEnvioHolyricsAoVivo.WaitAsync();
        try
        {
            if (marca != Interlocked.Read(ref marcaLegendaHolyrics))
                return;

            await OcultarLegendaHolyricsAsync();
        }
        catch (Exception ex)
        {
            RegistrarErroDiagnosticoAoVivo("holyrics-ocultar", ex);
        }
        finally
        {
            travaEnvioHolyricsAoVivo.Release();
        }
    }

    /// <summary>
    /// Hides the caption in the session's display mode. Nothing is sent when Holyrics is off.
    /// </summary>
    private async Task OcultarLegendaHolyricsAsync()
    {
        Interlocked.Increment(ref marcaLegendaHolyrics);
        if (!holyricsAtivo)
            return;

        (string acao, object dados) = CriarPedidoOcultarHolyrics(holyricsUsarQuickPresentation);
        await ChamarAcaoHolyricsAsync(holyricsIp, holyricsPorta, holyricsToken, acao, dados);
    }

    /// <summary>
    /// The actions whose permissions TestarPermissoesHolyricsAsync checks: a Quick Presentation in
    /// the app's theme, or the alert.
    /// </summary>
    private static (string Acao, object Dados) CriarPedidoLegendaHolyrics(string texto, bool usarQuickPresentation) =>
        usarQuickPresentation
            ? ("ShowQuickPresentation", new { text = texto, theme = new { name = TemaQuickPresentation } })
            : ("SetAlert", new { text = texto, show = true });

    private static (string Acao, object Dados) CriarPedidoOcultarHolyrics(bool usarQuickPresentation) =>
        usarQuickPresentation
            ? ("CloseCurrentQuickPresentation", new { })
            : ("SetAlert", new { text = "", show = false });

    /// <summary>
    /// POSTs one action to the Holyrics API (the URL form of TestarPermissoesHolyricsAsync). True
    /// when Holyrics answers status "ok", false for any other reply; an HTTP error status throws
    /// HttpRequestException.
    /// </summary>
    private async Task<bool> ChamarAcaoHolyricsAsync(
        string ip,
        string porta,
        string token,
        string acao,
        object dados,
        CancellationToken cancellationToken = default)
    {
        var url = $"http://{ip}:{porta}/api/{acao}?token={Uri.EscapeDataString(token)}";
        using var content = new StringContent(JsonSerializer.Serialize(dados), Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var response = await httpClientHolyrics.PostAsync(url, content, cancellationToken);
        response.EnsureSuccessStatusCode();

        return ControleEnvioHolyricsMusica.RespostaConfirmaEntrega(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    private async void BtnTestarHolyrics_Click(object sender, RoutedEventArgs e)
    {
        txtStatus.Text = txtStatusHolyrics.Text = "Testando conexão e permissões do Holyrics...";
        var resultado = await TestarPermissoesHolyricsAsync(
            txtHolyricsIp.Text.Trim(),
            txtHolyricsPorta.Text.Trim(),
            txtHolyricsToken.Password.Trim(),
            chkUsarQuickPresentation.IsChecked == true);
        txtStatus.Text = txtStatusHolyrics.Text = resultado.Sucesso
            ? "✓ Holyrics conectado; o token tem as permissões necessárias"
            : "✗ " + resultado.Mensagem;
    }

    /// <summary>
    /// Shows a test caption with the values typed in the settings and hides it after
    /// TempoOcultarLegendaMs.
    /// </summary>
    private async void BtnTestarLegendaHolyrics_Click(object sender, RoutedEventArgs e)
    {
        string ip = txtHolyricsIp.Text.Trim();
        string porta = txtHolyricsPorta.Text.Trim();
        string token = txtHolyricsToken.Password.Trim();
        bool usarQuickPresentation = chkUsarQuickPresentation.IsChecked == true;
        if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(porta) || string.IsNullOrWhiteSpace(token))
        {
            txtStatus.Text = txtStatusHolyrics.Text = "✗ informe IP, porta e token nas configurações";
            return;
        }

        txtStatus.Text = txtStatusHolyrics.Text = "Enviando legenda de teste...";
        try
        {
            (string acao, object dados) = CriarPedidoLegendaHolyrics("Legenda de teste", usarQuickPresentation);
            if (!await ChamarAcaoHolyricsAsync(ip, porta, token, acao, dados))
            {
                txtStatus.Text = txtStatusHolyrics.Text = "✗ O Holyrics não confirmou a legenda de teste";
                return;
            }

            txtStatus.Text = txtStatusHolyrics.Text = "✓ Legenda de teste exibida no Holyrics";
            await Task.Delay(TempoOcultarLegendaMs);
            (acao, dados) = CriarPedidoOcultarHolyrics(usarQuickPresentation);
            await ChamarAcaoHolyricsAsync(ip, porta, token, acao, dados);
        }
        catch (Exception ex)
        {
            txtStatus.Text = txtStatusHolyrics.Text = "✗ " + ObterMensagemSeguraHolyrics(ex);
        }
    }

    // ==========================================
    // AO VIVO · DISPOSITIVOS DE ENTRADA
    // ==========================================

    private void BtnAtualizarAudio_Click(object sender, RoutedEventArgs e) =>
        CarregarDispositivosAudio((cmbDispositivos.SelectedItem as MMDevice)?.ID);

    /// <summary>
    /// Lists the active capture devices in cmbDispositivos, keeping the one with idPreferido selected
    /// when it is still there, otherwise the first one.
    /// </summary>
    private void CarregarDispositivosAudio(string? idPreferido)
    {
        cmbDispositivos.ItemsSource = null;
        foreach (MMDevice dispositivo in dispositivosEntrada)
        {
            try
            {
                dispositivo.Dispose();
            }
            catch
            {
            }
        }

        dispositivosEntrada.Clear();
        enumeradorAudio ??= new MMDeviceEnumerator();
        dispositivosEntrada.AddRange(enumeradorAudio.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active));
        cmbDispositivos.ItemsSource = dispositivosEntrada;
        cmbDispositivos.SelectedItem =
            dispositivosEntrada.FirstOrDefault(dispositivo => dispositivo.ID == idPreferido) ??
            dispositivosEntrada.FirstOrDefault();
    }

    // ==========================================
    // AO VIVO · DIAGNÓSTICO
    // ==========================================

    private void RegistrarErroDiagnosticoAoVivo(string etapa, Exception ex) =>
        sessaoDiagnosticoAoVivo?.TentarRegistrarErro(etapa, ex);

    private void RegistrarFilaDiagnosticoAoVivo(long sequenciaBloco, string acao, long descartados) =>
        sessaoDiagnosticoAoVivo?.TentarRegistrarFila(new DiagnosticoFilaAoVivo
        {
            SequenciaBloco = sequenciaBloco,
            Estado = CriarEstadoFilaDiagnosticoAoVivo(acao, descartados)
        });

    private void RegistrarTraducaoDiagnosticoAoVivo(
        long sequenciaBloco,
        string textoFonte,
        string? traducao,
        double latenciaMs,
        string? erro) =>
        sessaoDiagnosticoAoVivo?.TentarRegistrarTraducao(new DiagnosticoTraducaoAoVivo
        {
            SequenciaBloco = sequenciaBloco,
            IdiomaFonte = modoTraducaoAoVivoSessao.IdiomaOrigem,
            IdiomaDestino = modoTraducaoAoVivoSessao.IdiomaDestino,
            TextoAceito = textoFonte,
            Traducao = traducao ?? "",
            LatenciaMs = latenciaMs,
            Fila = CriarEstadoFilaDiagnosticoAoVivo("traducao", Interlocked.Read(ref descartadosFilaSaidaAoVivo)),
            Erro = erro
        });

    private void RegistrarBlocoDiagnosticoAoVivo(
        long sequenciaBloco,
        string idiomaReportado,
        string textoWhisper,
        string textoAceito,
        long inicio)
    {
        double duracaoMs = Stopwatch.GetElapsedTime(inicio).TotalMilliseconds;
        sessaoDiagnosticoAoVivo?.TentarRegistrarBloco(new DiagnosticoBlocoAoVivo
        {
            SequenciaBloco = sequenciaBloco,
            IdiomaFonte = modoTraducaoAoVivoSessao.IdiomaOrigem,
            IdiomaWhisperReportado = idiomaReportado,
            TextoWhisperBruto = textoWhisper,
            TextoAceito = textoAceito,
            Latencias = new LatenciasDiagnosticoAoVivo { WhisperMs = duracaoMs, TotalMs = duracaoMs },
            Fila = CriarEstadoFilaDiagnosticoAoVivo("bloco", Interlocked.Read(ref descartadosFilaSaidaAoVivo))
        });
    }

    private EstadoFilaDiagnosticoAoVivo CriarEstadoFilaDiagnosticoAoVivo(string acao, long descartados) => new()
    {
        Pendentes = Math.Clamp(Volatile.Read(ref pendentesFilaSaidaAoVivo), 0, CapacidadeFilaSaidaAoVivo),
        Capacidade = CapacidadeFilaSaidaAoVivo,
        Descartados = descartados,
        Acao = acao
    };
}
