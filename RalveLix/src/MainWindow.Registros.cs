using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace RalveLix;

/// <summary>
/// Janela principal do Scribelyrics.
/// Reúne carregamento guiado da voz, sessões orais, exibição e histórico.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Descreve o efeito já decidido pelo núcleo e a parte executada pelo WPF.
    /// O preflight Holyrics continua atendido por motivo negativo sem atualizar a exibição própria.
    /// O agendamento do preflight fica vazio quando a chamada preparada termina no worker.
    /// </summary>
    private sealed partial record ResultadoAplicacaoExibicaoContinuo;

    /// <summary>
    /// Congela, no desenho já feito pelo app, a próxima fronteira musical necessária para a
    /// Whisper sair do shadow sem esperar o fim da frase falada e entrar a tempo da próxima.
    /// </summary>
    private sealed record PlanoAntecipacaoWhisperMusica(
        MusicaItem Musica,
        ChaveBlocoLetraMusica BlocoAtual,
        int ProximoInicio,
        long GeracaoAudio,
        long Versao);

    /// <summary>
    /// Preserva a ordem real do texto da sessão até o monitor pretendido.
    /// </summary>
    private readonly record struct ItemSaidaAoVivo(
        long Sequencia,
        long SequenciaBloco,
        long EpocaConteudo,
        long Continuidade,
        string TextoFonte);

    // A fala e o canto chegam pelo mesmo caminho musical, mas
    // ainda precisam esperar o primeiro instante em que a fronteira
    // cronométrica do bloco preexibido esteja pronta.
    private sealed record FraseMusicaPendente(
        byte[] Audio,
        NAudio.Wave.WaveFormat Formato,
        long IdObservacao,
        long GeracaoAudio);

    // Resultado do preflight do endpoint: sucesso e a mensagem exata de
    // latência ou indisponibilidade para diagnóstico.
    private readonly record struct ResultadoPreflightHolyricsMusica(
        bool Sucesso,
        string Mensagem);

    // O refinamento precisa reutilizar exatamente a mesma amostra,
    // o mesmo detector base e o mesmo tempo de referência
    // das posições já aplicadas ao cursor musical.
    private readonly record struct ResultadoDeteccaoPausasMusica(
        AmostraAtividadeVocalMusica Amostra,
        ResultadoAtividadeVocalMusica DetectorBase,
        ResultadoRefinamentoPausaVocalMusica Refinado);
}
