/*
 * Builds a fixed snapshot of song lyrics and holds the settings for a music diagnostic capture.
 * Each song's slides are normalized and joined with LF into one canonical text. That text is
 * hashed with SHA-256 over its UTF-8 bytes and stored as lowercase hex, so the text can later be
 * rehashed and compared. The configuration class supplies defaults for directory, queue sizes,
 * durations and byte limit. `Validar` rejects values outside fixed ranges, and the
 * effective-duration properties resolve the optional audio limits.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalveLix;

/// <summary>
/// Schema version, UTC creation time and the hash-algorithm label travel with the per-song entries,
/// so a reader knows how each hash was formed.
/// </summary>
public sealed record SnapshotLetrasDiagnosticoMusica(
    int VersaoEsquema,
    DateTimeOffset CriadoUtc,
    string AlgoritmoHash,
    IReadOnlyList<LetraSnapshotDiagnosticoMusica> Musicas)
{
    /// <summary>
    /// Produces one entry per song in enumeration order, and an empty input gives an empty list.
    /// Example: slides "a\r\nb " and " c" normalize to "a\nb" and "c", so the canonical text is
    /// "a\nb\nc". A slide that holds line breaks stays one element of `Linhas`.
    /// </summary>
    public static SnapshotLetrasDiagnosticoMusica Criar(IEnumerable<MusicaItem> musicas)
    {
        ArgumentNullException.ThrowIfNull(musicas);
        var snapshots = new List<LetraSnapshotDiagnosticoMusica>();
        foreach (var musica in musicas)
        {
            var linhas = musica.Slides.Select(NormalizarLinha).ToArray();
            var canonico = string.Join('\n', linhas);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonico))).ToLowerInvariant();
            snapshots.Add(new LetraSnapshotDiagnosticoMusica(
                musica.Ordem,
                musica.Titulo ?? "",
                musica.Artista ?? "",
                string.IsNullOrWhiteSpace(musica.ArquivoOrigem) ? null : Path.GetFileName(musica.ArquivoOrigem),
                linhas,
                canonico,
                hash));
        }
        // "sha256-utf8-lf" names the canonical form: LF-joined lines, UTF-8 bytes, SHA-256.
        return new SnapshotLetrasDiagnosticoMusica(1, DateTimeOffset.UtcNow, "sha256-utf8-lf", snapshots);
    }

    /// <summary>
    /// Uses the same formula as `Criar`, so hashing an entry's `ConteudoCanonico` reproduces its
    /// `Sha256`.
    /// </summary>
    public static string CalcularSha256(string conteudoCanonico)
    {
        ArgumentNullException.ThrowIfNull(conteudoCanonico);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(conteudoCanonico))).ToLowerInvariant();
    }

    /// <summary>
    /// CRLF is replaced before lone CR; in the other order each CRLF would become two LFs. Trim
    /// then drops outer whitespace, including edge newlines, and null becomes an empty string.
    /// </summary>
    private static string NormalizarLinha(string? linha) =>
        (linha ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
}

/// <summary>
/// Snapshot completo de uma letra memorizada na sessão atual.
/// </summary>
public sealed record LetraSnapshotDiagnosticoMusica(
    int Ordem,
    string Titulo,
    string Artista,
    string? NomeArquivoOrigem,
    IReadOnlyList<string> Linhas,
    string ConteudoCanonico,
    string Sha256);

/// <summary>
/// Init-only settings; call `Validar` before relying on them.
/// </summary>
public sealed class ConfiguracaoDiagnosticoMusica
{
    public string DiretorioBase { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalveLix",
        "DiagnosticosMusica");

    public int CapacidadeFila { get; init; } = 8;

    public TimeSpan DuracaoMaxima { get; init; } = TimeSpan.FromSeconds(30);
    public int CapacidadeFilaAudioContinuo { get; init; } = 64;
    public long LimiteBytesAudioContinuo { get; init; } = 256L * 1024 * 1024;
    public IReadOnlyDictionary<string, string> Metadados { get; init; } = new Dictionary<string, string>();
    public string? RotuloSessao { get; init; }
    public TimeSpan? DuracaoMaximaAudio { get; init; }
    public TimeSpan? DuracaoMaximaAudioContinuo { get; init; }
    public SnapshotLetrasDiagnosticoMusica? SnapshotLetras { get; init; }

    /// <summary>
    /// Takes the smaller of the two limits: a 45 s audio limit with the default 30 s maximum yields
    /// 30 s, and a null audio limit yields 30 s.
    /// </summary>
    internal TimeSpan DuracaoMaximaAudioEfetiva =>
        DuracaoMaximaAudio is { } duracao && duracao < DuracaoMaxima ? duracao : DuracaoMaxima;

    /// <summary>
    /// Unlike the value above, this one is not capped by `DuracaoMaxima`.
    /// </summary>
    internal TimeSpan? DuracaoMaximaAudioContinuoEfetiva => DuracaoMaximaAudioContinuo;

    /// <summary>
    /// Throws on the first value out of range. The defaults (8, 64, 256 MiB, 30 s, null optionals)
    /// all pass.
    /// </summary>
    internal void Validar()
    {
        if (string.IsNullOrWhiteSpace(DiretorioBase))
            throw new ArgumentException("Informe um diretório base para o diagnóstico.", nameof(DiretorioBase));
        if (CapacidadeFila is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(CapacidadeFila), "A capacidade da fila deve estar entre 1 e 256.");
        if (CapacidadeFilaAudioContinuo is < 1 or > 1024)
            throw new ArgumentOutOfRangeException(nameof(CapacidadeFilaAudioContinuo), "A fila do áudio contínuo deve ter entre 1 e 1024 blocos.");
        if (LimiteBytesAudioContinuo is < 1L * 1024 * 1024 or > 1024L * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(LimiteBytesAudioContinuo), "O limite do áudio contínuo deve ficar entre 1 MiB e 1 GiB.");
        if (DuracaoMaxima <= TimeSpan.Zero || DuracaoMaxima > TimeSpan.FromMinutes(10))
            throw new ArgumentOutOfRangeException(nameof(DuracaoMaxima), "A duração deve ser maior que zero e de até 10 minutos.");
        if (DuracaoMaximaAudio is { } duracaoAudio && (duracaoAudio <= TimeSpan.Zero || duracaoAudio > TimeSpan.FromMinutes(10)))
            throw new ArgumentOutOfRangeException(nameof(DuracaoMaximaAudio), "A duração do áudio deve ser maior que zero e de até 10 minutos.");
        if (DuracaoMaximaAudioContinuo is { } duracaoContinuo && (duracaoContinuo <= TimeSpan.Zero || duracaoContinuo > TimeSpan.FromMinutes(10)))
            throw new ArgumentOutOfRangeException(nameof(DuracaoMaximaAudioContinuo), "A duração do áudio contínuo deve ser maior que zero e de até 10 minutos.");
    }
}
