using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Windows.Controls.Primitives;

namespace RalveLix
{
    public partial class MainWindow : Window
    {
        private Task EnfileirarFraseMusicaAsync(byte[] audio, WaveFormat formato)
        {
            if (audio.Length == 0 || fechamentoEmAndamento)
                return Task.CompletedTask;

            var idObservacao = Interlocked.Increment(ref sequenciaObservacaoVocalMusica);
            var item = new FraseMusicaPendente(
                audio,
                formato,
                idObservacao,
                Interlocked.Read(ref geracaoAudioMusica));
            var descartadasAnteriormente = 0;
            var aceito = false;
            lock (lockFilaFrasesMusica)
            {
                if (!filaFrasesMusicaAceitando || filaFrasesMusica is null)
                    return Task.CompletedTask;

                var tarefaAtual = tarefaFilaFrasesMusica;
                if (tarefaAtual is null || tarefaAtual.IsCompleted)
                    return Task.CompletedTask;

                aceito = filaFrasesMusica.Writer.TryWrite(item);
                if (!aceito)
                {
                    descartadasAnteriormente = 1;

                    if (filaFrasesMusica.Reader.TryRead(out _))
                    {
                        Interlocked.Decrement(ref frasesMusicaPendentes);
                        aceito = filaFrasesMusica.Writer.TryWrite(item);
                    }
                }

                if (aceito)
                    Interlocked.Increment(ref frasesMusicaPendentes);
            }

            if (descartadasAnteriormente > 0)
            {
                var total = Interlocked.Increment(ref frasesMusicaDescartadas);
                _ = MostrarFilaFrasesMusicaCheiaAsync(total);
            }

            return Task.CompletedTask;
        }

        private async Task ProcessarFilaFrasesMusicaAsync(
            ChannelReader<FraseMusicaPendente> leitor,
            CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var frase in leitor.ReadAllAsync(cancellationToken))
                {
                    var obteveWhisper = false;

                    try
                    {
                        // A captura principal nunca espera por este ponto.
                        // Este await ocorre na task de processamento.
                        await travaWhisperMusica.WaitAsync(cancellationToken);
                        obteveWhisper = true;

                        // Mantém o processamento de Whisper em linha na task da fila.
                        await ProcessarFraseMusicaAsync(
                            frase.Audio,
                            frase.Formato,
                            frase.IdObservacao,
                            frase.GeracaoAudio)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        await MostrarErroFilaFrasesMusicaAsync(ex).ConfigureAwait(false);
                    }
                    finally
                    {
                        if (obteveWhisper)
                            travaWhisperMusica.Release();

                        Interlocked.Decrement(ref frasesMusicaPendentes);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
#if DEBUG
                DebugLogger.Log("♫ Fila de reconhecimento musical encerrada por cancelamento.");
#endif
            }
        }

        private void CancelarFilaFrasesMusica()
        {
            lock (lockFilaFrasesMusica)
            {
                filaFrasesMusicaAceitando = false;
                filaFrasesMusica?.Writer.TryComplete();
                try
                {
                    cancelamentoFilaFrasesMusica?.Cancel();
                }
                catch
                {
                }
            }
        }

        private async Task MostrarFilaFrasesMusicaCheiaAsync(int quantidadeDescartada)
        {
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    txtStatus.Text =
                        "♫ O reconhecimento não acompanhou o áudio; " +
                        $"{quantidadeDescartada} frase(s) atrasada(s) " +
                        "foi(ram) ignorada(s).";
                });
            }
            catch
            {
            }
        }

        private async Task MostrarErroFilaFrasesMusicaAsync(Exception ex)
        {
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    txtStatus.Text =
                        "♫ Não foi possível reconhecer uma frase: " +
                        ex.Message;
                });
            }
            catch
            {
            }
        }
        private string CriarAssinaturaEnvioHolyricsMusica(
            string texto,
            ChaveBlocoLetraMusica? bloco)
        {
            var textoNormalizado = texto.Trim();
            var hashTexto = SHA256.HashData(Encoding.UTF8.GetBytes(textoNormalizado));

            var prefixoBloco = bloco is ChaveBlocoLetraMusica chave
                ? $"{RuntimeHelpers.GetHashCode(chave.Musica)}:" +
                  $"{chave.IndiceInicio}:{chave.QuantidadeLinhas}"
                : "sem-bloco";

            return $"{prefixoBloco}:{Convert.ToHexString(hashTexto)}";
        }
        private async Task<ResultadoPreflightHolyricsMusica>
    VerificarHolyricsAntesDeIniciarMusicaAsync(
        CancellationToken cancellationToken,
        long geracaoEsperada)
{
    if (!holyricsAtivo)
    {
        AtualizarEstadoHolyricsMusica(
            "Desativado nesta sessão.",
            false,
            false,
            geracaoEsperada);

        return new ResultadoPreflightHolyricsMusica(
            true,
            "Envio desativado");
    }

    AtualizarEstadoHolyricsMusica(
        "Verificando conexão e permissão...",
        null,
        permitirReenvio: false,
        geracaoPreflightEsperada: geracaoEsperada);

    var resultado = await TestarPermissoesHolyricsAsync(
        holyricsIp,
        holyricsPorta,
        holyricsToken,
        holyricsUsarQuickPresentation,
        cancellationToken);

    AtualizarEstadoHolyricsMusica(
        resultado.Sucesso
            ? "Conectado e pronto para receber blocos."
            : "Reconhecimento disponível; Holyrics indisponível: " +
              resultado.Mensagem,
        resultado.Sucesso,
        !resultado.Sucesso,
        geracaoEsperada);

    return resultado;
}

