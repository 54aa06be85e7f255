/*
 * Collects transcription fragments into one buffer with single spaces between words and trims old
 * text from the front once it passes a character limit, cutting at a word boundary where it can.
 * It then word-wraps the buffer to a fixed width and returns only the last configured number of
 * lines, joined with '\n'. Adicionar normalizes its input outside the lock, then appends, trims
 * and formats inside it. TextoAtual, TamanhoBuffer and Reset take the same lock, so concurrent
 * callers never see a half-trimmed buffer.
 */
using System.Linq;
using System.Text;

namespace RalveLix;

/// <summary>
/// Mantem o buffer das palavras finais da transcricao e exibe apenas as ultimas linhas visiveis configuradas.
/// </summary>
internal sealed class FormatadorLegendaRolanteAoVivo
{
    /// <summary>
    /// Allowed range for the visible line count, checked in the constructor; values outside 1..6
    /// throw.
    /// </summary>
    internal const int MinimoLinhas = 1;
    internal const int MaximoLinhas = 6;
    internal const int LarguraPadrao = 30;
    internal const int LimiteBufferPadrao = 300;

    /// <summary>
    /// Guards every read and write of buffer, including formatting, which reads the whole buffer.
    /// </summary>
    private readonly object sincronizacao = new();
    private readonly StringBuilder buffer = new();

    internal FormatadorLegendaRolanteAoVivo(
        int quantidadeLinhas,
        int larguraLinha = LarguraPadrao,
        int limiteCaracteresBuffer = LimiteBufferPadrao)
    {
        if (quantidadeLinhas is < MinimoLinhas or > MaximoLinhas)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantidadeLinhas),
                $"A quantidade de linhas deve estar entre {MinimoLinhas} e {MaximoLinhas}.");
        }

        if (larguraLinha < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(larguraLinha));
        }

        if (limiteCaracteresBuffer < larguraLinha)
        {
            throw new ArgumentOutOfRangeException(
                nameof(limiteCaracteresBuffer),
                "O buffer precisa comportar ao menos uma linha.");
        }

        QuantidadeLinhas = quantidadeLinhas;
        LarguraLinha = larguraLinha;
        LimiteCaracteresBuffer = limiteCaracteresBuffer;
    }

    internal int QuantidadeLinhas { get; }
    internal int LarguraLinha { get; }
    internal int LimiteCaracteresBuffer { get; }

    internal int TamanhoBuffer
    {
        get
        {
            lock (sincronizacao)
            {
                return buffer.Length;
            }
        }
    }

    internal string TextoAtual
    {
        get
        {
            lock (sincronizacao)
            {
                return FormatarBuffer();
            }
        }
    }

    internal string Adicionar(string? novoTexto)
    {
        string textoNormalizado = NormalizarEspacos(novoTexto);

        lock (sincronizacao)
        {
            if (textoNormalizado.Length > 0)
            {
                // A separator goes in only between fragments, so the buffer never starts with a
                // space.
                if (buffer.Length > 0)
                {
                    buffer.Append(' ');
                }

                buffer.Append(textoNormalizado);
                LimitarBuffer();
            }

            return FormatarBuffer();
        }
    }

    internal void Reset()
    {
        lock (sincronizacao)
        {
            buffer.Clear();
        }
    }

    /// <summary>
    /// Drops the oldest text so the buffer fits LimiteCaracteresBuffer, preferring to cut just
    /// after a whitespace so no partial word is left at the front.
    /// </summary>
    private void LimitarBuffer()
    {
        if (buffer.Length <= LimiteCaracteresBuffer)
        {
            return;
        }

        // Example: limit 300 and length 320 give indiceLimite 20. If the first whitespace at or
        // after index 20 is at 25, then 26 characters are removed and 294 remain, starting at a
        // whole word. If there is no whitespace, exactly 20 are removed and a word is cut.
        int indiceLimite = buffer.Length - LimiteCaracteresBuffer;

        int espaco = -1;
        for (int i = indiceLimite; i < buffer.Length; i++)
        {
            if (char.IsWhiteSpace(buffer[i]))
            {
                espaco = i;
                break;
            }
        }

        int remover = espaco >= 0 ? espaco + 1 : indiceLimite;
        buffer.Remove(0, remover);

        // Keeps the invariant that the buffer never begins with whitespace after a trim.
        while (buffer.Length > 0 && char.IsWhiteSpace(buffer[0]))
        {
            buffer.Remove(0, 1);
        }
    }

    private string FormatarBuffer()
    {
        if (buffer.Length == 0)
        {
            return string.Empty;
        }

        List<string> linhas = QuebrarEmLinhas(buffer.ToString());
        int inicio = Math.Max(0, linhas.Count - QuantidadeLinhas);
        return string.Join('\n', linhas.Skip(inicio));
    }

    /// <summary>
    /// Greedy wrap: words are packed into lines of at most LarguraLinha characters with single
    /// spaces. Any word longer than the width is split into width-sized chunks.
    /// </summary>
    private List<string> QuebrarEmLinhas(string texto)
    {
        var linhas = new List<string>();
        var linhaAtual = new StringBuilder(LarguraLinha);

        foreach (string palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (palavra.Length <= LarguraLinha)
            {
                if (linhaAtual.Length == 0)
                {
                    linhaAtual.Append(palavra);
                    continue;
                }

                // Example with width 30: a 25-character line plus a 4-letter word needs 25+1+4=30,
                // so the word fits. A 5-letter word needs 31 and starts a new line.
                if (linhaAtual.Length + 1 + palavra.Length <= LarguraLinha)
                {
                    linhaAtual.Append(' ').Append(palavra);
                    continue;
                }

                linhas.Add(linhaAtual.ToString());
                linhaAtual.Clear().Append(palavra);
                continue;
            }

            // An over-long word first closes the current line. It is then cut into full-width
            // pieces. With width 30 and a 70-character word, two lines of 30 are emitted and the
            // last 10 characters stay in linhaAtual, so following words can join them.
            if (linhaAtual.Length > 0)
            {
                linhas.Add(linhaAtual.ToString());
                linhaAtual.Clear();
            }

            int inicio = 0;
            while (palavra.Length - inicio > LarguraLinha)
            {
                linhas.Add(palavra.Substring(inicio, LarguraLinha));
                inicio += LarguraLinha;
            }

            if (inicio < palavra.Length)
            {
                linhaAtual.Append(palavra.AsSpan(inicio));
            }
        }

        if (linhaAtual.Length > 0)
        {
            linhas.Add(linhaAtual.ToString());
        }

        return linhas;
    }

    /// <summary>
    /// Turns any run of whitespace into one space and drops leading and trailing whitespace. For
    /// example, "  a \t b  " becomes "a b". Null or all-whitespace input returns an empty string,
    /// which Adicionar treats as nothing to append.
    /// </summary>
    private static string NormalizarEspacos(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        var resultado = new StringBuilder(texto.Length);
        bool ultimoEhPalavra = false;
        bool espacoPendente = false;

        foreach (char caractere in texto)
        {
            if (char.IsWhiteSpace(caractere))
            {
                // A pending space is set only after a word has been seen, which drops leading
                // whitespace. A trailing pending space is never written, because no character
                // follows it.
                espacoPendente = ultimoEhPalavra;
                continue;
            }

            if (espacoPendente)
            {
                resultado.Append(' ');
                espacoPendente = false;
            }

            resultado.Append(caractere);
            ultimoEhPalavra = true;
        }

        return resultado.ToString();
    }
}
