/*
 * Checks a JSON release list for a newer build for the current OS, downloads its zip while
 * enforcing the announced size and SHA-256, extracts the executable and checks its product
 * version, then swaps it in for the running executable and starts it. Calls go in order:
 * ChercherAsync, then PreparerAsync, then RemplacerEtRelancer. The started process receives
 * "--apres-maj <old pid>" and calls Nettoyer, which waits for the old process and deletes the zip
 * and the renamed files. ChercherAsync keeps the last result and ETag on the instance, so a 304,
 * an error or an unreadable list returns what was already known.
 */
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace NuageFacile;

// Mises à jour.
public sealed record VersionDisponible(Version Version, Uri Adresse, long Taille, string Sha256);

// La limite appartient au code qui envoie la requête, pas au client partagé.
public sealed class MiseAJour
{
    public const string SourceOfficielle = "https://nuage-facile.example/version.json";
    public const string PageTelechargement = "https://nuage-facile.example/#telecharger";
    const string NomExe = "NuageFacile.exe";
    /// <summary>
    /// Covers the whole list request, both sending and reading the body, because the same linked
    /// token is used for both.
    /// </summary>
    static readonly TimeSpan DelaiRecherche = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DelaiLecture = TimeSpan.FromSeconds(30); // propre à chaque lecture, voir ci-dessous
    static readonly ProductInfoHeaderValue Agent = new("NuageFacile",
        Normaliser(Assembly.GetExecutingAssembly().GetName().Version!).ToString(3));
    /// <summary>
    /// The list response is buffered, and an answer over 1 MiB makes the request fail, which
    /// ChercherAsync handles like an unreachable list.
    /// </summary>
    static readonly HttpClient ClientLeger = new()
    {
        MaxResponseContentBufferSize = 1 << 20,
        Timeout = Timeout.InfiniteTimeSpan // les délais sont posés à chaque requête
    };
    /// <summary>
    /// The package is read with ResponseHeadersRead and streamed to disk, so this client has no
    /// buffer cap.
    /// </summary>
    static readonly HttpClient ClientPaquet = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Normalized so it compares equal to a list version without a revision.
    /// </summary>
    public static Version Actuelle { get; } =
        Normaliser(Assembly.GetExecutingAssembly().GetName().Version!);

    // Windows se remplace tout seul : un fichier ne se change pas pendant qu'il sert d'exécutable.
    public static bool InstallationAutomatique => OperatingSystem.IsWindows();

    /// <summary>
    /// _etag and _connue persist between ChercherAsync calls on this instance; _connue null means
    /// no newer version is known.
    /// </summary>
    readonly Uri _source;
    string? _etag;
    VersionDisponible? _connue;

    public MiseAJour(string source) => _source = new Uri(source);

