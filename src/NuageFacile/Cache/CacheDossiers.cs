using System.Text.Json;
using NuageFacile.Api;

namespace NuageFacile.Cache;

/// <summary>
/// Ce qu'on sait des dossiers, en mémoire et sur le disque, pour relire l'API moins souvent.
/// </summary>
public sealed class CacheDossiers
{
    /// <summary>On ne relit pas une liste reçue il y a moins d'une demi-minute.</summary>
    public static readonly TimeSpan Delai = TimeSpan.FromSeconds(30);

    private sealed class Entree
    {
        /// <summary>Le dossier et sa liste des dossiers et fichiers — tels qu'ils étaient au moment de la lecture.</summary>
        public ContenuDossier Contenu { get; set; }
        /// <summary>Quand elle a été reçue.</summary>
        public DateTime Lu { get; set; }

        /// <summary>
        /// Mis à vrai à la relecture du disque ou par Invalider : la liste est à relire.
        /// </summary>
        public bool Perime { get; set; }
    }

    /// <remarks>Les dossiers reçus, par numéro.</remarks>
    private readonly Dictionary<long, Entree> entrees = new();
    
    /// <remarks>Ceux qui attendent déjà une réponse, pour ne pas faire deux appels pour la même liste.</remarks>
    private readonly Dictionary<long, Task<ContenuDossier>> enCours = new();
    
    private readonly object verrou = new();
    private readonly ClientFichier client;
    private readonly string fichier;
    private readonly Func<DateTime> horloge;


    public CacheDossiers(ClientFichier client, string fichierCache, Func<DateTime> horloge = null)
    {
        this.client = client;
        this.fichier = fichierCache;
        // The clock can be injected so tests control age; by default it is UTC, which is also the
        // value stamped into Lu.
        this.horloge = horloge ?? (() => DateTime.UtcNow);

        // Relit le cache du disque ; tout ce qui en vient est à relire.
        try
        {
            if (File.Exists(fichier))
            {
                // Any read or parse failure is swallowed, so the cache then starts empty.
                var relu = JsonSerializer.Deserialize<Dictionary<long, Entree>>(File.ReadAllText(fichier));
                if (relu != null)
                    foreach (var (id, e) in relu)
                        if (e?.Contenu != null)
                        {
                            e.Perime = true; // tous sont périmés maintenant
                            entrees[id] = e;
                        }
            }
        }
        catch { }
    }

    /// <remarks>La dernière liste reçue, qu'elle soit toute jeune ou non.</remarks>
    public ContenuDossier Connu(long id)
    {
        // Returns null for an unknown id. It ignores age and staleness.
        lock (verrou)
            return entrees.TryGetValue(id, out var e) ? e.Contenu : null;
    }

    /// <summary>Les secondes avant qu'une relecture soit permise, 0 si rien n'est connu.</summary>
    public int SecondesAvantRelecture(long id)
    {
        lock (verrou)
        {
            // Unknown ids return 0, so a caller may read right away.
            if (!entrees.TryGetValue(id, out var e)) return 0;
            var reste = e.Lu + Delai - horloge();
            // Rounded up: read at 12:00:00 and asked at 12:00:10.4 leaves 19.6 s, so this returns
            // 20.
            return reste <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(reste.TotalSeconds);
        }
    }

    /// <summary>
    /// Has no effect on an unknown id. Within Delai of the last read, ObtenirAsync still serves the
    /// cached list.
    /// </summary>
    public void Invalider(long id)
    {
        lock (verrou)
        {
            if (entrees.TryGetValue(id, out var e)) e.Perime = true;
        }
    }

    /// <summary>
    /// Le contenu du dossier : celui du cache s'il est assez jeune, sinon relu par l'API,
    /// avec une seule lecture à la fois par dossier.
    /// </summary>
    public async Task<ContenuDossier> ObtenirAsync(long id, bool forcer, CancellationToken annulation = default)
    {
        Task<ContenuDossier> attendu;
        lock (verrou)
        {
            // Within Delai the cache wins even when forcer is set or the entry is stale. After
            // that, a re-read happens only if forced or stale.
            if (entrees.TryGetValue(id, out var e))
            {
                // assez jeune : on ne relit pas l'API
                if (horloge() - e.Lu < Delai || (!forcer && !e.Perime))
                    return e.Contenu;
            }

            // One shared task per id. CancellationToken.None keeps one caller's cancellation from
            // stopping the read for the others.
            if (!enCours.TryGetValue(id, out attendu))
                enCours[id] = attendu = Lire(id, CancellationToken.None);
        }
        // Chacun renonce pour lui seul : la lecture partagée va au bout pour les autres.
        return await attendu.WaitAsync(annulation);
    }

    private async Task<ContenuDossier> Lire(long id, CancellationToken annulation)
    {
        // Makes Lire return before any work. The task is then stored in enCours before the finally
        // below can remove it.
        await Task.Yield();
        try
        {
            var contenu = await client.ListerAsync(id, annulation);

            // A fresh entry also clears Perime.
            lock (verrou)
                entrees[id] = new Entree { Contenu = contenu, Lu = horloge() };

            Enregistrer();
            return contenu;
        }
        finally
        {
            // Removed on success and on failure. A failed read is not kept, so the next call
            // starts a new one.
            lock (verrou)
                enCours.Remove(id);
        }
    }

    /// <remarks>Toutes les listes connues.</remarks>
    public List<ContenuDossier> TousConnus()
    {
        lock (verrou)
            return entrees.Values.Select(e => e.Contenu).ToList();
    }

    private void Enregistrer()
    {
        try
        {
            lock (verrou)
            {
                string json = JsonSerializer.Serialize(entrees);
                Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
                // The file is written to a temporary file and then moved over the old one, so a
                // crash mid-write leaves the previous file whole.
                var tmp = fichier + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, fichier, overwrite: true);
            }
        }
        catch { }
    }
}
