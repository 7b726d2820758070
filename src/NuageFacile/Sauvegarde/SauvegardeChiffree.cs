namespace NuageFacile.Sauvegarde;

using System.Diagnostics;
using System.IO;
using System.Text.Json;

/// <summary>Un élément d'un dossier de la sauvegarde chiffrée, tel que rclone le liste.</summary>
public sealed record ElementChiffre(string Nom, string Chemin, long Taille,
                                    DateTime Date, bool EstDossier);

/// <summary>
/// Une sauvegarde chiffrée par rclone, rangée chez le fournisseur.
///
/// On la lit et on la récupère par le moteur rclone et sa carte, tous deux dans le
/// dossier de la sauvegarde (.sauvegarde-1fichier/ par défaut) :
///   rclone.exe   — le moteur qui parle au fournisseur et déchiffre
///   rclone.conf  — la carte du disque chiffré (« chiffre: »)
/// Les archives .tar récupérées sont ouvertes sur ce PC par le tar de Windows.
/// </summary>
public sealed class SauvegardeChiffree
{
    /// <summary>
    /// Le dossier de la sauvegarde par défaut — sous celui que donne la clé s'il y en a un,
    /// sinon dans le profil de l'utilisateur.
    /// </summary>
    public static readonly string DossierParDefaut = Path.Combine(
        Cle.AutrePC ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".sauvegarde-1fichier");

    /// <summary>Si la sauvegarde existe sur ce PC.</summary>
    public static readonly bool PresenteSurCePC = new SauvegardeChiffree().Disponible;

    private readonly string dossier;
    /// <summary>
    /// Static, so the limit holds across every instance: only one rclone process runs at a time in
    /// the whole application.
    /// </summary>
    private static readonly SemaphoreSlim UnSeul = new(1, 1);
    /// <summary>
    /// A null folder means the default one.
    /// </summary>
    public SauvegardeChiffree(string dossierChoisi = null) => dossier = dossierChoisi ?? DossierParDefaut;
    
    /// <summary>Le moteur rclone, rangé dans le dossier de la sauvegarde.</summary>
    private string Rclone => Path.Combine(dossier, "rclone.exe");

    /// <summary>La configuration de rclone, à côté du moteur.</summary>
    private string Conf => Path.Combine(dossier, "rclone.conf");

    /// <summary>Si ce PC peut lire la sauvegarde : il a le moteur et la carte.</summary>
    public bool Disponible => File.Exists(Rclone) && File.Exists(Conf);

    /// <summary>Ce qu'il y a dans un dossier de la sauvegarde — en <see cref="ElementChiffre"/> — lu par rclone.</summary>
    public async Task<List<ElementChiffre>> ListerAsync(string chemin)
        {
        // Leading and trailing slashes are removed, so "/photos/" is asked as "chiffre:photos" and
        // an empty path lists the root.
        var (code, sortie, erreur) = await Lancer("lsjson", "chiffre:" + chemin.Trim('/'));
        if(code != 0)
            throw new IOException("Lecture de la sauvegarde impossible : " + Derniere(erreur));
        var liste = new List<ElementChiffre>();
        foreach(JsonElement e in JsonDocument.Parse(sortie).RootElement.EnumerateArray())
            {
            string nom = e.GetProperty("Name").GetString();
            // A missing or unreadable ModTime leaves the date at its default value rather than
            // failing the whole listing.
            DateTime date = DateTime.TryParse(
                e.TryGetProperty("ModTime", out JsonElement m) ? m.GetString() : null, out DateTime d) ? d : default;
            // The path is relative to the root. For example, chemin "/photos/" and nom "a.tar"
            // give "photos/a.tar", and an empty chemin gives just "a.tar".
            liste.Add(new ElementChiffre(nom, (chemin.Trim('/') + "/" + nom).Trim('/'),
                e.TryGetProperty("Size", out JsonElement t) ? Math.Max(0, t.GetInt64()) : 0,
                date, e.TryGetProperty("IsDir", out JsonElement da) && da.GetBoolean()));
            }
        return liste;
    }

    /// <summary>
    /// Récupère un chemin de la sauvegarde dans un dossier de ce PC : un dossier est parcouru
    /// élément par élément ; une archive .tar est déchiffrée par rclone, ouverte dans le
    /// dossier local, puis retirée.
    /// </summary>
    public async Task RecupererAsync(string chemin, string dossierLocal, IProgress<string> etat)
        {
        Directory.CreateDirectory(dossierLocal);
        string nom = Path.GetFileName(chemin);
        if(!chemin.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            {
            // ListerAsync has already released the semaphore when the loop starts, so the nested
            // calls do not wait on themselves. Subfolders get a local subfolder of the same name,
            // and files land directly in dossierLocal.
            foreach(ElementChiffre e in await ListerAsync(chemin))
                await RecupererAsync(e.Chemin, e.EstDossier ? Path.Combine(dossierLocal, e.Nom) : dossierLocal, etat);
            return;
            }
        // Le .partiel : une archive coupée en route ne se prend pas pour une vraie.
        string tar = Path.Combine(dossierLocal, nom + ".partiel");
        etat?.Report("Déchiffrement de « " + nom + " »…");
        var (code, _, erreur) = await Lancer("copyto", "chiffre:" + chemin, tar);
        if(code != 0)
            {
            try { File.Delete(tar); } catch { }
            throw new IOException("Récupération de « " + nom + " » impossible : " + Derniere(erreur));
            }
        etat?.Report("Ouverture de « " + nom + " »…");
        // Windows' own tar is called by its full path, so no other tar.exe found on the PATH is
        // used.
        var demarrage = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tar.exe"))
            {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each argument on its own, so spaces in the paths survive.
        foreach(string a in new[]{ "-x", "-f", tar, "-C", dossierLocal })
            demarrage.ArgumentList.Add(a);
        using(Process p = Process.Start(demarrage)!)
            {
            // Standard error is read before waiting for the exit. If tar filled the pipe, it would
            // block, and the wait would never end.
            string err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if(p.ExitCode != 0)
                throw new IOException("Ouverture de « " + nom + " » impossible : " + Derniere(err));
            }
            // Reached only when tar succeeds. On failure the .partiel archive stays in the local
            // folder.
            File.Delete(tar);
        }

    /// <summary>La dernière ligne d'un détail d'erreur — le reste est bavardage de moteur.</summary>
    private static string Derniere(string texte) =>
        texte?.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";

    /// <summary>
    /// Lance rclone avec sa carte, un seul à la fois, et rend son code de sortie, sa sortie
    /// et ses erreurs.
    /// </summary>
    private async Task<(int Code, string Sortie, string Erreur)> Lancer(params string[] args)
        {
        await UnSeul.WaitAsync();
        try
            {
            var demarrage = new ProcessStartInfo(Rclone)
                {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            foreach(string a in args) demarrage.ArgumentList.Add(a);
            // These options come after the command's own arguments.
            foreach(string a in new[]{ "--config", Conf, "--retries", "3", "--low-level-retries", "10" })
                demarrage.ArgumentList.Add(a);
            using Process p = Process.Start(demarrage)!;
            // Both streams are read at the same time, before waiting for the exit, so neither pipe
            // fills up and blocks rclone.
            Task<string> sortie = p.StandardOutput.ReadToEndAsync();
            Task<string> erreur = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await sortie, await erreur);
            }
        finally
            {
            // This runs in finally, so a start-up failure or exception does not lock out every
            // later call.
            UnSeul.Release();
        }
    }
}
