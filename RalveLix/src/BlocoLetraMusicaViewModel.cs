/*
 * Groups consecutive lyric lines of one song into a block object that data binding can observe.
 * ChaveBlocoLetraMusica identifies a block by song, start index and line count. The block builds
 * one line object per text line, each carrying its absolute index in the song. Both classes raise
 * PropertyChanged only when a flag actually changes value.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace RalveLix;

/// <summary>
/// As a record struct, two keys are equal when their song, start index and line count are all
/// equal, which makes the key usable in dictionaries and sets.
/// </summary>
internal readonly record struct ChaveBlocoLetraMusica(
    MusicaItem Musica,
    int IndiceInicio,
    int QuantidadeLinhas);

internal sealed class LinhaLetraMusicaViewModel : INotifyPropertyChanged
{
    private bool ehUltimaLinhaConfirmada;

    internal LinhaLetraMusicaViewModel(int indice, string texto)
    {
        Indice = indice;
        Texto = texto;
    }

    public int Indice { get; }

    public string Texto { get; }

    public bool EhUltimaLinhaConfirmada
    {
        get => ehUltimaLinhaConfirmada;
        set
        {
            // An assignment of the same value is ignored, so bindings are not notified again.
            if (ehUltimaLinhaConfirmada != value)
            {
                ehUltimaLinhaConfirmada = value;
                OnPropertyChanged(nameof(EhUltimaLinhaConfirmada));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}

internal sealed class BlocoLetraMusicaViewModel : INotifyPropertyChanged
{
    private bool estaNoUltimoEnvio;
    private bool ehLinhaEntendida;

    internal BlocoLetraMusicaViewModel(
        ChaveBlocoLetraMusica chave,
        IReadOnlyList<string> linhas,
        bool exibirCabecalhoMusica)
    {
        Chave = chave;
        // Each line's index is the block start plus its position in the list, so a block starting
        // at 10 with three lines gives indices 10, 11 and 12.
        Linhas = linhas
            .Select((texto, deslocamento) => new LinhaLetraMusicaViewModel(
                chave.IndiceInicio + deslocamento,
                texto))
            .ToArray();
        // The block's full text joins the lines with the platform newline.
        Texto = string.Join(Environment.NewLine, linhas);
        ExibirCabecalhoMusica = exibirCabecalhoMusica;
    }

    public ChaveBlocoLetraMusica Chave { get; }

    public MusicaItem Musica => Chave.Musica;

    public int IndiceInicio => Chave.IndiceInicio;

    public int QuantidadeLinhas => Chave.QuantidadeLinhas;

    /// <summary>
    /// One-based number for display: IndiceInicio 0 shows as 1.
    /// </summary>
    public int Numero => IndiceInicio + 1;

    public string Texto { get; }

    public IReadOnlyList<LinhaLetraMusicaViewModel> Linhas { get; }

    public bool ExibirCabecalhoMusica { get; }

    public string CabecalhoMusica
    {
        get
        {
            // A blank or whitespace-only title becomes a fixed placeholder, and a null artist
            // counts as empty.
            var titulo = string.IsNullOrWhiteSpace(Musica.Titulo)
                ? "Música sem título"
                : Musica.Titulo.Trim();
            var artista = Musica.Artista?.Trim() ?? string.Empty;
            // When Ordem is 3 and the title is " Ave " with no artist, the result is "MÚSICA 3 ·
            // Ave". An Ordem of 0 or less drops the number, giving "MÚSICA · Ave".
            var prefixo = Musica.Ordem > 0
                ? $"MÚSICA {Musica.Ordem} · "
                : "MÚSICA · ";

            return string.IsNullOrWhiteSpace(artista)
                ? prefixo + titulo
                : $"{prefixo}{titulo} — {artista}";
        }
    }

    public bool EstaNoUltimoEnvio
    {
        get => estaNoUltimoEnvio;
        set
        {
            if (estaNoUltimoEnvio != value)
            {
                estaNoUltimoEnvio = value;
                OnPropertyChanged(nameof(EstaNoUltimoEnvio));
            }
        }
    }

    public bool EhLinhaEntendida
    {
        get => ehLinhaEntendida;
        set
        {
            if (ehLinhaEntendida != value)
            {
                ehLinhaEntendida = value;
                OnPropertyChanged(nameof(EhLinhaEntendida));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}
