using System.Net;
using System.Text;

namespace NuageFacile.Essais;

/// <summary>
/// Un serveur qui répond ce qu'on lui a dit de répondre.
/// Pour vérifier l'appel de l'API, les codes d'erreur et ce qui lui est envoyé.
/// </summary>
internal sealed class FauxServeur : HttpMessageHandler
{
    /// <summary>Les réponses à donner, dans l'ordre, chacune pour une requête : (code, corps).</summary>
    public readonly Queue<(HttpStatusCode Code, string Corps)> Reponses = new();

    /// <summary>Tout ce qu'on lui a demandé, dans l'ordre : (url, corps, heure).</summary>
    public readonly List<(string Url, string Corps, DateTime Quand)> Demandes = new();

    /// <summary>Empile une réponse. Sans rien, envoie du OK.</summary>
    public FauxServeur Ajouter(HttpStatusCode code, string corps)
    {
        Reponses.Enqueue((code, corps));
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
    {
        // The body is read before logging so Demandes can check what was sent.
        var corps = requete.Content == null ? "" : await requete.Content.ReadAsStringAsync(annulation);
        Demandes.Add((requete.RequestUri!.ToString(), corps, DateTime.UtcNow));

        // Once the queue is empty, each request gets 200 with a status OK body.
        var (code, reponse) = Reponses.Count > 0 ? Reponses.Dequeue() : (HttpStatusCode.OK, "{\"status\":\"OK\"}");

        return new HttpResponseMessage(code)
        {
            Content = new StringContent(reponse, Encoding.UTF8, "application/json"),
        };
    }
}

/// <summary>
/// Un serveur de fichiers : sert ces octets à chaque GET, la suite seulement quand on demande
/// « Range: bytes=N- » (206). Il note chaque intervalle demandé, et peut couper sa première
/// réponse en route, comme une connexion qui tombe.
/// </summary>
internal sealed class FauxFichiers(byte[] donnees) : HttpMessageHandler
{
    /// <summary>L'en-tête Range de chaque requête, dans l'ordre (vide quand il n'y en a pas).</summary>
    public readonly List<string> Ranges = new();

    /// <summary>Posé : la première réponse casse après ce nombre d'octets.</summary>
    public long? CouperApres { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
    {
        var range = requete.Headers.Range;
        Ranges.Add(range?.ToString() ?? "");
        // Only the start of the first range is used. The response always runs to the end of the
        // data.
        long debut = range?.Ranges.FirstOrDefault()?.From ?? 0;
        // A start past the end gives 416, but only when a Range header was sent.
        if (debut >= donnees.Length && range is not null)
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));

        Stream flux = new MemoryStream(donnees, (int)debut, donnees.Length - (int)debut);
        // Only the very first request is cut; later ones get everything they ask for.
        if (CouperApres is long coupe && Ranges.Count == 1)
            flux = new FluxCoupe(flux, coupe);
        var reponse = new HttpResponseMessage(range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
        {
            Content = new StreamContent(flux),
        };
        // The remaining length: resuming at 1048576 out of 3145728 gives 2097152.
        reponse.Content.Headers.ContentLength = donnees.Length - debut;
        if (range is not null)
            reponse.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(debut, donnees.Length - 1, donnees.Length);
        return Task.FromResult(reponse);
    }

    /// <summary>Un flux qui lâche après tant d'octets.</summary>
    private sealed class FluxCoupe(Stream dessous, long reste) : Stream
    {
        public override int Read(byte[] tampon, int debut, int combien)
        {
            // Bytes up to the limit are delivered, and the next read fails like a dropped
            // connection.
            if (reste <= 0)
                throw new IOException("Connexion coupée (essai).");
            // The read is capped at what is left, so the cut falls exactly at CouperApres.
            var lu = dessous.Read(tampon, debut, (int)Math.Min(combien, reste));
            reste -= lu;
            return lu;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
