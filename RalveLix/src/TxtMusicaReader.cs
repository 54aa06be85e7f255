/*
 * Reads a plain-text song file into a MusicaItem, turning each non-blank line into one slide. Line
 * endings are normalized first. "Título:" and "Artista:" lines replace the defaults, which are the
 * file name and an empty artist. "Autor:", "Tom:", "BPM:" and "Tempo:" lines are dropped. A file
 * with no lyric lines raises an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RalveLix
{
    public static class TxtMusicaReader
    {
        public static async Task<MusicaItem> LerAsync(string arquivo)
        {
            // CRLF is replaced before a lone CR so that one Windows break does not turn into two.
            var linhasOriginais = (await File.ReadAllTextAsync(arquivo))
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split('\n');

            string titulo = Path.GetFileNameWithoutExtension(arquivo);
            string artista = "";
            var slides = new List<string>();

            foreach (var linhaBruta in linhasOriginais)
            {
                string linha = linhaBruta.Trim();

                if (string.IsNullOrWhiteSpace(linha))
                    continue;

                // The prefix match ignores case, so "título:" also counts, and a later header line
                // overwrites an earlier one.
                if (linha.StartsWith("Título:", StringComparison.OrdinalIgnoreCase))
                {
                    titulo = linha.Substring("Título:".Length).Trim();
                    continue;
                }

                if (linha.StartsWith("Artista:", StringComparison.OrdinalIgnoreCase))
                {
                    artista = linha.Substring("Artista:".Length).Trim();
                    continue;
                }

                // Campos que não devem virar slide de letra.
                if (linha.StartsWith("Autor:", StringComparison.OrdinalIgnoreCase) ||
                    linha.StartsWith("Tom:", StringComparison.OrdinalIgnoreCase) ||
                    linha.StartsWith("BPM:", StringComparison.OrdinalIgnoreCase) ||
                    linha.StartsWith("Tempo:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Lines are kept trimmed, so any leading indentation in the lyrics is lost.
                slides.Add(linha);
            }

            if (slides.Count == 0)
            {
                throw new Exception(
                    "Nenhuma linha da letra foi encontrada no TXT.");
            }

            return new MusicaItem
            {
                Titulo = titulo,
                Artista = artista,
                ArquivoOrigem = arquivo,
                Letra = string.Join(Environment.NewLine, slides),
                Slides = slides
            };
        }
    }
}
