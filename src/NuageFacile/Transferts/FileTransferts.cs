namespace NuageFacile.Transferts;

using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Les transferts de l'application : joués deux par deux, à la queue.
///
/// La file dit seulement QUAND un transfert est joué. Ce qui le fait — un téléchargement,
/// un envoi, un enregistrement — lui est donné tout fait : cette classe ne sait rien du
/// sens, et les autres ne savent rien de la file.
///
/// Elle survit à l'application : lancés, les transferts restent écrits à côté de la clé,
/// et reprennent à chaque ouverture.
/// </summary>
public sealed class FileTransferts
    {
    /// <summary>Combien de transferts marchent en même temps.</summary>
    public const int EnMemeTemps = 2;

    /// <summary>Ce qui fait le transfert lui-même, quand vient son tour.</summary>
    public delegate Task Executeur(Transfert t, IProgress<long> progression, CancellationToken annulation);

    /// <summary>Ce qui fait le transfert.</summary>
    private readonly Executeur executeur;

    /// <summary>
    /// The JSON file where the list is saved and from which it is reloaded.
    /// </summary>
    private readonly string fichier;

    /// <summary>Tous les transferts, dans l'ordre où ils ont été ajoutés.</summary>
    private readonly List<Transfert> tous = new();

    /// <summary>
    /// Guards tous and actifs. Every read or change of those lists goes through it.
    /// </summary>
    private readonly object verrou = new();

    /// <summary>Les transferts en cours, avec de quoi les couper.</summary>
    private readonly Dictionary<Guid, CancellationTokenSource> actifs = new();
    /// <summary>
    /// While false, Suivant starts nothing and transfers only wait.
    /// </summary>
    private bool demarre;

    /// <summary>Dit à l'interface que l'état a bougé.</summary>
    public event Action Change;

    public FileTransferts(string fichier, Executeur executeur, bool demarrer = true)
        {
        this.fichier = fichier;
        this.executeur = executeur;
        // A missing or unreadable file leaves the list empty instead of stopping the application.
        try
            {
            if(File.Exists(fichier))
                {
                List<Transfert> anciens = JsonSerializer.Deserialize<List<Transfert>>(
                    File.ReadAllText(fichier)) ?? new List<Transfert>();
                foreach(Transfert t in anciens)
                    {
                    // Un transfert interrompu net par la fermeture n'est pas en pause : il repart.
                    if(t.Etat == EtatTransfert.EnCours)
                        {
                        t.Etat = EtatTransfert.EnAttente;
                        }
                    tous.Add(t);
                    }
                }
            }
        catch
            {
            }
        // With demarrer false, nothing runs until Demarrer is called.
        this.demarre = demarrer;
        if(demarre)
            {
            Suivant();
            }
        }

    /// <summary>Tous les transferts, dans l'ordre où ils ont été faits.</summary>
    public IReadOnlyList<Transfert> Tous
        {
        get
            {
            lock(verrou)
                {
                // A copy, so the caller can walk through it while the queue keeps changing.
                return tous.ToList();
                }
            }
        }

    /// <summary>Lance la file : les transferts attendus commencent.</summary>
    public void Demarrer()
        {
        demarre = true;
        Suivant();
        }

    /// <summary>Met un transfert dans la file et le joue s'il y a de la place.</summary>
    public void Ajouter(Transfert t)
        {
        lock(verrou)
            {
            // Whatever state it came with, the transfer enters the queue as waiting.
            t.Etat = EtatTransfert.EnAttente;
            tous.Add(t);
            }
        Signaler();
        Suivant();
        }

    /// <summary>Met un transfert sur pause.</summary>
    public void Pause(Guid id)
        {
        lock(verrou)
            {
            Transfert t = tous.FirstOrDefault(x => x.Id == id);
            if(t == null || t.Etat == EtatTransfert.Fini)
                {
                return;
            }
            // En cours : on le coupe, c'est lui qui repassera en pause.
            // Pas encore lancé : il passe en pause tout de suite.
            if(actifs.TryGetValue(id, out CancellationTokenSource cts))
                {
                // Only the token is cancelled. Executer then sets EnPause and frees the slot when
                // the executor returns.
                cts.Cancel();
                }
            else
                {
                t.Etat = EtatTransfert.EnPause;
                }
            }
        Signaler();
        }

    /// <summary>Reprend un transfert mis sur pause — ou retente un transfert en erreur.</summary>
    public void Reprendre(Guid id)
        {
        lock(verrou)
            {
            Transfert t = tous.FirstOrDefault(x => x.Id == id);
            if(t == null || t.Etat is EtatTransfert.EnCours or EtatTransfert.Fini)
                {
                return;
            }
            t.Etat = EtatTransfert.EnAttente;
            t.Erreur = null;
            }
        Signaler();
        Suivant();
        }

    /// <summary>Retire un transfert de la file — coupé s'il tournait.</summary>
    public void Retirer(Guid id)
        {
        Transfert retire;
        lock(verrou)
            {
            retire = tous.FirstOrDefault(x => x.Id == id);
            if(retire == null)
                {
                return;
            }
            if(actifs.TryGetValue(id, out CancellationTokenSource cts))
                {
                cts.Cancel();
            }
            // A running transfer is removed from the list at once. Its Executer still finishes and
            // frees its slot in actifs.
            tous.Remove(retire);
        }
        // Un téléchargement coupé en pause garde sa pochette (<fichier>.partiel) : elle sert
        // pour reprendre. Retiré de la liste, ce qu'elle garde ne sert plus : on l'efface.
        //
        // Un petit délai d'abord : la coupure vient de tomber et le téléchargement n'a pas
        // encore rendu la main — il tient encore la pochette, et l'effacer tout de suite
        // raterait.
        if(retire.Sens == SensTransfert.Telechargement
            && retire.Etat != EtatTransfert.Fini
            && retire.CheminLocal != null)
            {
            Task.Run(async () =>
            {
            await Task.Delay(500);
            try
            {
            File.Delete(retire.CheminLocal + ".partiel");
            }
            catch
            {
            }
        });
        }
        
        Signaler();
        }

    /// <summary>Retire les transferts finis de la liste.</summary>
    public void RetirerFinis()
        {
        lock(verrou)
            {
            tous.RemoveAll(x => x.Etat == EtatTransfert.Fini);
            }
        Signaler();
        }

    /// <summary>Joue le premier transfert attendu s'il y a de la place.</summary>
    private void Suivant()
        {
        if(!demarre)
            {
            return;
        }
        // Fills every free slot in one call. For example, with no transfer active and three
        // waiting, two start and the third waits.
        while(true)
            {
            Transfert t;
            CancellationTokenSource cts;
            lock(verrou)
                {
                if(actifs.Count >= EnMemeTemps)
                    {
                    return;
                }
                t = tous.FirstOrDefault(x => x.Etat == EtatTransfert.EnAttente);
                if(t == null)
                    {
                    return;
                }

                // The state change and the slot are taken under the same lock, so a concurrent
                // Suivant can neither pick the same transfer nor go past EnMemeTemps.
                t.Etat = EtatTransfert.EnCours;
                cts = new CancellationTokenSource();
                actifs[t.Id] = cts;
            }
        Signaler();
        // Not awaited: Executer catches every exception itself and then calls Suivant again.
        _ = Executer(t, cts);
        }
        }

    /// <summary>
    /// Runs one transfer to its end, records the resulting state, frees its slot and starts the
    /// next one.
    /// </summary>
    private async Task Executer(Transfert t, CancellationTokenSource cts)
        {
        Stopwatch chrono = Stopwatch.StartNew();
        // Speed counts only the bytes of this pass. For example, resumed at 40 MB and at 60 MB
        // after 10 s, the speed is 2 MB/s.
        long depart = t.Fait;
        long dernierSignal = 0;
        // La vitesse se moyenne depuis le départ de ce passage et retombe à zéro
        // quand le transfert s'arrête : sinon un transfert mis en pause garderait
        // jusqu'à sa reprise la vitesse qu'il faisait en marchant. Le changement
        // n'est signalé que toutes les 400 millisecondes — il n'y a pas à
        // redessiner l'interface à chaque morceau de fichier.
        Rapport rapport = new(fait =>
        {
        double secondes = chrono.Elapsed.TotalSeconds;
        // Under half a second, the elapsed time is too short for a meaningful average.
        if(secondes > 0.5)
            {
            t.Vitesse = (fait - depart) / secondes;
            }
        long maintenant = chrono.ElapsedMilliseconds;
        if(maintenant - dernierSignal >= 400)
        {
        dernierSignal = maintenant;

        // Progress only refreshes the interface. The file is written on state changes, not on
        // every chunk.
        Signaler(false);
        }
        });
        try
        {
        // Makes the executor start after the current call returns, so Suivant's loop goes on
        // without running the executor's first steps itself.
        await Task.Yield();
        await executeur(t, rapport, cts.Token);
        t.Etat = EtatTransfert.Fini;
        }
        catch(OperationCanceledException) when(cts.IsCancellationRequested)
        {
        // Coupé par l'utilisateur : le transfert passe en pause, repris là où il en est.
        t.Etat = EtatTransfert.EnPause;
        }
        catch(Exception ex)
        {
        // A cancellation that did not come from this transfer's token also ends up here.
        t.Etat = EtatTransfert.Erreur;
        t.Erreur = ex.Message;
        }
        finally
        {
        t.Vitesse = 0;
        lock(verrou)
            {
            // The slot is freed before Suivant, or the next transfer would find the queue still
            // full.
            actifs.Remove(t.Id);
        }
        cts.Dispose();
    }
        Signaler();
        Suivant();
    }

    /// <summary>
    /// Prévient l'interface du changement, et l'écrit sur la clé — pour retrouver ses
    /// transferts au prochain démarrage.
    /// </summary>
    private void Signaler(bool enregistrer = true)
        {
        if(enregistrer)
            {
            Enregistrer();
        }
        try
        {
        // An exception from a listener must not break the queue or leave a transfer half-handled.
        Change?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>Écrit les transferts sur la clé.</summary>
    public void Enregistrer()
        {
        try
            {
            string json;
            lock(verrou)
                {
                // Serialising and writing happen under the lock, so the list cannot change during
                // serialisation and two writes never share the .tmp file at the same time.
                json = JsonSerializer.Serialize(tous);
        Directory.CreateDirectory(Path.GetDirectoryName(fichier));
        // On écrit à côté, puis on échange : une écriture coupée en plein milieu
        // laisserait un fichier à moitié écrit, et la file ne se relirait plus.
        string temporaire = fichier + ".tmp";
        File.WriteAllText(temporaire, json);
        // Overwrites the previous file in one move.
        File.Move(temporaire, fichier, true);
            }
        }
        catch
        {
        }
        }

    /// <summary>
    /// Avancement du transfert, passé tel quel à l'action : elle est appelée par le
    /// moteur, sur son fil à lui.
    /// </summary>
    private sealed class Rapport : IProgress<long>
    {
        private readonly Action<long> quand;

        public Rapport(Action<long> action)
        {
        quand = action;
        }

        /// <summary>
        /// The action is called directly on the executor's thread. Unlike Progress&lt;T&gt;,
        /// nothing is posted to a synchronisation context.
        /// </summary>
        public void Report(long v) => quand(v);
    }
}
