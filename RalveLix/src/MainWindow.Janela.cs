/*
 * Builds the main window and connects its settings, file transcription, song list and shell
 * actions. The constructor sets up the models folder and its managers, fills the combo boxes from
 * their catalogs, initializes the music tab and then loads the saved settings.
 * CarregarConfiguracao copies the loaded ConfiguracaoApp into the controls and into mirror fields
 * such as holyricsIp and limiarCorrespondenciaMusicaSessao. SalvarConfiguracao writes the controls
 * back into that same instance before persisting it. File and song-list actions are enabled or
 * ignored according to SessaoEmAndamento, modoMusicaAtivo and several re-entry flags, which keep
 * selections made by code apart from clicks made by the operator.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Whisper.net.LibraryLoader;

namespace RalveLix;

/// <summary>
/// Construction of the window, settings, file transcription, song list and the shell actions.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// File name of the voice-activity model. The constructor joins it to pastaModelos to build
    /// caminhoModeloVad, and it is also registered as a removable single-file model in
    /// CriarDefinicoesModelosArmazenados.
    /// </summary>
    private const string NomeArquivoModeloVad = "ggml-silero-v6.2.0.bin";

    /// <summary>
    /// Separation models have no downloader; they are placed by hand under the models folder with
    /// these names.
    /// </summary>
    private const string ArquivoModeloUvrMdxNetVocFt = "UVR-MDX-NET-Voc_FT.onnx";
    /// <summary>
    /// Registered with a Pasta target, so the storage manager treats this whole folder as one
    /// removable unit rather than as separate files.
    /// </summary>
    private const string PastaModeloSpleeterFp16 = "sherpa-onnx-spleeter-2stems-fp16";

    /// <summary>
    /// Settings key of each music engine, in the order of cmbMotorReconhecimentoMusica.
    /// </summary>
    private static readonly string[] ChavesMotorReconhecimentoMusica = ["Pausas", "Qwen3", "Whisper"];

    private static readonly TimeSpan LimiteLogicoVetoFalaExtra = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Each area of shared state has its own lock object. Code that touches one of these areas must
    /// take the matching lock, not a neighbouring one.
    /// </summary>
    private readonly object bufferLock = new();
    private readonly object legendaHolyricsLock = new();
    private readonly object lockAcompanhamentoContinuoMusica = new();
    private readonly object lockAntecipacaoWhisperMusica = new();
    private readonly object lockDiagnosticoMusica = new();
    private readonly object lockEstadoProcessamentoSaidaAoVivo = new();
    private readonly object lockFilaFrasesMusica = new();
    private readonly object lockFilaVetoFalaExtraMusica = new();
    private readonly object lockFraseMusica = new();
    private readonly object lockNemotronShadowMusica = new();
    private readonly object lockPausasMusica = new();
    private readonly object lockRastreadorMusica = new();
    private readonly object lockSeparacaoVocal = new();

    /// <summary>
    /// Unlike the other buffers, this stream is not readonly, so it can be replaced by a new stream
    /// instead of only being written to.
    /// </summary>
    private MemoryStream bufferAudioAoVivo = new();
    private readonly MemoryStream bufferDiagnosticoPausasMusica = new();
    private readonly MemoryStream bufferFraseMusica = new();
    private readonly MemoryStream bufferIntervaloPausasMusica = new();
    private string bufferLegendaHolyrics = "";
    /// <summary>
    /// Both arrays start empty rather than null, so their Length can be read before any audio has
    /// arrived.
    /// </summary>
    private byte[] preRollMusica = Array.Empty<byte>();
    private byte[] sobreposicaoAudio = Array.Empty<byte>();

    /// <summary>
    /// Separate send controllers keep the live-caption sends apart from the music sends.
    /// </summary>
    private readonly ControleEnvioHolyricsAoVivo controleEnvioHolyricsAoVivo = new();
    private readonly ControleEnvioHolyricsMusica controleEnvioHolyricsMusica = new();
    /// <summary>
    /// Any Holyrics request that runs past five seconds is cancelled by HttpClient and ends in an
    /// exception instead of waiting.
    /// </summary>
    private readonly HttpClient httpClientHolyrics = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Both semaphores start with one free slot and allow at most one, so each works as an async
    /// mutex: one music send to Holyrics at a time, and one Whisper music call at a time.
    /// </summary>
    private readonly SemaphoreSlim travaEnvioHolyricsMusica = new(1, 1);
    private readonly SemaphoreSlim travaWhisperMusica = new(1, 1);
    /// <summary>
    /// Mirror fields for the Holyrics connection, filled together with their text boxes in
    /// CarregarConfiguracao through chained assignments.
    /// </summary>
    private string holyricsIp = "";
    private string holyricsPorta = "";
    private string holyricsToken = "";
    private bool holyricsUsarQuickPresentation;

    private readonly List<MMDevice> dispositivosEntrada = new();
    private readonly List<string> historicoTextoAoVivo = new();
    private string ultimoTextoAoVivo = "";
    private DateTime ultimaAtualizacaoNivel;
    /// <summary>
    /// Starts at the catalog's default provider, so the field holds a usable descriptor before any
    /// session chooses one.
    /// </summary>
    private DescritorProvedorTraducaoAoVivo provedorTraducaoAoVivoSessao =
        CatalogoProvedoresTraducaoAoVivo.Obter(CatalogoProvedoresTraducaoAoVivo.Padrao);

    private readonly ObservableCollection<MusicaItem> musicasCulto = new();
    private readonly ObservableCollection<BlocoLetraMusicaViewModel> blocosLetraMusica = new();
    private readonly RastreadorTemporalMusica rastreadorTemporalMusica = new();
    /// <summary>
    /// -1 means no start block is chosen yet. Clicking a lyric block before a session sets it to
    /// that block's first line.
    /// </summary>
    private int indiceInicioTelaMusica = -1;
    /// <summary>
    /// Both line indices use -1 for "no line". They are read together with the matching song
    /// reference in AplicarMarcacoesListaLetraMusica.
    /// </summary>
    private int indiceLinhaEntendidaListaLetraMusica = -1;
    private int indiceUltimaLinhaConfirmadaListaLetraMusica = -1;
    private bool mostrarLetraCompletaMusica;
    private string idiomaLetraMusicaSessao = PoliticaIdiomaLetraMusica.Portugues;
    private string fonteWhisperMusicaSessao = nameof(FonteWhisperMusica.Automatico);
    private TipoModeloSeparacaoVocal modeloSeparacaoVocalMusicaSessao = TipoModeloSeparacaoVocal.UvrMdxNetVocFt;
    /// <summary>
    /// Stored as a fraction of the largest allowed percentage, which is the same form
    /// ValidarPercentualMinimoCorrespondenciaMusica writes. For example, 85 % becomes 0.85.
    /// </summary>
    private double limiarCorrespondenciaMusicaSessao =
        PercentualMinimoCorrespondenciaPadrao / MaiorPercentualCorrespondenciaPermitido;
    private string linhaEsperadaIntervaloPausas = string.Empty;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any cancellation has been queued
    /// returns at once.
    /// </summary>
    private Task tarefaCancelamentoFilaVetoFalaExtraMusica = Task.CompletedTask;
    /// <summary>
    /// The evaluator receives the real-time factor limit for separation when the window is built.
    /// </summary>
    private readonly AvaliadorDesempenhoSeparacaoVocal avaliadorDesempenhoSeparacaoVocal = new(LimiteFatorTempoRealSeparacao);

    private Task tarefaEncerramentoAcompanhamentoContinuoMusica = Task.CompletedTask;
    private List<PosicaoLetraAcompanhamentoContinuo> mapaLetraAcompanhamentoContinuo = [];
    private int indiceAutoritativoAcompanhamentoContinuo;
    private int indiceMusicaAutoritativaAcompanhamentoContinuo;
    private int inicioPaginaAutoritativaAcompanhamentoContinuo;
    /// <summary>
    /// -1 means no song has had its page anticipated yet.
    /// </summary>
    private int indiceMusicaAntecipadorPaginaContinuo = -1;
    private int linhasPorPaginaAcompanhamentoContinuo = 1;

    /// <summary>
    /// Readonly and built in the constructor with a one-second interval. It is not started here.
    /// </summary>
    private readonly DispatcherTimer temporizadorInterface;
    /// <summary>
    /// CarregarConfiguracao replaces this instance. SalvarConfiguracao then changes that same
    /// instance, so any value the controls do not cover keeps its loaded content when saved.
    /// </summary>
    private ConfiguracaoApp configuracaoApp = new();

    /// <summary>
    /// These shortcuts read the per-session fields rather than the controls.
    /// </summary>
    private bool UsarModoPausasMusica => usarModoPausasMusicaSessao;

    private bool UsarMotorQwen3Musica => usarMotorQwen3MusicaSessao;

    private bool UsarPipelineContinuoMusica => usarPipelineContinuoMusicaSessao;

    private bool IgnorarFalasExtrasMusicaSessao => ignorarFalasExtrasMusicaSessao;

    /// <summary>
    /// True when the engine chosen for this session has been loaded.
    /// </summary>
    private bool MotorReconhecimentoMusicaDisponivel =>
        UsarMotorQwen3Musica ? motorQwen3Musica is not null : whisperProcessorTempoReal is not null;

    /// <summary>
    /// After a fallback only the continuous pipeline stops routing to the separator; the Whisper
    /// phrases keep their windows, which the separation worker passes on as the original mix.
    /// </summary>
    private bool DeveEncaminharParaSeparacaoVocal =>
        pipelineSeparacaoVocalAtivo && !(separacaoVocalEmFallback && UsarPipelineContinuoMusica);

    /// <summary>
    /// Pause mode takes precedence over the Qwen3 flag. Whisper is named only when neither applies.
    /// </summary>
    private string NomeMotorReconhecimentoMusica =>
        UsarModoPausasMusica ? "pausas" : UsarMotorQwen3Musica ? "qwen3-asr" : "whisper";

    /// <summary>
    /// Positional part: what the interface did with one continuous-mode decision.
    /// </summary>
    private sealed partial record ResultadoAplicacaoExibicaoContinuo(
        bool InterfaceDescartouDecisao,
        string MotivoAplicacao,
        int IndiceMusicaAntes,
        int InicioBlocoAntes,
        int IndiceMusicaDepois,
        int InicioBlocoDepois,
        bool AtualizouPosicao,
        bool AtualizouPagina,
        bool ProduziuPedidoHolyrics,
        bool ChamouAgendamentoHolyrics,
        string? MotivoSupressaoHolyrics,
        ChaveBlocoLetraMusica? BlocoSolicitado);

    /// <summary>
    /// InitializeComponent runs first because every later step reads or assigns named controls.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Every model manager below receives this same folder, under
        // LocalApplicationData\RalveLix\Modelos.
        pastaModelos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalveLix",
            "Modelos");
        caminhoModeloVad = Path.Combine(pastaModelos, NomeArquivoModeloVad);
        gerenciadorModelosWhisper = new GerenciadorModelosWhisper(pastaModelos);
        gerenciadorModeloM2M100 = GerenciadorModeloM2M100.Criar(pastaModelos);
        // The leftover patterns are matched at the root of the models folder. Only *.download
        // omits recursivo: false and so uses the parameter's default.
        gerenciadorArmazenamentoModelos = new GerenciadorArmazenamentoModelos(
            pastaModelos,
            CriarDefinicoesModelosArmazenados(),
            [
                new PadraoTemporarioModelo(".", "*.tmp", recursivo: false),
                new PadraoTemporarioModelo(".", "*.tmp-*", recursivo: false),
                new PadraoTemporarioModelo(".", "*.download"),
                new PadraoTemporarioModelo(".", "*.extracting", recursivo: false),
                new PadraoTemporarioModelo(".", "*.old", recursivo: false)
            ]);
        // The registration returned here is kept in a field for the lifetime of the window.
        registroUsoArmazenamentoModelos = gerenciadorArmazenamentoModelos.RegistrarUsoDaInstancia();
        armazenamentoConfiguracao = new ArmazenamentoConfiguracao();
        temporizadorInterface = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        // The combos are filled in catalog order, so a SelectedIndex converts straight to a
        // catalog entry through ObterPorIndice and back through ObterIndice.
        cmbModeloWhisper.ItemsSource = CatalogoModelosWhisper.Modelos.Select(modelo => modelo.NomeExibicao).ToArray();
        cmbTraducaoAoVivo.ItemsSource = CatalogoModosTraducaoAoVivo.Modos.Select(modo => modo.NomeExibicao).ToArray();
        cmbProvedorTraducaoAoVivo.ItemsSource =
            CatalogoProvedoresTraducaoAoVivo.Provedores.Select(provedor => provedor.NomeExibicao).ToArray();
        // The About and Help links are built from constants. The contact link becomes a mailto:
        // URI, which Hyperlink_RequestNavigate opens through the shell.
        lnkSiteSobre.NavigateUri = new Uri(SiteOficialSobre);
        lnkPrivacidadeSobre.NavigateUri = new Uri(PoliticaPrivacidadeSobre);
        lnkContatoSobre.NavigateUri = new Uri("mailto:" + EmailContatoSobre);
        lnkRelatosAjuda.NavigateUri = new Uri(FormularioRelatosAjuda);

        // The music tab is initialized before the settings are loaded, because loading selects
        // items in its combos and refreshes its interface.
        InicializarAbaMusica();
        CarregarConfiguracao();
    }

    /// <summary>
    /// Every model the program keeps under pastaModelos, one definition per removable unit.
    /// </summary>
    private static IEnumerable<DefinicaoModeloArmazenado> CriarDefinicoesModelosArmazenados()
    {
        // The array is indexed by (int)modelo.Tipo, so the model types must map to 0 to 4 in this
        // order. A sixth catalog entry would throw IndexOutOfRangeException while the sequence is
        // enumerated.
        long[] bytesWhisper = [147_951_465, 487_601_967, 1_533_763_059, 1_624_555_275, 3_095_033_483];
        foreach (DescritorModeloWhisper modelo in CatalogoModelosWhisper.Modelos)
        {
            // The id is "whisper-" followed by the lowercase settings key, so each catalog model
            // gets its own removable entry.
            yield return new DefinicaoModeloArmazenado(
                "whisper-" + modelo.ChaveConfiguracao.ToLowerInvariant(),
                "Whisper " + modelo.NomeExibicao,
                "Legendas ao vivo, transcrição de arquivos e modo Música com Whisper.",
                bytesWhisper[(int)modelo.Tipo],
                new AlvoArmazenamentoModelo(modelo.NomeArquivo, TipoAlvoArmazenamentoModelo.Arquivo));
        }

        // The VAD and both separation models pass 0 as the size, while the other definitions give
        // a byte count.
        yield return new DefinicaoModeloArmazenado(
            "vad-silero",
            "Detector de voz Silero (VAD)",
            "Detecta fala nas legendas ao vivo e as pausas do modo Música.",
            0,
            new AlvoArmazenamentoModelo(NomeArquivoModeloVad, TipoAlvoArmazenamentoModelo.Arquivo));
        yield return new DefinicaoModeloArmazenado(
            "qwen3-asr",
            "Qwen3-ASR 0.6B",
            "Reconhecimento contínuo do modo Música.",
            987_015_347,
            new AlvoArmazenamentoModelo(GerenciadorModeloQwen3Asr.NomePastaModelo, TipoAlvoArmazenamentoModelo.Pasta));
        yield return new DefinicaoModeloArmazenado(
            "nemotron-streaming",
            "Nemotron streaming 0.6B",
            "Comparação passiva com o Qwen3 no modo Música.",
            682_215_356,
            new AlvoArmazenamentoModelo(GerenciadorModeloNemotronStreaming.NomePastaModelo, TipoAlvoArmazenamentoModelo.Pasta));
        // The size is the sum of the expected sizes of all official artifacts, matching the
        // one-file-per-artifact targets below.
        yield return new DefinicaoModeloArmazenado(
            "m2m100",
            "M2M100 418M",
            "Tradução local das legendas ao vivo.",
            GerenciadorModeloM2M100.ArtefatosOficiais.Sum(artefato => artefato.TamanhoEsperado),
            // One target per downloaded file, so a download cut halfway shows as incomplete.
            GerenciadorModeloM2M100.ArtefatosOficiais
                .Select(artefato => new AlvoArmazenamentoModelo(
                    Path.Combine(GerenciadorModeloM2M100.NomePastaModelo, artefato.NomeArquivo),
                    TipoAlvoArmazenamentoModelo.Arquivo))
                .ToArray());
        // Both separation models use the names declared at the top of the class: one file for UVR
        // and one folder for Spleeter.
        yield return new DefinicaoModeloArmazenado(
            "separacao-uvr-mdx-net-voc-ft",
            "Separação vocal UVR-MDX-NET Voc FT",
            "Isola a voz no modo Música.",
            0,
            new AlvoArmazenamentoModelo(ArquivoModeloUvrMdxNetVocFt, TipoAlvoArmazenamentoModelo.Arquivo));
        yield return new DefinicaoModeloArmazenado(
            "separacao-spleeter-fp16",
            "Separação vocal Spleeter 2 stems",
            "Isola a voz no modo Música.",
            0,
            new AlvoArmazenamentoModelo(PastaModeloSpleeterFp16, TipoAlvoArmazenamentoModelo.Pasta));
    }

    /// <summary>
    /// Puts the saved settings into the controls and the fields that mirror them. A saved secret
    /// that this Windows user cannot read back comes empty and is reported in the status bar.
    /// </summary>
    private void CarregarConfiguracao()
    {
        // The loaded object is stored in the field first, so SalvarConfiguracao later changes this
        // very instance.
        configuracaoApp = armazenamentoConfiguracao.Carregar();
        ConfiguracaoApp configuracao = configuracaoApp;

        // Each chained assignment sets the control and its mirror field from one value, so the two
        // start equal.
        txtHolyricsIp.Text = holyricsIp = configuracao.HolyricsIp;
        txtHolyricsPorta.Text = holyricsPorta = configuracao.HolyricsPorta;
        txtHolyricsToken.Password = holyricsToken = configuracao.HolyricsToken;
        // The send flag has no mirror field here; it lives only in the checkbox.
        chkEnviarHolyrics.IsChecked = configuracao.EnviarHolyrics;
        chkUsarQuickPresentation.IsChecked = holyricsUsarQuickPresentation = configuracao.UsarQuickPresentation;

        CarregarDispositivosAudio(configuracao.DispositivoAudioId);

        // The saved key is turned into a catalog entry and then into that entry's combo index.
        cmbModeloWhisper.SelectedIndex = CatalogoModelosWhisper.ObterIndice(
            CatalogoModelosWhisper.ObterPorChave(configuracao.ModeloWhisper).Tipo);
        // This must run after SelectedIndex is set, because it reads the combo to fill
        // tipoModeloWhisperSelecionado.
        AtualizarModeloWhisperSelecionado();
        // The saved count is clamped to the list and turned into a zero-based index. A saved 0
        // selects index 0, and a saved 7 with four items selects index 3.
        cmbLinhasAoVivo.SelectedIndex = Math.Clamp(configuracao.LinhasPorTelaAoVivo, 1, cmbLinhasAoVivo.Items.Count) - 1;
        chkDiagnosticoAoVivo.IsChecked = configuracao.GravarDiagnosticoAoVivo;
        cmbTraducaoAoVivo.SelectedIndex = CatalogoModosTraducaoAoVivo.ObterIndice(
            CatalogoModosTraducaoAoVivo.ObterPorChave(configuracao.ModoTraducaoAoVivo).Modo);
        cmbProvedorTraducaoAoVivo.SelectedIndex = CatalogoProvedoresTraducaoAoVivo.ObterIndice(
            CatalogoProvedoresTraducaoAoVivo.ObterPorChave(configuracao.ProvedorTraducaoAoVivo).Provedor);
        txtTradutorAzureEndpoint.Text = configuracao.TradutorAzureEndpoint;
        txtTradutorAzureChave.Password = configuracao.TradutorAzureChave;
        txtTradutorAzureRegiao.Text = configuracao.TradutorAzureRegiao;

        // An unknown or missing engine key gives -1, which falls back to index 1 (Qwen3). Saving
        // with no selection instead clamps to index 0 (Pausas).
        int indiceMotor = Array.IndexOf(ChavesMotorReconhecimentoMusica, configuracao.MotorReconhecimentoMusica);
        cmbMotorReconhecimentoMusica.SelectedIndex = indiceMotor >= 0 ? indiceMotor : 1;
        cmbLinhasMusica.SelectedIndex = Math.Clamp(configuracao.LinhasPorTelaMusica, 1, cmbLinhasMusica.Items.Count) - 1;
        // An out-of-range saved percentage is clamped, not rejected, and the same clamped value
        // feeds both the text box and the session fraction.
        double percentual = Math.Clamp(
            configuracao.PercentualMinimoCorrespondenciaMusica,
            MenorPercentualCorrespondenciaPermitido,
            MaiorPercentualCorrespondenciaPermitido);
        // The "0.##" format with invariant culture shows 80 as "80" and 72.5 as "72.5", so the
        // parser in TentarObter... can read it back.
        txtConfiancaMinimaMusica.Text = percentual.ToString("0.##", CultureInfo.InvariantCulture);
        limiarCorrespondenciaMusicaSessao = percentual / MaiorPercentualCorrespondenciaPermitido;
        chkPromptMusica.IsChecked = configuracao.UsarContextoLetraMusica;
        SelecionarIdiomaLetraMusica(configuracao.IdiomaLetraMusica);
        // The session language is captured only after the combo has been set, so the session copy
        // matches the restored selection.
        CapturarIdiomaLetraMusicaSessao();
        SelecionarDuracaoPausaVocalMusica(configuracao.DuracaoPausaVocalSegundos);
        chkIgnorarFalasExtrasMusica.IsChecked = configuracao.IgnorarFalasExtrasMusica;
        chkCompararNemotronMusica.IsChecked = configuracao.CompararNemotronMusica;
        chkDiagnosticoMusica.IsChecked = configuracao.GravarDiagnosticoMusica;

        // Enum.TryParse also accepts numeric strings and is case-sensitive here. Text it cannot
        // parse falls back to UvrMdxNetVocFt.
        modeloSeparacaoVocalMusicaSessao = Enum.TryParse(configuracao.ModeloSeparacaoVocalMusica, out TipoModeloSeparacaoVocal modelo)
            ? modelo
            : TipoModeloSeparacaoVocal.UvrMdxNetVocFt;
        // Picks the item whose string Tag equals the enum name. If no Tag matches, the selection
        // becomes null.
        cmbModeloSeparacaoVocalMusica.SelectedItem = cmbModeloSeparacaoVocalMusica.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag as string == modeloSeparacaoVocalMusicaSessao.ToString());
        FonteWhisperMusica fonte = Enum.TryParse(configuracao.FonteWhisperMusica, out FonteWhisperMusica fonteSalva)
            ? fonteSalva
            : FonteWhisperMusica.Automatico;
        // The policy receives whether the Whisper engine (index 2) is selected, the saved
        // separation flag, the saved source index and the reason for the change. Its result drives
        // both the checkbox and the source combo, so the saved pair may come back adjusted.
        EstadoFonteWhisperMusica estadoFonte = PoliticaFonteWhisperMusica.SincronizarInterface(
            cmbMotorReconhecimentoMusica.SelectedIndex == 2,
            configuracao.SepararVocalMusica,
            PoliticaFonteWhisperMusica.ObterIndice(fonte),
            AlteracaoFonteWhisperMusica.CarregamentoPreferencias);
        chkSepararVocalMusica.IsChecked = estadoFonte.SeparacaoMarcada;
        cmbFonteWhisperMusica.SelectedIndex = PoliticaFonteWhisperMusica.ObterIndice(estadoFonte.Fonte);
        // The session keeps the source as its enum name, the same form that SalvarConfiguracao
        // stores.
        fonteWhisperMusicaSessao = estadoFonte.Fonte.ToString();

        temaEscuroConfigurado = configuracao.TemaEscuro;
        AtualizarInterfaceModoAcompanhamentoMusica();
        AtualizarInterfaceComparacaoNemotronMusica();

        // Collects every secret that could not be read back. With both unreadable, the message
        // reads "o token do Holyrics e a chave do tradutor Microsoft".
        List<string> ilegiveis = [];
        if (armazenamentoConfiguracao.EstadoHolyricsToken == EstadoCredencialPersistida.Ilegivel)
            ilegiveis.Add("o token do Holyrics");
        if (armazenamentoConfiguracao.EstadoTradutorAzureChave == EstadoCredencialPersistida.Ilegivel)
            ilegiveis.Add("a chave do tradutor Microsoft");
        if (ilegiveis.Count > 0)
        {
            txtStatus.Text = "Não foi possível ler " + string.Join(" e ", ilegiveis) +
                " salvo(s) neste usuário do Windows; informe novamente em Configurações.";
        }
    }

    /// <summary>
    /// Writes the controls back into the loaded settings and saves them. Values the interface
    /// cannot show (an absent device, an invalid percentage) keep what was saved before.
    /// </summary>
    private void SalvarConfiguracao()
    {
        // Changes the loaded instance in place rather than building a new one.
        ConfiguracaoApp configuracao = configuracaoApp;
        configuracao.HolyricsIp = txtHolyricsIp.Text.Trim();
        configuracao.HolyricsPorta = txtHolyricsPorta.Text.Trim();
        // Secrets and addresses are trimmed, so pasted spaces are not saved.
        configuracao.HolyricsToken = txtHolyricsToken.Password.Trim();
        configuracao.EnviarHolyrics = chkEnviarHolyrics.IsChecked == true;
        configuracao.UsarQuickPresentation = chkUsarQuickPresentation.IsChecked == true;
        // With no device selected, the saved ID and name keep their earlier values.
        if (cmbDispositivos.SelectedItem is MMDevice dispositivo)
        {
            configuracao.DispositivoAudioId = dispositivo.ID;
            configuracao.DispositivoAudioNome = dispositivo.FriendlyName;
        }

        configuracao.ModeloWhisper = CatalogoModelosWhisper.ObterPorIndice(cmbModeloWhisper.SelectedIndex).ChaveConfiguracao;
        // An empty selection (-1) is saved as one line.
        configuracao.LinhasPorTelaAoVivo = Math.Max(0, cmbLinhasAoVivo.SelectedIndex) + 1;
        configuracao.GravarDiagnosticoAoVivo = chkDiagnosticoAoVivo.IsChecked == true;
        configuracao.ModoTraducaoAoVivo =
            CatalogoModosTraducaoAoVivo.ObterPorIndice(cmbTraducaoAoVivo.SelectedIndex).ChaveConfiguracao;
        configuracao.ProvedorTraducaoAoVivo =
            CatalogoProvedoresTraducaoAoVivo.ObterPorIndice(cmbProvedorTraducaoAoVivo.SelectedIndex).ChaveConfiguracao;
        configuracao.TradutorAzureEndpoint = txtTradutorAzureEndpoint.Text.Trim();
        configuracao.TradutorAzureChave = txtTradutorAzureChave.Password.Trim();
        configuracao.TradutorAzureRegiao = txtTradutorAzureRegiao.Text.Trim();

        configuracao.SepararVocalMusica = chkSepararVocalMusica.IsChecked == true;
        // The model is written only when the selected item carries a string Tag; otherwise the
        // earlier value stays.
        if (cmbModeloSeparacaoVocalMusica.SelectedItem is ComboBoxItem { Tag: string modelo })
            configuracao.ModeloSeparacaoVocalMusica = modelo;
        configuracao.FonteWhisperMusica =
            PoliticaFonteWhisperMusica.ObterFonte(cmbFonteWhisperMusica.SelectedIndex).ToString();
        // The index is clamped, so an empty selection (-1) stores "Pausas".
        configuracao.MotorReconhecimentoMusica = ChavesMotorReconhecimentoMusica[
            Math.Clamp(cmbMotorReconhecimentoMusica.SelectedIndex, 0, ChavesMotorReconhecimentoMusica.Length - 1)];
        configuracao.CompararNemotronMusica = chkCompararNemotronMusica.IsChecked == true;
        configuracao.LinhasPorTelaMusica = ObterQuantidadeLinhasMusica();
        // An unparsable or out-of-range percentage leaves the stored value unchanged.
        if (TentarObterPercentualMinimoCorrespondenciaMusica(out double percentual))
            configuracao.PercentualMinimoCorrespondenciaMusica = percentual;
        configuracao.UsarContextoLetraMusica = chkPromptMusica.IsChecked == true;
        configuracao.IdiomaLetraMusica = ObterIdiomaLetraMusicaSelecionado();
        configuracao.DuracaoPausaVocalSegundos = ObterDuracaoPausaVocalMusicaSelecionada();
        configuracao.IgnorarFalasExtrasMusica = chkIgnorarFalasExtrasMusica.IsChecked == true;
        configuracao.GravarDiagnosticoMusica = chkDiagnosticoMusica.IsChecked == true;
        configuracao.TemaEscuro = temaEscuroConfigurado;

        // Only I/O, permission and encryption failures are shown in the status bar. Any other
        // exception propagates to the caller.
        try
        {
            armazenamentoConfiguracao.Salvar(configuracao);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            txtStatus.Text = "Não foi possível salvar as configurações: " + ex.Message;
        }
    }

    /// <summary>
    /// A comma is replaced by a dot before invariant parsing, so "72,5" reads as 72.5. A text with
    /// both separators, such as "1,234.5", fails. Both bounds are inclusive.
    /// </summary>
    private bool TentarObterPercentualMinimoCorrespondenciaMusica(out double percentual)
    {
        return double.TryParse(
                   txtConfiancaMinimaMusica.Text.Trim().Replace(',', '.'),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out percentual) &&
               percentual >= MenorPercentualCorrespondenciaPermitido &&
               percentual <= MaiorPercentualCorrespondenciaPermitido;
    }

    /// <summary>
    /// Fixes the session threshold from the minimum-match box (50 to 100 %, stored as a fraction);
    /// an invalid value is reported and refuses the start.
    /// </summary>
    private bool ValidarPercentualMinimoCorrespondenciaMusica()
    {
        // An invalid box shows the allowed range, focuses the box and returns false so the caller
        // refuses to start.
        if (!TentarObterPercentualMinimoCorrespondenciaMusica(out double percentual))
        {
            MessageBox.Show(
                $"Informe uma confiança mínima entre {MenorPercentualCorrespondenciaPermitido:0} e " +
                $"{MaiorPercentualCorrespondenciaPermitido:0} %.",
                "Modo Música",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            txtConfiancaMinimaMusica.Focus();
            return false;
        }

        // Volatile.Write publishes the new fraction to threads that read the field while a session
        // runs.
        Volatile.Write(ref limiarCorrespondenciaMusicaSessao, percentual / MaiorPercentualCorrespondenciaPermitido);
        return true;
    }

    /// <summary>
    /// Selects the listed pause duration nearest to the given seconds.
    /// </summary>
    private void SelecionarDuracaoPausaVocalMusica(double segundos)
    {
        // MinBy picks the item closest to the given seconds, taking the first on a tie. An empty
        // list yields null and clears the selection.
        cmbDuracaoPausaVocalMusica.SelectedItem = cmbDuracaoPausaVocalMusica.Items.OfType<ComboBoxItem>()
            .MinBy(item => Math.Abs(LerSegundosItem(item) - segundos));
    }

    /// <summary>
    /// Seconds of silence that confirm a vocal pause in the pause mode.
    /// </summary>
    private double ObterDuracaoPausaVocalMusicaSelecionada()
    {
        // With no selection, the default constant is used, so callers always get a number.
        return cmbDuracaoPausaVocalMusica.SelectedItem is ComboBoxItem item
            ? LerSegundosItem(item)
            : DuracaoPausaVocalMusicaPadraoSegundos;
    }

    /// <summary>
    /// Each item's Tag must be a string holding an invariant-culture number. Any other Tag throws,
    /// either on the cast or on the parse.
    /// </summary>
    private static double LerSegundosItem(ComboBoxItem item) =>
        double.Parse((string)item.Tag, CultureInfo.InvariantCulture);

    private void AtualizarModeloWhisperSelecionado()
    {
        // Keeps the chosen Whisper type in a field, so later code does not need to read the combo.
        tipoModeloWhisperSelecionado = CatalogoModelosWhisper.ObterPorIndice(cmbModeloWhisper.SelectedIndex).Tipo;
    }

    /// <summary>
    /// Interface state is refreshed after the type changes, so controls that depend on the model
    /// see the new one.
    /// </summary>
    private void CmbModeloWhisper_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AtualizarModeloWhisperSelecionado();
        AtualizarEstadoInterface();
    }

    /// <summary>
    /// Shows which native Whisper runtime was loaded; it is known only after a model was opened.
    /// </summary>
    private void AtualizarLabelAceleracao()
    {
        // LoadedLibrary stays null until Whisper.net has loaded a native library, which shows the
        // placeholder text.
        txtAceleracao.Text = RuntimeOptions.LoadedLibrary is { } biblioteca
            ? $"Whisper · {biblioteca}"
            : "Whisper · biblioteca nativa ainda não carregada";
    }

    /// <summary>
    /// True if any kind of work is active, including a capture whose initialization has not
    /// completed. A null completion source counts as not running.
    /// </summary>
    private bool SessaoEmAndamento =>
        transcricaoArquivoEmAndamento ||
        modoMusicaAtivo ||
        paradaCapturaEmAndamento ||
        captura is not null ||
        tarefaTempoReal is not null ||
        inicializacaoCapturaConcluida?.Task is { IsCompleted: false };

    // ==========================================
    // ARQUIVO
    // ==========================================

    private void SelecionarArquivoAudio(string caminho)
    {
        // Selection is ignored while a transcription runs, so the file being read cannot change
        // under it.
        if (transcricaoArquivoEmAndamento)
            return;

        // A path that no longer exists leaves the earlier selection and state untouched.
        if (!File.Exists(caminho))
        {
            txtStatus.Text = "O arquivo selecionado não foi encontrado.";
            return;
        }

        arquivoAudio = caminho;
        var informacoes = new FileInfo(caminho);
        txtArquivoSelecionado.Text = informacoes.Name;
        // Shows the folder and the formatted size next to the file name.
        txtDetalhesArquivo.Text = $"{informacoes.DirectoryName} · {GerenciadorArmazenamentoModelos.FormatarTamanho(informacoes.Length)}";
        AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Pronto, "Arquivo pronto para transcrever.");
        // Refreshes the buttons, so Transcrever becomes available now that arquivoAudio is set.
        AtualizarDisponibilidadeAcoesArquivo();
    }

    private void GrdDropArquivo_DragOver(object sender, DragEventArgs e)
    {
        // The drag only advertises Copy when files are dragged and no transcription runs. The WAV
        // extension is checked later, in Drop.
        e.Effects = !transcricaoArquivoEmAndamento && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void GrdDropArquivo_Drop(object sender, DragEventArgs e)
    {
        // Anything other than a non-empty string array of paths is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } arquivos)
            return;

        // Only the first dropped file is used. The extension check ignores case, so ".WAV" is
        // accepted.
        if (!string.Equals(Path.GetExtension(arquivos[0]), ".wav", StringComparison.OrdinalIgnoreCase))
        {
            txtStatus.Text = "Solte um arquivo WAV.";
            return;
        }

        SelecionarArquivoAudio(arquivos[0]);
    }

    private void AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo estado, string mensagem)
    {
        txtEstadoArquivo.Text = mensagem;
        // The text color follows the state: success for Concluido, warning for Cancelado and Erro,
        // and secondary for every other state.
        DefinirRecursoDinamico(
            txtEstadoArquivo,
            TextBlock.ForegroundProperty,
            estado switch
            {
                EstadoTranscricaoArquivo.Concluido => "SuccessBrush",
                EstadoTranscricaoArquivo.Cancelado or EstadoTranscricaoArquivo.Erro => "WarningBrush",
                _ => "TextSecondaryBrush"
            });

        // While transcribing, the message stays in the file panel and does not overwrite the
        // status bar. The cancel handler relies on this for "Cancelando a transcrição...".
        if (estado != EstadoTranscricaoArquivo.Transcrevendo)
            txtStatus.Text = mensagem;
    }

    /// <summary>
    /// The file actions follow the state: choosing and transcribing only with no session running,
    /// cancelling only during a transcription, copying and saving once there is text.
    /// </summary>
    private void AtualizarDisponibilidadeAcoesArquivo()
    {
        bool livre = !SessaoEmAndamento;
        bool temTexto = !string.IsNullOrWhiteSpace(txtTranscricaoArquivo.Text);

        btnSelecionar.IsEnabled = livre;
        btnTranscrever.IsEnabled = livre && !string.IsNullOrWhiteSpace(arquivoAudio);
        // Cancelling stays available only until it has been requested once, so a second click is
        // not possible.
        btnCancelarTranscricaoArquivo.IsEnabled = transcricaoArquivoEmAndamento &&
            cancelamentoTranscricaoArquivo is { IsCancellationRequested: false };
        btnCopiarTranscricaoArquivo.IsEnabled = temTexto;
        btnSalvarTranscricaoArquivo.IsEnabled = temTexto;
        grdDropArquivo.AllowDrop = livre;
    }

    private void BtnCancelarTranscricaoArquivo_Click(object sender, RoutedEventArgs e)
    {
        if (!transcricaoArquivoEmAndamento)
            return;

        // Cancel is requested before the buttons are refreshed, so the refresh sees
        // IsCancellationRequested and disables the cancel button.
        CancelarTranscricaoArquivoEmAndamento();
        AtualizarEstadoTranscricaoArquivo(EstadoTranscricaoArquivo.Transcrevendo, "Cancelando a transcrição...");
        AtualizarDisponibilidadeAcoesArquivo();
    }

    private void CancelarTranscricaoArquivoEmAndamento()
    {
        try
        {
            // A null source does nothing. A source already disposed is caught below.
            cancelamentoTranscricaoArquivo?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A transcrição terminou entre a leitura do campo e o cancelamento.
        }
    }

    private async Task AguardarTranscricaoArquivoFinalizarAsync()
    {
        // Waits for the transcription's completion source if one exists. A null source returns at
        // once.
        if (conclusaoTranscricaoArquivo is { } conclusao)
            await conclusao.Task;
    }

    private void BtnCopiarTranscricaoArquivo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail when another process holds the clipboard, so any exception
            // is caught and shown in the status bar.
            Clipboard.SetText(txtTranscricaoArquivo.Text);
            txtStatus.Text = "Transcrição copiada para a área de transferência.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Não foi possível copiar a transcrição: " + ex.Message;
        }
    }

    private void BtnSalvarTranscricaoArquivo_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name follows the audio file: "culto.wav" suggests "culto.txt", and with no
        // audio selected it suggests "transcricao.txt".
        var dialogo = new SaveFileDialog
        {
            Title = "Salvar transcrição",
            Filter = "Texto (*.txt)|*.txt",
            FileName = string.IsNullOrWhiteSpace(arquivoAudio)
                ? "transcricao.txt"
                : Path.GetFileNameWithoutExtension(arquivoAudio) + ".txt"
        };

        // ShowDialog returns a nullable bool. Anything other than true counts as a cancelled
        // dialog.
        if (dialogo.ShowDialog(this) != true)
            return;

        try
        {
            // Encoding.UTF8 writes a byte order mark at the start of the file.
            File.WriteAllText(dialogo.FileName, txtTranscricaoArquivo.Text, Encoding.UTF8);
            txtStatus.Text = "Transcrição salva em " + dialogo.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A save failure opens an error dialog instead of only updating the status bar.
            MessageBox.Show(ex.Message, "Não foi possível salvar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==========================================
    // MÚSICA · REPERTÓRIO E LETRA COMPLETA
    // ==========================================

    /// <summary>
    /// Locks the repertoire editing buttons while a music session uses the list.
    /// </summary>
    private void AtualizarDisponibilidadeOrdemMusicas(bool bloquear)
    {
        // The same flag sets all five repertoire buttons, so they are either all enabled or all
        // disabled.
        foreach (var botao in new[] { btnAdicionarTxt, btnRemoverMusica, btnSubirMusica, btnDescerMusica, btnLimparMusicas })
            botao.IsEnabled = !bloquear;
    }

    /// <summary>
    /// Changes the list selection without it counting as the operator choosing a song.
    /// </summary>
    private void SelecionarMusicaNaListaProgramaticamente(int indice)
    {
        // A depth counter rather than a bool lets these calls nest. The finally block lowers it
        // even if the selection throws.
        profundidadeSelecaoProgramaticaMusica++;
        try
        {
            // An index outside the list clears the selection instead of throwing.
            lstMusicas.SelectedIndex = indice >= 0 && indice < musicasCulto.Count ? indice : -1;
            if (lstMusicas.SelectedItem is not null)
                lstMusicas.ScrollIntoView(lstMusicas.SelectedItem);
        }
        finally
        {
            profundidadeSelecaoProgramaticaMusica--;
        }
    }

    /// <summary>
    /// Before a session the chosen song becomes the current one; during a continuous session it is
    /// a manual song switch; other engines keep their position.
    /// </summary>
    private async void LstMusicas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early for selections made by code, for changes during a manual switch and when
        // the selection is cleared.
        int indice = lstMusicas.SelectedIndex;
        if (profundidadeSelecaoProgramaticaMusica > 0 || trocaManualMusicaEmAndamento || indice < 0)
            return;

        if (!modoMusicaAtivo)
        {
            // Before a session, choosing a song resets the slide to 0, clears any chosen start
            // block and clears the pending manual block, so the next session starts from the
            // song's first line.
            indiceMusicaAtual = indice;
            indiceSlideMusicaAtual = 0;
            indiceInicioTelaMusica = -1;
            blocoManualPendenteInicioMusica = false;
            txtMusicaAtual.Text = musicasCulto[indice].Titulo;
            AtualizarTrechoPrevistoMusica();
            return;
        }

        // A running non-continuous session puts the selection back on the current song. That
        // re-selection is made by code, so it does not re-enter this logic.
        if (!UsarPipelineContinuoMusica)
        {
            SelecionarMusicaNaListaProgramaticamente(indiceMusicaAtual);
            return;
        }

        // The flag blocks re-entry while the async switch is awaited, and the finally block
        // releases it even if the switch throws.
        trocaManualMusicaEmAndamento = true;
        try
        {
            await TrocarMusicaManualAcompanhamentoContinuoMusicaAsync(indice, 0);
        }
        finally
        {
            trocaManualMusicaEmAndamento = false;
        }
    }

    /// <summary>
    /// A click on a lyric block chooses where the next session starts, or moves a running
    /// continuous session to that block.
    /// </summary>
    private async void LstLetraCompletaMusica_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cliqueBlocoLetraMusicaEmAndamento ||
            lstLetraCompletaMusica.SelectedItem is not BlocoLetraMusicaViewModel bloco)
            return;

        cliqueBlocoLetraMusicaEmAndamento = true;
        try
        {
            // Clearing the selection lets the same block be clicked again later.
            lstLetraCompletaMusica.SelectedItem = null;
            // A block whose song is no longer in the repertoire gives -1 and is ignored.
            int indiceMusica = musicasCulto.IndexOf(bloco.Musica);
            if (indiceMusica < 0)
                return;

            // During a running session only the continuous pipeline accepts a block jump; other
            // engines ignore the click.
            if (modoMusicaAtivo)
            {
                if (UsarPipelineContinuoMusica)
                    await TrocarMusicaManualAcompanhamentoContinuoMusicaAsync(indiceMusica, bloco.IndiceInicio);
                return;
            }

            // Before a session the clicked block becomes the start point, and the pending flag
            // records that it was chosen by hand.
            indiceMusicaAtual = indiceMusica;
            indiceSlideMusicaAtual = bloco.IndiceInicio;
            indiceInicioTelaMusica = bloco.IndiceInicio;
            blocoManualPendenteInicioMusica = true;
            SelecionarMusicaNaListaProgramaticamente(indiceMusica);
            txtMusicaAtual.Text = bloco.Musica.Titulo;
            // Shown one-based: a block starting at index 4 of a 12-line song reads "5 de 12".
            txtTrechoAtual.Text = $"{bloco.IndiceInicio + 1} de {bloco.Musica.Slides.Count}";
            txtLetraDetectada.Text = bloco.Texto;
            txtTrechoPrevisto.Text = bloco.Texto;
            AtualizarLinhaEntendidaListaLetraMusica(bloco.Musica, bloco.IndiceInicio);
            txtStatus.Text = $"♫ A próxima sessão começará no bloco {bloco.Numero} de {bloco.Musica.Titulo}.";
        }
        finally
        {
            cliqueBlocoLetraMusicaEmAndamento = false;
        }
    }

    /// <summary>
    /// Changing the lines per screen changes how blocks are cut, so the list is rebuilt and the
    /// preview refreshed.
    /// </summary>
    private void CmbLinhasMusica_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AtualizarListaLetraMusica();
        AtualizarTrechoPrevistoMusica();
    }

    private void InicializarListaLetraMusica()
    {
        // The collection is bound once and then updated in place, so the list follows its changes.
        lstLetraCompletaMusica.ItemsSource = blocosLetraMusica;
        AtualizarListaLetraMusica();
    }

    /// <summary>
    /// Rebuilds the blocks only when songs or lines per block changed, then refreshes the marks.
    /// </summary>
    private void AtualizarListaLetraMusica()
    {
        // At least one line per block, so the loop below always advances.
        int linhas = Math.Max(1, ObterQuantidadeLinhasMusica());
        List<ChaveBlocoLetraMusica> chaves = [];
        foreach (MusicaItem musica in musicasCulto)
        {
            // Block starts step by the lines per block: a 10-line song with 4 lines per block
            // gives starts 0, 4 and 8.
            for (int inicio = 0; inicio < musica.Slides.Count; inicio += linhas)
                chaves.Add(ObterChaveBlocoLetraMusica(musica, inicio));
        }

        // Blocks are rebuilt only when the ordered keys differ, so existing view models survive a
        // refresh that changes nothing.
        if (!chaves.SequenceEqual(blocosLetraMusica.Select(bloco => bloco.Chave)))
        {
            blocosLetraMusica.Clear();
            foreach (ChaveBlocoLetraMusica chave in chaves)
            {
                // Each block takes its lines from the song's slides. The last argument is true
                // only for the block that opens a song.
                blocosLetraMusica.Add(new BlocoLetraMusicaViewModel(
                    chave,
                    chave.Musica.Slides.GetRange(chave.IndiceInicio, chave.QuantidadeLinhas),
                    chave.IndiceInicio == 0));
            }
        }

        AplicarMarcacoesListaLetraMusica();
    }

    private void AplicarMarcacoesListaLetraMusica()
    {
        foreach (BlocoLetraMusicaViewModel bloco in blocosLetraMusica)
        {
            // Compares keys with ==, so a block is marked only when its song, start and size match
            // the last send.
            bloco.EstaNoUltimoEnvio = ultimoBlocoEnviadoHolyricsMusica == bloco.Chave;
            // A block is the understood one when it belongs to the same song object and the line
            // falls within its range.
            bloco.EhLinhaEntendida = ReferenceEquals(bloco.Musica, musicaLinhaEntendidaListaLetraMusica) &&
                indiceLinhaEntendidaListaLetraMusica >= bloco.IndiceInicio &&
                indiceLinhaEntendidaListaLetraMusica < bloco.IndiceInicio + bloco.QuantidadeLinhas;
            bool musicaConfirmada = ReferenceEquals(bloco.Musica, musicaUltimaLinhaConfirmadaListaLetraMusica);
            // Only the single line that matches the confirmed index in the confirmed song is
            // marked.
            foreach (LinhaLetraMusicaViewModel linha in bloco.Linhas)
                linha.EhUltimaLinhaConfirmada = musicaConfirmada && linha.Indice == indiceUltimaLinhaConfirmadaListaLetraMusica;
        }
    }

    /// <summary>
    /// Marks the line the engine understood and scrolls the full lyrics to it; a line the tracker
    /// confirmed also becomes the last confirmed line.
    /// </summary>
    private void AtualizarLinhaEntendidaListaLetraMusica(MusicaItem musica, int indiceLinha, bool confirmada = false)
    {
        // The understood line is always replaced. The confirmed line changes only when confirmada
        // is true.
        musicaLinhaEntendidaListaLetraMusica = musica;
        indiceLinhaEntendidaListaLetraMusica = indiceLinha;
        if (confirmada)
        {
            musicaUltimaLinhaConfirmadaListaLetraMusica = musica;
            indiceUltimaLinhaConfirmadaListaLetraMusica = indiceLinha;
        }

        AplicarMarcacoesListaLetraMusica();
        // Scrolls to the first block marked as understood; if no block is marked, it does not
        // scroll.
        if (blocosLetraMusica.FirstOrDefault(bloco => bloco.EhLinhaEntendida) is { } blocoEntendido)
            lstLetraCompletaMusica.ScrollIntoView(blocoEntendido);
    }

    private void AtualizarUltimaLinhaConfirmadaListaLetraMusica(MusicaItem musica, int indiceLinha)
    {
        // Changes only the confirmed mark and leaves the understood line as it is.
        musicaUltimaLinhaConfirmadaListaLetraMusica = musica;
        indiceUltimaLinhaConfirmadaListaLetraMusica = indiceLinha;
        AplicarMarcacoesListaLetraMusica();
    }

    private void LimparUltimaLinhaConfirmadaListaLetraMusica()
    {
        // Clearing uses a null song and -1, which no block or line matches.
        musicaUltimaLinhaConfirmadaListaLetraMusica = null;
        indiceUltimaLinhaConfirmadaListaLetraMusica = -1;
        AplicarMarcacoesListaLetraMusica();
    }

    /// <summary>
    /// First line of the block that holds the given line; blocks are as long as the lines per
    /// screen, so with 4 lines line 9 belongs to the block starting at 8.
    /// </summary>
    private int ObterInicioBlocoLetraMusica(MusicaItem musica, int indiceLinha)
    {
        // An empty song has no blocks, so the start is 0.
        if (musica.Slides.Count == 0)
            return 0;

        int linhas = Math.Max(1, ObterQuantidadeLinhasMusica());
        return Math.Clamp(indiceLinha, 0, musica.Slides.Count - 1) / linhas * linhas;
    }

    /// <summary>
    /// The block shown from the given line: at most the lines per screen, fewer at the song's end.
    /// </summary>
    private ChaveBlocoLetraMusica ObterChaveBlocoLetraMusica(MusicaItem musica, int indiceInicio)
    {
        // The start is clamped into the song, and an empty song starts at 0.
        int inicio = Math.Clamp(indiceInicio, 0, Math.Max(0, musica.Slides.Count - 1));
        // The block is cut short at the end of the song: with 10 lines, 4 per block and start 8,
        // it holds 2 lines. An empty song gives 0 lines.
        int quantidade = Math.Min(Math.Max(1, ObterQuantidadeLinhasMusica()), musica.Slides.Count - inicio);
        return new ChaveBlocoLetraMusica(musica, inicio, Math.Max(0, quantidade));
    }

    // ==========================================
    // MÚSICA · CONFIGURAÇÕES
    // ==========================================

    private void BtnConfiguracoesMusica_Click(object sender, RoutedEventArgs e)
    {
        // Works as a toggle. Closing through the button asks for focus to return to it.
        if (popConfiguracoesMusica.IsOpen)
        {
            FecharConfiguracoesMusica(true);
            return;
        }

        popConfiguracoesMusica.IsOpen = true;
    }

    private void FecharConfiguracoesMusica(bool devolverFoco)
    {
        // The flag is set before the popup closes, because the Closed handler reads it. Closes
        // from other paths leave it false.
        devolverFocoConfiguracoesMusicaAoFechar = devolverFoco;
        popConfiguracoesMusica.IsOpen = false;
    }

    private void PopConfiguracoesMusica_Closed(object? sender, EventArgs e)
    {
        // The flag is reset after each close, so a later close from another path does not move
        // focus.
        if (devolverFocoConfiguracoesMusicaAoFechar)
            btnConfiguracoesMusica.Focus();

        devolverFocoConfiguracoesMusicaAoFechar = false;
    }

    // ==========================================
    // MODELOS E LINKS
    // ==========================================

    private void BtnGerenciarModelos_Click(object sender, RoutedEventArgs e)
    {
        // The window calls the delegate before removing models, and gets a refusal with a message
        // while a session runs.
        var janela = new JanelaModelosInstalados(
            gerenciadorArmazenamentoModelos,
            () => SessaoEmAndamento
                ? (false, "Pare a sessão em andamento antes de remover modelos.")
                : (true, string.Empty))
        {
            Owner = this
        };
        janela.ShowDialog();
        // After the dialog closes, the interface asks for a refresh of the models' state, since
        // models may have been removed.
        SolicitarAtualizacaoModelosInterface();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets Windows open the web or mailto URI in its default handler. Any
            // failure is shown in the status bar.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Não foi possível abrir o link: " + ex.Message;
        }

        // The event is marked handled even when opening fails, so the Hyperlink does not try to
        // navigate by itself.
        e.Handled = true;
    }
}
