/*
 * Cuts a continuous stream of whole PCM frames into fixed-length windows that start every interval
 * frames, optionally preceded by one shorter window from frame zero. Every Adicionar overload
 * funnels into the span version, which appends the frames to an internal buffer, emits each window
 * the received total now covers, and then drops frames that lie before the next window start.
 * Window positions are absolute frame counts since construction or Resetar, and
 * quadroInicialBuffer maps them to buffer offsets. Durations are rounded to whole frames once in
 * the constructor, so all emitted times follow those frame counts.
 */
using NAudio.Wave;

namespace RalveLix;

/// <summary>
/// A half-open frame range [QuadroInicial, QuadroFinalExclusivo), with Inicio and Fim being those
/// frames divided by the sample rate; Sequencia numbers every emitted window from zero, the partial
/// one included.
/// </summary>
public sealed record JanelaAudioContinuoMusica(
    byte[] Audio,
    WaveFormat Formato,
    long Sequencia,
    long QuadroInicial,
    long QuadroFinalExclusivo,
    TimeSpan Inicio,
    TimeSpan Fim,
    bool EhParcial);

/// <summary>
/// Remonta a corrente periódica de áudio em janelas determinísticas. A retenção é limitada a uma
/// janela e apenas quadros de áudio são copiados; buffers temporários de chamadas não são mantidos.
/// </summary>
public sealed class JaneladorAudioContinuoMusica
{
    private readonly int quadrosPorJanela;
    private readonly int quadrosPorIntervalo;
    private readonly int bytesPorJanela;
    private readonly int? quadrosPrimeiraJanelaParcial;
    private byte[] buffer;
    private int bytesNoBuffer;
    /// <summary>
    /// Absolute frame index held at buffer[0]; it only advances when consumed frames are discarded.
    /// </summary>
    private long quadroInicialBuffer;
    /// <summary>
    /// Absolute start of the next full window, advanced by one interval after each full window.
    /// </summary>
    private long proximoQuadroInicialJanela;
    private long totalQuadrosRecebidos;
    private long totalJanelasEmitidas;
    /// <summary>
    /// Full windows also set this, so the partial window is never created after a discard and its
    /// read from buffer offset zero stays valid.
    /// </summary>
    private bool primeiraJanelaParcialEmitida;

    public JaneladorAudioContinuoMusica(WaveFormat formato, OpcoesJaneladorAudioContinuoMusica? opcoes = null)
    {
        Formato = formato ?? throw new ArgumentNullException(nameof(formato));
        if (Formato.SampleRate <= 0 || Formato.BlockAlign <= 0 || Formato.Channels <= 0)
            throw new ArgumentException("O WaveFormat é inválido.", nameof(formato));

        var o = opcoes ?? new OpcoesJaneladorAudioContinuoMusica();
        ValidarOpcoes(o);
        quadrosPorJanela = ConverterEmQuadros(o.DuracaoJanela, Formato.SampleRate);
        quadrosPorIntervalo = ConverterEmQuadros(o.IntervaloJanelas, Formato.SampleRate);
        quadrosPrimeiraJanelaParcial = o.DuracaoPrimeiraJanelaParcial is { } parcial
            ? ConverterEmQuadros(parcial, Formato.SampleRate)
            : null;
        // Checked after rounding, so both limits compare whole frame counts.
        if (quadrosPorIntervalo > quadrosPorJanela)
            throw new ArgumentOutOfRangeException(nameof(opcoes), "O intervalo não pode ser maior que a janela.");
        // A null partial compares false here and passes.
        if (quadrosPrimeiraJanelaParcial >= quadrosPorJanela)
            throw new ArgumentOutOfRangeException(nameof(opcoes), "A primeira janela parcial deve ser menor que a janela completa.");

        bytesPorJanela = checked(quadrosPorJanela * Formato.BlockAlign);
        // Starts at one window; it grows only when a single call brings more than fits and never
        // shrinks.
        buffer = new byte[bytesPorJanela];
        DuracaoJanelaEfetiva = TimeSpan.FromSeconds(quadrosPorJanela / (double)Formato.SampleRate);
        IntervaloEfetivo = TimeSpan.FromSeconds(quadrosPorIntervalo / (double)Formato.SampleRate);
    }

