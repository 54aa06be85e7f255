/*
 * Parses the host's command-line arguments into an immutable record holding the model folder as an
 * absolute path, the output token limit and the inference thread count. Analisar walks the list
 * once and splits each entry into a name and a value. The value comes either inline after '=' or
 * from the next entry. Repeated, unknown or malformed names and out-of-range numbers all throw
 * ErroArgumentosWorkerM2M100. Help flags are checked separately by EhArgumentoAjuda, and Analisar
 * rejects them as unknown or invalid.
 */
namespace RalveLix.M2M100Worker;

/// <summary>
/// Opções imutáveis de execução do host. Os defaults são conservadores para
/// hardware modesto e podem ser sobrescritos por argumentos explícitos.
/// </summary>
internal sealed record OpcoesWorkerM2M100(
    string DiretorioModelo,
    int MaximoTokensSaida,
    int ThreadsInferencia)
{
    internal const int MaximoTokensPadrao = 128;
    internal const int LimiteMaximoTokens = 512;

    /// <summary>
    /// Uses half the logical processors, clamped to 1..8. For example, 6 CPUs give 3, 1 CPU gives 0
    /// and is raised to 1, and 32 CPUs give 8.
    /// </summary>
    internal static int ThreadsPadrao => Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

    internal static string TextoAjuda =>
        "Fenvovan.M2M100Worker\n" +
        "\n" +
        "Uso:\n" +
        "  Fenvovan.M2M100Worker.exe --model-dir <pasta> [opções]\n" +
        "\n" +
        "Opções:\n" +
        "  --model-dir <pasta>            Pasta do modelo M2M100 418M ONNX (obrigatória).\n" +
        "  --max-output-tokens <1..512>   Limite da resposta; padrão: 128.\n" +
        "  --intra-op-threads <1..64>     Threads de inferência CPU; padrão: metade das CPUs, até 8.\n" +
        "  --help                         Mostra esta ajuda.\n" +
        "\n" +
        "O protocolo NDJSON usa sourceLanguage/targetLanguage \"pt\" ou \"en\".\n" +
        "O stdout é reservado exclusivamente ao protocolo; diagnósticos usam stderr.";

    internal static bool EhArgumentoAjuda(string argumento) =>
        string.Equals(argumento, "--help", StringComparison.Ordinal) ||
        string.Equals(argumento, "-h", StringComparison.Ordinal);

    internal static OpcoesWorkerM2M100 Analisar(
        IReadOnlyList<string> argumentos,
        string? diretorioAtual = null)
    {
        ArgumentNullException.ThrowIfNull(argumentos);

        string? diretorioModelo = null;
        var maximoTokens = MaximoTokensPadrao;
        var threads = ThreadsPadrao;
        // Names are compared by exact spelling, so '--model-dir=a' followed by '--model-dir b'
        // counts as a repeat even though the forms differ.
        var nomesVistos = new HashSet<string>(StringComparer.Ordinal);

        for (var indice = 0; indice < argumentos.Count; indice++)
        {
            var (nome, valorInline) = Separar(argumentos[indice]);
            if (!nomesVistos.Add(nome))
            {
                throw new ErroArgumentosWorkerM2M100(
                    $"O argumento '{nome}' foi informado mais de uma vez.");
            }

            // An inline value wins. Otherwise the next entry is consumed, and indice moves past it
            // so the loop does not parse it as a name.
            var valor = valorInline ?? ObterProximoValor(argumentos, ref indice, nome);
            switch (nome)
            {
                case "--model-dir":
                    diretorioModelo = valor;
                    break;

                case "--max-output-tokens":
                    maximoTokens = LerInteiroNoIntervalo(
                        valor,
                        nome,
                        1,
                        LimiteMaximoTokens);
                    break;

                case "--intra-op-threads":
                    threads = LerInteiroNoIntervalo(valor, nome, 1, 64);
                    break;

                // The value is read before the name is checked. So '--foo bar' consumes 'bar' and
                // then fails as unknown, while a trailing '--foo' fails for lacking a value.
                default:
                    throw new ErroArgumentosWorkerM2M100(
                        $"Argumento desconhecido: '{nome}'.");
            }
        }

        // The folder is the only required option, and a whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(diretorioModelo))
        {
            throw new ErroArgumentosWorkerM2M100(
                "Informe a pasta do modelo com --model-dir.");
        }

        try
        {
            // diretorioAtual lets the caller resolve a relative folder against another base;
            // without it, the process current directory is used.
            var raiz = string.IsNullOrWhiteSpace(diretorioAtual)
                ? Environment.CurrentDirectory
                : diretorioAtual;
            // The value is trimmed before it is resolved. An absolute path ignores the base.
            diretorioModelo = Path.GetFullPath(diretorioModelo.Trim(), raiz);
        }
        catch (Exception erro) when (erro is ArgumentException or NotSupportedException)
        {
            // Path errors are rethrown as argument errors, and the original exception is kept as
            // the inner exception.
            throw new ErroArgumentosWorkerM2M100(
                "A pasta informada em --model-dir é inválida.",
                erro);
        }

        return new OpcoesWorkerM2M100(
            diretorioModelo,
            maximoTokens,
            threads);
    }

    /// <summary>
    /// Every entry must start with '--', and the split happens at the first '='. For example,
    /// '--max-output-tokens=256' gives ('--max-output-tokens', '256'), a value may itself contain
    /// '=', and '--model-dir=' is rejected.
    /// </summary>
    private static (string Nome, string? Valor) Separar(string argumento)
    {
        if (string.IsNullOrWhiteSpace(argumento) ||
            !argumento.StartsWith("--", StringComparison.Ordinal))
        {
            throw new ErroArgumentosWorkerM2M100($"Argumento inválido: '{argumento}'.");
        }

        var separador = argumento.IndexOf('=');
        if (separador < 0)
        {
            return (argumento, null);
        }

        var nome = argumento[..separador];
        var valor = argumento[(separador + 1)..];
        if (valor.Length == 0)
        {
            throw new ErroArgumentosWorkerM2M100($"O argumento '{nome}' exige um valor.");
        }

        return (nome, valor);
    }

    private static string ObterProximoValor(
        IReadOnlyList<string> argumentos,
        ref int indice,
        string nome)
    {
        indice++;
        // A following entry that starts with '--' is treated as the next option, so a separate
        // value can never begin with '--'. A value like '-5' passes here and is then rejected by
        // the range check.
        if (indice >= argumentos.Count || argumentos[indice].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ErroArgumentosWorkerM2M100($"O argumento '{nome}' exige um valor.");
        }

        return argumentos[indice];
    }

    private static int LerInteiroNoIntervalo(
        string valor,
        string nome,
        int minimo,
        int maximo)
    {
        // Both bounds are inclusive, so 512 passes and 513 fails. Text that is not a number gets
        // the same range message.
        if (!int.TryParse(valor, out var numero) || numero < minimo || numero > maximo)
        {
            throw new ErroArgumentosWorkerM2M100(
                $"'{nome}' deve ficar entre {minimo} e {maximo}.");
        }

        return numero;
    }
}

/// <summary>
/// Carries command-line errors, with an optional inner exception that keeps the original path
/// error.
/// </summary>
internal sealed class ErroArgumentosWorkerM2M100 : Exception
{
    internal ErroArgumentosWorkerM2M100(string mensagem) : base(mensagem)
    {
    }

    internal ErroArgumentosWorkerM2M100(string mensagem, Exception innerException)
        : base(mensagem, innerException)
    {
    }
}
