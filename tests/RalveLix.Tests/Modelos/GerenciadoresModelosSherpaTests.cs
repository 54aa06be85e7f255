/*
 * Checks that ModeloDisponivel of GerenciadorModeloQwen3Asr and of
 * GerenciadorModeloNemotronStreaming is false for an empty folder. It must stay false when every
 * expected file exists but holds only placeholder text.
 */
using System.IO;

namespace RalveLix.Tests.Modelos;

/// <summary>
/// The Qwen3-ASR and Nemotron installers download from a fixed address, so only the offline check
/// of an installed folder is exercised here.
/// </summary>
public sealed class GerenciadoresModelosSherpaTests : IDisposable
{
    private readonly string pasta = Directory.CreateTempSubdirectory("sherpa-").FullName;

    public void Dispose() => Directory.Delete(pasta, recursive: true);

    [Theory]
    [InlineData("qwen")]
    [InlineData("nemotron")]
    public void ArquivosComOsNomesEsperadosMasOutroConteudoNaoContamComoModelo(string motor)
    {
        // The two managers are driven through the same static signature, so the same assertions
        // apply to both.
        Func<string, bool> disponivel;
        string[] arquivos;
        if (motor == "qwen")
        {
            disponivel = GerenciadorModeloQwen3Asr.ModeloDisponivel;
            string tokenizer = GerenciadorModeloQwen3Asr.ObterPastaTokenizer(pasta);
            // Every file the Qwen3 check is expected to look at: three model files plus three
            // tokenizer files.
            arquivos =
            [
                GerenciadorModeloQwen3Asr.ObterCaminhoConvFrontend(pasta),
                GerenciadorModeloQwen3Asr.ObterCaminhoEncoder(pasta),
                GerenciadorModeloQwen3Asr.ObterCaminhoDecoder(pasta),
                Path.Combine(tokenizer, "merges.txt"),
                Path.Combine(tokenizer, "tokenizer_config.json"),
                Path.Combine(tokenizer, "vocab.json"),
            ];
        }
        else
        {
            disponivel = GerenciadorModeloNemotronStreaming.ModeloDisponivel;
            arquivos =
            [
                GerenciadorModeloNemotronStreaming.ObterCaminhoEncoder(pasta),
                GerenciadorModeloNemotronStreaming.ObterCaminhoDecoder(pasta),
                GerenciadorModeloNemotronStreaming.ObterCaminhoJoiner(pasta),
                GerenciadorModeloNemotronStreaming.ObterCaminhoTokens(pasta),
            ];
        }

        // An empty folder must not count as installed.
        Assert.False(disponivel(pasta));
        foreach (string arquivo in arquivos)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            // The tokenizer subfolder may not exist yet, hence creating each parent folder before
            // writing.
            File.WriteAllText(arquivo, "incompleto");
        }

        // Presence and names alone are not enough; the check must also reject this content.
        Assert.False(disponivel(pasta));
    }
}