    // 1.1.0 est publiée et proposée, alors que l'exécutable dit 1.1.0.0.
    public static Version Normaliser(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public async Task<VersionDisponible?> ChercherAsync(CancellationToken annulation)
    {
        try
        {
            // Caller cancellation and the 10 s limit both cancel the request; the catch tells them
            // apart by rethrowing only when the caller's token is cancelled.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(annulation);
            limite.CancelAfter(DelaiRecherche);
            using var requete = new HttpRequestMessage(HttpMethod.Get, _source);
            requete.Headers.UserAgent.Add(Agent);
            // Sends the stored ETag so an unchanged list answers 304 and the cached _connue is
            // returned.
            if (_etag is not null)
                requete.Headers.TryAddWithoutValidation("If-None-Match", _etag);
            using var reponse = await ClientLeger.SendAsync(requete, limite.Token);
            if (reponse.StatusCode == HttpStatusCode.NotModified)
                return _connue;
            if (!reponse.IsSuccessStatusCode)
                return _connue;
            var texte = await reponse.Content.ReadAsStringAsync(limite.Token);
            // If Lire throws, neither _connue nor _etag changes, so the next call still sends the
            // old ETag rather than getting a 304 for a list never read.
            _connue = Lire(texte);
            _etag = reponse.Headers.ETag?.ToString();
            return _connue;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
                                       or FormatException or OverflowException or ArgumentException
                                       or KeyNotFoundException or InvalidOperationException)
        {
            // Une liste illisible ou injoignable ne change rien à ce qu'on savait déjà.
            annulation.ThrowIfCancellationRequested();
            return _connue;
        }
    }

    /// <summary>
    /// Picks the entry under "paquets" for this OS; a missing key, a bad version or a bad number
    /// throws an exception that ChercherAsync catches.
    /// </summary>
    VersionDisponible? Lire(string texte)
    {
        using var doc = JsonDocument.Parse(texte);
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";
        var paquet = doc.RootElement.GetProperty("paquets").GetProperty(os);
        var version = Normaliser(Version.Parse(paquet.GetProperty("version").GetString()!));
        // Example: "1.1" normalizes to 1.1.0; if Actuelle is 1.1.0 the result is null, which
        // clears any previously known version.
        if (version <= Actuelle) return null;
        var adresse = new Uri(paquet.GetProperty("adresse").GetString()!);
        var taille = paquet.GetProperty("taille").GetInt64();
        // Lowercased to match Convert.ToHexStringLower in TelechargerAsync.
        var sha = paquet.GetProperty("sha256").GetString()!.ToLowerInvariant();
        // Le fichier vient par HTTPS, de la même maison que la liste.
        if ((adresse.Scheme != Uri.UriSchemeHttps && !(adresse.IsLoopback && _source.IsLoopback))
            || adresse.Host != _source.Host
            || taille <= 0 || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            return null;
        return new VersionDisponible(version, adresse, taille, sha);
    }

    // Télécharge, vérifie (empreinte ET exécutable ET version annoncée). Retourne le chemin du
    // nouvel exécutable pour cette plateforme. Les fichiers partiels sont supprimés en cas
    // d'échec.
    // L'appelant informe l'utilisateur entre les deux et peut le refuser.
    public static async Task<string> PreparerAsync(VersionDisponible v, string dossierDonnees,
        IProgress<int> avancement, CancellationToken annulation)
    {
        // The new executable is written beside the running one as "<exe>.nouveau", the name
        // RemplacerEtRelancer moves and EffacerRestes deletes.
        var exe = CheminExe();
        var dossier = Path.Combine(dossierDonnees, "maj");
        Directory.CreateDirectory(dossier);
        var zip = Path.Combine(dossier, "NuageFacile.zip");
        var nouveau = exe + ".nouveau";
        try
        {
            await TelechargerAsync(v, zip, avancement, annulation);
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Only an entry named exactly NuageFacile.exe at the archive root matches; the
                // same name inside a subfolder does not.
                var entree = archive.Entries.FirstOrDefault(e => e.FullName == NomExe)
                    ?? throw new InvalidDataException("exe absent du paquet");
                entree.ExtractToFile(nouveau, overwrite: true);
            }
            // The part after '+' is dropped, so "1.2.0+abc" becomes "1.2.0" and can equal
            // v.Version 1.2.0; a value Version.Parse rejects throws into the catch below.
            var versionApp = FileVersionInfo.GetVersionInfo(nouveau).ProductVersion?.Split('+')[0];
            if (versionApp is null || Normaliser(Version.Parse(versionApp)) != v.Version || v.Version <= Actuelle)
                throw new InvalidDataException("mauvaise version dans le paquet");
            return nouveau;
        }
        catch
        {
            // Any failure, including a rejected version, removes the extracted executable before
            // rethrowing; the zip is removed in finally in every case.
            Supprimer(nouveau);
            throw;
        }
        finally
        {
            Supprimer(zip);
        }
    }

    static async Task TelechargerAsync(VersionDisponible v, string zip, IProgress<int> avancement,
        CancellationToken annulation)
    {
        using var requete = new HttpRequestMessage(HttpMethod.Get, v.Adresse);
        requete.Headers.UserAgent.Add(Agent);
        // Pas de délai propre au client : un vrai paquet met plus de 30 s sur une liaison lente
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(annulation);
        // This first deadline covers the headers and opening the stream; the loop resets it before
        // each read.
        delai.CancelAfter(DelaiLecture);
        using var reponse = await ClientPaquet.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead,
            delai.Token);
        reponse.EnsureSuccessStatusCode();
        using var empreinte = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var entree = await reponse.Content.ReadAsStreamAsync(delai.Token);
        await using var sortie = File.Create(zip);
        var tampon = new byte[81920];
        long recu = 0;
        var pourcent = -1;
        while (true)
        {
            // Le délai repart à chaque lecture : seule une lecture bloquée l'épuise.
            delai.CancelAfter(DelaiLecture);
            var lu = await entree.ReadAsync(tampon, delai.Token);
            if (lu == 0)
                break;
            recu += lu;
            // Stops as soon as more bytes arrive than announced instead of writing the whole
            // excess to disk.
            if (recu > v.Taille)
                throw new InvalidDataException("paquet trop gros");
            empreinte.AppendData(tampon, 0, lu);
            await sortie.WriteAsync(tampon.AsMemory(0, lu), delai.Token);
            // Example: Taille 200000, recu 81920 gives 40; progress is reported only when the
            // integer percentage changes.
            var p = (int)(recu * 100 / v.Taille);
            if (p != pourcent)
                avancement.Report(pourcent = p);
        }
        // A download that ends short fails here even when nothing went wrong on the network.
        if (recu != v.Taille || Convert.ToHexStringLower(empreinte.GetHashAndReset()) != v.Sha256)
            throw new InvalidDataException("empreinte différente");
    }

