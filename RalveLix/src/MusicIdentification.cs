/*
 * Plain data holders for song identification: a song with its lyrics and slides, a scored
 * candidate match against one song slide, and a result that carries the chosen candidate and its
 * runner-up. Logic lives only in the derived members: the result flags ambiguity from its margin,
 * and both candidate and result report whether the match used a window that starts before the
 * matched slide.
 */
namespace RalveLix;

public class MusicaItem
{
    public string Titulo { get; set; } = "";
    public string Artista { get; set; } = "";
    public int Ordem { get; set; }
    public string ArquivoOrigem { get; set; } = "";
    public string Letra { get; set; } = "";
    public List<string> Slides { get; set; } = new();

    /// <summary>
    /// Shows the order number and title, so Ordem 3 with Titulo "Santo" gives "3. Santo".
    /// </summary>
    public override string ToString()
    {
        return $"{Ordem}. {Titulo}";
    }
}

public sealed class CandidatoMusica
{
    public int IndiceMusica { get; set; } = -1;
    public int IndiceSlide { get; set; } = -1;
    public MusicaItem? Musica { get; set; }
    public int QuantidadeSlides { get; set; }
    public double ScoreLexical { get; set; }
    public double AjusteSequencial { get; set; }
    public double ScoreOrdenacao { get; set; }
    public double Confianca { get; set; }
    public bool EhRepeticao { get; set; }
    public int IndiceInicioJanela { get; set; } = -1;
    public int IndiceSlideFim { get; set; } = -1;
    public string Texto { get; set; } = "";

    /// <summary>
    /// True only when a window start was set and lies before the matched slide; a start of 2 with
    /// slide 4 is true, while a start of 4 or the default -1 is false.
    /// </summary>
    public bool UsouContextoAnterior =>
        IndiceInicioJanela >= 0 && IndiceInicioJanela < IndiceSlide;

    internal string TextoNormalizado { get; set; } = "";
    internal string TextoAlvoNormalizado { get; set; } = "";
    internal double ScoreLexicalLinhaAlvo { get; set; }
    internal double PesoInformativoCorrespondente { get; set; }
    internal double SimilaridadeOrdem { get; set; }
}

public class ResultadoMusica
{
    public int IndiceMusica { get; set; } = -1;
    public int IndiceSlide { get; set; } = -1;
    public MusicaItem? Musica { get; set; }
    public string Texto { get; set; } = "";
    public double Confianca { get; set; }
    public int QuantidadeSlides { get; set; }
    public double ScoreLexical { get; set; }
    public double AjusteSequencial { get; set; }
    public double ScoreOrdenacao { get; set; }
    public int QuantidadeTokensOuvidos { get; set; }
    public double PesoInformativoOuvido { get; set; }
    public double PesoInformativoCorrespondente { get; set; }
    public double SimilaridadeOrdem { get; set; }
    public int IndiceInicioJanela { get; set; } = -1;
    public int IndiceSlideFim { get; set; } = -1;

    public CandidatoMusica? MelhorCandidato { get; set; }
    public CandidatoMusica? SegundoMelhor { get; set; }

    /// <summary>
    /// When there is no runner-up, these report 0 instead of null.
    /// </summary>
    public double ConfiancaSegundoMelhor => SegundoMelhor?.Confianca ?? 0;
    public double ScoreLexicalSegundoMelhor => SegundoMelhor?.ScoreLexical ?? 0;
    public double ScoreOrdenacaoSegundoMelhor => SegundoMelhor?.ScoreOrdenacao ?? 0;

    public double Margem { get; set; }
    public double MargemLexical { get; set; }

    /// <summary>
    /// Ambiguous only when a runner-up exists and Margem is under 0.06; a Margem of 0.05 with a
    /// runner-up is ambiguous, but the same margin without one is not.
    /// </summary>
    public bool Ambiguo => SegundoMelhor != null && Margem < 0.06;
    public bool UsouContextoAnterior =>
        IndiceInicioJanela >= 0 && IndiceInicioJanela < IndiceSlide;
}
