using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalveLix;

/// <summary>
/// Loads and saves <see cref="ConfiguracaoApp"/> as a JSON file in the program's folder under the
/// user's local application data. The Holyrics token and the translator key are written protected
/// for the current Windows user and read back with the state they were found in.
/// </summary>
internal sealed class ArmazenamentoConfiguracao
{
    private static readonly byte[] EntropiaCredenciais = Encoding.UTF8.GetBytes("RalveLix.ConfiguracaoApp");
    private static readonly JsonSerializerOptions OpcoesJson = new() { WriteIndented = true };

    internal ArmazenamentoConfiguracao(string? caminhoArquivo = null)
    {
        CaminhoArquivo = string.IsNullOrWhiteSpace(caminhoArquivo)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalveLix",
                "configuracao.json")
            : Path.GetFullPath(caminhoArquivo);
    }

    internal string CaminhoArquivo { get; }

    internal EstadoCredencialPersistida EstadoHolyricsToken { get; private set; }

    internal EstadoCredencialPersistida EstadoTradutorAzureChave { get; private set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults; a secret that cannot be unprotected comes
    /// back empty with the state <see cref="EstadoCredencialPersistida.Ilegivel"/>.
    /// </summary>
    internal ConfiguracaoApp Carregar()
    {
        ConfiguracaoApp configuracao;
        try
        {
            configuracao = File.Exists(CaminhoArquivo)
                ? JsonSerializer.Deserialize<ConfiguracaoApp>(File.ReadAllText(CaminhoArquivo)) ?? new ConfiguracaoApp()
                : new ConfiguracaoApp();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            configuracao = new ConfiguracaoApp();
        }

        var token = Desproteger(configuracao.HolyricsToken);
        var chave = Desproteger(configuracao.TradutorAzureChave);
        configuracao.HolyricsToken = token.Valor;
        configuracao.TradutorAzureChave = chave.Valor;
        EstadoHolyricsToken = token.Estado;
        EstadoTradutorAzureChave = chave.Estado;
        return configuracao;
    }

    /// <summary>
    /// Writes a copy with the two secrets protected, through a temporary file so an interrupted
    /// save never leaves a half-written settings file.
    /// </summary>
    internal void Salvar(ConfiguracaoApp configuracao)
    {
        ArgumentNullException.ThrowIfNull(configuracao);

        var copia = configuracao.CriarCopia();
        copia.HolyricsToken = Proteger(copia.HolyricsToken);
        copia.TradutorAzureChave = Proteger(copia.TradutorAzureChave);

        Directory.CreateDirectory(Path.GetDirectoryName(CaminhoArquivo)!);
        var temporario = CaminhoArquivo + ".tmp";
        File.WriteAllText(temporario, JsonSerializer.Serialize(copia, OpcoesJson));
        File.Move(temporario, CaminhoArquivo, overwrite: true);
    }

    private static string Proteger(string? valor)
    {
        if (string.IsNullOrEmpty(valor))
            return string.Empty;

        var protegido = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(valor),
            EntropiaCredenciais,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protegido);
    }

    private static ResultadoDesprotecaoCredencial Desproteger(string? protegido)
    {
        if (string.IsNullOrEmpty(protegido))
            return new ResultadoDesprotecaoCredencial(string.Empty, EstadoCredencialPersistida.Vazia);

        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(protegido),
                EntropiaCredenciais,
                DataProtectionScope.CurrentUser);
            return new ResultadoDesprotecaoCredencial(Encoding.UTF8.GetString(bytes), EstadoCredencialPersistida.Protegida);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or PlatformNotSupportedException)
        {
            return new ResultadoDesprotecaoCredencial(string.Empty, EstadoCredencialPersistida.Ilegivel);
        }
    }
}
