namespace RalveLix;

/// <summary>
/// Estado completo da escolha de fonte do Whisper no modo Música/Lyrics.
/// </summary>
/// <param name="Fonte">Fonte ativa quando o modo Whisper estiver selecionado.</param>
/// <param name="SeparacaoMarcada">Indica se o Spleeter/background está selecionado.</param>
internal readonly record struct EstadoFonteWhisperMusica(
    FonteWhisperMusica Fonte,
    bool SeparacaoMarcada);

/// <summary>
/// Sincroniza, de forma determinística, o checkbox de separação com o campo de fonte do Whisper.
///
/// A separação e a escolha da fonte rodam em etapas independentes quando o Whisper está no modo Música/Lyrics:
/// <list type="bullet">
/// <item>
/// Marcar separação sem habilitar a lista é um pedido explícito para preparar o background.
/// </item>
/// <item>
/// Habilitar a lista com separação marcada mantém o comportamento padrão Automático/Background.
/// </item>
/// <item>
/// Habilitar a lista com separação desmarcada seleciona o Mix original.
/// </item>
/// </list>
/// </summary>
internal static class PoliticaFonteWhisperMusica
{
    /// <summary>
    /// Converte o item do ComboBox na fonte usada pelo pipeline.
    /// </summary>
    /// <param name="indice">Índice do 0 ao 2.</param>
    /// <returns>Fonte correspondente.</returns>
    public static FonteWhisperMusica ObterFonte(int indice)
    {
        // Any index outside 1 and 2, including -1 for no selection, falls back to Automatic.
        return indice switch
        {
            1 => FonteWhisperMusica.Vocal,
            2 => FonteWhisperMusica.MixOriginal,
            _ => FonteWhisperMusica.Automatico
        };
    }

    /// <summary>
    /// Converte a fonte para o índice da interface.
    /// </summary>
    /// <param name="fonte">Fonte selecionada.</param>
    /// <returns>Índice do 0 ao 2.</returns>
    public static int ObterIndice(FonteWhisperMusica fonte)
    {
        // Unknown enum values map to index 0, so this round-trips with ObterFonte.
        return fonte switch
        {
            FonteWhisperMusica.Vocal => 1,
            FonteWhisperMusica.MixOriginal => 2,
            _ => 0
        };
    }

    /// <summary>
    /// Calcula o par [separação, fonte] válido e determinístico.
    /// </summary>
    /// <param name="modoWhisperSelecionado">Indica Whisper no lugar de Pausas/Continuidade.</param>
    /// <param name="separacaoMarcada">Estado atual da checkbox.</param>
    /// <param name="indiceFonte">Índice atual da fonte.</param>
    /// <param name="alteracao">Controle que originou a sincronização.</param>
    /// <returns>Estado normalizado.</returns>
    public static EstadoFonteWhisperMusica SincronizarInterface(
        bool modoWhisperSelecionado,
        bool separacaoMarcada,
        int indiceFonte,
        AlteracaoFonteWhisperMusica alteracao)
    {
        var fonte = ObterFonte(indiceFonte);
        // Outside Whisper mode both controls are returned untouched, so a saved choice survives a
        // mode switch.
        if (!modoWhisperSelecionado)
        {
            return new EstadoFonteWhisperMusica(fonte, separacaoMarcada);
        }

        // A saved Original Mix wins when preferences load. Unchecking separation here also stops
        // the final step from re-checking it.
        if (alteracao == AlteracaoFonteWhisperMusica.CarregamentoPreferencias &&
            fonte == FonteWhisperMusica.MixOriginal)
        {
            separacaoMarcada = false;
        }

        // Enabling the list while separation is checked must not keep Original Mix. It falls back
        // to Automatic, and the final step keeps separation checked.
        if (alteracao == AlteracaoFonteWhisperMusica.FonteHabilitada &&
            separacaoMarcada &&
            fonte == FonteWhisperMusica.MixOriginal)
        {
            fonte = FonteWhisperMusica.Automatico;
        }

        // Unchecking separation leaves the background unavailable, so the source moves to Original
        // Mix.
        if (alteracao == AlteracaoFonteWhisperMusica.SeparacaoDesmarcada &&
            !separacaoMarcada &&
            fonte != FonteWhisperMusica.MixOriginal)
        {
            fonte = FonteWhisperMusica.MixOriginal;
        }

        // This runs last so it sees the adjusted source. On load or enable, any source other than
        // Original Mix needs the background, so separation is forced on.
        if ((alteracao == AlteracaoFonteWhisperMusica.CarregamentoPreferencias ||
             alteracao == AlteracaoFonteWhisperMusica.FonteHabilitada) &&
            fonte != FonteWhisperMusica.MixOriginal)
        {
            separacaoMarcada = true;
        }

        return new EstadoFonteWhisperMusica(fonte, separacaoMarcada);
    }