    public WaveFormat Formato { get; }
    public TimeSpan DuracaoJanelaEfetiva { get; }
    public TimeSpan IntervaloEfetivo { get; }
    public long TotalQuadrosRecebidos => totalQuadrosRecebidos;
    public long TotalJanelasEmitidas => totalJanelasEmitidas;
    public int QuadrosRetidos => bytesNoBuffer / Formato.BlockAlign;

    public IReadOnlyList<JanelaAudioContinuoMusica> Adicionar(byte[] audio)
    {
        ArgumentNullException.ThrowIfNull(audio);
        return Adicionar(audio.AsSpan());
    }

    /// <summary>
    /// Aceita um par bytes + deslocamento + quantidade, incluindo blocos maiores que a janela.
    /// A implementação copia apenas os quadros do trecho indicado.
    /// </summary>
    public IReadOnlyList<JanelaAudioContinuoMusica> Adicionar(byte[] audio, int deslocamento, int quantidade)
    {
        ArgumentNullException.ThrowIfNull(audio);
        // Written as a subtraction so that deslocamento plus quantidade cannot overflow.
        if (deslocamento < 0 || quantidade < 0 || deslocamento > audio.Length - quantidade)
            throw new ArgumentOutOfRangeException(nameof(deslocamento));

        return Adicionar(audio.AsSpan(deslocamento, quantidade));
    }

    public IReadOnlyList<JanelaAudioContinuoMusica> Adicionar(ReadOnlySpan<byte> audio)
    {
        if (audio.Length % Formato.BlockAlign != 0)
            throw new ArgumentException("O bloco deve conter somente quadros completos.", nameof(audio));
        // Empty input returns no windows and leaves all counters untouched.
        if (audio.IsEmpty)
            return [];

        GarantirCapacidade(checked(bytesNoBuffer + audio.Length));
        audio.CopyTo(buffer.AsSpan(bytesNoBuffer));
        bytesNoBuffer += audio.Length;
        totalQuadrosRecebidos += audio.Length / Formato.BlockAlign;

        List<JanelaAudioContinuoMusica>? emitidas = null;
        // With 48000 Hz and a 3 s partial (144000 frames), the first call that brings the total to
        // 144000 or more emits frames 0 to 144000 as window 0.
        if (!primeiraJanelaParcialEmitida && quadrosPrimeiraJanelaParcial is int parcial && totalQuadrosRecebidos >= parcial)
        {
            emitidas = [CriarJanela(0, parcial, true)];
            primeiraJanelaParcialEmitida = true;
        }

        // With a 10 s window and 5 s interval (480000 and 240000 frames), reaching 500000 frames
        // emits frames 0 to 480000 and moves the next start to 240000; one large call can emit
        // several windows.
        while (totalQuadrosRecebidos >= proximoQuadroInicialJanela + quadrosPorJanela)
        {
            emitidas ??= [];
            emitidas.Add(CriarJanela(proximoQuadroInicialJanela, quadrosPorJanela, false));
            primeiraJanelaParcialEmitida = true;
            proximoQuadroInicialJanela += quadrosPorIntervalo;
        }

        DescartarQuadrosConsumidos();
        return emitidas ?? (IReadOnlyList<JanelaAudioContinuoMusica>)[];
    }

    public void Resetar()
    {
        // Only the used bytes need clearing, because the discard step already zeroes the rest;
        // capacity is kept.
        if (bytesNoBuffer > 0)
            Array.Clear(buffer, 0, bytesNoBuffer);
        bytesNoBuffer = 0;
        quadroInicialBuffer = 0;
        proximoQuadroInicialJanela = 0;
        totalQuadrosRecebidos = 0;
        totalJanelasEmitidas = 0;
        primeiraJanelaParcialEmitida = false;
    }