    /// <summary>
    /// Renames the running executable to "&lt;exe&gt;.ancien-&lt;pid&gt;", moves the new file into
    /// its place and starts it with the same arguments; ending the current process is left to the
    /// caller.
    /// </summary>
    public static void RemplacerEtRelancer(string nouveau)
    {
        var exe = CheminExe();
        // Le même ancien peut exister en double dans un proces tue
        var ancien = exe + ".ancien-" + Environment.ProcessId;
        // If this move fails, the exception propagates with nothing changed yet.
        File.Move(exe, ancien);
        try
        {
            File.Move(nouveau, exe);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            var idx = args.IndexOf("--apres-maj");
            // Removes an earlier flag and its value, for example ["-x","--apres-maj","1234"]
            // becomes ["-x"]; Math.Min handles the flag being last with no value.
            if (idx >= 0) args.RemoveRange(idx, Math.Min(2, args.Count - idx));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add("--apres-maj");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(psi);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // La relance a raté : on remet tout en place, la mise a jour n'a pas eu lieu.
            Supprimer(exe);
            // The file at exe is deleted first so that the old executable can move back to its
            // name; Supprimer does nothing when the file is missing.
            File.Move(ancien, exe);
            Supprimer(nouveau);
            throw;
        }
    }

    /// <summary>
    /// Waits up to 8 s for the previous process, so its renamed executable can be deleted, then
    /// removes the zip and any leftovers; if some remain, it retries in the background once a
    /// second, up to 30 times.
    /// </summary>
    public static void Nettoyer(string? pidAncien, string dossierDonnees)
    {
        // A null or non-numeric argument, as on a normal start, skips the wait.
        if (int.TryParse(pidAncien, out var pid))
            try
            {
                using var ancien = Process.GetProcessById(pid);
                ancien.WaitForExit(8000);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException
                                           or System.ComponentModel.Win32Exception) { /* déjà parti */ }
        Supprimer(Path.Combine(dossierDonnees, "maj", "NuageFacile.zip"));
        if (!EffacerRestes())
            _ = Task.Run(async () =>
            {
                for (var essai = 0; essai < 30 && !EffacerRestes(); essai++)
                    await Task.Delay(1000);
            });
    }

    /// <summary>
    /// Returns true when no ".ancien-*" file is left, and also when the folder cannot be read or
    /// listed, which stops the retries.
    /// </summary>
    static bool EffacerRestes()
    {
        try
        {
            var exe = CheminExe();
            var dir = Path.GetDirectoryName(exe)!;
            Supprimer(exe + ".nouveau");
            foreach (var f in Directory.GetFiles(dir, Path.GetFileName(exe) + ".ancien-*"))
                Supprimer(f);
            return Directory.GetFiles(dir, Path.GetFileName(exe) + ".ancien-*").Length == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the path is unknown, which EffacerRestes catches.
    /// </summary>
    static string CheminExe() => Environment.ProcessPath
        ?? throw new InvalidOperationException("chemin du programme inconnu");

    /// <summary>
    /// Deletion failures from IO errors or access rights are ignored, so a file still in use is
    /// simply left for a later attempt.
    /// </summary>
    static void Supprimer(string fichier)
    {
        try { File.Delete(fichier); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
