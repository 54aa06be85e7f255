/*
 * Records a WAVE format as a diagnostic snapshot and can rebuild an NAudio WaveFormat from it.
 * TentarCriar rejects null formats and non-positive sizes, and resolves extensible formats through
 * their subformat GUID. It keeps only formats it can name as "pcm" or "ieee-float".
 * CriarWaveFormat and MesmoFluxo both depend on that stored name.
 */
using NAudio.Wave;

namespace RalveLix;

// Retrato do formato de um fluxo de áudio capturado, restrito a PCM inteiro
// (8, 16, 24 ou 32 bits) e a ponto flutuante IEEE de 32 bits.
public sealed record FormatoAudioDiagnostico(
    int TaxaAmostragem,
    int Canais,
    int BitsPorAmostra,
    int AlinhamentoBloco,
    int BytesPorSegundo,
    string Codificacao)
{
    /// <summary>
    /// These subformat GUIDs are compared against WaveFormatExtensible.SubFormat to map extensible
    /// formats onto plain PCM or IEEE float.
    /// </summary>
    private static readonly Guid SubtipoPcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtipoIeeeFloat = new("00000003-0000-0010-8000-00AA00389B71");

    internal bool EhPcm => string.Equals(Codificacao, "pcm", StringComparison.Ordinal);

    internal bool EhFloat => string.Equals(Codificacao, "ieee-float", StringComparison.Ordinal);

    internal static bool TentarCriar(WaveFormat? formato, out FormatoAudioDiagnostico? retrato)
    {
        retrato = null;
        if (formato is null
            || formato.SampleRate <= 0
            || formato.Channels <= 0
            || formato.BlockAlign <= 0
            || formato.AverageBytesPerSecond <= 0)
        {
            return false;
        }

        WaveFormatEncoding codificacao = formato.Encoding;
        // An extensible format's own Encoding is the Extensible tag. With an unrecognised
        // subformat the tag stays Extensible, so the switch below returns null and creation fails.
        if (formato is WaveFormatExtensible extensivel)
        {
            if (extensivel.SubFormat == SubtipoPcm)
            {
                codificacao = WaveFormatEncoding.Pcm;
            }
            else if (extensivel.SubFormat == SubtipoIeeeFloat)
            {
                codificacao = WaveFormatEncoding.IeeeFloat;
            }
        }

        // For example, 24-bit PCM gives "pcm", while 64-bit float or 12-bit PCM give null.
        string? nomeCodificacao = codificacao switch
        {
            WaveFormatEncoding.Pcm when formato.BitsPerSample is 8 or 16 or 24 or 32 => "pcm",
            WaveFormatEncoding.IeeeFloat when formato.BitsPerSample == 32 => "ieee-float",
            _ => null,
        };

        if (nomeCodificacao is null)
        {
            return false;
        }

        retrato = new FormatoAudioDiagnostico(
            formato.SampleRate,
            formato.Channels,
            formato.BitsPerSample,
            formato.BlockAlign,
            formato.AverageBytesPerSecond,
            nomeCodificacao);
        return true;
    }

    internal WaveFormat CriarWaveFormat()
    {
        // Any record whose Codificacao is not exactly "ieee-float" is rebuilt as integer PCM from
        // its rate, bits and channels.
        if (!EhFloat)
        {
            return new WaveFormat(TaxaAmostragem, BitsPorAmostra, Canais);
        }

        return WaveFormat.CreateIeeeFloatWaveFormat(TaxaAmostragem, Canais);
    }

    /// <summary>
    /// Unlike the record's generated equality, this comparison leaves out BytesPorSegundo.
    /// </summary>
    internal bool MesmoFluxo(FormatoAudioDiagnostico outro)
        => TaxaAmostragem == outro.TaxaAmostragem
           && Canais == outro.Canais
           && BitsPorAmostra == outro.BitsPorAmostra
           && AlinhamentoBloco == outro.AlinhamentoBloco
           && string.Equals(Codificacao, outro.Codificacao, StringComparison.Ordinal);
}
