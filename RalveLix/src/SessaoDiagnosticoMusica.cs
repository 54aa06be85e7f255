/*
 * Records a music-capture diagnostic session to disk. Audio windows and text events share one
 * bounded channel, read by a background worker that writes per-window WAV files, metricas.csv and
 * eventos.ndjson. An optional second channel carries raw captured blocks to another worker that
 * appends them to one continuous WAV and an NDJSON index. Producers validate, copy their buffers
 * and call TryWrite, so they never wait. Interlocked counters and the shared estado field
 * coordinate them with finalization. IniciarAsync must run first; FinalizarAsync closes intake,
 * waits for in-flight producers, completes both channels, awaits both workers and rewrites the
 * manifest.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Wave;

namespace RalveLix;

/// <summary>
/// Grava janelas de um ciclo de música e conclui o ciclo sem aguardar o descarte físico da sessão.
/// </summary>
/// <remarks>
/// <para>
/// Use <see cref="IAsyncDisposable.DisposeAsync"/> ou <see cref="FinalizarAsync"/> com
/// <c>await</c>. Uma limpeza síncrona não consegue concluir o enfileiramento cooperativo,
/// a drenagem do worker nem a escrita do manifesto sem bloqueio.
/// </para>
/// <para>
/// <see cref="TentarRegistrarJanela"/> e <see cref="TentarRegistrarEvento"/> presumem
/// execução single-thread orientada a eventos após a criação bem-sucedida de
/// uma <see cref="SessaoDiagnosticoMusica"/>. A finalização pode ser chamada antes da UI
/// parar de produzir eventos, mas o dispositivo deve ser interrompido antes ou em seguida
/// para fechar essa janela temporal. Múltiplas threads de captura exigiriam um protocolo
/// explícito de produtores ativos.
/// </para>
/// <para>
/// A captura contínua fica em <c>audio/mix-original-continuo.wav</c>, com índice NDJSON
/// em <c>audio/mix-original-continuo.ndjson</c>. Ela grava o áudio original capturado,
/// antes de remover offsets, ajustar níveis ou converter para o reconhecedor; o eixo de
/// tempo acompanha somente os bytes recebidos, sem preencher lacunas de dispositivo.
/// Blocos acima de <see cref="ConfiguracaoDiagnosticoMusica.CapacidadeFilaAudioContinuo"/>
/// e bytes acima do orçamento configurado de áudio contínuo são descartados sem bloquear
/// o cliente de captura.
/// </para>
/// </remarks>
public sealed class SessaoDiagnosticoMusica : IAsyncDisposable
{
    // Base de tempo do diagnóstico: Stopwatch preserva monotonicidade, enquanto
    // DateTimeOffset.UtcNow registra a referência para relacionar com logs e arquivos.
    private const int VersaoEsquema = 1;
    /// <summary>
    /// Lifecycle values for estado, which only moves forward: Ativa accepts producers, Fechando is
    /// set by FinalizarNucleoAsync before it waits for in-flight producers, and Finalizada is set
    /// after the final manifest is written.
    /// </summary>
    private const int Ativa = 0;
    private const int Fechando = 1;
    private const int Finalizada = 2;
    /// <summary>
    /// Compact serialization is needed because each event must fit on a single line of the NDJSON
    /// files.
    /// </summary>
    private static readonly JsonSerializerOptions OpcoesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
    /// <summary>
    /// Indented output is used only for the standalone JSON documents, the manifest and the lyrics
    /// snapshot.
    /// </summary>
    private static readonly JsonSerializerOptions OpcoesManifesto = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Validated once in IniciarAsync; its limits drive every duration, capacity and byte-budget
    /// check below.
    /// </summary>
    private readonly ConfiguracaoDiagnosticoMusica configuracao;
    /// <summary>
    /// Ordinal copy of the configured metadata, written into the first event and into every
    /// manifest.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> metadados;
    /// <summary>
    /// Shared by windows and events with ProcessarFilaAsync as the only reader. FullMode is Wait,
    /// but producers only call TryWrite, so a full queue makes the write return false instead of
    /// blocking the capture thread.
    /// </summary>
    private readonly Channel<MensagemDiagnostico> fila;
    /// <summary>
    /// Null when continuous capture is disabled; each queued item holds an ArrayPool buffer that
    /// the continuous worker must return.
    /// </summary>
    private readonly Channel<BlocoAudioContinuoDiagnostico>? filaAudioContinuo;
    /// <summary>
    /// The Stopwatch timestamp gives a monotonic TempoDecorrido, and instanteInicialUtc is the
    /// wall-clock reference written to the events and the manifest.
    /// </summary>
    private readonly long instanteInicialCronometro;
    private readonly DateTimeOffset instanteInicialUtc;
    /// <summary>
    /// Assigned by IniciarAsync after the constructor; FinalizarNucleoAsync throws if it is still
    /// null.
    /// </summary>
    private Task<ResultadoSessaoDiagnosticoMusica>? tarefaWorker;
    private Task<string?>? tarefaWorkerAudioContinuo;
    /// <summary>
    /// Cached finalization task, created at most once under lockFinalizacao so every caller awaits
    /// the same drain.
    /// </summary>
    private Task<ResultadoSessaoDiagnosticoMusica>? tarefaFinalizacao;
    private readonly object lockFinalizacao = new();

    private int estado;
    /// <summary>
    /// Counts producers between their increment and their return. Finalization spins until it
    /// reaches zero before completing the channels, so no producer is still between its state check
    /// and TryWrite when completion happens.
    /// </summary>
    private int produtoresAtivos;
    /// <summary>
    /// Records accepted but not yet dequeued: incremented before TryWrite, decremented if the write
    /// fails, or by the worker when it reads the item.
    /// </summary>
    private int registrosAguardando;
    /// <summary>
    /// One sequence for windows and events, so Ordem is unique across both; Interlocked.Increment
    /// makes the first value 1, and a number taken by a record whose TryWrite fails is never
    /// reused.
    /// </summary>
    private long proximaOrdem;
    private long janelasAceitas;
    private long janelasGravadas;
    private long eventosAceitos;
    private long eventosGravados;
    private long descartadosFila;
    private long registrosInvalidos;
    private long descartadosDuracao;
    /// <summary>
    /// Fixed by the first valid continuous block through CompareExchange; every later block must be
    /// the same stream according to MesmoFluxo.
    /// </summary>
    private FormatoAudioDiagnostico? formatoAudioContinuo;
    private long proximaOrdemAudioContinuo;
    private long blocosAudioContinuoAceitos;
    private long blocosAudioContinuoGravados;
    private long blocosAudioContinuoDescartadosFila;
    private long blocosAudioContinuoInvalidos;
    private long blocosAudioContinuoForaDuracao;
    /// <summary>
    /// Bytes of the continuous budget already claimed by producers; reservations are taken with a
    /// CompareExchange loop and given back when a block is not queued.
    /// </summary>
    private long bytesAudioContinuoReservados;
    private long bytesAudioContinuoGravados;
    private int produtoresAudioContinuoAtivos;
    /// <summary>
    /// 0 or 1 flag set by the continuous worker when it fails; producers then answer
    /// SessaoFinalizada instead of queuing more blocks.
    /// </summary>
    private int workerAudioContinuoFalhou;

    private SessaoDiagnosticoMusica(
        ConfiguracaoDiagnosticoMusica configuracao,
        string diretorioSessao,
        IReadOnlyDictionary<string, string> metadados)
    {
        // The constructor only computes paths and creates channels; folders and files are created
        // by IniciarAsync.
        this.configuracao = configuracao;
        this.metadados = metadados;
        DiretorioSessao = diretorioSessao;
        CaminhoManifesto = Path.Combine(DiretorioSessao, "manifesto.json");
        CaminhoSnapshotLetras = Path.Combine(DiretorioSessao, "letras.json");
        CaminhoAudioContinuo = Path.Combine(DiretorioSessao, "audio", "mix-original-continuo.wav");
        CaminhoIndiceAudioContinuo = Path.Combine(
            DiretorioSessao,
            "audio",
            "mix-original-continuo.ndjson");
        // Both clocks are read together so stopwatch offsets can be related to the UTC start
        // written in the files.
        instanteInicialUtc = DateTimeOffset.UtcNow;
        instanteInicialCronometro = System.Diagnostics.Stopwatch.GetTimestamp();
        // AllowSynchronousContinuations is false so the worker's continuation never runs inline on
        // the producer thread that performed TryWrite.
        fila = Channel.CreateBounded<MensagemDiagnostico>(
            new BoundedChannelOptions(configuracao.CapacidadeFila)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false,
            });
        // The continuous-audio channel exists only when the effective continuous duration has a
        // value, and every continuous path checks for null.
        if (configuracao.DuracaoMaximaAudioContinuoEfetiva.HasValue)
        {
            filaAudioContinuo = Channel.CreateBounded<BlocoAudioContinuoDiagnostico>(
                new BoundedChannelOptions(configuracao.CapacidadeFilaAudioContinuo)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.Wait,
                    AllowSynchronousContinuations = false,
                });
        }
    }

    /// <summary>Diretório físico criado para esta execução.</summary>
    public string DiretorioSessao { get; }

    /// <summary>Caminho final do manifesto da sessão.</summary>
    public string CaminhoManifesto { get; }

    /// <summary>
    /// Caminho do snapshot estruturado das letras usadas como fonte da gravação.
    /// </summary>
    public string CaminhoSnapshotLetras { get; }

    /// <summary>
    /// Caminho do WAV contínuo com o mix original capturado.
    /// O arquivo é criado no primeiro bloco recebido, quando a captura contínua está habilitada.
    /// </summary>
    public string CaminhoAudioContinuo { get; }

    /// <summary>
    /// Caminho do índice NDJSON que relaciona cada bloco do WAV contínuo ao eixo diagnóstico.
    /// </summary>
    public string CaminhoIndiceAudioContinuo { get; }

    /// <summary>
    /// Indica se a sessão ainda aceita produtores antes de iniciar a finalização concorrente.
    /// </summary>
    public bool EstaAtiva => Volatile.Read(ref estado) == Ativa;

    /// <summary>Relógio monotônico usado pelos instantes gravados no arquivo.</summary>
    public TimeSpan TempoDecorrido => System.Diagnostics.Stopwatch.GetElapsedTime(instanteInicialCronometro);

    /// <summary>Quantidade já aceita de janelas e eventos ainda para serializar.</summary>
    public int RegistrosAguardando => Math.Max(0, Volatile.Read(ref registrosAguardando));

    /// <summary>
    /// Cria a pasta da sessão e inicia a tarefa de serialização fora da thread da UI.
    /// </summary>
    public static async Task<SessaoDiagnosticoMusica> IniciarAsync(
        ConfiguracaoDiagnosticoMusica configuracao,
        CancellationToken cancellationToken = default)
    {
        // Validation and the cancellation check happen before anything touches the disk.
        ArgumentNullException.ThrowIfNull(configuracao);
        configuracao.Validar();
        cancellationToken.ThrowIfCancellationRequested();

        var diretorioBase = Path.GetFullPath(configuracao.DiretorioBase);
        Directory.CreateDirectory(diretorioBase);

        var rotuloSeguro = SanitizarNome(configuracao.RotuloSessao);
        // The folder name is local time, the sanitized label, then eight hex digits of a new GUID,
        // e.g. 20240101_093015_123_Ensaio_1a2b3c4d; the GUID part keeps two sessions started in
        // the same millisecond apart.
        var id = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)
            + (rotuloSeguro.Length == 0 ? "" : "_" + rotuloSeguro)
            + "_" + Guid.NewGuid().ToString("N")[..8];
        var diretorioSessao = Path.Combine(diretorioBase, id);
        // The janelas and audio subfolders are created up front because the workers write into
        // them without creating them.
        Directory.CreateDirectory(diretorioSessao);
        Directory.CreateDirectory(Path.Combine(diretorioSessao, "janelas"));
        Directory.CreateDirectory(Path.Combine(diretorioSessao, "audio"));

        // The metadata is copied into a new ordinal dictionary, so later changes to the
        // configuration's dictionary do not alter what the session writes.
        var metadados = new Dictionary<string, string>(
            configuracao.Metadados,
            StringComparer.Ordinal);

        // The lyrics snapshot and a capturando manifest are written before any worker starts; if
        // either write throws, the exception reaches the caller and no worker is started.
        var sessao = new SessaoDiagnosticoMusica(configuracao, diretorioSessao, metadados);
        await sessao.EscreverSnapshotLetrasAsync(cancellationToken).ConfigureAwait(false);
        await sessao.EscreverManifestoAsync(
                "capturando",
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        // Workers run with CancellationToken.None because they end only when their channel is
        // completed and drained.
        sessao.tarefaWorker = Task.Run(
            sessao.ProcessarFilaAsync,
            CancellationToken.None);
        // The continuous worker starts only when its channel exists.
        if (sessao.filaAudioContinuo is not null)
        {
            sessao.tarefaWorkerAudioContinuo = Task.Run(
                sessao.ProcessarAudioContinuoAsync,
                CancellationToken.None);
        }

        return sessao;
    }

    /// <summary>
    /// Tenta reservar uma vaga sem bloquear a captura ou o reconhecimento.
    /// Os buffers recebidos são copiados; em sucesso, a cópia passa para
    /// <see cref="ProcessarFilaAsync"/>.
    /// </summary>
    public ResultadoEnfileiramentoDiagnostico TentarRegistrarJanela(
        long sequenciaOrigem,
        TimeSpan inicio,
        byte[] audioMix,
        WaveFormat formatoMix,
        byte[] audioVocal,
        WaveFormat formatoVocal,
        bool vocalFoiIsolado,
        string fonteReconhecedor,
        byte[]? entradaReconhecedor = null,
        WaveFormat? formatoEntradaReconhecedor = null,
        double? fatorTempoRealSeparacao = null,
        double segundosDescartadosInicio = 0d,
        IReadOnlyDictionary<string, string>? detalhes = null)
    {
        // Cheap early rejection before any validation or copying; TentarEnfileirar checks the
        // state again after registering as a producer.
        if (Volatile.Read(ref estado) != Ativa)
        {
            return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
        }

        // Rejects negative start times, missing or empty tracks, a negative or non-finite discard,
        // a negative or non-finite real-time factor, and a recognizer buffer given without its
        // format or the reverse.
        if (inicio < TimeSpan.Zero
            || audioMix is null
            || audioVocal is null
            || formatoMix is null
            || formatoVocal is null
            || audioMix.Length == 0
            || audioVocal.Length == 0
            || !double.IsFinite(segundosDescartadosInicio)
            || segundosDescartadosInicio < 0d
            || fatorTempoRealSeparacao is < 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity
            || ((entradaReconhecedor is null) != (formatoEntradaReconhecedor is null))
            || (entradaReconhecedor is not null && entradaReconhecedor.Length == 0))
        {
            Interlocked.Increment(ref registrosInvalidos);
            return ResultadoEnfileiramentoDiagnostico.DadosInvalidos;
        }

        // A window starting at or after the effective audio limit is dropped and counted in
        // descartadosDuracao, not in registrosInvalidos.
        if (inicio >= configuracao.DuracaoMaximaAudioEfetiva)
        {
            Interlocked.Increment(ref descartadosDuracao);
            return ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada;
        }

        // Both WaveFormats must convert to FormatoAudioDiagnostico; otherwise the window is
        // rejected as an unsupported format.
        if (!FormatoAudioDiagnostico.TentarCriar(formatoMix, out var mix)
            || !FormatoAudioDiagnostico.TentarCriar(formatoVocal, out var vocal))
        {
            Interlocked.Increment(ref registrosInvalidos);
            return ResultadoEnfileiramentoDiagnostico.FormatoNaoSuportado;
        }

        // Mix and vocal must be the same stream according to MesmoFluxo, hold whole frames, and
        // have equal frame counts, e.g. 9600 bytes at alignment 4 and 9600 bytes at alignment 4
        // both give 2400 frames.
        if (!mix.MesmoFluxo(vocal)
            || audioMix.Length % mix.AlinhamentoBloco != 0
            || audioVocal.Length % vocal.AlinhamentoBloco != 0
            || audioMix.Length / mix.AlinhamentoBloco
                != audioVocal.Length / vocal.AlinhamentoBloco)
        {
            Interlocked.Increment(ref registrosInvalidos);
            return ResultadoEnfileiramentoDiagnostico.FaixasNaoAlinhadas;
        }

        // The recognizer track is optional; its length must be whole frames, but its frame count
        // is not compared with the mix.
        FormatoAudioDiagnostico? formatoReconhecedor = null;
        if (formatoEntradaReconhecedor is not null)
        {
            if (!FormatoAudioDiagnostico.TentarCriar(
                    formatoEntradaReconhecedor,
                    out var reconhecedorSuportado)
                || entradaReconhecedor!.Length % reconhecedorSuportado.AlinhamentoBloco != 0)
            {
                Interlocked.Increment(ref registrosInvalidos);
                return ResultadoEnfileiramentoDiagnostico.FormatoNaoSuportado;
            }

            formatoReconhecedor = reconhecedorSuportado;
        }

        // Pre-check against CapacidadeFila that skips the buffer copies when the queue is already
        // known to be full; TryWrite in TentarEnfileirar remains the final check.
        if (Volatile.Read(ref registrosAguardando) >= configuracao.CapacidadeFila)
        {
            Interlocked.Increment(ref descartadosFila);
            return ResultadoEnfileiramentoDiagnostico.FilaCheia;
        }

        // Always positive here because inicio is below the limit, e.g. a 600 s limit and a 598.5 s
        // start leave 1.5 s.
        var duracaoRestante = configuracao.DuracaoMaximaAudioEfetiva - inicio;
        // Frames to skip come from the mix sample rate and are applied to vocal as well, which has
        // the same frame count, e.g. 0.01 s at 48000 Hz gives 480 frames.
        var quadrosDescartarInicio = (long)Math.Floor(
            segundosDescartadosInicio * mix.TaxaAmostragem);
        var bytesDescartarMix = CalcularBytesDescartar(
            audioMix.Length,
            mix,
            quadrosDescartarInicio);
        var bytesDescartarVocal = CalcularBytesDescartar(
            audioVocal.Length,
            vocal,
            quadrosDescartarInicio);
        var copiaMix = CopiarLimitandoDuracao(audioMix, bytesDescartarMix, mix, duracaoRestante);
        // The mix copy is reused when the caller passed the same array for both tracks,
        // unisolated, with equal discard; ProcessarJanelaAsync then sees ReferenceEquals and
        // writes one file.
        var copiaVocal = !vocalFoiIsolado
            && ReferenceEquals(audioMix, audioVocal)
            && bytesDescartarMix == bytesDescartarVocal
            && mix.MesmoFluxo(vocal)
                ? copiaMix
                : CopiarLimitandoDuracao(audioVocal, bytesDescartarVocal, vocal, duracaoRestante);
        // Nothing is left when the discard consumed the whole buffer or the remaining duration
        // floors to zero frames; this is reported as out of the configured duration.
        if (copiaMix.Length == 0 || copiaVocal.Length == 0)
        {
            Interlocked.Increment(ref descartadosDuracao);
            return ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada;
        }

        // The recognizer discard uses its own sample rate; an empty recognizer copy is kept, not
        // rejected.
        byte[]? entradaReconhecedorCopiada = null;
        if (entradaReconhecedor is not null && formatoReconhecedor is not null)
        {
            var quadrosDescartarReconhecedor = (long)Math.Floor(
                segundosDescartadosInicio * formatoReconhecedor.TaxaAmostragem);
            entradaReconhecedorCopiada = CopiarLimitandoDuracao(
                entradaReconhecedor,
                CalcularBytesDescartar(
                    entradaReconhecedor.Length,
                    formatoReconhecedor,
                    quadrosDescartarReconhecedor),
                formatoReconhecedor,
                duracaoRestante);
        }

        // Details are copied so the caller can reuse or change its dictionary after the call
        // returns.
        var detalhesCopia = detalhes is null
            ? (IReadOnlyDictionary<string, string>)new Dictionary<string, string>()
            : new Dictionary<string, string>(detalhes, StringComparer.Ordinal);
        // The order number is taken here, before queuing, so a record that later fails TryWrite
        // leaves a gap in the sequence.
        var janela = new JanelaDiagnostico(
            Interlocked.Increment(ref proximaOrdem),
            sequenciaOrigem,
            inicio,
            copiaMix,
            mix,
            copiaVocal,
            vocal,
            vocalFoiIsolado,
            string.IsNullOrWhiteSpace(fonteReconhecedor) ? "nao-informada" : fonteReconhecedor.Trim(),
            entradaReconhecedorCopiada,
            formatoReconhecedor,
            fatorTempoRealSeparacao,
            segundosDescartadosInicio,
            detalhesCopia,
            DateTimeOffset.UtcNow);

        // Final state check, counters and TryWrite are shared with events in TentarEnfileirar.
        return TentarEnfileirar(janela, janela: true);
    }

    /// <summary>
    /// Tenta enfileirar, sem bloquear a captura, um bloco contíguo do mix original aberto para
    /// a gravação ao vivo. A captura pode reutilizar o buffer do bloco assim que este
    /// registrador retorna.
    /// </summary>
    /// <param name="inicio">Tempo relativo do primeiro byte deste bloco na sessão diagnóstica.</param>
    /// <param name="audio">Buffer remontado a partir de frames consecutivos da captura.</param>
    /// <param name="deslocamento">Offset do primeiro byte válido em <paramref name="audio"/>.</param>
    /// <param name="quantidade">Bytes válidos a partir de <paramref name="deslocamento"/>.</param>
    /// <param name="formato">Formato atual do bloco. Todos os blocos da sessão devem coincidir.</param>
    public ResultadoEnfileiramentoDiagnostico TentarRegistrarAudioContinuo(
        TimeSpan inicio,
        byte[] audio,
        int deslocamento,
        int quantidade,
        WaveFormat formato)
    {
        // Read once into a local; a null channel means continuous capture is disabled for this
        // session.
        var canal = filaAudioContinuo;
        if (canal is null)
        {
            return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
        }

        // A failed continuous worker blocks new blocks just as a closing session does.
        if (Volatile.Read(ref estado) != Ativa
            || Volatile.Read(ref workerAudioContinuoFalhou) != 0)
        {
            return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
        }

        // Writing the range check as deslocamento > audio.Length - quantidade avoids the int
        // overflow that deslocamento + quantidade could cause; the offset must also start on a
        // frame boundary.
        if (inicio < TimeSpan.Zero
            || audio is null
            || formato is null
            || deslocamento < 0
            || quantidade <= 0
            || deslocamento > audio.Length - quantidade
            || !FormatoAudioDiagnostico.TentarCriar(formato, out var formatoSuportado)
            || deslocamento % formatoSuportado.AlinhamentoBloco != 0)
        {
            Interlocked.Increment(ref blocosAudioContinuoInvalidos);
            return ResultadoEnfileiramentoDiagnostico.DadosInvalidos;
        }

        // A trailing partial frame is dropped, e.g. 1001 bytes at alignment 4 become 1000; a block
        // shorter than one frame is invalid.
        quantidade -= quantidade % formatoSuportado.AlinhamentoBloco;
        if (quantidade <= 0)
        {
            Interlocked.Increment(ref blocosAudioContinuoInvalidos);
            return ResultadoEnfileiramentoDiagnostico.DadosInvalidos;
        }

        // The first block to get here stores its format and receives null back; a later caller
        // receives the stored format and is compared with it.
        var formatoExistente = Interlocked.CompareExchange(
            ref formatoAudioContinuo,
            formatoSuportado,
            null);
        if (formatoExistente is not null && !formatoExistente.MesmoFluxo(formatoSuportado))
        {
            Interlocked.Increment(ref blocosAudioContinuoInvalidos);
            return ResultadoEnfileiramentoDiagnostico.FormatoNaoSuportado;
        }

        // Budget in bytes, e.g. 60 s at 48000 Hz gives 2,880,000 frames, times alignment 4 gives
        // 11,520,000 bytes. It is then capped by LimiteBytesAudioContinuo and rounded down to a
        // whole frame.
        var limiteBytes = (long)Math.Floor(
            configuracao.DuracaoMaximaAudioContinuoEfetiva!.Value.TotalSeconds
            * formatoSuportado.TaxaAmostragem);
        limiteBytes *= formatoSuportado.AlinhamentoBloco;
        limiteBytes = Math.Min(limiteBytes, configuracao.LimiteBytesAudioContinuo);
        limiteBytes -= limiteBytes % formatoSuportado.AlinhamentoBloco;
        // The reservation may be smaller than requested, so the last block before the budget runs
        // out is truncated instead of dropped.
        var bytesParaReservar = TentarReservarBytesAudioContinuo(
            limiteBytes,
            quantidade,
            formatoSuportado.AlinhamentoBloco);
        if (bytesParaReservar <= 0)
        {
            Interlocked.Increment(ref blocosAudioContinuoForaDuracao);
            return ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada;
        }

        // O contador pertence ao produtor instrumentado; a finalização apenas o observa
        // depois de marcar Fechando e antes de completar o Channel.
        Interlocked.Increment(ref produtoresAtivos);
        // Two producer counters: produtoresAtivos holds back channel completion during
        // finalization, and produtoresAudioContinuoAtivos holds back the continuous worker's drain
        // after a failure.
        Interlocked.Increment(ref produtoresAudioContinuoAtivos);
        try
        {
            // Rechecked after registering as a producer; a finalization or failure that started
            // after the first check is seen here, and the reservation is handed back.
            if (Volatile.Read(ref estado) != Ativa
                || Volatile.Read(ref workerAudioContinuoFalhou) != 0)
            {
                Interlocked.Add(ref bytesAudioContinuoReservados, -bytesParaReservar);
                return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
            }

            // Rent may return a larger array, so the block carries bytesParaReservar as its valid
            // length. Once TryWrite succeeds, the continuous worker owns the array and returns it
            // to the pool.
            var copia = ArrayPool<byte>.Shared.Rent(bytesParaReservar);
            try
            {
                Buffer.BlockCopy(audio, deslocamento, copia, 0, bytesParaReservar);
                var bloco = new BlocoAudioContinuoDiagnostico(
                    Interlocked.Increment(ref proximaOrdemAudioContinuo),
                    inicio,
                    copia,
                    bytesParaReservar,
                    formatoSuportado,
                    DateTimeOffset.UtcNow);
                // TryWrite fails when the channel is full or already completed; the buffer and the
                // reservation are released, and the current state decides whether the caller sees
                // FilaCheia or SessaoFinalizada.
                if (!canal.Writer.TryWrite(bloco))
                {
                    ArrayPool<byte>.Shared.Return(copia, clearArray: false);
                    Interlocked.Add(ref bytesAudioContinuoReservados, -bytesParaReservar);
                    Interlocked.Increment(ref blocosAudioContinuoDescartadosFila);
                    return Volatile.Read(ref estado) == Ativa
                        ? ResultadoEnfileiramentoDiagnostico.FilaCheia
                        : ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
                }

                Interlocked.Increment(ref blocosAudioContinuoAceitos);
                return ResultadoEnfileiramentoDiagnostico.Aceito;
            }
            catch
            {
                // On any exception after Rent, the array goes back to the pool before the
                // exception is rethrown.
                ArrayPool<byte>.Shared.Return(copia, clearArray: false);
                throw;
            }
        }
        finally
        {
            // Runs on every exit path, so finalization and the failure drain never wait on a
            // producer that has already returned.
            Interlocked.Decrement(ref produtoresAtivos);
            Interlocked.Decrement(ref produtoresAudioContinuoAtivos);
        }
    }

    /// <summary>
    /// Compatibilidade para produtores de bloco integral. O worker grava somente até o comprimento
    /// informado em cada item.
    /// </summary>
    public ResultadoEnfileiramentoDiagnostico TentarRegistrarAudioContinuo(
        TimeSpan inicio,
        byte[] audio,
        WaveFormat formato)
    {
        // A null array becomes quantidade 0, which the full overload rejects as invalid data.
        return TentarRegistrarAudioContinuo(inicio, audio, 0, audio?.Length ?? 0, formato);
    }

    /// <summary>
    /// Tenta enfileirar um evento textual da sessão.
    /// </summary>
    public ResultadoEnfileiramentoDiagnostico TentarRegistrarEvento(
        string tipo,
        TimeSpan? inicio = null,
        long? sequenciaOrigem = null,
        IReadOnlyDictionary<string, string>? dados = null)
    {
        // Same early rejection as for windows; TentarEnfileirar checks the state again.
        if (Volatile.Read(ref estado) != Ativa)
        {
            return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
        }

        // A null inicio makes the lifted comparison false, so events without a time pass this
        // check.
        if (string.IsNullOrWhiteSpace(tipo) || inicio < TimeSpan.Zero)
        {
            Interlocked.Increment(ref registrosInvalidos);
            return ResultadoEnfileiramentoDiagnostico.DadosInvalidos;
        }

        // Only events that carry a time are checked, against DuracaoMaxima rather than the
        // effective audio limit used for windows.
        if (inicio is { } instanteEvento && instanteEvento >= configuracao.DuracaoMaxima)
        {
            Interlocked.Increment(ref descartadosDuracao);
            return ResultadoEnfileiramentoDiagnostico.ForaDaDuracaoConfigurada;
        }

        // The data is copied so the caller's dictionary can change after the call without
        // affecting the queued event.
        var dadosCopia = dados is null
            ? (IReadOnlyDictionary<string, string>)new Dictionary<string, string>()
            : new Dictionary<string, string>(dados, StringComparer.Ordinal);
        // Takes an order number from the same sequence as windows; the type is trimmed.
        var evento = new EventoDiagnostico(
            Interlocked.Increment(ref proximaOrdem),
            tipo.Trim(),
            inicio,
            sequenciaOrigem,
            dadosCopia,
            DateTimeOffset.UtcNow);

        return TentarEnfileirar(evento, janela: false);
    }

    /// <summary>
    /// Atalho padronizado para registrar uma tentativa de transcrição sem depender de
    /// uma assinatura específica do componente chamador.
    /// </summary>
    public ResultadoEnfileiramentoDiagnostico TentarRegistrarReconhecimento(
        string motor,
        string fonteAudio,
        string textoBruto,
        TimeSpan latencia,
        TimeSpan? inicio = null,
        long? sequenciaOrigem = null,
        string? textoNormalizado = null,
        int? indiceMusica = null,
        int? indiceSlide = null,
        double? confianca = null,
        double? margemPrimeiroSegundo = null,
        double? scoreLexical = null,
        double? confiancaComAjuste = null,
        double? ajusteSequencial = null,
        double? limiarAceitacao = null)
    {
        // Null optional values stay as keys with null values and are serialized as JSON nulls;
        // numbers use the invariant culture, e.g. a latency of 12.3456 ms becomes 12.346.
        var dados = new Dictionary<string, string?>
        {
            ["motor"] = motor,
            ["fonteAudio"] = fonteAudio,
            ["textoBruto"] = textoBruto,
            ["textoNormalizado"] = textoNormalizado,
            ["latenciaMs"] = latencia.TotalMilliseconds.ToString(
                "0.###",
                CultureInfo.InvariantCulture),
            ["indiceMusica"] = indiceMusica?.ToString(CultureInfo.InvariantCulture),
            ["indiceSlide"] = indiceSlide?.ToString(CultureInfo.InvariantCulture),
            ["confianca"] = confianca?.ToString("0.######", CultureInfo.InvariantCulture),
            ["scoreLexical"] = scoreLexical?.ToString("0.######", CultureInfo.InvariantCulture),
            ["confiancaComAjuste"] = confiancaComAjuste?.ToString(
                "0.######",
                CultureInfo.InvariantCulture),
            ["ajusteSequencial"] = ajusteSequencial?.ToString(
                "0.######",
                CultureInfo.InvariantCulture),
            ["limiarAceitacao"] = limiarAceitacao?.ToString(
                "0.######",
                CultureInfo.InvariantCulture),
            ["margemPrimeiroSegundo"] = margemPrimeiroSegundo?.ToString(
                "0.######",
                CultureInfo.InvariantCulture),
        };

        // Stored as an ordinary event of type reconhecimento, so it goes through the same checks
        // and queue as any other event.
        return TentarRegistrarEvento("reconhecimento", inicio, sequenciaOrigem, dados);
    }

    /// <summary>
    /// Fecha a sessão, aguarda os produtores em andamento, drena as filas e grava o
    /// manifesto final. O chamador interrompe a captura e a reprodução antes ou logo após
    /// esta chamada.
    /// </summary>
    public Task<ResultadoSessaoDiagnosticoMusica> FinalizarAsync(
        CancellationToken cancellationToken = default)
    {
        // DisposeAsync() e FinalizarAsync() consultam a mesma continuação persistente. Sem este
        // lock, duas chamadas concorrentes poderiam observar null e iniciar drenos distintos.
        Task<ResultadoSessaoDiagnosticoMusica> finalizacao;
        // The lock makes the check and the assignment one step; FinalizarNucleoAsync runs until
        // its first await, which only sets Fechando.
        lock (lockFinalizacao)
        {
            // The first caller starts the finalization; every later call, including DisposeAsync,
            // gets the same task.
            finalizacao = tarefaFinalizacao ??= FinalizarNucleoAsync();
        }

        // WaitAsync cancels only this caller's wait; the shared finalization keeps running.
        return cancellationToken.CanBeCanceled
            ? finalizacao.WaitAsync(cancellationToken)
            : finalizacao;
    }

    /// <summary>
    /// Aguarda a conclusão do ciclo.
    /// Chamadas concorrentes compartilham a única continuação persistente.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // No token is passed, so disposal waits for the full drain and manifest write.
        await FinalizarAsync().ConfigureAwait(false);
    }

    private ResultadoEnfileiramentoDiagnostico TentarEnfileirar(
        MensagemDiagnostico mensagem,
        bool janela)
    {
        // Early rejection before registering as a producer.
        if (Volatile.Read(ref estado) != Ativa)
        {
            return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
        }

        // Once registered, finalization cannot complete the channel until this method returns.
        Interlocked.Increment(ref produtoresAtivos);
        try
        {
            // Rechecked after registering: if finalization set Fechando in between, the record is
            // refused here instead of racing with completion.
            if (Volatile.Read(ref estado) != Ativa)
            {
                return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
            }

            // Counters are raised before the write so the worker's decrement at dequeue can never
            // run first, and the accepted counts never trail the written counts.
            Interlocked.Increment(ref registrosAguardando);
            if (janela)
            {
                Interlocked.Increment(ref janelasAceitas);
            }
            else
            {
                Interlocked.Increment(ref eventosAceitos);
            }
            // TryWrite fails when the bounded channel is full or when the worker completed it with
            // an error.
            if (!fila.Writer.TryWrite(mensagem))
            {
                // Every counter raised for this record is rolled back, so aceitas counts only
                // records actually in the channel.
                Interlocked.Decrement(ref registrosAguardando);
                if (janela)
                {
                    Interlocked.Decrement(ref janelasAceitas);
                }
                else
                {
                    Interlocked.Decrement(ref eventosAceitos);
                }

                // A state change observed after the failed write is reported as a closed session,
                // not as a full queue.
                if (Volatile.Read(ref estado) != Ativa)
                {
                    return ResultadoEnfileiramentoDiagnostico.SessaoFinalizada;
                }

                // Counted only while the session is active.
                Interlocked.Increment(ref descartadosFila);
                return ResultadoEnfileiramentoDiagnostico.FilaCheia;
            }

            return ResultadoEnfileiramentoDiagnostico.Aceito;
        }
        finally
        {
            // The producer unregisters on every path, including the early return after the second
            // state check.
            Interlocked.Decrement(ref produtoresAtivos);
        }
    }

    private async Task<ResultadoSessaoDiagnosticoMusica> FinalizarNucleoAsync()
    {
        // Moves only from Ativa to Fechando; from here EstaAtiva is false and new producers are
        // refused.
        Interlocked.CompareExchange(ref estado, Fechando, Ativa);

        // Yield evita monopolizar uma thread enquanto o produtor em andamento conclui sua checagem.
        while (Volatile.Read(ref produtoresAtivos) != 0)
        {
            // Yields while waiting so the producers it waits for can finish their short critical
            // section on the same pool.
            await Task.Yield();
        }

        // Completing only after the producer count reaches zero means no accepted record can be
        // refused by a completed channel. Each worker's ReadAllAsync then ends once its channel is
        // drained.
        fila.Writer.TryComplete();
        filaAudioContinuo?.Writer.TryComplete();
        // Only a session obtained from IniciarAsync has a worker.
        var task = tarefaWorker ?? throw new InvalidOperationException(
            "O worker do diagnóstico não foi iniciado.");
        // The queue worker catches its own exceptions and reports them in the result, so this
        // await returns a result.
        var resultado = await task.ConfigureAwait(false);
        string? erroAudioContinuo = null;
        if (tarefaWorkerAudioContinuo is not null)
        {
            // The continuous worker returns its error text, or null, instead of throwing.
            erroAudioContinuo = await tarefaWorkerAudioContinuo.ConfigureAwait(false);
        }

        // Errors from both workers are joined into one text, one per line.
        var erroFinal = CombinarErros(resultado.Erro, erroAudioContinuo);
        try
        {
            // Overwrites the manifest the queue worker wrote. This version includes the
            // continuous-audio error and the statistics after both workers have stopped.
            await EscreverManifestoAsync(
                    erroFinal is null ? "concluida" : "erro",
                    DateTimeOffset.UtcNow,
                    erroFinal,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A failure to write the manifest is added to the returned error instead of being
            // thrown.
            erroFinal = CombinarErros(erroFinal, error.ToString());
        }

        // Set only after the final manifest attempt, so Finalizada means every worker and write
        // has finished.
        Volatile.Write(ref estado, Finalizada);
        // Keeps the queue worker's counts and replaces success and error with the combined
        // outcome.
        return resultado with
        {
            Sucesso = erroFinal is null,
            Erro = erroFinal,
        };
    }

    /// <summary>
    /// Sole reader of fila. It writes every window and event in channel order, then writes its own
    /// manifest and returns counts instead of throwing.
    /// </summary>
    private async Task<ResultadoSessaoDiagnosticoMusica> ProcessarFilaAsync()
    {
        var caminhoEventos = Path.Combine(DiretorioSessao, "eventos.ndjson");
        var caminhoMetricas = Path.Combine(DiretorioSessao, "metricas.csv");
        string? erro = null;

        try
        {
            await using var eventos = CriarStreamWriter(caminhoEventos);
            await using var metricas = CriarStreamWriter(caminhoMetricas);
            // The header's column order must match the field array in EscreverLinhaMetricaAsync.
            await metricas.WriteLineAsync(
                    "ordem,sequencia,inicio_ms,faixa,arquivo,sample_rate,canais,bits,codificacao,bytes,"
                    + "quadros,duracao_ms,rms_linear,rms_dbfs,pico_linear,pico_dbfs,amostras_clipadas,"
                    + "percentual_clipado,offset_dc,amostras_invalidas,bytes_ignorados")
                .ConfigureAwait(false);
            // The first event records the UTC start and the limits in force, so the log can be
            // read without the manifest.
            await EscreverEventoInternoAsync(eventos, new
            {
                ordem = 1,
                tipo = "sessao_iniciada",
                instanteUtc = instanteInicialUtc,
                duracaoMaximaMs = configuracao.DuracaoMaxima.TotalMilliseconds,
                duracaoMaximaAudioMs = configuracao.DuracaoMaximaAudioEfetiva.TotalMilliseconds,
                capacidadeFila = configuracao.CapacidadeFila,
                metadados,
            }).ConfigureAwait(false);

            // Ends when finalization completes the channel and every queued item has been read;
            // the waiting count drops as each item is dequeued.
            await foreach (var mensagem in fila.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                Interlocked.Decrement(ref registrosAguardando);
                if (mensagem is JanelaDiagnostico janela)
                {
                    // The written count rises only after all files and lines for the window are
                    // done; an exception leaves the loop and goes to the catch below.
                    await ProcessarJanelaAsync(janela, eventos, metricas).ConfigureAwait(false);
                    Interlocked.Increment(ref janelasGravadas);
                    continue;
                }

                if (mensagem is EventoDiagnostico evento)
                {
                    // The event's own sequence number and its registration time go into
                    // eventoOrdem and instanteUtc.
                    await EscreverEventoInternoAsync(eventos, new
                        {
                            ordem = 1,
                            tipo = evento.Tipo,
                            eventoOrdem = evento.Ordem,
                            instanteUtc = evento.RegistradoUtc,
                            inicioMs = evento.Inicio?.TotalMilliseconds,
                            sequenciaOrigem = evento.SequenciaOrigem,
                            dados = evento.Dados,
                        })
                        .ConfigureAwait(false);
                    Interlocked.Increment(ref eventosGravados);
                }
            }

            // The closing event holds a statistics snapshot; continuous-audio counters may still
            // change because that worker runs in parallel.
            await EscreverEventoInternoAsync(eventos, new
            {
                ordem = 1,
                tipo = "sessao_finalizada",
                instanteUtc = DateTimeOffset.UtcNow,
                estatisticas = CriarEstatisticas(),
            }).ConfigureAwait(false);

            await eventos.FlushAsync().ConfigureAwait(false);
            await metricas.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Completing with the error makes later TryWrite calls fail; items still queued are
            // not written.
            erro = error.ToString();
            fila.Writer.TryComplete(error);
        }

        try
        {
            // This manifest holds only the queue worker's outcome; FinalizarNucleoAsync overwrites
            // it after the continuous worker ends.
            await EscreverManifestoAsync(
                    erro is null ? "concluida" : "erro",
                    DateTimeOffset.UtcNow,
                    erro,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            erro = erro is null
                ? error.ToString()
                : erro + Environment.NewLine + error;
        }

        // Counts are read after the loop, so written counts reflect every item processed before
        // completion or failure.
        return new ResultadoSessaoDiagnosticoMusica(
            DiretorioSessao,
            CaminhoManifesto,
            Interlocked.Read(ref janelasAceitas),
            Interlocked.Read(ref janelasGravadas),
            Interlocked.Read(ref eventosAceitos),
            Interlocked.Read(ref eventosGravados),
            Interlocked.Read(ref descartadosFila),
            Interlocked.Read(ref registrosInvalidos),
            erro is null,
            erro);
    }

    /// <summary>
    /// Sole reader of filaAudioContinuo. It appends each block to one WAV, writes one index line
    /// per block, and returns the pooled buffer; errors come back as text.
    /// </summary>
    private async Task<string?> ProcessarAudioContinuoAsync()
    {
        var canal = filaAudioContinuo;
        if (canal is null)
        {
            return null;
        }

        string? erro = null;
        WaveFileWriter? wav = null;
        // The index is flushed every 32 blocks, so a long capture reaches disk in steps without
        // flushing on every block.
        var blocosDesdeFlush = 0;
        try
        {
            try
            {
                // Disposing the writer at the end of this block flushes and closes the index
                // before the WAV is finalized in the outer finally.
                await using var indice = CriarStreamWriter(CaminhoIndiceAudioContinuo);

                await foreach (var bloco in canal.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    try
                    {
                        // Criado no primeiro bloco, quando o formato da captura é conhecido.
                        wav ??= new WaveFileWriter(CaminhoAudioContinuo, bloco.Formato.CriarWaveFormat());
                        // The offset is the count of data bytes written before this block,
                        // excluding the WAV header, e.g. blocks of 4096 and 2048 bytes get offsets
                        // 0 and 4096.
                        var offsetGravacao = Interlocked.Read(ref bytesAudioContinuoGravados);
                        // Only the valid length is written, because the rented array can be longer
                        // than the block.
                        wav.Write(bloco.AudioAlugado, 0, bloco.Quantidade);
                        Interlocked.Add(ref bytesAudioContinuoGravados, bloco.Quantidade);
                        Interlocked.Increment(ref blocosAudioContinuoGravados);

                        // Each line ties the block's session time to its position in the WAV; the
                        // time axis follows received bytes and does not fill device gaps.
                        await EscreverEventoInternoAsync(indice, new
                            {
                                ordem = 1,
                                tipo = "bloco_audio_continuo",
                                blocoOrdem = bloco.Ordem,
                                registradoUtc = bloco.RegistradoUtc,
                                inicioMs = bloco.Inicio.TotalMilliseconds,
                                offsetGravacaoBytes = offsetGravacao,
                                tamanhoBytes = bloco.Quantidade,
                                duracaoMs = bloco.Quantidade * 1000d / bloco.Formato.BytesPorSegundo,
                                formato = bloco.Formato,
                            })
                            .ConfigureAwait(false);

                        blocosDesdeFlush++;
                        if (blocosDesdeFlush >= 32)
                        {
                            await indice.FlushAsync().ConfigureAwait(false);
                            blocosDesdeFlush = 0;
                        }
                    }
                    finally
                    {
                        // After dequeue the worker owns the array, so it is returned even when the
                        // write or the index line throws.
                        ArrayPool<byte>.Shared.Return(bloco.AudioAlugado, clearArray: false);
                    }
                }

                await indice.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // From here no more blocks are written; the error is kept for the final manifest.
                erro = error.ToString();
                // The flag is set before the wait so producers still arriving are refused and the
                // active count can only fall.
                Volatile.Write(ref workerAudioContinuoFalhou, 1);

                // Aguarda produtores que já passaram pela checagem de falha e devolve ao pool
                // os blocos que ficaram na fila.
                while (Volatile.Read(ref produtoresAudioContinuoAtivos) != 0)
                {
                    await Task.Yield();
                }

                // After all producers have left, nothing else can be queued, so this drain returns
                // every remaining buffer to the pool.
                while (canal.Reader.TryRead(out var pendente))
                {
                    ArrayPool<byte>.Shared.Return(pendente.AudioAlugado, clearArray: false);
                }
            }
        }
        finally
        {
            // WaveFileWriter atualiza os tamanhos do cabeçalho RIFF ao ser descartado.
            try
            {
                // When no block ever arrived, wav is null and no continuous WAV file is created.
                wav?.Dispose();
            }
            catch (Exception error)
            {
                erro = CombinarErros(erro, error.ToString());
            }
        }

        // Returns null on success; FinalizarNucleoAsync joins this with the queue worker's error.
        return erro;
    }

    /// <summary>
    /// Writes one window's files and its metric and event lines; the caller counts it as written
    /// only after this completes.
    /// </summary>
    private async Task ProcessarJanelaAsync(
        JanelaDiagnostico janela,
        StreamWriter eventos,
        StreamWriter metricas)
    {
        // Folder name from order, source sequence and start, e.g. order 12, sequence 345 and
        // 1500.7 ms give 000012_seq00000345_000001500ms; negative milliseconds are clamped to
        // zero.
        var nomePasta = $"{janela.Ordem:D6}_seq{janela.SequenciaOrigem:D8}_{Math.Max(0, (long)janela.Inicio.TotalMilliseconds):D9}ms";
        var diretorio = Path.Combine(DiretorioSessao, "janelas", nomePasta);
        Directory.CreateDirectory(diretorio);

        var caminhoMix = Path.Combine(diretorio, "mix.wav");
        // True only when TentarRegistrarJanela reused the mix copy; both tracks then point to one
        // mix.wav.
        var mesmaFaixa = ReferenceEquals(janela.AudioMix, janela.AudioVocal);
        var caminhoVocal = mesmaFaixa ? caminhoMix : Path.Combine(diretorio, "vocal.wav");
        var caminhoReconhecedor = janela.EntradaReconhecedor is null
            ? null
            : Path.Combine(diretorio, "reconhecedor.wav");

        // Each WAV is finished as soon as GravarWav returns, before the metrics are computed.
        GravarWav(caminhoMix, janela.AudioMix, janela.FormatoMix);
        if (!mesmaFaixa)
        {
            GravarWav(caminhoVocal, janela.AudioVocal, janela.FormatoVocal);
        }
        // The recognizer file is written only when both its audio and its format are present.
        if (caminhoReconhecedor is not null && janela.EntradaReconhecedor is not null && janela.FormatoEntradaReconhecedor is not null)
        {
            GravarWav(caminhoReconhecedor, janela.EntradaReconhecedor, janela.FormatoEntradaReconhecedor);
        }

        // Metrics are computed from the in-memory bytes, not from the written files.
        var metricasMix = CalculadoraMetricasAudioDiagnostico.Calcular(
            janela.AudioMix,
            janela.FormatoMix);
        // A shared track reuses the mix metrics instead of computing them twice.
        var metricasVocal = mesmaFaixa
            ? metricasMix
            : CalculadoraMetricasAudioDiagnostico.Calcular(janela.AudioVocal, janela.FormatoVocal);
        var metricasReconhecedor = janela.EntradaReconhecedor is not null
                && janela.FormatoEntradaReconhecedor is not null
            ? CalculadoraMetricasAudioDiagnostico.Calcular(
                janela.EntradaReconhecedor,
                janela.FormatoEntradaReconhecedor)
            : null;

        // Paths relative to the session folder keep the CSV and events valid if the folder is
        // moved.
        var relativoMix = ParaCaminhoRelativo(caminhoMix);
        var relativoVocal = ParaCaminhoRelativo(caminhoVocal);
        var relativoReconhecedor = caminhoReconhecedor is null
            ? null
            : ParaCaminhoRelativo(caminhoReconhecedor);

        // One CSV row per track; vocal gets its own row even when it points to the mix file.
        await EscreverLinhaMetricaAsync(
                metricas,
                janela,
                "mix",
                relativoMix,
                janela.AudioMix.Length,
                janela.FormatoMix,
                metricasMix)
            .ConfigureAwait(false);
        await EscreverLinhaMetricaAsync(
                metricas,
                janela,
                "vocal",
                relativoVocal,
                janela.AudioVocal.Length,
                janela.FormatoVocal,
                metricasVocal)
            .ConfigureAwait(false);
        if (metricasReconhecedor is not null
            && relativoReconhecedor is not null
            && janela.EntradaReconhecedor is not null
            && janela.FormatoEntradaReconhecedor is not null)
        {
            await EscreverLinhaMetricaAsync(
                    metricas,
                    janela,
                    "reconhecedor",
                    relativoReconhecedor,
                    janela.EntradaReconhecedor.Length,
                    janela.FormatoEntradaReconhecedor,
                    metricasReconhecedor)
                .ConfigureAwait(false);
        }

        // The event combines paths, formats, metrics and the caller's details, so one line
        // describes the whole window.
        await EscreverEventoInternoAsync(eventos, new
        {
            ordem = 1,
            tipo = "janela_audio",
            janelaOrdem = janela.Ordem,
            registradaUtc = janela.RegistradaUtc,
            sequenciaOrigem = janela.SequenciaOrigem,
            inicioMs = janela.Inicio.TotalMilliseconds,
            inicioRelativoSessao = true,
            vocalFoiIsolado = janela.VocalFoiIsolado,
            fonteReconhecedor = janela.FonteReconhecedor,
            fatorTempoRealSeparacao = janela.FatorTempoRealSeparacao,
            segundosDescartadosInicio = janela.SegundosDescartadosInicio,
            arquivos = new
            {
                mix = relativoMix,
                vocal = relativoVocal,
                reconhecedor = relativoReconhecedor,
            },
            formatos = new
            {
                mix = janela.FormatoMix,
                vocal = janela.FormatoVocal,
                reconhecedor = janela.FormatoEntradaReconhecedor,
            },
            metricas = new
            {
                mix = metricasMix,
                vocal = metricasVocal,
                reconhecedor = metricasReconhecedor,
            },
            detalhes = janela.Detalhes,
        }).ConfigureAwait(false);

        // Preserva a escrita imediata dos artefatos recebidos enquanto a sessão ainda está ativa.
        await eventos.FlushAsync().ConfigureAwait(false);
        // Flushing per window puts the CSV and the event log on disk while the session is still
        // capturing.
        await metricas.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites the whole manifest each time; a normal run writes it three times: capturando at
    /// start, then the queue worker's result, then the final one.
    /// </summary>
    private async Task EscreverManifestoAsync(
        string status,
        DateTimeOffset? concluidaUtc,
        string? erro,
        CancellationToken cancellationToken)
    {
        // Entries tied to continuous audio or the lyrics snapshot are null when that feature is
        // off, so readers can tell an absent file from a missing one.
        var manifesto = new
        {
            versaoEsquema = VersaoEsquema,
            tipo = "diagnostico_audio_musica",
            estado = status,
            criadaUtc = instanteInicialUtc,
            concluidaUtc,
            duracaoMaximaMs = configuracao.DuracaoMaxima.TotalMilliseconds,
            duracaoMaximaAudioMs = configuracao.DuracaoMaximaAudioEfetiva.TotalMilliseconds,
            duracaoMaximaAudioContinuoMs = configuracao
                .DuracaoMaximaAudioContinuoEfetiva?.TotalMilliseconds,
            capacidadeFila = configuracao.CapacidadeFila,
            capacidadeFilaAudioContinuo = configuracao.DuracaoMaximaAudioContinuoEfetiva is null
                ? null
                : (int?)configuracao.CapacidadeFilaAudioContinuo,
            limiteBytesAudioContinuo = configuracao.DuracaoMaximaAudioContinuoEfetiva is null
                ? null
                : (long?)configuracao.LimiteBytesAudioContinuo,
            documentos = new
            {
                eventos = "eventos.ndjson",
                metricas = "metricas.csv",
                janelas = "janelas/",
                letras = configuracao.SnapshotLetras is null ? null : "letras.json",
                audioContinuo = configuracao.DuracaoMaximaAudioContinuoEfetiva is null
                    ? null
                    : "audio/mix-original-continuo.wav",
                indiceAudioContinuo = configuracao.DuracaoMaximaAudioContinuoEfetiva is null
                    ? null
                    : "audio/mix-original-continuo.ndjson",
            },
            metadados,
            estatisticas = CriarEstatisticas(),
            erro,
        };

        // Serialized fully before the write, so the file only ever receives a complete JSON
        // document.
        var json = JsonSerializer.Serialize(manifesto, OpcoesManifesto);
        // UTF-8 without a byte-order mark, like every text file the session writes.
        await File.WriteAllTextAsync(CaminhoManifesto, json, new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each counter is read on its own, so the statistics are not one atomic snapshot while
    /// producers or workers are running.
    /// </summary>
    private object CriarEstatisticas()
    {
        return new
        {
            janelasAceitas = Interlocked.Read(ref janelasAceitas),
            janelasGravadas = Interlocked.Read(ref janelasGravadas),
            eventosAceitos = Interlocked.Read(ref eventosAceitos),
            eventosGravados = Interlocked.Read(ref eventosGravados),
            descartadosFila = Interlocked.Read(ref descartadosFila),
            registrosInvalidos = Interlocked.Read(ref registrosInvalidos),
            descartadosDuracao = Interlocked.Read(ref descartadosDuracao),
            audioContinuo = new
            {
                habilitado = configuracao.DuracaoMaximaAudioContinuoEfetiva.HasValue,
                falhou = Volatile.Read(ref workerAudioContinuoFalhou) != 0,
                blocosAceitos = Interlocked.Read(ref blocosAudioContinuoAceitos),
                blocosGravados = Interlocked.Read(ref blocosAudioContinuoGravados),
                blocosDescartadosFila = Interlocked.Read(ref blocosAudioContinuoDescartadosFila),
                blocosInvalidos = Interlocked.Read(ref blocosAudioContinuoInvalidos),
                blocosForaDuracao = Interlocked.Read(ref blocosAudioContinuoForaDuracao),
                bytesReservados = Interlocked.Read(ref bytesAudioContinuoReservados),
                bytesGravados = Interlocked.Read(ref bytesAudioContinuoGravados),
                duracaoGravadaMs = CalcularDuracaoAudioContinuoGravadaMs(),
                formatoObservado = formatoAudioContinuo,
            },
        };
    }

    /// <summary>
    /// Writes nothing when the configuration has no lyrics snapshot; the manifest then lists letras
    /// as null.
    /// </summary>
    private async Task EscreverSnapshotLetrasAsync(CancellationToken cancellationToken)
    {
        var snapshot = configuracao.SnapshotLetras;
        if (snapshot is null)
        {
            return;
        }

        var documento = new
        {
            versaoEsquema = snapshot.VersaoEsquema,
            tipo = "snapshot_letras_musica",
            criadoUtc = snapshot.CriadoUtc,
            algoritmoHash = snapshot.AlgoritmoHash,
            musicas = snapshot.Musicas,
        };

        // Indented like the manifest because it is a standalone document.
        var json = JsonSerializer.Serialize(documento, OpcoesManifesto);
        await File.WriteAllTextAsync(
                CaminhoSnapshotLetras,
                json,
                new UTF8Encoding(false),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One serialized object per WriteLineAsync, which is what makes the NDJSON files
    /// line-delimited.
    /// </summary>
    private static async Task EscreverEventoInternoAsync(StreamWriter writer, object evento)
    {
        var json = JsonSerializer.Serialize(evento, OpcoesJson);
        await writer.WriteLineAsync(json).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one CSV row for one track of a window, using the invariant culture throughout.
    /// </summary>
    private static async Task EscreverLinhaMetricaAsync(
        StreamWriter writer,
        JanelaDiagnostico janela,
        string faixa,
        string arquivo,
        int bytes,
        FormatoAudioDiagnostico formato,
        MetricasAudioDiagnostico valor)
    {
        // Field order must match the header written in ProcessarFilaAsync.
        var campos = new[]
        {
            janela.Ordem.ToString(CultureInfo.InvariantCulture),
            janela.SequenciaOrigem.ToString(CultureInfo.InvariantCulture),
            Formatar(janela.Inicio.TotalMilliseconds),
            faixa,
            arquivo,
            formato.TaxaAmostragem.ToString(CultureInfo.InvariantCulture),
            formato.Canais.ToString(CultureInfo.InvariantCulture),
            formato.BitsPorAmostra.ToString(CultureInfo.InvariantCulture),
            formato.Codificacao,
            bytes.ToString(CultureInfo.InvariantCulture),
            valor.Quadros.ToString(CultureInfo.InvariantCulture),
            Formatar(valor.DuracaoMs),
            Formatar(valor.RmsLinear),
            Formatar(valor.RmsDbFs),
            Formatar(valor.PicoLinear),
            Formatar(valor.PicoDbFs),
            valor.AmostrasClipadas.ToString(CultureInfo.InvariantCulture),
            Formatar(valor.PercentualClipado),
            Formatar(valor.OffsetDc),
            valor.AmostrasInvalidas.ToString(CultureInfo.InvariantCulture),
            valor.BytesIgnoradosNoFim.ToString(CultureInfo.InvariantCulture),
        };

        // Every field goes through EscaparCsv before joining, so text such as file paths cannot
        // split a row.
        await writer.WriteLineAsync(string.Join(',', campos.Select(EscaparCsv))).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposing the writer at the end of the method finalizes the WAV header sizes.
    /// </summary>
    private static void GravarWav(string caminho, byte[] audio, FormatoAudioDiagnostico formato)
    {
        using var writer = new WaveFileWriter(caminho, formato.CriarWaveFormat());
        writer.Write(audio, 0, audio.Length);
    }

    /// <summary>
    /// FileMode.Create truncates an existing file; FileShare.Read lets other processes read the log
    /// while it is being written.
    /// </summary>
    private static StreamWriter CriarStreamWriter(string caminho)
    {
        var stream = new FileStream(
            caminho,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 16 * 1024,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        // A 16 KB buffer with UTF-8 without a byte-order mark.
        return new StreamWriter(stream, new UTF8Encoding(false), bufferSize: 16 * 1024);
    }

    /// <summary>
    /// Slashes are normalized so paths look the same on every platform, e.g.
    /// janelas\000001_x\mix.wav becomes janelas/000001_x/mix.wav.
    /// </summary>
    private string ParaCaminhoRelativo(string caminho)
    {
        return Path.GetRelativePath(DiretorioSessao, caminho)
            .Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Copies from the offset onward, at most as many whole frames as the duration allows. E.g. 0.5
    /// s at 48000 Hz and alignment 4 allow 96000 bytes; a 200000-byte buffer with offset 8000 then
    /// yields a 96000-byte copy.
    /// </summary>
    private static byte[] CopiarLimitandoDuracao(
        byte[] audio,
        int deslocamento,
        FormatoAudioDiagnostico formato,
        TimeSpan duracaoMaxima)
    {
        var quadrosPermitidos = (long)Math.Floor(duracaoMaxima.TotalSeconds * formato.TaxaAmostragem);
        var bytesDisponiveis = (long)audio.Length - deslocamento;
        var bytesPermitidos = Math.Min(bytesDisponiveis, quadrosPermitidos * formato.AlinhamentoBloco);
        // The long result is capped at int.MaxValue before the cast so a huge allowance cannot
        // wrap.
        var quantidade = (int)Math.Min(int.MaxValue, bytesPermitidos);
        // Rounds down to a whole frame after the cap, which may not be aligned.
        quantidade -= quantidade % formato.AlinhamentoBloco;
        if (quantidade <= 0)
        {
            // An empty array tells the caller nothing remains; TentarRegistrarJanela treats an
            // empty mix or vocal copy as out of duration.
            return [];
        }

        var copia = new byte[quantidade];
        Buffer.BlockCopy(audio, deslocamento, copia, 0, quantidade);
        return copia;
    }

    /// <summary>
    /// Converts frames to skip into bytes, capped at the buffer length and rounded to whole frames.
    /// E.g. 480 frames at alignment 4 give 1920 bytes; negative frames give 0.
    /// </summary>
    private static int CalcularBytesDescartar(
        int quantidadeBytes,
        FormatoAudioDiagnostico formato,
        long quadrosDescartar)
    {
        var bytes = Math.Min((long)quantidadeBytes, Math.Max(0L, quadrosDescartar) * formato.AlinhamentoBloco);
        return (int)(bytes - bytes % formato.AlinhamentoBloco);
    }

    /// <summary>
    /// Claims as much of the remaining budget as fits, in whole frames. The CompareExchange loop
    /// lets concurrent producers reserve without a lock.
    /// </summary>
    private int TentarReservarBytesAudioContinuo(
        long limiteBytes,
        int solicitados,
        int alinhamentoBloco)
    {
        while (true)
        {
            var atual = Volatile.Read(ref bytesAudioContinuoReservados);
            var disponiveis = limiteBytes - atual;
            // Less than one frame left means the budget is spent, e.g. limit 1000, reserved 998,
            // alignment 4.
            if (disponiveis < alinhamentoBloco)
            {
                return 0;
            }

            // The request is reduced to what is left and rounded down, e.g. 10 bytes left and 400
            // requested at alignment 4 reserve 8.
            var reservar = (int)Math.Min(solicitados, disponiveis);
            reservar -= reservar % alinhamentoBloco;
            if (reservar <= 0)
            {
                return 0;
            }

            // Succeeds only if no other producer changed the total since it was read; otherwise
            // the loop rereads and recomputes.
            if (Interlocked.CompareExchange(ref bytesAudioContinuoReservados, atual + reservar, atual)
                == atual)
            {
                return reservar;
            }
        }
    }

    /// <summary>
    /// Duration from bytes actually written, e.g. 1,920,000 bytes at 192000 bytes per second give
    /// 10000 ms; without an observed format it is 0.
    /// </summary>
    private double CalcularDuracaoAudioContinuoGravadaMs()
    {
        var formato = formatoAudioContinuo;
        if (formato is null || formato.BytesPorSegundo <= 0)
        {
            return 0;
        }

        return Interlocked.Read(ref bytesAudioContinuoGravados) * 1000d / formato.BytesPorSegundo;
    }

    /// <summary>
    /// Blank texts count as no error; two real errors are joined on separate lines.
    /// </summary>
    private static string? CombinarErros(string? primeiro, string? segundo)
    {
        if (string.IsNullOrWhiteSpace(primeiro))
        {
            return string.IsNullOrWhiteSpace(segundo) ? null : segundo;
        }

        return string.IsNullOrWhiteSpace(segundo)
            ? primeiro
            : primeiro + Environment.NewLine + segundo;
    }

    /// <summary>
    /// Up to nine decimals without trailing zeros, e.g. 1.5 prints as 1.5 and 2.0 as 2.
    /// </summary>
    private static string Formatar(double valor)
    {
        return valor.ToString("0.#########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing value becomes an empty CSV field.
    /// </summary>
    private static string Formatar(double? valor)
    {
        return valor?.ToString("0.#########", CultureInfo.InvariantCulture) ?? "";
    }

    private static string EscaparCsv(string valor)
    {
        // O escape evita criar uma coluna ou linha extra quando um campo contém separador,
        // aspas ou quebra de linha.
        if (!valor.Contains(',') && !valor.Contains('"') && !valor.Contains('\r') && !valor.Contains('\n'))
        {
            return valor;
        }

        // Quotes inside the value are doubled and the whole field is quoted, e.g. ab"c becomes
        // "ab""c".
        return '"' + valor.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }

    /// <summary>
    /// Turns the session label into a folder-name fragment, e.g. " Ensaio / Final " becomes
    /// Ensaio___Final, because both spaces and the slash become underscores.
    /// </summary>
    private static string SanitizarNome(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "";
        }

        char[] invalidos = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(Math.Min(valor.Length, 40));
        var texto = valor.Trim();
        // The result is capped at 40 characters.
        for (var i = 0; i < texto.Length && builder.Length < 40; i++)
        {
            var caractere = texto[i];
            builder.Append(invalidos.Contains(caractere) || char.IsWhiteSpace(caractere)
                ? '_'
                : caractere);
        }

        // Leading and trailing underscores and dots are removed; a label made only of them yields
        // an empty string, and the folder name then has no label part.
        return builder.ToString().Trim('_', '.');
    }

    /// <summary>
    /// Common base for queue items, so windows and events share one channel and one order sequence.
    /// </summary>
    private abstract record MensagemDiagnostico(long Ordem);

    /// <summary>
    /// An accepted window with its own copies of every buffer; AudioMix and AudioVocal may be the
    /// same array, which the worker uses to write one file.
    /// </summary>
    private sealed record JanelaDiagnostico(
        long Ordem,
        long SequenciaOrigem,
        TimeSpan Inicio,
        byte[] AudioMix,
        FormatoAudioDiagnostico FormatoMix,
        byte[] AudioVocal,
        FormatoAudioDiagnostico FormatoVocal,
        bool VocalFoiIsolado,
        string FonteReconhecedor,
        byte[]? EntradaReconhecedor,
        FormatoAudioDiagnostico? FormatoEntradaReconhecedor,
        double? FatorTempoRealSeparacao,
        double SegundosDescartadosInicio,
        IReadOnlyDictionary<string, string> Detalhes,
        DateTimeOffset RegistradaUtc) : MensagemDiagnostico(Ordem);

    /// <summary>
    /// A text event; Inicio and SequenciaOrigem are optional, and Dados is an ordinal copy.
    /// </summary>
    private sealed record EventoDiagnostico(
        long Ordem,
        string Tipo,
        TimeSpan? Inicio,
        long? SequenciaOrigem,
        IReadOnlyDictionary<string, string> Dados,
        DateTimeOffset RegistradoUtc) : MensagemDiagnostico(Ordem);

    /// <summary>
    /// A continuous block whose AudioAlugado comes from ArrayPool and may be longer than
    /// Quantidade, the only bytes written.
    /// </summary>
    private sealed record BlocoAudioContinuoDiagnostico(
        long Ordem,
        TimeSpan Inicio,
        byte[] AudioAlugado,
        int Quantidade,
        FormatoAudioDiagnostico Formato,
        DateTimeOffset RegistradoUtc);
}

/// <summary>
/// Outcome of every TentarRegistrar call; only Aceito means the record entered a channel and the
/// worker now owns it.
/// </summary>
public enum ResultadoEnfileiramentoDiagnostico
{
    Aceito,
    /// <summary>
    /// The queue was full, either at the pre-check or at TryWrite.
    /// </summary>
    FilaCheia,
    /// <summary>
    /// Arguments failed validation, such as negative times, empty or misaligned buffers, or
    /// mismatched pairs.
    /// </summary>
    DadosInvalidos,
    /// <summary>
    /// The session is closing or closed; for continuous audio also when the feature is off or its
    /// worker failed.
    /// </summary>
    SessaoFinalizada,
    /// <summary>
    /// The start time exceeds the limit, the discard or truncation left nothing, or the continuous
    /// byte budget is spent.
    /// </summary>
    ForaDaDuracaoConfigurada,
    /// <summary>
    /// The WaveFormat is not supported, or a continuous block differs from the stream fixed by the
    /// first block.
    /// </summary>
    FormatoNaoSuportado,
    /// <summary>
    /// Mix and vocal differ in stream or frame count, or hold partial frames; returned only for
    /// windows.
    /// </summary>
    FaixasNaoAlinhadas
}
