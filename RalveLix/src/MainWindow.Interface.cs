/*
 * Keeps the main window's layout, readiness indicators and shortcuts in step with its size and
 * with whichever session is running. AtualizarLayoutResponsivo sorts the window into height and
 * width tiers and rewrites margins, sizes and visibility of the named controls.
 * AtualizarEstadoInterface decides whether a file transcription, Music mode or live capture is
 * active, and keeps the session start time in sessaoInterfaceEstavaAtiva and
 * inicioSessaoInterface. It then calls AtualizarProntidaoInterface, which turns audio, model,
 * Holyrics, repertoire and translation checks into ✓/⚠/… labels through DefinirEstado.
 * SolicitarAtualizacaoModelosInterface refreshes the cached Qwen flag before that refresh runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalveLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every size-dependent setting from ActualHeight and ActualWidth on each call, so
    /// it can run repeatedly. For example, a 1000×700 window is compact (700 &lt; 740) but neither
    /// tight nor narrow, so the header keeps one row and the logo shrinks to 36.
    /// </summary>
    private void AtualizarLayoutResponsivo()
    {
        // Returns until the window reports IsInitialized, so the named elements below are not
        // touched before the window has set itself up.
        if (!IsInitialized)
        {
            return;
        }

        // The ActualHeight > 0 test keeps an unmeasured window (height 0) out of every height
        // tier. Both this flag and the next use 560, so below 560 the window is both tight and
        // very reduced; 560–739 is only compact.
        var cabecalhoApertado = ActualHeight > 0 && ActualHeight < 560;
        var alturaMuitoReduzida = ActualHeight > 0 && ActualHeight < 560;
        var compacto = ActualHeight > 0 && ActualHeight < 740;
        // Width has no zero guard, so a width of 0 counts as reduced here.
        var larguraReduzida = ActualWidth < 880;
        // The actions panel only drops to a second header row when the window is narrow but not
        // tight. When it is tight, the brand panel is hidden and the actions stay in row 0,
        // spanning both columns.
        var reorganizarCabecalho = larguraReduzida && !cabecalhoApertado;
        var ocultarLogoPequeno = cabecalhoApertado;

        pnlMarcaCabecalho.Visibility = ocultarLogoPequeno ? Visibility.Collapsed : Visibility.Visible;
        // Trace: at 850×700 the panel goes to row 1, column 0, span 2, aligned left with a 48 left
        // margin. At 1000×500 it stays in row 0, column 0, span 2, aligned right, and the brand
        // panel is collapsed.
        Grid.SetRow(pnlAcoesCabecalho, reorganizarCabecalho ? 1 : 0);
        Grid.SetColumn(pnlAcoesCabecalho, reorganizarCabecalho || cabecalhoApertado ? 0 : 1);
        Grid.SetColumnSpan(pnlAcoesCabecalho, reorganizarCabecalho || cabecalhoApertado ? 2 : 1);
        pnlAcoesCabecalho.HorizontalAlignment = reorganizarCabecalho
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        pnlAcoesCabecalho.Margin = reorganizarCabecalho
            ? new Thickness(48, 6, 0, 0)
            : new Thickness(0);

        pnlProntidaoCabecalho.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        txtSubtituloCabecalho.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        imgLogoCabecalho.Width = compacto ? 36 : 46;
        imgLogoCabecalho.Height = compacto ? 36 : 46;
        imgLogoCabecalho.Margin = compacto
            ? new Thickness(0, 0, 9, 0)
            : new Thickness(0, 0, 12, 0);
        txtTituloCabecalho.FontSize = compacto ? 22 : 28;

        grdJanelaPrincipal.Margin = compacto
            ? new Thickness(10, 8, 10, 8)
            : new Thickness(20, 16, 20, 14);
        grdCabecalho.Margin = compacto
            ? new Thickness(0, 0, 0, 6)
            : new Thickness(0, 0, 0, 14);
        brdStatusGlobal.Margin = compacto
            ? new Thickness(0, 6, 0, 0)
            : new Thickness(0, 12, 0, 0);
        brdStatusGlobal.Padding = compacto
            ? new Thickness(8, 5, 8, 5)
            : new Thickness(12, 9, 12, 9);

        // Thickness is a struct, so each grid receives its own copy of this value.
        var margemCompacta = new Thickness(8);
        grdConteudoAoVivo.Margin = compacto ? margemCompacta : new Thickness(14);
        grdConteudoMusica.Margin = compacto ? margemCompacta : new Thickness(14);
        grdConteudoArquivo.Margin = compacto ? margemCompacta : new Thickness(14);
        brdProntidaoAoVivo.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        grpTranscricaoAoVivo.Padding = compacto
            ? new Thickness(8)
            : new Thickness(15);
        grpTranscricaoAoVivo.Margin = compacto
            ? new Thickness(0, 0, 0, 6)
            : new Thickness(0, 0, 0, 10);
        pnlAcoesAoVivo.Margin = compacto
            ? new Thickness(0, 0, 0, 6)
            : new Thickness(130, 0, 0, 8);
        btnIniciarCaptura.Height = compacto ? 36 : 45;
        btnPararCaptura.Height = compacto ? 36 : 45;
        btnIniciarCaptura.MinHeight = compacto ? 36 : 40;
        btnPararCaptura.MinHeight = compacto ? 36 : 40;

        var paddingAcao = compacto
            ? new Thickness(12, 5, 12, 5)
            : new Thickness(16, 8, 16, 8);
        btnIniciarCaptura.Padding = paddingAcao;
        btnPararCaptura.Padding = paddingAcao;
        // Keyed to the below-560 tier, not to compacto, so the live status grid stays visible
        // between 560 and 739.
        grdStatusAoVivo.Visibility = alturaMuitoReduzida
            ? Visibility.Collapsed
            : Visibility.Visible;
        txtTituloTranscricaoAoVivo.Margin = compacto
            ? new Thickness(0, 0, 0, 4)
            : new Thickness(0, 0, 0, 8);
        txtTranscricao.Padding = compacto
            ? new Thickness(8)
            : new Thickness(15);

        brdIntroducaoMusica.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        brdProntidaoMusica.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        // The Holyrics status border stays visible in every tier; only its text panel collapses
        // when compact.
        brdStatusHolyricsMusica.Visibility = Visibility.Visible;
        pnlTextoStatusHolyricsMusica.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        brdStatusHolyricsMusica.Padding = compacto
            ? new Thickness(6, 4, 6, 4)
            : new Thickness(10, 7, 10, 7);
        grpOrdemMusicas.Padding = compacto
            ? new Thickness(6)
            : new Thickness(10);
        grpOperacaoMusica.Padding = compacto
            ? new Thickness(8)
            : new Thickness(15);
        var alturaBotaoRepertorio = compacto ? 28.0 : 34.0;
        btnAdicionarTxt.Height = alturaBotaoRepertorio;
        btnRemoverMusica.Height = alturaBotaoRepertorio;
        btnSubirMusica.Height = alturaBotaoRepertorio;
        btnDescerMusica.Height = alturaBotaoRepertorio;
        btnLimparMusicas.Height = alturaBotaoRepertorio;
        btnAdicionarTxt.MinHeight = alturaBotaoRepertorio;
        btnRemoverMusica.MinHeight = alturaBotaoRepertorio;
        btnSubirMusica.MinHeight = alturaBotaoRepertorio;
        btnDescerMusica.MinHeight = alturaBotaoRepertorio;
        btnLimparMusicas.MinHeight = alturaBotaoRepertorio;
        var paddingBotaoRepertorio = compacto ? new Thickness(8, 3, 8, 3) : new Thickness(16, 8, 16, 8);
        btnAdicionarTxt.Padding = paddingBotaoRepertorio;
        btnRemoverMusica.Padding = paddingBotaoRepertorio;
        btnSubirMusica.Padding = paddingBotaoRepertorio;
        btnDescerMusica.Padding = paddingBotaoRepertorio;
        btnLimparMusicas.Padding = paddingBotaoRepertorio;
        var alturaAcaoMusica = compacto ? 36.0 : 45.0;
        btnConfiguracoesMusica.Height = alturaAcaoMusica;
        btnAnteriorTrechoMusica.Height = alturaAcaoMusica;
        btnProximoTrechoMusica.Height = alturaAcaoMusica;
        btnIniciarMusica.Height = alturaAcaoMusica;
        btnPararMusica.Height = alturaAcaoMusica;
        btnConfiguracoesMusica.MinHeight = compacto ? 36 : 40;
        btnAnteriorTrechoMusica.MinHeight = compacto ? 36 : 40;
        btnProximoTrechoMusica.MinHeight = compacto ? 36 : 40;
        btnIniciarMusica.MinHeight = compacto ? 36 : 40;
        btnPararMusica.MinHeight = compacto ? 36 : 40;
        btnReenviarBlocoHolyricsMusica.MinHeight = compacto ? 30 : 40;
        var paddingAcaoMusica = compacto
            ? new Thickness(11, 5, 11, 5)
            : new Thickness(16, 8, 16, 8);
        btnConfiguracoesMusica.Padding = paddingAcaoMusica;
        btnAnteriorTrechoMusica.Padding = paddingAcaoMusica;
        btnProximoTrechoMusica.Padding = paddingAcaoMusica;
        btnIniciarMusica.Padding = paddingAcaoMusica;
        btnPararMusica.Padding = paddingAcaoMusica;

        txtInstrucaoSelecaoArquivo.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        txtDetalhesArquivo.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
        // Three tiers: below 560 gives 36, 560–739 gives 48, and 740 or more gives 82.
        grdDropArquivo.MinHeight = alturaMuitoReduzida ? 36 : compacto ? 48 : 82;
        brdSelecaoArquivo.Padding = compacto
            ? new Thickness(10, 6, 10, 6)
            : new Thickness(14, 10, 14, 10);
        brdSelecaoArquivo.Margin = compacto
            ? new Thickness(0, 0, 0, 4)
            : new Thickness(0, 0, 0, 8);
        brdEstadoArquivo.Padding = compacto
            ? new Thickness(10, 5, 10, 5)
            : new Thickness(14, 10, 14, 10);
        brdEstadoArquivo.Margin = compacto
            ? new Thickness(0, 0, 0, 4)
            : new Thickness(0, 0, 0, 8);
        grdCabecalhoResultadoArquivo.Margin = compacto
            ? new Thickness(0, 0, 0, 4)
            : new Thickness(0, 0, 0, 7);
        txtTituloResultadoArquivo.Visibility = alturaMuitoReduzida ? Visibility.Collapsed : Visibility.Visible;

        // In WPF a Height of NaN means automatic sizing, so outside compact mode these buttons
        // size to their content. MinHeight still applies.
        var alturaBotaoArquivo = compacto
            ? 32
            : double.NaN;
        btnSelecionar.Height = alturaBotaoArquivo;
        btnCancelarTranscricaoArquivo.Height = alturaBotaoArquivo;
        btnTranscrever.Height = alturaBotaoArquivo;
        btnCopiarTranscricaoArquivo.Height = alturaBotaoArquivo;
        btnSalvarTranscricaoArquivo.Height = alturaBotaoArquivo;

        var alturaMinimaBotaoArquivo = compacto ? 32 : 40;
        btnSelecionar.MinHeight = alturaMinimaBotaoArquivo;
        btnCancelarTranscricaoArquivo.MinHeight = alturaMinimaBotaoArquivo;
        btnTranscrever.MinHeight = alturaMinimaBotaoArquivo;
        btnCopiarTranscricaoArquivo.MinHeight = alturaMinimaBotaoArquivo;
        btnSalvarTranscricaoArquivo.MinHeight = alturaMinimaBotaoArquivo;
        var paddingBotaoArquivo = compacto
            ? new Thickness(10, 4, 10, 4)
            : new Thickness(16, 8, 16, 8);
        btnSelecionar.Padding = paddingBotaoArquivo;
        btnCancelarTranscricaoArquivo.Padding = paddingBotaoArquivo;
        btnTranscrever.Padding = paddingBotaoArquivo;
        btnCopiarTranscricaoArquivo.Padding = paddingBotaoArquivo;
        btnSalvarTranscricaoArquivo.Padding = paddingBotaoArquivo;
        txtTranscricaoArquivo.Padding = compacto
            ? new Thickness(8)
            : new Thickness(15);

        // The full-lyrics column needs a width of at least 1120 and a non-compact height. The
        // user's choice in mostrarLetraCompletaMusica only takes effect when both hold; e.g. at
        // width 1100 the column stays hidden even if the flag is true.
        var letraCompletaDisponivel = ActualWidth >= 1120 && !compacto;
        var exibirLetraCompleta = mostrarLetraCompletaMusica && letraCompletaDisponivel;
        grpLetraCompletaMusica.Visibility = exibirLetraCompleta
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The star column and its 12-pixel spacer both drop to 0 when hidden, so the other music
        // columns take back the space.
        colLetraCompletaMusica.Width = exibirLetraCompleta
            ? new GridLength(36, GridUnitType.Star)
            : new GridLength(0);
        colEspacadorLetraCompletaMusica.Width = exibirLetraCompleta
            ? new GridLength(12)
            : new GridLength(0);
        colLetraCompletaMusica.MinWidth = exibirLetraCompleta ? 280 : 0;
        // Three labels: hide when shown, show when available but hidden, and "tela maior" when the
        // window is too small.
        btnAlternarLetraCompletaMusica.Content = exibirLetraCompleta
            ? "Ocultar letra completa"
            : letraCompletaDisponivel
                ? "Mostrar letra completa"
                : "Letra completa em tela maior";
        // Disabling the toggle in small windows leaves mostrarLetraCompletaMusica unchanged, so
        // the panel comes back once the window grows.
        btnAlternarLetraCompletaMusica.IsEnabled = letraCompletaDisponivel;
        colRepertorioMusica.MinWidth = ActualWidth < 1020 ? 190 : 220;
        // Keeps the settings popup inside the tab: a tab height of 500 gives 484, 100 gives the
        // floor of 160, and 900 gives the cap of 650.
        brdConfiguracoesMusica.MaxHeight = Math.Clamp(tabPrincipal.ActualHeight - 16, 160, 650);
    }

    /// <summary>
    /// Caps the minimum and initial sizes to SystemParameters.WorkArea, then centres the window in
    /// it. Example: a 1366×728 work area at (0,0) gives Width 1280, Height 728, Left 43 and Top 0.
    /// </summary>
    private void AjustarJanelaAAreaUtil()
    {
        var areaUtil = SystemParameters.WorkArea;
        MinWidth = Math.Min(900, areaUtil.Width);
        MinHeight = Math.Min(520, areaUtil.Height);
        Width = Math.Min(1280, areaUtil.Width);
        Height = Math.Min(760, areaUtil.Height);
        Left = areaUtil.Left + Math.Max(0, (areaUtil.Width - Width) / 2);
        Top = areaUtil.Top + Math.Max(0, (areaUtil.Height - Height) / 2);
    }

    /// <summary>
    /// Puts the Music-mode controls back to their recommended values, then refreshes dependent UI,
    /// persists and refreshes the global state. SalvarConfiguracao runs after the controls are set,
    /// so the stored values are the restored ones.
    /// </summary>
    private void BtnRestaurarRecomendacoesMusica_Click(object sender, RoutedEventArgs e)
    {
        // Refused while Music mode runs. The dialog explains that the settings stay locked so the
        // recognition parameters of the session remain unchanged.
        if (modoMusicaAtivo)
        {
            txtStatus.Text = "Pare o modo Música antes de restaurar as recomendações.";
            MessageBox.Show(
                "As configurações do modo Música ficam bloqueadas durante uma sessão para preservar os parâmetros usados pelo reconhecimento. Pare a sessão antes de restaurar as recomendações.",
                "Modo Música em execução",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        cmbLinhasMusica.SelectedIndex = 1;
        txtConfiancaMinimaMusica.Text = "80";
        // By the switch in AtualizarProntidaoInterface, index 1 of this combo is the Qwen3-ASR
        // engine.
        cmbMotorReconhecimentoMusica.SelectedIndex = 1;
        chkPromptMusica.IsChecked = false;
        chkCompararNemotronMusica.IsChecked = false;
        SelecionarDuracaoPausaVocalMusica(DuracaoPausaVocalMusicaPadraoSegundos);
        chkIgnorarFalasExtrasMusica.IsChecked = true;
        chkSepararVocalMusica.IsChecked = false;
        cmbModeloSeparacaoVocalMusica.SelectedIndex = 0;
        cmbFonteWhisperMusica.SelectedIndex = 0;
        chkDiagnosticoMusica.IsChecked = false;

        // These refreshes run after every control is set, so they read the restored values rather
        // than the old ones.
        AtualizarInterfaceModoAcompanhamentoMusica();
        AtualizarInterfaceComparacaoNemotronMusica();
        SalvarConfiguracao();
        AtualizarEstadoInterface();
        txtStatus.Text = "Configuração recomendada do modo Música restaurada.";
    }

    /// <summary>
    /// Handles PreviewKeyDown, the tunnelling event, so these shortcuts are seen before the focused
    /// control handles the key. Checks go in order: F1 opens help, then Escape closes an open
    /// music-settings popup, then Ctrl shortcuts on the Music tab, then plain F5.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            NavegarParaAbaAuxiliar(tabAjuda);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && popConfiguracoesMusica.IsOpen)
        {
            FecharConfiguracoesMusica(true);
            e.Handled = true;
            return;
        }

        // The modifier check is exact, so Ctrl+Shift+Right does not match. Each shortcut runs only
        // when its button is enabled, so a key cannot start an action the UI has disabled.
        if (Keyboard.Modifiers == ModifierKeys.Control && tabPrincipal.SelectedItem == tabMusica)
        {
            if (e.Key == Key.Left && btnAnteriorTrechoMusica.IsEnabled)
            {
                BtnAnteriorTrechoMusica_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Right && btnProximoTrechoMusica.IsEnabled)
            {
                BtnProximoTrechoMusica_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.R && btnReenviarBlocoHolyricsMusica.IsEnabled)
            {
                BtnReenviarBlocoHolyricsMusica_Click(sender, e);
                e.Handled = true;
                return;
            }
        }

        // When a Ctrl shortcut's button is disabled, control reaches this point and returns with
        // the key unhandled, leaving it to the focused control.
        if (e.Key != Key.F5 || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // F5 starts the main action of the selected tab, again only when that tab's start button
        // is enabled.
        if (tabPrincipal.SelectedItem == tabAoVivo && btnIniciarCaptura.IsEnabled)
        {
            BtnIniciarCaptura_Click(sender, e);
            e.Handled = true;
        }
        else if (tabPrincipal.SelectedItem == tabMusica && btnIniciarMusica.IsEnabled)
        {
            BtnIniciarMusica_Click(sender, e);
            e.Handled = true;
        }
        else if (tabPrincipal.SelectedItem == tabArquivo && btnTranscrever.IsEnabled)
        {
            BtnTranscrever_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Stops one session per click, in this priority: file transcription, then Music mode, then
    /// live capture.
    /// </summary>
    private void BtnPararSessaoGlobal_Click(object sender, RoutedEventArgs e)
    {
        if (transcricaoArquivoEmAndamento)
        {
            BtnCancelarTranscricaoArquivo_Click(sender, e);
            return;
        }

        if (modoMusicaAtivo)
        {
            BtnPararMusica_Click(sender, e);
            return;
        }

        // Live capture counts as present when any of the capture, its initialisation signal or the
        // real-time task is still referenced.
        if (captura is not null || inicializacaoCapturaConcluida is not null || tarefaTempoReal is not null)
        {
            BtnPararCaptura_Click(sender, e);
        }
    }

    /// <summary>
    /// Returns until the window has loaded. It then sets the session label, elapsed time, stop
    /// button and status dot, and refreshes the readiness labels and file actions.
    /// </summary>
    private void AtualizarEstadoInterface()
    {
        if (!IsLoaded)
        {
            return;
        }

        // For the capture initialisation, only a Task that has not completed counts as an active
        // session; a completed one does not.
        var sessaoAtiva = transcricaoArquivoEmAndamento ||
                          modoMusicaAtivo ||
                          captura is not null ||
                          inicializacaoCapturaConcluida?.Task is { IsCompleted: false } ||
                          tarefaTempoReal is not null;
        // The start time is recorded only on the change from inactive to active, so later
        // refreshes during the same session keep the original start. It is cleared as soon as no
        // session is active.
        if (sessaoAtiva && !sessaoInterfaceEstavaAtiva)
        {
            inicioSessaoInterface = DateTime.Now;
        }
        else if (!sessaoAtiva)
        {
            inicioSessaoInterface = null;
        }

        sessaoInterfaceEstavaAtiva = sessaoAtiva;
        // The label priority matches the stop priority in BtnPararSessaoGlobal_Click. Any other
        // active state is named as live captions.
        var nomeSessao = transcricaoArquivoEmAndamento
            ? "Transcrição de arquivo"
            : modoMusicaAtivo
                ? "Modo Música"
                : sessaoAtiva
                    ? "Legendas ao vivo"
                    : "Sem sessão ativa";

        txtSessaoGlobal.Text = nomeSessao;
        // Elapsed time is shown as hours, minutes and seconds, e.g. 1 h 2 min 5 s shows
        // "01:02:05". It is empty when no session is active.
        txtTempoSessao.Text = inicioSessaoInterface.HasValue
            ? (DateTime.Now - inicioSessaoInterface.Value).ToString(@"hh\:mm\:ss")
            : string.Empty;
        btnPararSessaoGlobal.Visibility = sessaoAtiva ? Visibility.Visible : Visibility.Collapsed;
        // A resource reference, not a fixed brush, so the dot follows later changes to the
        // resource.
        DefinirRecursoDinamico(
            elipseEstadoSessao,
            System.Windows.Shapes.Shape.FillProperty,
            sessaoAtiva ? "SuccessBrush" : "TextSecondaryBrush");

        AtualizarProntidaoInterface();
        AtualizarDisponibilidadeAcoesArquivo();
    }

    /// <summary>
    /// Each indicator passes a readiness value and a label to DefinirEstado. A null readiness means
    /// the check has not finished.
    /// </summary>
    private void AtualizarProntidaoInterface()
    {
        var audioPronto = cmbDispositivos.SelectedItem is not null;
        DefinirEstado(
            txtCabecalhoAudio,
            audioPronto,
            audioPronto ? "Áudio pronto" : "Selecione o áudio");
        DefinirEstado(
            txtProntidaoAudioAoVivo,
            audioPronto,
            audioPronto ? "Áudio: entrada selecionada" : "Áudio: selecione uma entrada em Configurações");
        DefinirEstado(
            txtProntidaoAudioMusica,
            audioPronto,
            audioPronto ? "Áudio: entrada selecionada" : "Áudio: selecione uma entrada em Configurações");

        // Whisper and VAD are checked on disk on every call. Qwen uses the cached
        // qwenDisponivelInterface, which SolicitarAtualizacaoModelosInterface fills in.
        var whisperDisponivel = gerenciadorModelosWhisper.ModeloDisponivel(tipoModeloWhisperSelecionado);
        var vadDisponivel = File.Exists(caminhoModeloVad);
        var ignorarFalasExtrasMusica = chkIgnorarFalasExtrasMusica.IsChecked.GetValueOrDefault();
        // The engine index selects the readiness value, the engine name and the detail text. Index
        // 0 needs Whisper as well as VAD only when extra speech is ignored. Example: index 0,
        // ignoring on, VAD present, Whisper missing gives false and "Modelo: Whisper será baixado
        // no primeiro uso".
        var (modeloMusicaDisponivel, nomeMotorMusica, textoModeloMusica) =
            cmbMotorReconhecimentoMusica.SelectedIndex switch
            {
                0 when ignorarFalasExtrasMusica => (
                    (bool?)(vadDisponivel && whisperDisponivel),
                    "Pausas (VAD + Whisper)",
                    vadDisponivel && whisperDisponivel
                        ? "Modelos: VAD e Whisper disponíveis"
                        : !vadDisponivel && !whisperDisponivel
                            ? "Modelos: VAD e Whisper serão baixados no primeiro uso"
                            : !vadDisponivel
                                ? "Modelo: VAD será baixado no primeiro uso"
                                : "Modelo: Whisper será baixado no primeiro uso"),
                0 => (
                    (bool?)vadDisponivel,
                    "Pausas (VAD)",
                    vadDisponivel
                        ? "Modelo: VAD disponível"
                        : "Modelo: VAD será baixado no primeiro uso"),
                1 => (
                    qwenDisponivelInterface,
                    "Qwen3-ASR",
                    qwenDisponivelInterface is null
                        ? "Modelo: verificando Qwen3-ASR"
                        : qwenDisponivelInterface == true
                            ? "Modelo: Qwen3-ASR disponível"
                            : "Modelo: Qwen3-ASR será baixado no primeiro uso"),
                2 => ((bool?)whisperDisponivel, "Whisper",
                    whisperDisponivel
                        ? "Modelo: Whisper disponível"
                        : "Modelo: Whisper será baixado no primeiro uso"),
                _ => ((bool?)false, "Motor musical", "Modelo: selecione um motor de acompanhamento")
            };

        // The header shows the music engine while the Music tab is selected or Music mode runs,
        // and Whisper otherwise.
        var usarModeloMusica = tabPrincipal.SelectedItem == tabMusica || modoMusicaAtivo;
        var modeloPronto = usarModeloMusica ? modeloMusicaDisponivel : whisperDisponivel;
        var nomeModelo = usarModeloMusica ? nomeMotorMusica : "Whisper";
        DefinirEstado(
            txtCabecalhoModelo,
            modeloPronto,
            modeloPronto is null ? $"{nomeModelo}: verificando" : modeloPronto.Value
                ? $"{nomeModelo} pronto"
                : $"{nomeModelo}: download no primeiro uso");
        DefinirEstado(
            txtProntidaoModeloAoVivo,
            whisperDisponivel,
            whisperDisponivel
                ? "Modelo: Whisper disponível"
                : "Modelo: Whisper será baixado no primeiro uso");
        DefinirEstado(
            txtProntidaoModeloMusica,
            modeloMusicaDisponivel,
            textoModeloMusica);

        var holyricsSelecionado = chkEnviarHolyrics.IsChecked.GetValueOrDefault();
        // Holyrics counts as configured when it is switched off, or when the IP and token are
        // non-blank and the port text parses as an int. The port range is not checked.
        var holyricsConfigurado = !holyricsSelecionado ||
                                  (!string.IsNullOrWhiteSpace(txtHolyricsIp.Text) &&
                                   int.TryParse(txtHolyricsPorta.Text, out _) &&
                                   !string.IsNullOrWhiteSpace(txtHolyricsToken.Password));
        var textoHolyrics = !holyricsSelecionado
            ? "Holyrics desativado"
            : holyricsConfigurado
                ? "Holyrics configurado"
                : "Complete o Holyrics";
        DefinirEstado(
            txtCabecalhoHolyrics,
            holyricsConfigurado,
            textoHolyrics);
        // Removes the "Holyrics " prefix before adding "Holyrics: ", so "Holyrics configurado"
        // becomes "Holyrics: configurado".
        DefinirEstado(
            txtProntidaoHolyricsAoVivo,
            holyricsConfigurado,
            $"Holyrics: {textoHolyrics.Replace("Holyrics ", string.Empty)}");
        DefinirEstado(
            txtProntidaoHolyricsMusica,
            holyricsConfigurado,
            $"Holyrics: {textoHolyrics.Replace("Holyrics ", string.Empty)}");

        var repertorioPronto = musicasCulto.Count > 0;
        DefinirEstado(
            txtProntidaoRepertorioMusica,
            repertorioPronto,
            repertorioPronto
                ? $"Repertório: {musicasCulto.Count} música(s)"
                : "Repertório: adicione ao menos um TXT");

        var modoTraducao = CatalogoModosTraducaoAoVivo.ObterPorIndice(cmbTraducaoAoVivo.SelectedIndex);
        var provedorTraducao = CatalogoProvedoresTraducaoAoVivo.ObterPorIndice(
            cmbProvedorTraducaoAoVivo.SelectedIndex);
        // Translation is ready if no external translator is used, if the provider needs no
        // Microsoft credentials, or if the Azure key is filled in.
        var traducaoReady = !modoTraducao.UsaTradutorExterno ||
                            !provedorTraducao.RequerCredenciaisMicrosoft ||
                            !string.IsNullOrWhiteSpace(txtTradutorAzureChave.Password);
        DefinirEstado(
            txtProntidaoTraducaoAoVivo,
            traducaoReady,
            !modoTraducao.UsaTradutorExterno
                ? "Tradução: desativada"
                : traducaoReady
                    ? $"Tradução: {provedorTraducao.NomeExibicao}"
                    : "Tradução: informe a chave Microsoft");
    }

    /// <summary>
    /// Maps the three-state readiness to a prefix and a brush: null gives "…" in the secondary
    /// brush, true gives "✓" in the success brush, and false gives "⚠" in the warning brush.
    /// </summary>
    private void DefinirEstado(TextBlock controle, bool? pronto, string texto)
    {
        controle.Text = pronto is null
            ? $"… {texto}"
            : pronto.Value
                ? $"✓ {texto}"
                : $"⚠ {texto}";
        DefinirRecursoDinamico(
            controle,
            TextBlock.ForegroundProperty,
            pronto is null
                ? "TextSecondaryBrush"
                : pronto.Value
                    ? "SuccessBrush"
                    : "WarningBrush");
    }

    /// <summary>
    /// SetResourceReference binds the property to the resource key, so it picks up later changes to
    /// that resource, as DynamicResource does in XAML.
    /// </summary>
    private static void DefinirRecursoDinamico(
        FrameworkElement controle,
        DependencyProperty propriedade,
        string chave)
    {
        controle.SetResourceReference(propriedade, chave);
    }

    /// <summary>
    /// Any exception from the quick check is recorded as not available, so the indicator shows
    /// download-on-first-use rather than the error reaching the caller.
    /// </summary>
    private void SolicitarAtualizacaoModelosInterface()
    {
        try
        {
            qwenDisponivelInterface = ModeloQwenPresenteRapido();
        }
        catch
        {
            qwenDisponivelInterface = false;
        }

        AtualizarEstadoInterface();
    }

    /// <summary>
    /// Treats the Qwen model as present only if all six files exist with exactly the expected byte
    /// lengths. A missing or partly written file gives false. No content is read, and the
    /// &amp;&amp; chain stops at the first failing file.
    /// </summary>
    private bool ModeloQwenPresenteRapido()
    {
        bool ArquivoTemTamanho(string caminho, long tamanho)
            => File.Exists(caminho) && new FileInfo(caminho).Length == tamanho;

        var pastaTokenizer = GerenciadorModeloQwen3Asr.ObterPastaTokenizer(pastaModelos);
        return ArquivoTemTamanho(GerenciadorModeloQwen3Asr.ObterCaminhoConvFrontend(pastaModelos), 44_148_281) &&
               ArquivoTemTamanho(GerenciadorModeloQwen3Asr.ObterCaminhoEncoder(pastaModelos), 182_491_662) &&
               ArquivoTemTamanho(GerenciadorModeloQwen3Asr.ObterCaminhoDecoder(pastaModelos), 755_914_231) &&
               ArquivoTemTamanho(Path.Combine(pastaTokenizer, "merges.txt"), 1_671_853) &&
               ArquivoTemTamanho(Path.Combine(pastaTokenizer, "tokenizer_config.json"), 12_487) &&
               ArquivoTemTamanho(Path.Combine(pastaTokenizer, "vocab.json"), 2_776_833);
    }

    /// <summary>
    /// Volatile.Read makes each access read the field's current value instead of reusing a value
    /// that may have been cached.
    /// </summary>
    private double LimiarCorrespondenciaMusicaSessao
        => Volatile.Read(ref limiarCorrespondenciaMusicaSessao);
}
