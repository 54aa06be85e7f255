/*
 * Manages a root folder of model files. For an inventory, it measures each configured model's
 * target paths and any leftover temporary entries. To remove a model or the temporaries, it moves
 * their targets into a fresh quarantine folder under the root and then deletes that folder,
 * restoring the moves if one fails. Work across processes is coordinated through a named mutex
 * derived from the root path and a marker file per instance, kept open in a hidden subfolder. A
 * removal takes the mutex, deletes markers no process holds open, and refuses if another instance
 * still holds one. Within the process, a SemaphoreSlim serializes inventory and removal, and every
 * resolved path is checked to stay under the root without passing through reparse points.
 */
using System.IO;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;

namespace RalveLix;

/// <summary>
/// Mede, remove e protege o uso concorrente do armazenamento de modelos usado
/// pelo aplicativo.
/// </summary>
internal sealed class GerenciadorArmazenamentoModelos
{
    /// <summary>
    /// Reserved ID for the aggregated temporaries item. ValidarDefinicoes rejects any model that
    /// uses it, and RemoverSemTravaAsync routes it to the temporary targets.
    /// </summary>
    internal const string IdTemporarios = "__temporarios__";
    /// <summary>
    /// Quarantine folders are created directly under the root with this prefix.
    /// EnumerarAlvosTemporarios lists any left behind as removable temporaries.
    /// </summary>
    private const string PrefixoQuarentena = ".scribe-model-quarantine-";
    private const string NomePastaMarcadores = ".scribe-model-usage";
    private const string PrefixoMarcador = "instance-";
    /// <summary>
    /// Path equality and prefix checks ignore case on Windows and are exact elsewhere.
    /// comparadorCaminho applies the same rule to sets and Distinct.
    /// </summary>
    private static readonly StringComparison comparacaoCaminho =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
    private static readonly StringComparer comparadorCaminho =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
    private readonly string pastaRaiz;
    /// <summary>
    /// The root with a trailing separator, so prefix tests accept "root/x" but reject a sibling
    /// such as "root2/x".
    /// </summary>
    private readonly string pastaRaizComSeparador;
    private readonly string pastaMarcadores;
    private readonly string nomeMutex;
    private readonly IReadOnlyList<DefinicaoModeloArmazenado> definicoes;
    private readonly IReadOnlyDictionary<string, DefinicaoModeloArmazenado> definicoesPorId;
    private readonly IReadOnlyList<PadraoTemporarioModelo> padroesTemporarios;
    /// <summary>
    /// Performs each move of a removal and each restore. The public constructor uses
    /// MoverPadraoAsync.
    /// </summary>
    private readonly Func<string, string, CancellationToken, ValueTask> moverAsync;
    /// <summary>
    /// Allows one inventory or removal at a time in this instance. The cross-process mutex is taken
    /// separately, and only where AdquirirMutex is called.
    /// </summary>
    private readonly SemaphoreSlim trava = new(1, 1);
    private readonly object travaRegistro = new();
    /// <summary>
    /// The marker registration of this instance, or null. It is read and written only under
    /// travaRegistro, and at most one is allowed at a time.
    /// </summary>
    private RegistroUsoArmazenamentoModelos? registroAtual;

    public string PastaRaiz => pastaRaiz;

    public GerenciadorArmazenamentoModelos(
        string pastaRaiz,
        IEnumerable<DefinicaoModeloArmazenado> definicoes,
        IEnumerable<PadraoTemporarioModelo>? padroesTemporarios = null)
        : this(pastaRaiz, definicoes, padroesTemporarios, MoverPadraoAsync)
    {
    }

