/*
 * Mutable user settings with defaults: Holyrics connection and sending, the audio input device,
 * live transcription and translation, and music recognition, lyric following and diagnostics.
 */
namespace RalveLix;

public class ConfiguracaoApp
{
    /// <summary>
    /// Host and port are kept as strings; by default they point at loopback on port 8091.
    /// </summary>
    public string HolyricsIp { get; set; } = "127.0.0.1";
    public string HolyricsPorta { get; set; } = "8091";
    public string HolyricsToken { get; set; } = "";
    public bool EnviarHolyrics { get; set; }
    public bool UsarQuickPresentation { get; set; } = true;

    public string DispositivoAudioId { get; set; } = "";
    public string DispositivoAudioNome { get; set; } = "";

    public string ModeloWhisper { get; set; } = "Base";
    public int LinhasPorTelaAoVivo { get; set; } = 2;
    public bool GravarDiagnosticoAoVivo { get; set; }
    public string ModoTraducaoAoVivo { get; set; } = "SemTraducaoPortugues";
    public string ProvedorTraducaoAoVivo { get; set; } = "Microsoft";
    public string TradutorAzureEndpoint { get; set; } =
        "https://api.cognitive.microsofttranslator.com";
    public string TradutorAzureChave { get; set; } = "";
    public string TradutorAzureRegiao { get; set; } = "";
    public bool SepararVocalMusica { get; set; }
    public string ModeloSeparacaoVocalMusica { get; set; } = "UvrMdxNetVocFt";
    public string FonteWhisperMusica { get; set; } = "Automatico";
    public string MotorReconhecimentoMusica { get; set; } = "Qwen3";
    public string ModoAcompanhamentoMusica { get; set; } = "Qwen3";
    public bool CompararNemotronMusica { get; set; }
    public int VersaoPipelineMusica { get; set; }
    public int LinhasPorTelaMusica { get; set; } = 2;
    public double PercentualMinimoCorrespondenciaMusica { get; set; } = 80.0;
    public bool UsarContextoLetraMusica { get; set; }
    public string IdiomaLetraMusica { get; set; } = "pt";
    public double DuracaoPausaVocalSegundos { get; set; } = 1.8;
    public bool IgnorarFalasExtrasMusica { get; set; } = true;
    public bool GravarDiagnosticoMusica { get; set; }
    public bool TemaEscuro { get; set; } = false;

    /// <summary>
    /// Shallow copy via MemberwiseClone. Every property is a string, bool, int or double, so the
    /// copy can be changed without affecting the original.
    /// </summary>
    internal ConfiguracaoApp CriarCopia() => (ConfiguracaoApp)MemberwiseClone();
}
