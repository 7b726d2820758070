namespace NuageFacile.Transferts;

/// <summary>
/// Télécharger un fichier de 1fichier sans faire tenir tout le contenu en mémoire.
///
/// Le fichier va droit sur le disque, par morceaux, dans une pochette «.partiel» à côté
/// de ce qu'il sera, et n'est renommé qu'à l'arrivée. Si l'utilisateur coupe le transfert
/// en cours, la pochette reste pour la reprise.
///
/// Le lien direct est redemandé à chaque essai ; une erreur passagère est retentée après
/// une attente de plus en plus longue, et le téléchargement reprend là où il en était.
/// </summary>
public static class Telechargement
{
    /// <summary>
    /// One wait per retry: at most five retries after the first attempt, lasting 5 to 60 seconds.
    /// </summary>
    private static readonly TimeSpan[] AttentesNormales =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(60),
    };
    
    public static async Task LancerAsync(Transfert t, Func<string, Task<string>> lienDirect,
        System.Net.Http.HttpClient http, IProgress<long> progression, CancellationToken annulation, TimeSpan[] attentes = null)
    {
        attentes ??= AttentesNormales;
        Directory.CreateDirectory(Path.GetDirectoryName(t.CheminLocal));
        string partiel = t.CheminLocal + ".partiel";

        int essai = 0;

        while(true)
        {
        try
        {
        // Resuming starts from the size of the file on disk, not from t.Fait.
        long recus = File.Exists(partiel) ? new FileInfo(partiel).Length : 0;
        if(t.Taille > 0 && recus > t.Taille)
            {
            // Plus gros que le fichier distant : la pochette vient d'autre chose.
            // On repart de zéro plutôt que de recevoir des octets qui ne sont pas les nôtres.
            File.Delete(partiel);
            recus = 0;
            }
        // A size of 0 means unknown, so the download always runs.
        if(t.Taille == 0 || recus < t.Taille)
            {
            await Recevoir(t, partiel, recus, await lienDirect(t.Url), http, progression, annulation);
            }
        break;
        }
        catch(Exception ex) when(!annulation.IsCancellationRequested
                                 && EstPassager(ex) && essai < attentes.Length)
        {
        // Passager : on attend et on reprend là où on en était. Pas passager : l'erreur remonte.
        await Task.Delay(attentes[essai], annulation); 
        }
        // Reached only after a caught transient error, since break leaves the loop first. With
        // five waits, that makes at most six attempts.
        essai++;
        }

        long taille = new FileInfo(partiel).Length;
        // The check runs only when the size is known.
        if(t.Taille > 0 && taille != t.Taille)
            {
            File.Delete(partiel);
            throw new IOException($"Le fichier reçu fait {taille} octets au lieu de {t.Taille}. Il a été retiré ; relance le téléchargement.");
            }

        // Le nom final n'est pris qu'une fois le fichier là : un nom libre, pour ne rien écraser.
        string final = Transfert.NomLibre(t.CheminLocal);
        // No overwrite: a file that appeared under that name since NomLibre makes this line throw.
        File.Move(partiel, final);
        t.CheminLocal = final;
        t.Fait = taille;
        progression?.Report(taille);
    }

    /// <summary>
    /// Une erreur qui peut se remettre seule — on attend et on continue de recevoir
    /// ce qui manque, plutôt que de montrer un échec à recommencer à la main.
    /// </summary>
    private static bool EstPassager(Exception ex) => ex is IOException
        or System.Net.Http.HttpRequestException { StatusCode: null or >= System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests }
        or TaskCanceledException;

    /// <summary>
    /// Reçoit à la suite de ce qui est déjà dans la pochette, par une demande d'intervalle.
    /// Si le serveur renvoie le fichier entier au lieu de la suite, on repart du début.
    /// </summary>
    private static async Task Recevoir(Transfert t, string partiel, long deja, string lien,
        System.Net.Http.HttpClient http, IProgress<long> progression, CancellationToken annulation)
    {
        using System.Net.Http.HttpRequestMessage requete = new(System.Net.Http.HttpMethod.Get, lien);
        if(deja > 0)
            {
            // Asks for "bytes=deja-", meaning everything from the first missing byte to the end.
            requete.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(deja, null);
            }
        using System.Net.Http.HttpResponseMessage reponse = await http.SendAsync(requete,
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead, annulation);
        // With a Range request, 416 here means the file on disk already holds every byte.
        if(reponse.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && deja > 0)
            {
            // La pochette contient déjà tout : rien ne reste à recevoir.
            return;
            }
        if(!reponse.IsSuccessStatusCode)
            {
            throw new System.Net.Http.HttpRequestException($"Le serveur de 1fichier a répondu {(int)reponse.StatusCode}.", null, reponse.StatusCode);
            }
        if(deja > 0 && reponse.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
            // Le serveur a répondu en servant tout le fichier : on repart du début, sinon
            // la suite se mettrait à la fin du morceau déjà reçu.
            deja = 0;
            }
        // After a Range request, Content-Length counts only what remains. For example, 300 bytes
        // already received and 700 remaining give a size of 1000.
        if(t.Taille == 0 && reponse.Content.Headers.ContentLength is long reste)
            {
            t.Taille = deja + reste;
            }
        using System.IO.FileStream sortie = new(partiel,
            deja > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, 1024 * 1024);
        using System.IO.Stream entree = await reponse.Content.ReadAsStreamAsync(annulation);
        byte[] tampon = new byte[1024 * 1024];
        long fait = deja;
        // Set here so that a restart from zero also shows 0 straight away.
        t.Fait = fait;
        int lu;
        while((lu = await entree.ReadAsync(tampon, annulation)) > 0)
        {
        await sortie.WriteAsync(tampon.AsMemory(0, lu), annulation);
        fait += lu;
        t.Fait = fait;
        // Reported after every chunk. FileTransferts itself limits how often the interface is
        // refreshed.
        progression?.Report(fait);
        }
    }
}
