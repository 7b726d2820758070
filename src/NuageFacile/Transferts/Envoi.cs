/*
 * Uploads a local file in three requests: an API call returns an upload host and id, the file is
 * streamed as a multipart POST to that host, and a GET to the end page returns the download link.
 * Progress is written into the Transfert and reported as the body is sent. PreparerDossierAsync
 * creates matching remote folders for a local tree and returns a flat list of transfers, which are
 * later sent one by one with LancerAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NuageFacile.Api;

namespace NuageFacile.Transferts;

// Envoi d'un fichier. Trois étapes imposées par 1fichier : demander l'adresse
// du serveur d'envoi, envoyer le fichier en disant où le mettre, confirmer.
// Le client HTTP du programme n'a pas de délai : sur un fichier de plusieurs
// gigaoctets, un transfert en cours dépasserait quoi qu'on choisisse.
public static class Envoi
{
    public static HttpClient NouveauClient(HttpMessageHandler? gestionnaire = null)
    {
        // Redirects are disabled so the upload's 302 Found is seen as a status and accepted as
        // success, not followed.
        gestionnaire ??= new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(gestionnaire) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static async Task<string> LancerAsync(Transfert t, ClientFichier c, HttpClient http,
        IProgress<long>? progression, CancellationToken annulation = default)
    {
        var info = new FileInfo(t.CheminLocal);
        if (!info.Exists)
            throw new FileNotFoundException("Le fichier à envoyer n'existe plus : " + t.CheminLocal);
        // The size is taken here, and CorpsEnvoi fails if the file no longer has exactly this many
        // bytes while it is being sent.
        t.Taille = info.Length;
        t.Fait = 0;

        // 1. L'adresse du serveur d'envoi.
        var serveur = await c.AppelerAsync("upload/get_upload_server.cgi", new { }, annulation);
        // For example, "up1.example" passes the check below, while "a/b" or "a:80" is rejected
        // because of the slash or colon.
        var hote = ClientFichier.Texte(serveur, "url");
        var id = ClientFichier.Texte(serveur, "id");
        // L'hôte finit dans une adresse : rien que des lettres, des chiffres, des tirets et des points.
        if (string.IsNullOrEmpty(hote) || string.IsNullOrEmpty(id)
            || !hote.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.'))
            throw new ErreurFichier(0, "1fichier n'a pas donné de serveur d'envoi.");

        // 2. Le fichier, en flux.
        var nomFichier = (t.Nom ?? info.Name).Replace("\"", "%22").Replace("\r", "").Replace("\n", "");
        // Quotes become %22 and CR/LF are removed because the name goes inside the filename="..."
        // header of the body.
        using var formulaire = new CorpsEnvoi(t.CheminLocal, info.Length, t.DossierDistant, nomFichier,
            atteints =>
            {
                // Called from the body serialization after each chunk, so t.Fait shows the file
                // bytes written, not counting the multipart framing.
                t.Fait = atteints;
                progression?.Report(atteints);
            });
        using (var requete = new HttpRequestMessage(HttpMethod.Post, "https://" + hote + "/upload.cgi?id=" + id)
               { Content = formulaire })
        {
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Cle);
            using var reponse = await http.SendAsync(requete, annulation);
            if (reponse.StatusCode != System.Net.HttpStatusCode.Found
                && reponse.StatusCode != System.Net.HttpStatusCode.OK)
                throw new ErreurFichier((int)reponse.StatusCode,
                    $"L'envoi a été refusé par 1fichier (erreur {(int)reponse.StatusCode}).");
        }

        // 3. La confirmation, qui répond en JSON avec le lien.
        using var requeteFin = new HttpRequestMessage(HttpMethod.Get, "https://" + hote + "/end.pl?xid=" + id);
        requeteFin.Headers.Add("JSON", "1");
        requeteFin.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Cle);
        using var confirmation = await http.SendAsync(requeteFin, annulation);
        var texte = await confirmation.Content.ReadAsStringAsync(annulation);
        string? lien = null;
        try
        {
            // The status of the confirmation is not checked; a body that cannot be parsed or has
            // no link ends in the error below.
            var r = JsonDocument.Parse(texte).RootElement;
            if (r.TryGetProperty("links", out var l) && l.GetArrayLength() > 0)
                lien = ClientFichier.Texte(l[0], "download");
        }
        catch { }
        if (string.IsNullOrEmpty(lien))
            throw new ErreurFichier(0, "1fichier n'a pas confirmé l'envoi du fichier.");
        t.Url = lien;
        // Set to the full size only after a link is obtained.
        t.Fait = t.Taille;
        return lien;
    }

    // Formulaire multipart en flux : le fichier n'est pas chargé en mémoire.
    sealed class CorpsEnvoi : HttpContent
    {
        /// <summary>
        /// The body is _avant, then the file bytes, then _apres; the random boundary comes from a
        /// GUID.
        /// </summary>
        readonly string _chemin;
        readonly long _taille;
        readonly byte[] _avant, _apres;
        readonly Action<long> _rapport;

        public CorpsEnvoi(string chemin, long taille, long dossier, string nom, Action<long> rapport)
        {
            _chemin = chemin;
            _taille = taille;
            _rapport = rapport;
            var frontiere = "NuageFacile" + Guid.NewGuid().ToString("N");
            // First part is the "did" field carrying the remote folder id, then the file part
            // whose raw bytes follow directly.
            _avant = Encoding.UTF8.GetBytes($"--{frontiere}\r\nContent-Disposition: form-data; name=\"did\"\r\n\r\n{dossier}\r\n" +
                $"--{frontiere}\r\nContent-Disposition: form-data; name=\"file[]\"; filename=\"{nom}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            _apres = Encoding.UTF8.GetBytes("\r\n--" + frontiere + "--\r\n");
            Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + frontiere);
            // The length is known in advance, for example 250 + 1000 + 50 = 1300 bytes, so the
            // body is sent with Content-Length.
            Headers.ContentLength = _avant.Length + taille + _apres.Length;
        }

        protected override async Task SerializeToStreamAsync(Stream sortie, TransportContext? contexte, CancellationToken annulation)
        {
            await sortie.WriteAsync(_avant, annulation);
            // FileShare.Read lets other programs read the file but not write to it while it is
            // open here.
            using var fichier = new FileStream(_chemin, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
            var tampon = new byte[1 << 20];
            long fait = 0;
            int lu;
            while ((lu = await fichier.ReadAsync(tampon, annulation)) > 0)
            {
                await sortie.WriteAsync(tampon.AsMemory(0, lu), annulation);
                fait += lu;
                _rapport(fait);
            }
            // Any difference from the size announced in Content-Length aborts before the closing
            // boundary is written.
            if (fait != _taille)
                throw new IOException("Le fichier a changé pendant l'envoi.");
            await sortie.WriteAsync(_apres, annulation);
        }

        protected override Task SerializeToStreamAsync(Stream sortie, TransportContext? contexte)
            => SerializeToStreamAsync(sortie, contexte, default);

        /// <summary>
        /// Returns the same total as the Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long longueur)
        {
            longueur = _avant.Length + _taille + _apres.Length;
            return true;
        }
    }

    /// <summary>
    /// Depth first: files of each folder sorted by path, then each subfolder, each under a newly
    /// created remote folder.
    /// </summary>
    public static async Task<List<Transfert>> PreparerDossierAsync(ClientFichier c, string dossierLocal,
        long parent, CancellationToken annulation = default)
    {
        var liste = new List<Transfert>();
        // TrimEnd makes "C:\a\b\" give the folder name "b" instead of an empty name.
        var id = await c.CreerDossierAsync(parent, Path.GetFileName(dossierLocal.TrimEnd('\\', '/')), annulation);
        foreach (var f in Directory.GetFiles(dossierLocal).OrderBy(x => x))
            liste.Add(new Transfert
            {
                Sens = SensTransfert.Envoi, Nom = Path.GetFileName(f), CheminLocal = f,
                Taille = new FileInfo(f).Length, DossierDistant = id
            });
        foreach (var d in Directory.GetDirectories(dossierLocal).OrderBy(x => x))
            liste.AddRange(await PreparerDossierAsync(c, d, id, annulation));
        return liste;
    }
}