    private JanelaAudioContinuoMusica CriarJanela(long quadroInicial, int quantidadeQuadros, bool ehParcial)
    {
        // Converts the absolute frame to a byte offset relative to the frames still retained.
        var inicioBytes = checked((int)(quadroInicial - quadroInicialBuffer) * Formato.BlockAlign);
        var tamanho = checked(quantidadeQuadros * Formato.BlockAlign);
        // Cada janela emitida recebe uma cópia própria somente desse bloco lógico,
        // sem manter referências ao buffer interno.
        var audio = new byte[tamanho];
        buffer.AsSpan(inicioBytes, tamanho).CopyTo(audio);
        var quadroFinalExclusivo = quadroInicial + quantidadeQuadros;
        var janela = new JanelaAudioContinuoMusica(
            audio,
            Formato,
            totalJanelasEmitidas,
            quadroInicial,
            quadroFinalExclusivo,
            ParaTempo(quadroInicial),
            ParaTempo(quadroFinalExclusivo),
            ehParcial);
        totalJanelasEmitidas++;
        return janela;
    }

    private void DescartarQuadrosConsumidos()
    {
        // Frames before the next window start are never read again, so after a discard fewer than
        // one window of frames stays retained.
        var quadrosConsumidos = Math.Min(
            proximoQuadroInicialJanela - quadroInicialBuffer,
            totalQuadrosRecebidos - quadroInicialBuffer);
        if (quadrosConsumidos <= 0)
            return;

        var bytesConsumidos = checked((int)quadrosConsumidos * Formato.BlockAlign);
        var restantes = bytesNoBuffer - bytesConsumidos;
        if (restantes > 0)
            Buffer.BlockCopy(buffer, bytesConsumidos, buffer, 0, restantes);
        // Zeroes the tail left behind by the shift, so the bytes past bytesNoBuffer stay zero.
        Array.Clear(buffer, restantes, bytesConsumidos);
        bytesNoBuffer = restantes;
        quadroInicialBuffer += quadrosConsumidos;
    }

    private void GarantirCapacidade(int capacidadeNecessaria)
    {
        if (capacidadeNecessaria <= buffer.Length)
            return;
        var novaCapacidade = buffer.Length;
        while (novaCapacidade < capacidadeNecessaria)
            novaCapacidade = Math.Max(checked(novaCapacidade * 2), capacidadeNecessaria);
        Array.Resize(ref buffer, novaCapacidade);
    }

    private TimeSpan ParaTempo(long quadro) => TimeSpan.FromSeconds(quadro / (double)Formato.SampleRate);

    private static int ConverterEmQuadros(TimeSpan duracao, int taxaAmostragem)
    {
        var quadros = duracao.TotalSeconds * taxaAmostragem;
        if (!double.IsFinite(quadros) || quadros > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(duracao));

        // 10 ms at 44100 Hz gives 441 frames; a 0.5-frame duration rounds up to 1, and any nonzero
        // result smaller than that is raised to 1.
        return Math.Max(1, checked((int)Math.Round(quadros, MidpointRounding.AwayFromZero)));
    }

    private static void ValidarOpcoes(OpcoesJaneladorAudioContinuoMusica opcoes)
    {
        // Caps the window at one minute, which bounds the initial buffer size.
        if (opcoes.DuracaoJanela <= TimeSpan.Zero || opcoes.DuracaoJanela > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(OpcoesJaneladorAudioContinuoMusica.DuracaoJanela));
        if (opcoes.IntervaloJanelas <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(OpcoesJaneladorAudioContinuoMusica.IntervaloJanelas));
        if (opcoes.DuracaoPrimeiraJanelaParcial is { } parcial && parcial <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(OpcoesJaneladorAudioContinuoMusica.DuracaoPrimeiraJanelaParcial));
    }
}
