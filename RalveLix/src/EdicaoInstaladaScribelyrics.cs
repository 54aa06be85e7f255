/*
 * Maps the edition stored in the assembly's metadata to a display label. The Assembly overload
 * collects the assembly's AssemblyMetadataAttribute entries and passes them to the enumerable
 * overload, which matches keys and picks the label.
 */
using System.Reflection;

namespace RalveLix;

// Lê a edição instalada a partir dos metadados do assembly e devolve um
// rótulo para exibição.
internal static class EdicaoInstaladaScribelyrics
{
    internal const string ChaveMetadado = "ScribelyricsEdition";

    internal static string ObterNomeExibicao(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        return ObterNomeExibicao(assembly.GetCustomAttributes<AssemblyMetadataAttribute>());
    }

    internal static string ObterNomeExibicao(IEnumerable<AssemblyMetadataAttribute> metadados)
    {
        ArgumentNullException.ThrowIfNull(metadados);

        string? valor = null;
        bool encontrado = false;
        // Every entry is scanned and keys are compared ordinally, so a key that differs only in
        // case is skipped.
        foreach (AssemblyMetadataAttribute metadado in metadados)
        {
            if (!string.Equals(metadado.Key, ChaveMetadado, StringComparison.Ordinal))
            {
                continue;
            }

            // Mais de um valor para a mesma chave: edição ambígua.
            if (encontrado)
            {
                return "Não informada";
            }

            encontrado = true;
            valor = metadado.Value;
        }

        // The value is trimmed and lowercased before matching, so " NVIDIA " yields the NVIDIA
        // label. A missing key, a null value or an unknown value all get the default label.
        return valor?.Trim().ToLowerInvariant() switch
        {
            "cpu" => "CPU",
            "nvidia" => "NVIDIA — CUDA do Whisper com fallback por CPU",
            "development" => "Desenvolvimento — todos os runtimes",
            _ => "Não informada",
        };
    }
}
