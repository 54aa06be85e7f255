/*
 * Loads a recorded replay session from a folder or manifest path into one
 * PacoteReplayDiagnosticoMusica. CarregarAsync reads the manifest and passes each file name it
 * lists through ResolverCaminhoDaSessao, which keeps every file inside the session folder. It then
 * loads the optional lyrics snapshot, the NDJSON event log and the optional continuous-audio
 * index, in that order. The event log and the index are read one line at a time, with a size cap
 * per line. JSON syntax errors become InvalidDataException with the line number. The Obter helpers
 * return null when a property is missing or has the wrong kind, so each caller chooses its own
 * default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalveLix;

/// <summary>
/// Carrega uma sessão de replay fornecida pelo usuário.
/// </summary>
public static class LeitorReplayDiagnosticoMusica
{
    /// <summary>
    /// This is compared with string.Length, so it counts UTF-16 characters, not bytes: 2 * 1024 *
    /// 1024 = 2,097,152. The check runs after the line has been read, so it limits parsing, not
    /// reading.
    /// </summary>
    private const int TamanhoMaximoLinhaNdjson = 2 * 1024 * 1024;

    /// <summary>
    /// Because the snapshot is loaded before the events, a snapshot hash mismatch fails the load
    /// before the event log is opened.
    /// </summary>
    public static async Task<PacoteReplayDiagnosticoMusica> CarregarAsync(
        string diretorioOuManifesto,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(diretorioOuManifesto))
            throw new ArgumentException("Informe a pasta da sessão ou o manifesto.json.", nameof(diretorioOuManifesto));

        var entrada = Path.GetFullPath(diretorioOuManifesto);
        // An existing directory means the manifest is manifesto.json inside it, so /s/sessao
        // becomes /s/sessao/manifesto.json. Any other input, such as /s/sessao/m.json, is taken as
        // the manifest path unchanged.
        var caminhoManifesto = Directory.Exists(entrada)
            ? Path.Combine(entrada, "manifesto.json")
            : entrada;

        // The folder that holds the manifest is the base for every relative file name below.
        // GetDirectoryName returns null only for a root path.
        var diretorioSessao = Path.GetDirectoryName(caminhoManifesto)
            ?? throw new InvalidDataException("O manifesto não possui uma pasta de sessão válida.");

        var manifestoJson = await File.ReadAllTextAsync(caminhoManifesto, cancellationToken);
        using var manifesto = JsonDocument.Parse(manifestoJson);
        var raiz = manifesto.RootElement;
        // A manifest without a readable integer versaoEsquema counts as version 1.
        var versao = ObterInt32(raiz, "versaoEsquema") ?? 1;
        // Every data file name is read from this object, so a manifest without it cannot be used.
        if (!raiz.TryGetProperty("documentos", out var arquivos) || arquivos.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("O manifesto não contém o mapa de arquivos.");

        // This is the only file the load requires. If it is missing, opening it in LerEventosAsync
        // throws FileNotFoundException.
        var arquivoEventos = ObterString(arquivos, "eventos") ?? "eventos.ndjson";
        var caminhoEventos = ResolverCaminhoDaSessao(diretorioSessao, arquivoEventos);

        SnapshotLetrasDiagnosticoMusica? snapshot = null;
        // A missing or blank entry leaves the snapshot null and no lyrics file is read.
        var arquivoLetras = ObterString(arquivos, "letras");
        if (!string.IsNullOrWhiteSpace(arquivoLetras))
        {
            var caminhoLetras = ResolverCaminhoDaSessao(diretorioSessao, arquivoLetras);
            snapshot = await CarregarSnapshotAsync(caminhoLetras, cancellationToken)
                .ConfigureAwait(false);
        }

        var eventos = await LerEventosAsync(caminhoEventos, cancellationToken)
            .ConfigureAwait(false);

        string? caminhoAudioContinuo = null;
        // The audio path is only resolved and confined to the session folder here; its existence
        // is not checked.
        var arquivoAudioContinuo = ObterString(arquivos, "audioContinuo");
        if (!string.IsNullOrWhiteSpace(arquivoAudioContinuo))
            caminhoAudioContinuo = ResolverCaminhoDaSessao(diretorioSessao, arquivoAudioContinuo);

        IReadOnlyList<BlocoAudioContinuoReplayDiagnosticoMusica> indice = Array.Empty<BlocoAudioContinuoReplayDiagnosticoMusica>();
        var arquivoIndice = ObterString(arquivos, "indiceAudioContinuo");
        if (!string.IsNullOrWhiteSpace(arquivoIndice))
        {
            var caminhoIndice = ResolverCaminhoDaSessao(diretorioSessao, arquivoIndice);
            // If the named index file does not exist, the index stays empty and the load does not
            // fail, unlike the event log.
            if (File.Exists(caminhoIndice))
                indice = await LerIndiceAudioContinuoAsync(caminhoIndice, cancellationToken).ConfigureAwait(false);
        }

        return new PacoteReplayDiagnosticoMusica(
            versao,
            diretorioSessao,
            caminhoManifesto,
            eventos,
            snapshot,
            caminhoAudioContinuo,
            indice);
    }

    /// <summary>
    /// Each non-blank line is one JSON block description. Blank lines are skipped but still
    /// counted, so the line number stored in each block matches its physical line in the file.
    /// </summary>
    private static async Task<IReadOnlyList<BlocoAudioContinuoReplayDiagnosticoMusica>> LerIndiceAudioContinuoAsync(
        string caminho,
        CancellationToken cancellationToken)
    {
        var blocos = new List<BlocoAudioContinuoReplayDiagnosticoMusica>();
        // FileShare.ReadWrite lets the file be opened while another process still has it open for
        // writing.
        await using var stream = new FileStream(
            caminho,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            bufferSize: 16 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 16 * 1024, leaveOpen: false);
        var numeroLinha = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var linha = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (linha is null) break;
            numeroLinha++;
            if (string.IsNullOrWhiteSpace(linha)) continue;
            if (linha.Length > TamanhoMaximoLinhaNdjson)
                throw new InvalidDataException($"A linha {numeroLinha} do índice de áudio excede 2 MiB.");

            try
            {
                using var documento = JsonDocument.Parse(linha);
                var item = documento.RootElement;
                // formato is required: GetProperty throws KeyNotFoundException when it is absent,
                // and that exception is not caught below.
                var formatoElemento = item.GetProperty("formato");
                var formato = new FormatoAudioDiagnostico(
                    ObterInt32(formatoElemento, "taxaAmostragem") ?? 0,
                    ObterInt32(formatoElemento, "canais") ?? 0,
                    ObterInt32(formatoElemento, "bitsPorAmostra") ?? 0,
                    ObterInt32(formatoElemento, "alinhamentoBloco") ?? 0,
                    ObterInt32(formatoElemento, "bytesPorSegundo") ?? 0,
                    ObterString(formatoElemento, "codificacao") ?? "");
                // Missing values become -1 here, and 0 in formato, so one check below rejects
                // them. Example: tamanhoBytes 0 or missing fails, while inicioMs 0 passes.
                // Channels, bits per sample and encoding are not checked.
                var inicioMs = ObterDouble(item, "inicioMs") ?? -1;
                var duracaoMs = ObterDouble(item, "duracaoMs") ?? -1;
                var ordem = ObterInt64(item, "blocoOrdem") ?? -1;
                var offset = ObterInt64(item, "offsetGravacaoBytes") ?? -1;
                var bytes = ObterInt32(item, "tamanhoBytes") ?? -1;
                // This exception is not a JsonException, so it leaves the catch unchanged and its
                // message carries no line number.
                if (ordem < 0 || inicioMs < 0 || duracaoMs < 0 || offset < 0 || bytes <= 0 ||
                    formato.TaxaAmostragem <= 0 || formato.AlinhamentoBloco <= 0 || formato.BytesPorSegundo <= 0)
                    throw new InvalidDataException("Bloco do índice de áudio incompleto.");
                blocos.Add(new BlocoAudioContinuoReplayDiagnosticoMusica(
                    numeroLinha,
                    ordem,
                    ObterData(item, "registradoUtc"),
                    TimeSpan.FromMilliseconds(inicioMs),
                    offset,
                    bytes,
                    TimeSpan.FromMilliseconds(duracaoMs),
                    formato));
            }
            catch (JsonException ex)
            {
                // Only JSON syntax errors get the line number added here.
                throw new InvalidDataException($"Índice de áudio inválido na linha {numeroLinha}.", ex);
            }
        }

        return blocos;
    }

    /// <summary>
    /// Each non-blank line becomes one event whose line number is its physical line in the file. A
    /// line without a string tipo aborts the whole load.
    /// </summary>
    private static async Task<IReadOnlyList<EventoReplayDiagnosticoMusica>> LerEventosAsync(
        string caminho,
        CancellationToken cancellationToken)
    {
        var eventos = new List<EventoReplayDiagnosticoMusica>();
        await using var stream = new FileStream(
            caminho,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            bufferSize: 16 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 16 * 1024, leaveOpen: false);
        var numeroLinha = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var linha = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (linha is null) break;
            numeroLinha++;
            if (string.IsNullOrWhiteSpace(linha)) continue;
            if (linha.Length > TamanhoMaximoLinhaNdjson)
                throw new InvalidDataException($"A linha {numeroLinha} do NDJSON excede 2 MiB.");

            try
            {
                using var documento = JsonDocument.Parse(linha);
                var item = documento.RootElement;
                var tipo = ObterString(item, "tipo")
                    ?? throw new InvalidDataException("Evento sem tipo.");
                // Keys compare ordinally. If dados repeats a name, the later value overwrites the
                // earlier one.
                var dados = new Dictionary<string, string>(StringComparer.Ordinal);
                if (item.TryGetProperty("dados", out var dadosElemento) &&
                    dadosElemento.ValueKind == JsonValueKind.Object)
                {
                    // Strings are unwrapped, and JSON null is stored as a null value despite the !
                    // operator. Any other value is kept as its raw JSON text, so 42 becomes "42",
                    // true becomes "true" and {"a":1} stays {"a":1}.
                    foreach (var campo in dadosElemento.EnumerateObject())
                        dados[campo.Name] = ConverterValor(campo.Value)!;
                }

                // A start time that is missing or negative becomes a null TimeSpan below, not
                // zero.
                var inicioMs = ObterDouble(item, "inicioMs");
                // The recorder writes a window line's order and time as janelaOrdem and registradaUtc.
                var janela = string.Equals(tipo, "janela_audio", StringComparison.Ordinal);
                // The per-event schemaVersion defaults to 1, separately from the manifest's
                // versaoEsquema.
                eventos.Add(new EventoReplayDiagnosticoMusica(
                    numeroLinha,
                    ObterInt32(item, "schemaVersion") ?? 1,
                    tipo,
                    ObterInt64(item, janela ? "janelaOrdem" : "eventoOrdem"),
                    ObterData(item, janela ? "registradaUtc" : "instanteUtc"),
                    inicioMs is { } valor && double.IsFinite(valor) && valor >= 0
                        ? TimeSpan.FromMilliseconds(valor)
                        : null,
                    ObterInt64(item, "sequenciaOrigem"),
                    new ReadOnlyDictionary<string, string>(dados)));
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException($"NDJSON inválido na linha {numeroLinha}.", ex);
            }
        }

        return eventos;
    }

    /// <summary>
    /// The SHA-256 of each song's conteudoCanonico is computed with CalcularSha256 and compared
    /// case-insensitively with its stored sha256. One mismatch fails the whole load.
    /// </summary>
    private static async Task<SnapshotLetrasDiagnosticoMusica> CarregarSnapshotAsync(
        string caminho,
        CancellationToken cancellationToken)
    {
        var texto = await File.ReadAllTextAsync(caminho, cancellationToken);
        using var documento = JsonDocument.Parse(texto);
        var raiz = documento.RootElement;
        var letras = new List<LetraSnapshotDiagnosticoMusica>();
        if (!raiz.TryGetProperty("musicas", out var musicas) ||
            musicas.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("O snapshot não contém a lista de músicas.");
        }

        foreach (var item in musicas.EnumerateArray())
        {
            var conteudo = ObterString(item, "conteudoCanonico") ?? "";
            var hashInformado = ObterString(item, "sha256") ?? "";
            var hashCalculado = SnapshotLetrasDiagnosticoMusica.CalcularSha256(conteudo);
            if (!string.Equals(hashInformado, hashCalculado, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O hash de uma letra do snapshot não confere.");

            // An explicit linhas array wins, with null entries read as "". Otherwise the content
            // is split on '\n', so "a\nb\n" gives ["a", "b", ""].
            var linhas = item.TryGetProperty("linhas", out var linhasElemento) &&
                         linhasElemento.ValueKind == JsonValueKind.Array
                ? linhasElemento.EnumerateArray().Select(l => l.GetString() ?? "").ToArray()
                : conteudo.Split('\n');

            // The computed hash is stored, which equals the given one apart from letter case.
            letras.Add(new LetraSnapshotDiagnosticoMusica(
                ObterInt32(item, "ordem") ?? 0,
                ObterString(item, "titulo") ?? "",
                ObterString(item, "artista") ?? "",
                ObterString(item, "nomeArquivoOrigem"),
                linhas,
                conteudo,
                hashCalculado));
        }

        // A missing criadoUtc becomes DateTimeOffset.MinValue, and a missing algorithm name falls
        // back to the default label.
        return new SnapshotLetrasDiagnosticoMusica(
            ObterInt32(raiz, "versaoEsquema") ?? 1,
            ObterData(raiz, "criadoUtc") ?? DateTimeOffset.MinValue,
            ObterString(raiz, "algoritmoHash") ?? "sha256-utf8-lf",
            letras);
    }

    /// <summary>
    /// Rooted paths are rejected. '/' is changed to the platform separator, and GetFullPath removes
    /// ".." segments before the prefix check. With root /s, "a/b.json" gives /s/a/b.json, while
    /// "../x" gives /x and is rejected.
    /// </summary>
    private static string ResolverCaminhoDaSessao(string diretorioSessao, string relativo)
    {
        if (Path.IsPathRooted(relativo))
            throw new InvalidDataException("O manifesto contém um caminho absoluto.");

        var raizCompleta = Path.GetFullPath(diretorioSessao)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Trimming and then adding exactly one separator makes the prefix exact, so a sibling
        // folder such as /s2 does not pass for /s. A name that resolves to the root itself has no
        // trailing separator and is rejected.
        var raizComSeparador = raizCompleta + Path.DirectorySeparatorChar;
        var caminho = Path.GetFullPath(Path.Combine(
            raizComSeparador,
            relativo.Replace('/', Path.DirectorySeparatorChar)));
        if (!caminho.StartsWith(raizComSeparador, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O manifesto aponta para fora da pasta da sessão.");
        return caminho;
    }

    private static string? ConverterValor(JsonElement valor) =>
        valor.ValueKind switch
        {
            JsonValueKind.String => valor.GetString(),
            JsonValueKind.Null => null,
            _ => valor.GetRawText()
        };

    private static string? ObterString(JsonElement item, string nome) =>
        item.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;

    /// <summary>
    /// This returns null for values that do not fit an int, so 3.5 and 3e9 both give null.
    /// </summary>
    private static int? ObterInt32(JsonElement item, string nome) =>
        item.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.Number && valor.TryGetInt32(out var numero)
            ? numero
            : null;

    private static long? ObterInt64(JsonElement item, string nome) =>
        item.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.Number && valor.TryGetInt64(out var numero)
            ? numero
            : null;

    private static double? ObterDouble(JsonElement item, string nome) =>
        item.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.Number && valor.TryGetDouble(out var numero)
            ? numero
            : null;

    /// <summary>
    /// Only strings that TryGetDateTimeOffset can parse are accepted. Anything else gives null,
    /// never an exception.
    /// </summary>
    private static DateTimeOffset? ObterData(JsonElement item, string nome) =>
        item.TryGetProperty(nome, out var valor) &&
        valor.ValueKind == JsonValueKind.String &&
        valor.TryGetDateTimeOffset(out var data)
            ? data
            : null;
}