    internal GerenciadorArmazenamentoModelos(
        string pastaRaiz,
        IEnumerable<DefinicaoModeloArmazenado> definicoes,
        IEnumerable<PadraoTemporarioModelo>? padroesTemporarios,
        Func<string, string, CancellationToken, ValueTask> moverAsync)
    {
        if (string.IsNullOrWhiteSpace(pastaRaiz))
        {
            throw new ArgumentException("A pasta raiz dos modelos deve ser informada.", nameof(pastaRaiz));
        }

        ArgumentNullException.ThrowIfNull(definicoes);
        ArgumentNullException.ThrowIfNull(moverAsync);
        // Normalizing to a full path without a trailing separator makes every later comparison
        // against pastaRaiz consistent.
        this.pastaRaiz = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pastaRaiz));
        pastaRaizComSeparador = $"{this.pastaRaiz}{Path.DirectorySeparatorChar}";
        pastaMarcadores = Path.Combine(this.pastaRaiz, NomePastaMarcadores);
        nomeMutex = CriarNomeMutex(this.pastaRaiz);
        this.moverAsync = moverAsync;
        this.definicoes = ValidarDefinicoes(definicoes);
        // Case-insensitive lookup, matching the case-insensitive uniqueness rule in
        // ValidarDefinicoes.
        definicoesPorId = this.definicoes.ToDictionary(
            definicao => definicao.Id,
            StringComparer.OrdinalIgnoreCase);
        this.padroesTemporarios = ValidarPadroes(padroesTemporarios ?? []);
    }

    /// <summary>
    /// Announces that this instance uses the models by creating a uniquely named marker file and
    /// keeping it open with FileShare.Read. LimparMarcadoresOrfaos opens markers with
    /// FileShare.None, so that open fails while the handle lives and the marker counts as active.
    /// Registering a second time throws.
    /// </summary>
    public RegistroUsoArmazenamentoModelos RegistrarUsoDaInstancia(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An early check before waiting on the mutex. It is repeated under the lock at assignment,
        // because another thread can register while this one waits.
        lock (travaRegistro)
        {
            if (registroAtual is not null)
            {
                throw new InvalidOperationException(
                    "Esta instancia ja registrou o uso dos modelos.");
            }
        }

        using var escopo = AdquirirMutex(cancellationToken);
        Directory.CreateDirectory(pastaRaiz);
        ValidarRaiz();
        GarantirPastaMarcadoresSegura();
        // Stale markers are cleared here without refusing on active ones, because registering does
        // not need exclusive use.
        LimparMarcadoresOrfaos(null, recusarAtivos: false, cancellationToken);
        string marcador = Path.Combine(
            pastaMarcadores,
            $"{PrefixoMarcador}{Guid.NewGuid():N}.lock");
        ValidarCaminhoSobRaiz(marcador, permitirRaiz: false);
        FileStream? arquivo = null;

        try
        {
            arquivo = new FileStream(
                marcador,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);
            byte[] conteudo = Encoding.UTF8.GetBytes(
                $"pid={Environment.ProcessId}{Environment.NewLine}" +
                $"inicioUtc={DateTimeOffset.UtcNow:O}{Environment.NewLine}");
            arquivo.Write(conteudo);
            arquivo.Flush(flushToDisk: true);
            arquivo.Position = 0;
            var registro = new RegistroUsoArmazenamentoModelos(this, marcador, arquivo);
            lock (travaRegistro)
            {
                if (registroAtual is not null)
                {
                    throw new InvalidOperationException(
                        "Esta instancia ja registrou o uso dos modelos.");
                }

                registroAtual = registro;
            }

            // Ownership of the stream passes to the registro. Clearing the local variable stops
            // the finally block from closing the stream and deleting the marker.
            arquivo = null;
            return registro;
        }
        finally
        {
            // Runs only when something failed after the file was created, so no marker is left
            // behind.
            if (arquivo is not null)
            {
                arquivo.Dispose();
                TentarExcluirMarcador(marcador);
            }
        }
    }

    public async Task<InventarioArmazenamentoModelos> ObterInventarioAsync(
        CancellationToken cancellationToken = default)
    {
        await trava.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Runs the synchronous filesystem scan on the thread pool. The inventory takes only
            // the in-process semaphore, not the named mutex.
            return await Task.Run(() => ObterInventario(cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            trava.Release();
        }
    }

    public async Task<IReadOnlyList<ItemArmazenamentoModelo>> ListarAsync(
        CancellationToken cancellationToken = default)
    {
        InventarioArmazenamentoModelos inventario =
            await ObterInventarioAsync(cancellationToken).ConfigureAwait(false);
        return inventario.Itens;
    }

    public async Task<ResultadoRemocaoModelo> RemoverAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("O ID deve ser informado.", nameof(id));
        }

        await trava.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A trava entre processos e adquirida em uma thread propria e, no
            // Windows, a thread precisa ser a mesma que chama ReleaseMutex.
            return await Task.Run(
                () => ExecutarRemocaoProtegida(id, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            trava.Release();
        }
    }

    private ResultadoRemocaoModelo ExecutarRemocaoProtegida(
        string id,
        CancellationToken cancellationToken)
    {
        using var escopo = AdquirirMutex(cancellationToken);
        // The marker of this instance is skipped, because its own open handle would otherwise
        // count as another instance holding the models.
        LimparMarcadoresOrfaos(
            ObterCaminhoRegistroAtual(),
            recusarAtivos: true,
            cancellationToken);
        // The removal is waited on synchronously, so every move and the quarantine deletion finish
        // before escopo releases the mutex on the thread that took it.
        return RemoverSemTravaAsync(id, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TiB, formatted in the current
    /// culture. For example, 512 gives "512 B", 1536 gives "1.5 KiB" with one decimal, and
    /// 150×1024² gives "150 MiB" with no decimals because the value is at least 100.
    /// </summary>
    public static string FormatarTamanho(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);

        string[] unidades = ["B", "KiB", "MiB", "GiB", "TiB"];
        double valor = bytes;
        int unidade = 0;

        while (valor >= 1024 && unidade < unidades.Length - 1)
        {
            valor /= 1024;
            unidade++;
        }

        if (unidade == 0)
        {
            return bytes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " B";
        }

        string formato = valor >= 100 ? "N0" : "N1";
        return valor.ToString(formato, System.Globalization.CultureInfo.CurrentCulture) +
               " " + unidades[unidade];
    }

    /// <summary>
    /// Counterpart of RegistrarUsoDaInstancia. Under the mutex, it clears registroAtual if it is
    /// this registro, closes the handle, deletes the marker and then deletes the marker folder if
    /// it is empty. If any step throws, the fallback still clears the registration, closes the file
    /// ignoring errors and tries to delete the marker without the mutex.
    /// </summary>
    internal void LiberarRegistroUso(RegistroUsoArmazenamentoModelos registro, FileStream arquivo)
    {
        try
        {
            using var escopo = AdquirirMutex(CancellationToken.None);
            lock (travaRegistro)
            {
                if (ReferenceEquals(registroAtual, registro))
                {
                    registroAtual = null;
                }
            }

            arquivo.Dispose();
            TentarExcluirMarcador(registro.Caminho);
            TentarExcluirPastaMarcadoresVazia();
        }
        catch
        {
            lock (travaRegistro)
            {
                if (ReferenceEquals(registroAtual, registro))
                {
                    registroAtual = null;
                }
            }

            try
            {
                arquivo.Dispose();
            }
            catch
            {
            }
            TentarExcluirMarcador(registro.Caminho);
        }
    }

    private string? ObterCaminhoRegistroAtual()
    {
        lock (travaRegistro)
        {
            return registroAtual?.Caminho;
        }
    }

    /// <summary>
    /// Checks that the marker folder and its parents stay under the root without reparse points,
    /// creates it, and then rejects it if it is not a real directory or is itself a reparse point.
    /// </summary>
    private void GarantirPastaMarcadoresSegura()
    {
        ValidarCaminhoSobRaiz(pastaMarcadores, permitirRaiz: false);
        ValidarPaisSemReparse(pastaMarcadores);
        Directory.CreateDirectory(pastaMarcadores);
        FileAttributes atributos = File.GetAttributes(pastaMarcadores);
        if (!atributos.HasFlag(FileAttributes.Directory) ||
            atributos.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("A pasta interna de marcadores nao e segura.");
        }
    }

    /// <summary>
    /// A marker that opens with FileShare.None has no live holder, so it is deleted. An IOException
    /// while the file still exists, or an access error, marks it as held. Directories or reparse
    /// points matching the marker name are removed without following them. With recusarAtivos set,
    /// any held marker makes the call throw after the scan.
    /// </summary>
    private void LimparMarcadoresOrfaos(
        string? caminhoIgnorado,
        bool recusarAtivos,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(pastaMarcadores))
        {
            return;
        }

        GarantirPastaMarcadoresSegura();
        bool marcadorBloqueado = false;
        IEnumerable<string> entradas = Directory.EnumerateFileSystemEntries(
            pastaMarcadores,
            $"{PrefixoMarcador}*.lock",
            SearchOption.TopDirectoryOnly);

        foreach (string entrada in entradas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidarCaminhoSobRaiz(entrada, permitirRaiz: false);
            if (caminhoIgnorado is not null &&
                string.Equals(
                    Path.GetFullPath(entrada),
                    Path.GetFullPath(caminhoIgnorado),
                    comparacaoCaminho))
            {
                continue;
            }

            if (!TentarObterAtributos(entrada, out FileAttributes atributos))
            {
                continue;
            }

            if (atributos.HasFlag(FileAttributes.ReparsePoint) ||
                atributos.HasFlag(FileAttributes.Directory))
            {
                ExcluirSemSeguirReparse(entrada);
                continue;
            }

            try
            {
                using var arquivo = new FileStream(
                    entrada,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);
                arquivo.Dispose();
                TentarExcluirMarcador(entrada);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
                // If the attributes can no longer be read, the marker vanished between enumeration
                // and open and is not counted as held.
                if (TentarObterAtributos(entrada, out _))
                {
                    marcadorBloqueado = true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                marcadorBloqueado = true;
            }
        }

        if (recusarAtivos && marcadorBloqueado)
        {
            throw new ModeloEmUsoPorOutraInstanciaException();
        }
    }

    /// <summary>
    /// Polls WaitOne in 100 ms steps so cancellation is noticed while waiting. The returned scope
    /// releases and disposes the mutex, and the mutex is disposed if acquisition throws.
    /// </summary>
    private EscopoMutex AdquirirMutex(CancellationToken cancellationToken)
    {
        var mutex = new Mutex(false, nomeMutex);

        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if (mutex.WaitOne(TimeSpan.FromMilliseconds(100)))
                    {
                        return new EscopoMutex(mutex);
                    }
                }
                catch (AbandonedMutexException)
                {
                    // O processo anterior terminou sem liberar o mutex. O
                    // Windows entrega a posse a este processo, que agora pode
                    // limpar os marcadores orfaos e impedir novas remocoes.
                    return new EscopoMutex(mutex);
                }
            }
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    private static string CriarNomeMutex(string raiz)
    {
        // Upper-casing on Windows gives paths that differ only in case the same mutex, matching
        // the case-insensitive path rules. The hex hash keeps the name a fixed length with no path
        // separators.
        string entrada = OperatingSystem.IsWindows()
            ? raiz.ToUpperInvariant()
            : raiz;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(entrada));

        // Prefixo local evita dependencias de privilegios do namespace global.
        return "ScribeLyrics.ModelStorage." + Convert.ToHexString(hash);
    }

    /// <summary>
    /// Deletes a file, or a directory only when it is a reparse point, and that directory without
    /// recursion. Any failure is ignored.
    /// </summary>
    private static void TentarExcluirMarcador(string caminho)
    {
        try
        {
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
            else if (Directory.Exists(caminho) &&
                     File.GetAttributes(caminho).HasFlag(FileAttributes.ReparsePoint))
            {
                Directory.Delete(caminho, recursive: false);
            }
        }
        catch
        {
            // O marcador e apenas coordenacao; o destino nunca e seguido em disputa.
        }
    }

    private void TentarExcluirPastaMarcadoresVazia()
    {
        try
        {
            if (Directory.Exists(pastaMarcadores) &&
                !Directory.EnumerateFileSystemEntries(pastaMarcadores).Any())
            {
                Directory.Delete(pastaMarcadores, recursive: false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A model appears only if its targets add up to more than zero bytes. It is Completo only when
    /// every target exists, has the expected type and is non-empty. For example, one missing target
    /// and one 500-byte file give an Incompleto item of 500 bytes.
    /// </summary>
    private InventarioArmazenamentoModelos ObterInventario(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(pastaRaiz))
        {
            return new InventarioArmazenamentoModelos([]);
        }

        ValidarRaiz();
        var itens = new List<ItemArmazenamentoModelo>();

        foreach (DefinicaoModeloArmazenado definicao in definicoes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long bytes = 0;
            bool completo = true;

            foreach (AlvoArmazenamentoModelo alvo in definicao.Alvos)
            {
                string caminho = ResolverCaminhoAlvo(alvo.CaminhoRelativo);
                ValidarPaisSemReparse(caminho);
                MedicaoAlvo medicao = MedirAlvo(caminho, alvo.Tipo, cancellationToken);
                bytes = SomarComSaturacao(bytes, medicao.Bytes);
                completo &= medicao.Existe && medicao.TipoCorreto && medicao.Bytes > 0;
            }

            // Pastas pai vazias nao pertencem ao modelo e nao devem gerar card.
            if (bytes <= 0)
            {
                continue;
            }

            itens.Add(new ItemArmazenamentoModelo(
                definicao.Id,
                definicao.Nome,
                definicao.Finalidade,
                definicao.BytesEstimados,
                bytes,
                completo
                    ? EstadoArmazenamentoModelo.Completo
                    : EstadoArmazenamentoModelo.Incompleto,
                removivel: true));
        }

        // All pattern matches and leftover quarantines are shown as a single removable item.
        IReadOnlyList<string> temporarios = EnumerarAlvosTemporarios(cancellationToken);
        long bytesTemporarios = MedirCaminhos(temporarios, cancellationToken);
        if (bytesTemporarios > 0)
        {
            itens.Add(new ItemArmazenamentoModelo(
                IdTemporarios,
                "Arquivos temporarios",
                "Downloads incompletos e quarentenas de remocoes anteriores.",
                0,
                bytesTemporarios,
                EstadoArmazenamentoModelo.Temporario,
                removivel: true));
        }

        return new InventarioArmazenamentoModelos(Array.AsReadOnly(itens.ToArray()));
    }

    /// <summary>
    /// Moves every target into a new quarantine folder and deletes that folder only after all moves
    /// have succeeded. If a move fails, the earlier moves are undone in reverse and the quarantine
    /// is deleted if empty. The original exception is then rethrown with its stack trace, or
    /// wrapped together with any restore failures. The returned byte count is measured before the
    /// move.
    /// </summary>
    private async Task<ResultadoRemocaoModelo> RemoverSemTravaAsync(
        string id,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool ehTemporarios = string.Equals(id, IdTemporarios, StringComparison.OrdinalIgnoreCase);
        DefinicaoModeloArmazenado? definicao = null;

        if (!ehTemporarios && !definicoesPorId.TryGetValue(id, out definicao))
        {
            throw new KeyNotFoundException(
                $"Nao existe modelo de armazenamento com o ID '{id}'.");
        }

        if (!Directory.Exists(pastaRaiz))
        {
            return new ResultadoRemocaoModelo(id, 0, 0);
        }

        ValidarRaiz();
        IReadOnlyList<string> alvos = ehTemporarios
            ? EnumerarAlvosTemporarios(cancellationToken)
            : EnumerarAlvosDefinicao(definicao!, cancellationToken);

        if (alvos.Count == 0)
        {
            return new ResultadoRemocaoModelo(id, 0, 0);
        }

        long bytes = MedirCaminhos(alvos, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        string quarentena = Path.Combine(
            pastaRaiz,
            $"{PrefixoQuarentena}{Guid.NewGuid():N}");
        ValidarCaminhoSobRaiz(quarentena, permitirRaiz: false);
        Directory.CreateDirectory(quarentena);
        var movimentados = new List<Movimento>(alvos.Count);

        try
        {
            for (int indice = 0; indice < alvos.Count; indice++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string origem = alvos[indice];
                ValidarCaminhoSobRaiz(origem, permitirRaiz: false);
                ValidarPaisSemReparse(origem);
                // A target that disappeared after enumeration is skipped and not counted as moved.
                if (!TentarObterAtributos(origem, out _))
                {
                    continue;
                }

                string nome = Path.GetFileName(Path.TrimEndingDirectorySeparator(origem));
                // The index and a GUID prefix the name, for example "0003-…-model.bin", so two
                // targets with the same file name cannot collide in the quarantine.
                string destino = Path.Combine(
                    quarentena,
                    $"{indice:D4}-{Guid.NewGuid():N}-{nome}");
                ValidarCaminhoSobRaiz(destino, permitirRaiz: false);
                await moverAsync(origem, destino, cancellationToken).ConfigureAwait(false);
                movimentados.Add(new Movimento(origem, destino));
            }
        }
        catch (Exception erroMovimento)
        {
            List<Exception> falhasRestauracao = await RestaurarAsync(movimentados)
                .ConfigureAwait(false);
            TentarExcluirPastaVazia(quarentena);

            if (falhasRestauracao.Count > 0)
            {
                falhasRestauracao.Insert(0, erroMovimento);
                throw new IOException(
                    "A movimentacao falhou e nem todos os alvos puderam ser restaurados.",
                    new AggregateException(falhasRestauracao));
            }

            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(erroMovimento)
                .Throw();
            throw;
        }

        try
        {
            // Because the targets now sit in the quarantine, a failed deletion leaves only
            // temporaries for a later inventory to list.
            ExcluirSemSeguirReparse(quarentena);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // O modelo ja saiu de uso. O proximo inventario
            // reconhece estes prefixos como arquivos temporarios limpaveis.
            throw new IOException(
                "O modelo saiu de uso, mas a limpeza da quarentena falhou. " +
                "Ela sera exibida como arquivo temporario.",
                exception);
        }

        return new ResultadoRemocaoModelo(id, bytes, movimentados.Count);
    }

    /// <summary>
    /// Keeps only the targets that currently exist, then drops any path nested inside another.
    /// </summary>
    private IReadOnlyList<string> EnumerarAlvosDefinicao(
        DefinicaoModeloArmazenado definicao,
        CancellationToken cancellationToken)
    {
        var caminhos = new List<string>(definicao.Alvos.Count);

        foreach (AlvoArmazenamentoModelo alvo in definicao.Alvos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string caminho = ResolverCaminhoAlvo(alvo.CaminhoRelativo);
            ValidarPaisSemReparse(caminho);
            if (TentarObterAtributos(caminho, out _))
            {
                caminhos.Add(caminho);
            }
        }

        return RemoverSobreposicoes(caminhos);
    }

    /// <summary>
    /// Combines pattern matches with the quarantine folders at the root. The set removes duplicates
    /// under the platform's case rule before nested paths are dropped.
    /// </summary>
    private IReadOnlyList<string> EnumerarAlvosTemporarios(CancellationToken cancellationToken)
    {
        var caminhos = new HashSet<string>(comparadorCaminho);

        foreach (PadraoTemporarioModelo padrao in padroesTemporarios)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string diretorio = ResolverDiretorioPadrao(padrao.DiretorioRelativo);
            ValidarCaminhoSobRaiz(diretorio, permitirRaiz: true);
            EnumerarCorrespondencias(
                diretorio,
                padrao.Padrao,
                padrao.Recursivo,
                caminhos,
                cancellationToken);
        }

        if (Directory.Exists(pastaRaiz))
        {
            IEnumerable<string> quarentenas = Directory.EnumerateFileSystemEntries(
                pastaRaiz,
                $"{PrefixoQuarentena}*",
                SearchOption.TopDirectoryOnly);

            foreach (string quarentena in quarentenas)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidarCaminhoSobRaiz(quarentena, permitirRaiz: false);
                caminhos.Add(Path.GetFullPath(quarentena));
            }
        }

        return RemoverSobreposicoes(caminhos);
    }

    /// <summary>
    /// Walks directories with an explicit stack, depth-first. A matching directory is recorded
    /// whole and not entered. Non-matching directories are entered only when recursivo is set and
    /// they are not reparse points. The start must be a real directory, not a reparse point.
    /// </summary>
    private void EnumerarCorrespondencias(
        string diretorioInicial,
        string padrao,
        bool recursivo,
        ISet<string> encontrados,
        CancellationToken cancellationToken)
    {
        if (!TentarObterAtributos(diretorioInicial, out FileAttributes atributos) ||
            !atributos.HasFlag(FileAttributes.Directory) ||
            atributos.HasFlag(FileAttributes.ReparsePoint))
        {
            return;
        }

        var pendentes = new Stack<string>();
        pendentes.Push(diretorioInicial);

        while (pendentes.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string diretorio = pendentes.Pop();
            IEnumerable<string> entradas = Directory.EnumerateFileSystemEntries(diretorio);

            foreach (string entrada in entradas)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidarCaminhoSobRaiz(entrada, permitirRaiz: false);
                if (!TentarObterAtributos(entrada, out FileAttributes atributosEntrada))
                {
                    continue;
                }

                bool ehDiretorio = atributosEntrada.HasFlag(FileAttributes.Directory);
                // Matching on the bare name ignores case on Windows only.
                bool correspondeNome = FileSystemName.MatchesSimpleExpression(
                    padrao,
                    Path.GetFileName(entrada),
                    OperatingSystem.IsWindows());

                if (correspondeNome)
                {
                    encontrados.Add(Path.GetFullPath(entrada));

                    // Uma pasta inteira com o prefixo ja sera medida/movida como
                    // um alvo unico, evitando contagens e movimentos duplicados.
                    if (ehDiretorio)
                    {
                        continue;
                    }
                }

                if (recursivo &&
                    ehDiretorio &&
                    !atributosEntrada.HasFlag(FileAttributes.ReparsePoint))
                {
                    pendentes.Push(entrada);
                }
            }
        }
    }

    /// <summary>
    /// Reports whether the target exists, whether its file-or-folder type matches the definition,
    /// and its measured size.
    /// </summary>
    private MedicaoAlvo MedirAlvo(
        string caminho,
        TipoAlvoArmazenamentoModelo tipoEsperado,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TentarObterAtributos(caminho, out FileAttributes atributos))
        {
            return new MedicaoAlvo(false, false, 0);
        }

        bool ehDiretorio = atributos.HasFlag(FileAttributes.Directory);
        bool tipoCorreto = tipoEsperado == TipoAlvoArmazenamentoModelo.Pasta
            ? ehDiretorio
            : !ehDiretorio;
        long tamanho = MedirCaminho(caminho, atributos, cancellationToken);
        return new MedicaoAlvo(true, tipoCorreto, tamanho);
    }

    private long MedirCaminhos(
        IEnumerable<string> caminhos,
        CancellationToken cancellationToken)
    {
        long total = 0;
        foreach (string caminho in caminhos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidarCaminhoSobRaiz(caminho, permitirRaiz: false);
            ValidarPaisSemReparse(caminho);
            if (TentarObterAtributos(caminho, out FileAttributes atributos))
            {
                total = SomarComSaturacao(
                    total,
                    MedirCaminho(caminho, atributos, cancellationToken));
            }
        }

        return total;
    }

    /// <summary>
    /// Reparse points count as zero. A file returns its length, and a directory adds the lengths of
    /// all files under it, skipping reparse entries at any depth.
    /// </summary>
    private long MedirCaminho(
        string caminho,
        FileAttributes atributos,
        CancellationToken cancellationToken)
    {
        if (atributos.HasFlag(FileAttributes.ReparsePoint))
        {
            // Reparse point nao e seguido nem contado.
            return 0;
        }

        if (!atributos.HasFlag(FileAttributes.Directory))
        {
            return new FileInfo(caminho).Length;
        }

        long total = 0;
        var pendentes = new Stack<string>();
        pendentes.Push(caminho);

        while (pendentes.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (string entrada in Directory.EnumerateFileSystemEntries(pendentes.Pop()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!TentarObterAtributos(entrada, out FileAttributes atributosEntrada) ||
                    atributosEntrada.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                if (atributosEntrada.HasFlag(FileAttributes.Directory))
                {
                    pendentes.Push(entrada);
                }
                else
                {
                    total = SomarComSaturacao(total, new FileInfo(entrada).Length);
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Undoes the moves from last to first and ignores cancellation so a restore is never cut
    /// short. Only entries whose destination still exists are moved back. Failures are collected
    /// and the loop continues.
    /// </summary>
    private async Task<List<Exception>> RestaurarAsync(IReadOnlyList<Movimento> movimentos)
    {
        var falhas = new List<Exception>();

        for (int indice = movimentos.Count - 1; indice >= 0; indice--)
        {
            Movimento movimento = movimentos[indice];
            try
            {
                if (TentarObterAtributos(movimento.Destino, out _))
                {
                    await moverAsync(movimento.Destino, movimento.Origem, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                falhas.Add(exception);
            }
        }

        return falhas;
    }

    /// <summary>
    /// Chooses a directory or file move from the source's attributes and completes synchronously.
    /// </summary>
    private static ValueTask MoverPadraoAsync(
        string origem,
        string destino,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        FileAttributes atributos = File.GetAttributes(origem);

        // No mesmo volume estes metodos preservam todos os bytes e trocam
        // apenas o caminho no sistema de arquivos. Nao copiamos o conteudo.
        if (atributos.HasFlag(FileAttributes.Directory))
        {
            Directory.Move(origem, destino);
        }
        else
        {
            File.Move(origem, destino);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Deletes depth-first. A directory reparse point is removed as a link without entering it, and
    /// a real directory is emptied entry by entry before it is deleted.
    /// </summary>
    private static void ExcluirSemSeguirReparse(string caminho)
    {
        if (!TentarObterAtributos(caminho, out FileAttributes atributos))
        {
            return;
        }

        if (!atributos.HasFlag(FileAttributes.Directory))
        {
            File.Delete(caminho);
            return;
        }

        if (atributos.HasFlag(FileAttributes.ReparsePoint))
        {
            // Seguro tanto para junction quanto para symlink: remove somente o
            // link, ignorando o diretorio de destino.
            Directory.Delete(caminho, recursive: false);
            return;
        }

        foreach (string entrada in Directory.EnumerateFileSystemEntries(caminho))
        {
            ExcluirSemSeguirReparse(entrada);
        }

        Directory.Delete(caminho, recursive: false);
    }

    /// <summary>
    /// IDs must be non-blank, not the reserved temporaries ID, and unique ignoring case. No target
    /// path in any definition may equal or contain another, so "a" and "a/b" are rejected together
    /// and no bytes are counted or moved twice.
    /// </summary>
    private IReadOnlyList<DefinicaoModeloArmazenado> ValidarDefinicoes(
        IEnumerable<DefinicaoModeloArmazenado> origem)
    {
        DefinicaoModeloArmazenado[] definicoes = origem.ToArray();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var caminhos = new List<string>();

        foreach (DefinicaoModeloArmazenado definicao in definicoes)
        {
            ArgumentNullException.ThrowIfNull(definicao);
            if (string.IsNullOrWhiteSpace(definicao.Id) ||
                string.Equals(definicao.Id, IdTemporarios, StringComparison.OrdinalIgnoreCase) ||
                !ids.Add(definicao.Id))
            {
                throw new ArgumentException(
                    "Cada modelo precisa de um ID unico e seguro.",
                    nameof(origem));
            }

            if (string.IsNullOrWhiteSpace(definicao.Nome) ||
                string.IsNullOrWhiteSpace(definicao.Finalidade) ||
                definicao.BytesEstimados < 0 ||
                definicao.Alvos.Count == 0)
            {
                throw new ArgumentException(
                    "A definicao de um modelo esta incompleta.",
                    nameof(origem));
            }

            foreach (AlvoArmazenamentoModelo alvo in definicao.Alvos)
            {
                ArgumentNullException.ThrowIfNull(alvo);
                if (!Enum.IsDefined(alvo.Tipo))
                {
                    throw new ArgumentException(
                        "Um modelo possui um tipo de alvo invalido.",
                        nameof(origem));
                }

                string caminho = ResolverCaminhoAlvo(alvo.CaminhoRelativo);
                if (caminhos.Any(existente => CaminhosSobrepostos(existente, caminho)))
                {
                    throw new ArgumentException(
                        "Os alvos de modelos nao podem coincidir nem conter uns aos outros.",
                        nameof(origem));
                }

                caminhos.Add(caminho);
            }
        }

        return Array.AsReadOnly(definicoes);
    }

    /// <summary>
    /// Each directory must resolve under the root. Each pattern must be a single name or name glob
    /// with no separator, and "." and ".." are rejected.
    /// </summary>
    private IReadOnlyList<PadraoTemporarioModelo> ValidarPadroes(
        IEnumerable<PadraoTemporarioModelo> origem)
    {
        PadraoTemporarioModelo[] padroes = origem.ToArray();

        foreach (PadraoTemporarioModelo padrao in padroes)
        {
            ArgumentNullException.ThrowIfNull(padrao);
            ResolverDiretorioPadrao(padrao.DiretorioRelativo);
            if (string.IsNullOrWhiteSpace(padrao.Padrao) ||
                padrao.Padrao is "." or ".." ||
                padrao.Padrao.IndexOfAny([
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                ]) >= 0)
            {
                throw new ArgumentException(
                    "O padrao temporario deve conter apenas um nome ou glob de nome.",
                    nameof(origem));
            }
        }

        return Array.AsReadOnly(padroes);
    }

    private string ResolverCaminhoAlvo(string relativo)
    {
        ValidarRelativoBasico(relativo, permitirRaiz: false);
        string caminho = Path.GetFullPath(Path.Combine(pastaRaiz, relativo));
        ValidarCaminhoSobRaiz(caminho, permitirRaiz: false);
        return caminho;
    }

    /// <summary>
    /// "." is accepted as the root itself, which target paths never allow.
    /// </summary>
    private string ResolverDiretorioPadrao(string relativo)
    {
        if (relativo == ".")
        {
            return pastaRaiz;
        }

        ValidarRelativoBasico(relativo, permitirRaiz: true);
        string caminho = Path.GetFullPath(Path.Combine(pastaRaiz, relativo));
        ValidarCaminhoSobRaiz(caminho, permitirRaiz: true);
        return caminho;
    }

    /// <summary>
    /// Rejects rooted paths, any colon, invalid characters and any empty, "." or ".." segment
    /// across both separator kinds. So "../x", "a//b", "a/./b" and a trailing "a/" all fail.
    /// </summary>
    private static void ValidarRelativoBasico(string relativo, bool permitirRaiz)
    {
        if (string.IsNullOrWhiteSpace(relativo) ||
            Path.IsPathRooted(relativo) ||
            relativo.Contains(':') ||
            relativo.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ArgumentException(
                "O caminho relativo de armazenamento e invalido.",
                nameof(relativo));
        }

        if (relativo
            .Split(['/', '\\'], StringSplitOptions.None)
            .Any(segmento => segmento.Length == 0 || segmento is ".." or "."))
        {
            throw new ArgumentException(
                "O caminho relativo nao pode sair da raiz.",
                nameof(relativo));
        }
    }

    /// <summary>
    /// Example with root "/data/models": "/data/models/x" passes, while "/data/models2/x" fails
    /// because the prefix includes the separator. The root itself passes only with permitirRaiz.
    /// </summary>
    private void ValidarCaminhoSobRaiz(string caminho, bool permitirRaiz)
    {
        string caminhoCompleto = Path.TrimEndingDirectorySeparator(Path.GetFullPath(caminho));
        if (string.Equals(caminhoCompleto, pastaRaiz, comparacaoCaminho))
        {
            if (permitirRaiz)
            {
                return;
            }

            throw new InvalidOperationException(
                "A propria raiz de modelos nao pode ser um alvo.");
        }

        if (!caminhoCompleto.StartsWith(pastaRaizComSeparador, comparacaoCaminho))
        {
            throw new InvalidOperationException(
                "O caminho de armazenamento saiu da raiz permitida.");
        }
    }

    private void ValidarRaiz()
    {
        if (!TentarObterAtributos(pastaRaiz, out FileAttributes atributos) ||
            !atributos.HasFlag(FileAttributes.Directory))
        {
            throw new DirectoryNotFoundException("A raiz dos modelos nao e uma pasta valida.");
        }

        if (atributos.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("A raiz dos modelos nao pode ser um reparse point.");
        }
    }

    /// <summary>
    /// Collects each ancestor between the path and the root, excluding both, then checks them from
    /// the root inward. It stops at the first missing one, since deeper ancestors cannot exist. The
    /// path itself is not checked for a reparse point here.
    /// </summary>
    private void ValidarPaisSemReparse(string caminho)
    {
        ValidarCaminhoSobRaiz(caminho, permitirRaiz: false);
        ValidarRaiz();

        string? pai = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(caminho));
        var verificados = new Stack<string>();

        while (pai is not null && !string.Equals(pai, pastaRaiz, comparacaoCaminho))
        {
            ValidarCaminhoSobRaiz(pai, permitirRaiz: true);
            verificados.Push(pai);
            pai = Path.GetDirectoryName(pai);
        }

        while (verificados.Count > 0)
        {
            string atual = verificados.Pop();
            if (!TentarObterAtributos(atual, out FileAttributes atributos))
            {
                break;
            }

            if (atributos.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Um caminho de modelo atravessa um reparse point.");
            }
        }
    }

    /// <summary>
    /// Only not-found errors give false. Other failures, such as access errors, reach the caller.
    /// </summary>
    private static bool TentarObterAtributos(string caminho, out FileAttributes atributos)
    {
        try
        {
            atributos = File.GetAttributes(caminho);
            return true;
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }

        atributos = FileAttributes.None;
        return false;
    }

    /// <summary>
    /// Sorting by length puts parents before their children. For example, ["/r/a/b", "/r/a",
    /// "/r/a"] becomes ["/r/a"].
    /// </summary>
    private IReadOnlyList<string> RemoverSobreposicoes(IEnumerable<string> caminhos)
    {
        var resultado = new List<string>();
        foreach (string caminho in caminhos.Select(Path.GetFullPath).Distinct(comparadorCaminho).OrderBy(item => item.Length))
        {
            ValidarCaminhoSobRaiz(caminho, permitirRaiz: false);
            if (!resultado.Any(pai => CaminhoContem(pai, caminho)))
            {
                resultado.Add(caminho);
            }
        }

        return Array.AsReadOnly(resultado.ToArray());
    }

    private static bool CaminhosSobrepostos(string primeiro, string segundo)
    {
        return string.Equals(primeiro, segundo, comparacaoCaminho) ||
               CaminhoContem(primeiro, segundo) ||
               CaminhoContem(segundo, primeiro);
    }

    /// <summary>
    /// The appended separator stops "/r/ab" from counting as inside "/r/a".
    /// </summary>
    private static bool CaminhoContem(string pai, string filho)
    {
        string paiComSeparador = Path.TrimEndingDirectorySeparator(pai) +
                                 Path.DirectorySeparatorChar;
        return filho.StartsWith(paiComSeparador, comparacaoCaminho);
    }

    /// <summary>
    /// Clamps at long.MaxValue instead of overflowing. For example, (long.MaxValue - 1) + 5 gives
    /// long.MaxValue. Negative inputs throw.
    /// </summary>
    internal static long SomarComSaturacao(long primeiro, long segundo)
    {
        if (primeiro < 0 || segundo < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        return primeiro > long.MaxValue - segundo
            ? long.MaxValue
            : primeiro + segundo;
    }

    private static void TentarExcluirPastaVazia(string caminho)
    {
        try
        {
            if (Directory.Exists(caminho) &&
                !Directory.EnumerateFileSystemEntries(caminho).Any())
            {
                Directory.Delete(caminho, recursive: false);
            }
        }
        catch
        {
        }
    }

    private sealed record MedicaoAlvo(bool Existe, bool TipoCorreto, long Bytes);
    private sealed record Movimento(string Origem, string Destino);

    /// <summary>
    /// Dispose swaps the mutex out atomically, so it runs once. The mutex is disposed even if
    /// ReleaseMutex throws.
    /// </summary>
    private sealed class EscopoMutex : IDisposable
    {
        private Mutex? mutex;

        internal EscopoMutex(Mutex mutex)
        {
            this.mutex = mutex;
        }

        public void Dispose()
        {
            Mutex? disponivel = Interlocked.Exchange(ref mutex, null);
            if (disponivel is null)
            {
                return;
            }

            try
            {
                disponivel.ReleaseMutex();
            }
            finally
            {
                disponivel.Dispose();
            }
        }
    }
}