    /// <summary>
    /// Informa se o pipeline ainda precisa preparar um background mesmo com a checkbox desmarcada.
    ///
    /// A fonte pode ficar salva como Vocal/Automático para a próxima ativação, mas enquanto o Mix original está
    /// em uso o background não deve virar uma dependência invisível de disponibilidade dessa fonte salva.
    /// </summary>
    /// <param name="modoWhisperSelecionado">Indica Whisper no lugar de Pausas/Continuidade.</param>
    /// <param name="separacaoMarcada">Estado atual da checkbox.</param>
    /// <param name="fonte">Fonte efetiva retornada por <see cref="SincronizarInterface"/>.</param>
    /// <returns>True quando a separação deve rodar antes do Whisper.</returns>
    public static bool DeveExecutarSeparacao(
        bool modoWhisperSelecionado,
        bool modoPausasSelecionado,
        bool pipelineContinuoSelecionado,
        bool diagnosticoAtivo,
        bool separacaoMarcada,
        FonteWhisperMusica fonte)
    {
        // Pauses mode never separates, whatever the other flags say.
        if (modoPausasSelecionado)
        {
            return false;
        }

        // Separation is needed when the checkbox is set, or when Whisper reads Vocal or Automatic.
        var necessariaParaFonteWhisper = modoWhisperSelecionado && fonte != FonteWhisperMusica.MixOriginal;
        if (!(separacaoMarcada || necessariaParaFonteWhisper))
        {
            return false;
        }

        // In the continuous pipeline only an explicit checkbox starts separation. A source-only
        // need is not enough there.
        return !pipelineContinuoSelecionado || separacaoMarcada;
    }

    /// <summary>
    /// Cria, em um único ponto, as opções de AGC usadas antes do Whisper.
    ///
    /// Os stems exatos continuam exibidos sem este processamento para o diagnóstico mostrar o background exato.
    /// Somente a entrada do Whisper recebe o condicionamento defensivo para backgrounds muito baixos.
    /// </summary>
    /// <returns>Opções fixas, auditáveis e independentes da interface.</returns>
    public static OpcoesCondicionadorAudioMusica CriarOpcoesCondicionamentoWhisper()
    {
        // Gain starts at 12 dB and stays within -18 to 42 dB. It rises at 12 dB/s and falls twice
        // as fast, so going from 12 to 42 dB takes 2.5 s, while loud peaks are pulled down sooner.
        // Input under -78 dBFS counts as silence. The limiter caps output at -1 dBFS and releases
        // over 150 ms.
        return new OpcoesCondicionadorAudioMusica
        {
            RmsAlvoDbFs = -20,
            LimiarSilencioDbFs = -78,
            GanhoMinimoDb = -18,
            GanhoMaximoDb = 42,
            GanhoInicialDb = 12,
            VelocidadeAumentoGanhoDbPorSegundo = 12,
            VelocidadeReducaoGanhoDbPorSegundo = 24,
            TetoLimitadorDbFs = -1,
            LiberacaoLimitador = TimeSpan.FromMilliseconds(150)
        };
    }
}

/// <summary>
/// Names match ConfiguracaoApp.FonteWhisperMusica.
/// </summary>
internal enum FonteWhisperMusica
{
    Automatico,
    Vocal,
    MixOriginal
}

internal enum AlteracaoFonteWhisperMusica
{
    CarregamentoPreferencias,
    FonteHabilitada,
    SeparacaoDesmarcada
}