private void IniciarVerificacaoHolyricsMusicaEmSegundoPlano(
    CancellationToken cancellationToken)
{
    var geracao = Interlocked.Read(ref geracaoPreflightHolyricsMusica);
    _ = ExecutarVerificacaoHolyricsMusicaEmSegundoPlanoAsync(
        cancellationToken,
        geracao);
}

private async Task ExecutarVerificacaoHolyricsMusicaEmSegundoPlanoAsync(
    CancellationToken cancellationToken,
    long geracaoEsperada)
{
    try
    {
        _ = await VerificarHolyricsAntesDeIniciarMusicaAsync(
            cancellationToken,
            geracaoEsperada);
    }
    catch (OperationCanceledException)
    {
        // Sessão encerrada antes da conclusão da verificação inicial.
    }
}

private async Task<ResultadoPreflightHolyricsMusica> TestarPermissoesHolyricsAsync(
    string ip,
    string porta,
    string token,
    bool usarQuickPresentation,
    CancellationToken cancellationToken = default)
{
    if (string.IsNullOrWhiteSpace(ip) ||
        string.IsNullOrWhiteSpace(porta) ||
        string.IsNullOrWhiteSpace(token))
    {
        return new ResultadoPreflightHolyricsMusica(
            false,
            "informe IP, porta e token nas configurações");
    }

    try
    {
        var url =
            $"http://{ip}:{porta}/api/CheckPermissions" +
            $"?token={Uri.EscapeDataString(token)}";

        var permissoes = usarQuickPresentation
            ? "ShowQuickPresentation,CloseCurrentQuickPresentation"
            : "SetAlert";

        var payload = JsonSerializer.Serialize(new
        {
            permissions = permissoes
        });

        using var content = new StringContent(
            payload,
            Encoding.UTF8);

        content.Headers.ContentType =
            new MediaTypeHeaderValue("application/json");

        using var response = await httpClientHolyrics.PostAsync(
            url,
            content,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return new ResultadoPreflightHolyricsMusica(
                false,
                $"resposta HTTP {(int)response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync(
            cancellationToken);

        try
        {
            using var documento = JsonDocument.Parse(json);

            if (documento.RootElement.TryGetProperty(
                    "status",
                    out var status) &&
                string.Equals(
                    status.GetString(),
                    "ok",
                    StringComparison.OrdinalIgnoreCase))
            {
                return new ResultadoPreflightHolyricsMusica(
                    true,
                    "conectado");
            }
        }
        catch (JsonException)
        {
            return new ResultadoPreflightHolyricsMusica(
                false,
                "resposta inválida do Holyrics");
        }

        return new ResultadoPreflightHolyricsMusica(
            false,
            usarQuickPresentation
                ? "token sem permissão para Apresentação Rápida"
                : "token sem permissão para SetAlert");
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
        return new ResultadoPreflightHolyricsMusica(
            false,
            "tempo de conexão esgotado");
    }
    catch (OperationCanceledException)
    {
        throw;
    }
    catch (Exception ex)
    {
        return new ResultadoPreflightHolyricsMusica(
            false,
            ObterMensagemSeguraHolyrics(ex));
    }
}

private static string ObterMensagemSeguraHolyrics(Exception ex)
{
    var raiz = ex.GetBaseException();

    if (raiz is SocketException socketException &&
        socketException.SocketErrorCode == SocketError.ConnectionRefused)
    {
        return "conexão recusada; confirme se o Holyrics está aberto";
    }

    if (raiz is SocketException)
    {
        return "não foi possível alcançar o computador do Holyrics";
    }

    if (ex is HttpRequestException httpRequestException &&
        httpRequestException.StatusCode is HttpStatusCode statusCode)
    {
        return $"falha HTTP {(int)statusCode}";
    }

    if (ex is TaskCanceledException)
    {
        return "tempo de conexão esgotado";
    }

    return "falha de comunicação com o Holyrics";
}

        private void AtualizarEstadoHolyricsMusica(
    string mensagem,
    bool? conectado,
    bool permitirReenvio,
    long? geracaoPreflightEsperada = null)
{
    if (geracaoPreflightEsperada is { } geracaoEsperada &&
        geracaoEsperada != Interlocked.Read(ref geracaoPreflightHolyricsMusica))
    {
        return;
    }

    if (Dispatcher.HasShutdownStarted ||
        Dispatcher.HasShutdownFinished)
    {
        return;
    }

    if (Dispatcher.CheckAccess())
    {
        RealizarAtualizacaoEstadoHolyricsMusica();
        return;
    }

    Dispatcher.BeginInvoke(
        new Action(RealizarAtualizacaoEstadoHolyricsMusica));

    void RealizarAtualizacaoEstadoHolyricsMusica()
    {
        if (geracaoPreflightEsperada is { } expectedGeneration &&
            expectedGeneration != Interlocked.Read(ref geracaoPreflightHolyricsMusica))
        {
            return;
        }

        txtStatusHolyrics.Text = mensagem;
        DefinirRecursoDinamico(
            txtStatusHolyrics,
            TextBlock.ForegroundProperty,
            conectado is null ? "TextSecondaryBrush" : conectado.Value ? "SuccessBrush" : "WarningBrush");
        btnReenviarBlocoHolyricsMusica.IsEnabled = permitirReenvio && modoMusicaAtivo && holyricsAtivo;
    }   
}

private void PrepararNovaSessaoEnvioHolyricsMusica()
{
    Interlocked.Increment(ref geracaoPreflightHolyricsMusica);

    controleEnvioHolyricsMusica.Invalidar(
        limparUltimaEntrega: true);

    var mensagem = holyricsAtivo
        ? "Aguardando teste de conexão..."
        : "Desativado nesta sessão.";

    var conectado = holyricsAtivo
        ? (bool?)null
        : false;

    AtualizarEstadoHolyricsMusica(mensagem, conectado, permitirReenvio: false);
}

private void BtnReenviarBlocoHolyricsMusica_Click(
    object sender,
    RoutedEventArgs e)
{
    if (!holyricsAtivo ||
        !modoMusicaAtivo ||
        paradaCapturaEmAndamento ||
        fechamentoEmAndamento)
    {
        return;
    }

    var bloco = ObterChaveBlocoAtualParaEnvioHolyrics();
    if (bloco is not ChaveBlocoLetraMusica blocoAtual ||
        blocoAtual.QuantidadeLinhas <= 0)
    {
        AtualizarEstadoHolyricsMusica(
            "Nenhum bloco atual disponível para reenviar.",
            false,
            true);
        return;
    }

    var texto = string.Join(
        Environment.NewLine,
        blocoAtual.Musica.Slides
            .Skip(blocoAtual.IndiceInicio)
            .Take(blocoAtual.QuantidadeLinhas));

    AtualizarEstadoHolyricsMusica(
        "Reenvio do bloco atual agendado...",
        null,
        permitirReenvio: false);

    AgendarEnvioHolyricsMusica(
        texto,
        0,
        blocoAtual,
        0,
        forcarReenvio: true,
        origem: "reenvio-manual");
}

        private string ObterIdiomaLetraMusicaSelecionado()
        {
            if (cmbIdiomaLetraMusica.SelectedItem is ComboBoxItem item &&
                item.Tag is string codigo)
            {
                return PoliticaIdiomaLetraMusica.NormalizarCodigo(codigo);
            }

            return "pt";
        }

        private void SelecionarIdiomaLetraMusica(string codigo)
        {
            var codigoNormalizado = PoliticaIdiomaLetraMusica.NormalizarCodigo(codigo);

            for (var indice = 0; indice < cmbIdiomaLetraMusica.Items.Count; indice++)
            {
                if (cmbIdiomaLetraMusica.Items[indice] is ComboBoxItem item &&
                    string.Equals(
                        item.Tag as string,
                        codigoNormalizado,
                        StringComparison.OrdinalIgnoreCase))
                {
                    cmbIdiomaLetraMusica.SelectedIndex = indice;
                    return;
                }
            }

            cmbIdiomaLetraMusica.SelectedIndex = 0;
        }

        private void CapturarIdiomaLetraMusicaSessao()
        {
            idiomaLetraMusicaSessao = ObterIdiomaLetraMusicaSelecionado();
        }

        private ResultadoFiltroIdiomaLetraMusica FiltrarIdiomaMusica(string texto)
        {
            return PoliticaIdiomaLetraMusica.Aplicar(texto, idiomaLetraMusicaSessao);
        }

        private string CodigoIdiomaWhisperMusicaSessao =>
            PoliticaIdiomaLetraMusica.NormalizarCodigo(idiomaLetraMusicaSessao);

        private string NomeIdiomaQwenMusicaSessao =>
            PoliticaIdiomaLetraMusica.ObterNomeQwen(idiomaLetraMusicaSessao);

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AjustarJanelaAAreaUtil();
            TemaAplicativo.Aplicar(temaEscuroConfigurado);
            AtualizarRotuloTema();
            temporizadorInterface.Tick += TemporizadorInterface_Tick;
            temporizadorInterface.Start();
            Closed += (_, _) => temporizadorInterface.Stop();
            AtualizarLayoutResponsivo();
            AtualizarEstadoInterface();

            SolicitarAtualizacaoModelosInterface();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AtualizarLayoutResponsivo();
        }

        private void TemporizadorInterface_Tick(object? sender, EventArgs e)
        {
            AtualizarEstadoInterface();
        }

        private void TabPrincipal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || atualizandoNavegacaoAuxiliar || !ReferenceEquals(e.Source, tabPrincipal))
                return;

            if (!ReferenceEquals(tabPrincipal.SelectedItem, tabMusica) &&
                popConfiguracoesMusica.IsOpen)
            {
                FecharConfiguracoesMusica(false);
            }

            if (ReferenceEquals(tabPrincipal.SelectedItem, tabAoVivo) ||
                ReferenceEquals(tabPrincipal.SelectedItem, tabMusica) ||
                ReferenceEquals(tabPrincipal.SelectedItem, tabArquivo))
            {
                OcultarAbasAuxiliares();
            }

            AtualizarLayoutResponsivo();
            AtualizarEstadoInterface();
        }

        private void BtnAbrirConfiguracoesGerais_Click(object sender, RoutedEventArgs e)
        {
            NavegarParaAbaAuxiliar(tabConfiguracoes);
        }

        private void BtnAbrirAjuda_Click(object sender, RoutedEventArgs e)
        {
            NavegarParaAbaAuxiliar(tabAjuda);
        }

        private void BtnAbrirSobre_Click(object sender, RoutedEventArgs e)
        {
            NavegarParaAbaAuxiliar(tabSobre);
        }

        private void NavegarParaAbaAuxiliar(TabItem destino)
        {
            if (popConfiguracoesMusica.IsOpen)
                FecharConfiguracoesMusica(false);

            atualizandoNavegacaoAuxiliar = true;
            try
            {
                OcultarAbasAuxiliares();
                destino.Visibility = Visibility.Visible;
                tabPrincipal.SelectedItem = destino;
            }
            finally
            {
                atualizandoNavegacaoAuxiliar = false;
            }

            destino.Focus();
        }

        private void OcultarAbasAuxiliares()
        {
            foreach (var aba in new[] { tabConfiguracoes, tabAjuda, tabSobre, tabOutros })
                aba.Visibility = Visibility.Collapsed;
        }

        private void BtnTemaAplicativo_Click(object sender, RoutedEventArgs e)
        {
            temaEscuroConfigurado = !TemaAplicativo.EscuroAtivo;
            TemaAplicativo.Aplicar(temaEscuroConfigurado);
            AtualizarRotuloTema();
            SalvarConfiguracao();

            txtStatus.Text = temaEscuroConfigurado
                ? "Tema escuro ativado."
                : "Tema claro ativado.";
        }

        private void AtualizarRotuloTema()
        {
            btnTemaAplicativo.Content = TemaAplicativo.EscuroAtivo
                ? "Tema claro"
                : "Tema escuro";
            btnTemaAplicativo.ToolTip = TemaAplicativo.EscuroAtivo
                ? "Usar o tema claro"
                : "Usar o tema escuro";
        }

        private void BtnAlternarLetraCompletaMusica_Click(object sender, RoutedEventArgs e)
        {
            mostrarLetraCompletaMusica = !mostrarLetraCompletaMusica;
            AtualizarLayoutResponsivo();
        }

    }
}
