/*
 * Shows the model files found on disk, using an inventory built by the storage manager, and lets
 * the user open the folder, copy its path, or remove one entry after a permission check and a
 * confirmation. A single busy flag, always set through DefinirOcupada, keeps refreshes and
 * removals from overlapping, disables the controls and blocks closing while set. A removal keeps
 * the flag across its follow-up refresh by passing manterEstadoOcupado, so the busy state is never
 * released between deleting and reloading. Manager items are mapped into a private display record
 * that the list binds to.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalveLix;

/// <summary>
/// Exibe e controla os modelos instalados no disco. Não baixa modelos e usa
/// o gerenciador recebido para medir e remover os arquivos.
/// </summary>
public partial class JanelaModelosInstalados : Window
{
    /// <summary>
    /// Source of the root folder, the inventory and the removal; the window only reads and requests
    /// through it.
    /// </summary>
    private readonly GerenciadorArmazenamentoModelos gerenciador;
    /// <summary>
    /// Asked before the confirmation dialog and again after it; it returns whether removal is
    /// allowed right now and the message to show when it is not.
    /// </summary>
    private readonly Func<(bool Permitido, string Motivo)> verificarPermissao;
    /// <summary>
    /// True while a refresh or a removal runs; read by the remove handler, the refresh and the
    /// closing handler.
    /// </summary>
    private bool operacaoEmAndamento;

    internal JanelaModelosInstalados(
        GerenciadorArmazenamentoModelos gerenciador,
        Func<(bool Permitido, string Motivo)> verificarPermissao)
    {
        // Both dependencies are checked before InitializeComponent, so a null fails before any
        // control is built.
        ArgumentNullException.ThrowIfNull(gerenciador);
        ArgumentNullException.ThrowIfNull(verificarPermissao);

        this.gerenciador = gerenciador;
        this.verificarPermissao = verificarPermissao;

        InitializeComponent();
        // Shows PastaRaiz as given, while opening and copying use the full path from
        // ObterCaminhoPasta.
        txtPastaModelos.Text = gerenciador.PastaRaiz;
    }

    /// <summary>
    /// Errors reading the inventory are caught inside the refresh and shown in the window, so they
    /// do not escape this async void handler.
    /// </summary>
    private async void Janela_Loaded(object sender, RoutedEventArgs e)
    {
        await AtualizarInventarioAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// If an operation is already running, the refresh returns at once without doing anything.
    /// </summary>
    private async void BtnAtualizar_Click(object sender, RoutedEventArgs e)
    {
        await AtualizarInventarioAsync().ConfigureAwait(true);
    }

    private void BtnAbrirPasta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string pastaRaiz = ObterCaminhoPasta();
            // A missing folder is reported as information and the shell is not asked to open it.
            if (!Directory.Exists(pastaRaiz))
            {
                MessageBox.Show(
                    this,
                    "A pasta de modelos ainda não existe. Ela será criada automaticamente no primeiro download.",
                    "Pasta ainda não criada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // UseShellExecute lets the shell open the directory with its default handler instead
            // of trying to run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = pastaRaiz,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Covers both the InvalidOperationException for a blank root and any failure from the
            // shell or the path functions.
            MessageBox.Show(
                this,
                $"Não foi possível abrir a pasta de modelos.\n\n{ex.Message}",
                "Falha ao abrir a pasta",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnCopiarCaminho_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the same normalized full path that the open-folder button uses.
            Clipboard.SetText(ObterCaminhoPasta());
            txtStatusModelos.Text = "Caminho da pasta copiado para a área de transferência.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Não foi possível copiar o caminho da pasta.\n\n{ex.Message}",
                "Falha ao copiar o caminho",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void BtnRemover_Click(object sender, RoutedEventArgs e)
    {
        // Each Remove button carries the entry's Id in its Tag; clicks while busy, or from a
        // button without a string Tag, are ignored.
        if (operacaoEmAndamento || sender is not Button { Tag: string recursoId })
        {
            return;
        }

        // Looks the Id up in the rows currently shown to get the name and size for the prompt; if
        // the row is gone, the click does nothing.
        var item = lstModelos.Items
            .OfType<ItemExibicaoModelo>()
            .FirstOrDefault(modelo => modelo.Id == recursoId);

        if (item is null)
        {
            return;
        }

        // Checking first avoids asking for confirmation of a removal that would be refused anyway.
        var permissao = verificarPermissao();
        if (!permissao.Permitido)
        {
            MessageBox.Show(
                this,
                permissao.Motivo,
                "Modelos em uso",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // IdTemporarios marks the leftovers row, which changes the wording of the prompt, the
        // title and the status text.
        bool limpezaTemporaria = recursoId == GerenciadorArmazenamentoModelos.IdTemporarios;
        string mensagem = limpezaTemporaria
            ? $"Limpar {item.TamanhoNoDisco} de downloads incompletos e arquivos temporários conhecidos?"
            : $"Remover {item.Nome} ({item.TamanhoNoDisco}) do disco?\n\n" +
              "Quando este recurso for usado novamente, o modelo precisará ser baixado outra vez.";

        // The default result is No, so dismissing the dialog or pressing Enter does not confirm.
        MessageBoxResult confirmacao = MessageBox.Show(
            this,
            mensagem,
            limpezaTemporaria ? "Limpar arquivos temporários" : "Remover modelo",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmacao != MessageBoxResult.Yes)
        {
            return;
        }

        // Verifica novamente a permissão no instante da remoção.
        permissao = verificarPermissao();
        if (!permissao.Permitido)
        {
            MessageBox.Show(
                this,
                permissao.Motivo,
                "Operacao cancelada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Busy is set here and held through the refresh that follows the removal.
        DefinirOcupada(true);
        txtStatusModelos.Text = limpezaTemporaria
            ? "Limpando arquivos temporários..."
            : $"Removendo {item.Nome}...";

        try
        {
            // CancellationToken.None means this window never cancels; the cancellation branch runs
            // only if the manager throws that exception on its own.
            ResultadoRemocaoModelo resultado = await gerenciador
                .RemoverAsync(recursoId, CancellationToken.None)
                .ConfigureAwait(true);

            // Passing true is required: with false, the refresh would see operacaoEmAndamento set
            // and return without reloading.
            await AtualizarInventarioAsync(true).ConfigureAwait(true);
            // Written after the refresh so it replaces the item count that the refresh puts in the
            // status.
            txtStatusModelos.Text = $"Concluído. Espaço liberado: {resultado.TamanhoRemovido}.";
        }
        catch (OperationCanceledException)
        {
            txtStatusModelos.Text = "Remoção cancelada.";
        }
        catch (Exception ex)
        {
            txtStatusModelos.Text = "Não foi possível concluir a remoção.";
            MessageBox.Show(
                this,
                "O Scribelyrics não conseguiu remover todos os arquivos. Feche outros processos que " +
                $"possam estar usando o modelo e tente novamente.\n\n{ex.Message}",
                "Falha ao remover modelo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Reloads after a failure so any files that were partly removed show their real state
            // on disk.
            await AtualizarInventarioAsync(true).ConfigureAwait(true);
        }
        finally
        {
            // Releases the busy state once, after the inner refresh, whether the removal succeeded
            // or failed.
            DefinirOcupada(false);
        }
    }

    /// <summary>
    /// With manterEstadoOcupado true, the caller already holds the busy flag, and this method
    /// neither checks, takes nor releases it.
    /// </summary>
    private async Task AtualizarInventarioAsync(bool manterEstadoOcupado = false)
    {
        if (operacaoEmAndamento && !manterEstadoOcupado)
        {
            return;
        }

        if (!manterEstadoOcupado)
        {
            DefinirOcupada(true);
        }

        txtStatusModelos.Text = "Verificando arquivos no disco...";

        try
        {
            InventarioArmazenamentoModelos inventario = await gerenciador
                .ObterInventarioAsync(CancellationToken.None)
                .ConfigureAwait(true);

            // One display row per inventory item, in the inventory's order.
            ItemExibicaoModelo[] itens = inventario.Itens
                .Select(CriarItemExibicao)
                .ToArray();

            lstModelos.ItemsSource = itens;
            txtTotalModelos.Text = inventario.TamanhoTotal;
            painelNenhumModelo.Visibility = itens.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // These texts are reset on every successful load because the failure branch overwrites
            // them.
            txtNenhumModelo.Text = "Nenhum modelo baixado";
            txtDetalheNenhumModelo.Text =
                "Os modelos utilizados pelo Scribelyrics aparecerão aqui após o primeiro download.";
            txtStatusModelos.Text = itens.Length == 0
                ? "Nenhum arquivo de modelo ocupa espaço nesta pasta."
                : $"{itens.Length} item(ns) encontrado(s).";
        }
        catch (Exception ex)
        {
            // On failure the list is cleared, the empty panel shows the error texts and the
            // exception message goes to the status line.
            lstModelos.ItemsSource = null;
            txtTotalModelos.Text = "Não foi possível calcular";
            painelNenhumModelo.Visibility = Visibility.Visible;
            txtNenhumModelo.Text = "Não foi possível ler a pasta dos modelos.";
            txtDetalheNenhumModelo.Text =
                "Verifique se a pasta está disponível e tente atualizar novamente.";
            txtStatusModelos.Text = ex.Message;
        }
        finally
        {
            // Releases the flag only when this call took it.
            if (!manterEstadoOcupado)
            {
                DefinirOcupada(false);
            }
        }
    }

    private ItemExibicaoModelo CriarItemExibicao(ItemArmazenamentoModelo item)
    {
        // Temporary entries get a fixed name, a fixed purpose and the "Limpar" action instead of
        // the manager's values.
        bool ehTemporario = item.Estado == EstadoArmazenamentoModelo.Temporario;
        string estado = item.Estado switch
        {
            EstadoArmazenamentoModelo.Completo => "Instalado",
            EstadoArmazenamentoModelo.Incompleto => "Download incompleto",
            EstadoArmazenamentoModelo.Temporario => "Pode ser limpo",
            _ => "Estado desconhecido"
        };

        // Incomplete and temporary entries share the warning brush; any unknown state falls back
        // to the secondary text brush.
        Brush corEstado = item.Estado switch
        {
            EstadoArmazenamentoModelo.Completo => ObterBrush("SuccessBrush"),
            EstadoArmazenamentoModelo.Incompleto => ObterBrush("WarningBrush"),
            EstadoArmazenamentoModelo.Temporario => ObterBrush("WarningBrush"),
            _ => ObterBrush("TextSecondaryBrush")
        };

        string nome = ehTemporario ? "Downloads incompletos e arquivos temporários" : item.Nome;
        string finalidade = ehTemporario
            ? "Sobras conhecidas de downloads, extrações e remoções anteriores"
            : item.Finalidade;

        // TamanhoEstimado becomes "-" when BytesEstimados is zero or less; otherwise the manager's
        // text gets a "~" prefix, so "1.5 GB" is shown as "~1.5 GB".
        return new ItemExibicaoModelo(
            Id: item.Id,
            Nome: nome,
            Finalidade: finalidade,
            Estado: estado,
            CorEstado: corEstado,
            TamanhoNoDisco: item.TamanhoNoDisco,
            TamanhoEstimado: item.BytesEstimados > 0 ? $"~{item.TamanhoEstimado}" : "-",
            Acao: ehTemporario ? "Limpar" : "Remover",
            NomeAcessivelAcao: ehTemporario
                ? "Limpar downloads incompletos e arquivos temporários"
                : $"Remover modelo {nome}",
            Removivel: item.Removivel);
    }

    /// <summary>
    /// Sets the flag and the controls together, so the UI state always matches the flag; disabling
    /// the list also disables the Remove buttons inside it.
    /// </summary>
    private void DefinirOcupada(bool ocupada)
    {
        operacaoEmAndamento = ocupada;
        painelOcupado.Visibility = ocupada ? Visibility.Visible : Visibility.Collapsed;
        progressoOperacao.IsIndeterminate = ocupada;
        lstModelos.IsEnabled = !ocupada;
        btnAtualizar.IsEnabled = !ocupada;
        btnFechar.IsEnabled = !ocupada;
        btnAbrirPasta.IsEnabled = !ocupada;
        btnCopiarCaminho.IsEnabled = !ocupada;
    }

    private string ObterCaminhoPasta()
    {
        // A blank root raises InvalidOperationException, which the callers' catch blocks turn into
        // an error message.
        if (string.IsNullOrWhiteSpace(gerenciador.PastaRaiz))
        {
            throw new InvalidOperationException("O caminho da pasta de modelos não está disponível.");
        }

        // A relative PastaRaiz is resolved against the process's current directory.
        return Path.GetFullPath(gerenciador.PastaRaiz);
    }

    private Brush ObterBrush(string chave)
    {
        // Falls back to gray when the key is missing or the resource is not a Brush.
        return TryFindResource(chave) as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// Closing is refused while busy, so the window cannot close during a removal or a refresh;
    /// btnFechar is disabled at the same time.
    /// </summary>
    private void Janela_Closing(object sender, CancelEventArgs e)
    {
        if (operacaoEmAndamento)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Row bound by the list template; Removivel is passed through unchanged from the manager's
    /// item.
    /// </summary>
    private sealed record ItemExibicaoModelo(
        string Id,
        string Nome,
        string Finalidade,
        string Estado,
        Brush CorEstado,
        string TamanhoNoDisco,
        string TamanhoEstimado,
        string Acao,
        string NomeAcessivelAcao,
        bool Removivel);
}
