/*
 * Wraps the 1fichier JSON API. Every command goes through AppelerAsync, which serializes the body
 * and sends calls one at a time through a one-slot semaphore, keeping a minimal gap between sends.
 * It retries 429 answers after growing waits and turns refusals, non-success codes, unreadable
 * bodies and "KO" statuses into ErreurFichier. The Texte, Long and Date helpers pull loosely typed
 * fields out of responses and feed the records for folders, files, shares and account state.
 * Account info and the full file list are cached in fields with a time limit, and the account info
 * is also saved to a JSON file between launches.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NuageFacile.Api;

/// <summary>
/// A folder entry from a listing. The positional Partages may be omitted or null.
/// </summary>
public sealed record DossierFichier(long Id, string Nom, DateTime Creation, string LienPartage, bool MotDePasse,
                                    IReadOnlyList<Partage> Partages = null)
{
    /// <summary>
    /// The null default is swapped for an empty list, so EstPartage and callers can read Count
    /// without a null check.
    /// </summary>
    public IReadOnlyList<Partage> Partages { get; init; } = Partages ?? [];
    /// <summary>
    /// Shared either through a non-empty public link or through at least one per-person share. For
    /// example, an empty LienPartage with one Partage gives true.
    /// </summary>
    public bool EstPartage => !string.IsNullOrEmpty(LienPartage) || Partages.Count > 0;
}

/// <summary>Une personne avec qui un dossier est partagé : (courriel, peut écrire).</summary>
public sealed record Partage(string Courriel, bool Ecriture);

/// <summary>Ce qu'un dossier contient : ses sous-dossiers et ses fichiers.</summary>
public sealed record ContenuDossier(long Id, string Nom, IReadOnlyList<DossierFichier> SousDossiers,
                                    IReadOnlyList<FichierFichier> Fichiers);

/// <summary>Un fichier du compte, tel que 1fichier le liste.</summary>
public sealed record FichierFichier(string Url, string Nom, long Taille, DateTime Date, string Type,
                                    string Checksum, bool MotDePasse)
{
    /// <summary>Le numéro du fichier, tiré de son lien : 0 pour ce qui n'a pas de lien chez 1fichier.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long Id => string.IsNullOrEmpty(Url) ? 0 : (Url.GetHashCode() & int.MaxValue) + 1L;
}

/// <summary>L'état du compte : stockage chaud et froid (octets), limite du froid, abonnement.</summary>
public sealed record InfoCompte(long Chaud, long Froid, long QuotaFroid, DateTime FinAbonnement, bool EnvoiInterdit,
                                bool Depasse, bool Client);

/// <summary>Un refus de 1fichier : le code HTTP (0 pour un « KO ») et un message à montrer.</summary>
public sealed class ErreurFichier(int code, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status, or 0 when the service answered "KO" or a local check refused, as in
    /// CreerDossierAsync or LienDirectAsync.
    /// </summary>
    public int Code { get; } = code;
}

/// <summary>
///     Parle à l'API 1fichier (https://api.1fichier.com/v1/). Toutes les commandes sont des POST en
///     JSON avec l'en-tête Authorization: Bearer <clé>. Entre deux demandes, un écart minimal est
///     respecté, et quatre codes HTTP arrêtent sans réessayer.
/// </summary>
public sealed class ClientFichier
{
    public const string Adresse = "https://api.1fichier.com/v1/";

    // 429 « Too Many Requests » : l'API demande de ralentir. On réessaie une fois le délai écoulé,
    // trois fois au plus. 401/403/404/410 : on s'arrête net et on le dit.
    static readonly TimeSpan Ecart = TimeSpan.FromMilliseconds(400);
    static readonly int[] JamaisReessayer = [401, 403, 404, 410];

    // Le fuseau des dates que donne 1fichier.
    static readonly TimeZoneInfo Paris = TrouverParis();

    /// <summary>
    /// LienDirectAsync throws this before any request when the cached account info marks the
    /// account as not a client.
    /// </summary>
    public const string MessageGratuit = "Télécharger et regarder demandent un abonnement 1fichier " +
                                         "(Premium, Premium Light, GOLD ou Access) : 1fichier ne le " +
                                         "permet pas aux comptes gratuits par ce moyen. Tu peux quand " +
                                         "même parcourir, envoyer, ranger et partager. Pour " +
                                         "télécharger, utilise le site de 1fichier.";

    /// <summary>
    /// A one-slot lock, so one request at a time is prepared, sent and read. This is what lets the
    /// gap check against dernier hold across concurrent callers.
    /// </summary>
    readonly SemaphoreSlim fil = new(1, 1);
    readonly HttpClient http;
    /// <summary>
    /// The last account info, read from the API or from FichierInfo. It stays null until then, and
    /// while it is null PeutTelecharger answers true.
    /// </summary>
    InfoCompte infoGardee;
    readonly string cle;
    /// <summary>
    /// The UTC time the last send finished, set even when the send failed or was cancelled. The
    /// next call's wait is computed from it.
    /// </summary>
    DateTime dernier = DateTime.MinValue;

    // L'état du compte n'est redemandé qu'après cinq minutes, la liste complète des fichiers
    // qu'après une heure.
    DateTime infoLue = DateTime.MinValue;
    /// <summary>
    /// The cached result of TousLesFichiersAsync, null until first loaded. The same list instance
    /// is returned to every caller within the hour.
    /// </summary>
    List<FichierFichier> toutGarde;
    DateTime toutLu = DateTime.MinValue;

    /// <summary>
    /// With a handler, the HttpClient is built with disposeHandler false, which leaves the
    /// handler's lifetime to the caller.
    /// </summary>
    public ClientFichier(string cle, HttpMessageHandler gestionnaire = null)
    {
        this.cle = cle;
        Gestionnaire = gestionnaire;
        http = gestionnaire == null
                 ? new HttpClient()
                 : new HttpClient(gestionnaire, false);
        // Each request is capped at sixty seconds. A timeout comes out of SendAsync as a
        // cancellation exception, not as an ErreurFichier.
        http.Timeout = TimeSpan.FromSeconds(60);
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NuageFacile", "1.0"));
    }

    public string Cle => cle;
    public HttpMessageHandler Gestionnaire { get; }
    public Action<string> Journal { get; set; }
    public event Action<string> Etat;

    /// <summary>
    /// One wait per allowed retry after a 429: essai 0 waits 5 s, 1 waits 15 s and 2 waits 60 s,
    /// and the fourth 429 (essai 3) throws. An empty array makes the first 429 throw.
    /// </summary>
    public TimeSpan[] AttentesRalentir { get; init; } = [TimeSpan.FromSeconds(5),
                                                         TimeSpan.FromSeconds(15),
                                                         TimeSpan.FromSeconds(60)];

    /// <summary>Passe l'ordonnanceur et demande à 1fichier ce qu'il y a dedans.</summary>
    public async Task<JsonElement> AppelerAsync(string chemin, object corps, CancellationToken annulation = default)
    {
        // Serialized once, outside the loop, so each retry sends the same body.
        var json = JsonSerializer.Serialize(corps);
        // The loop exists only to retry 429 answers; every other path returns or throws.
        for (var essai = 0;; essai++)
        {
            // The wait, the send and the body read all happen while holding the lock, so the gap
            // is measured from the end of the previous call.
            await fil.WaitAsync(annulation);
            HttpResponseMessage reponse;
            string texte;
            try
            {
                // If the last send ended 150 ms ago, reste is 250 ms and the call sleeps that
                // long. The initial DateTime.MinValue makes reste negative, so the first call goes
                // at once.
                var reste = dernier + Ecart - DateTime.UtcNow;
                if (reste > TimeSpan.Zero)
                    await Task.Delay(reste, annulation);
                // A new request message is built on each try, because an HttpRequestMessage cannot
                // be sent twice.
                using var requete = new HttpRequestMessage(HttpMethod.Post, Adresse + chemin);
                requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cle);
                requete.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Journal receives the path and the raw JSON body, not the Authorization header.
                Journal?.Invoke($"{chemin} {json}");
                try
                {
                    reponse = await http.SendAsync(requete, annulation);
                }
                finally
                {
                    // Set in finally so that a failed or cancelled send still pushes back the next
                    // call.
                    dernier = DateTime.UtcNow;
                }

                // The body is read inside the lock and the response disposed right after; only the
                // status code and the text are used below.
                using (reponse) texte = await reponse.Content.ReadAsStringAsync(annulation);
            }
            finally
            {
                // Released before any retry delay, so the 429 backoff below doesn't hold up other
                // callers.
                fil.Release();
            }

            if ((int)reponse.StatusCode == 429)
            {
                if (essai >= AttentesRalentir.Length)
                    throw new ErreurFichier(429, "1fichier refuse : trop de demandes. Réessaie dans quelques minutes.");
                var delai = AttentesRalentir[essai];
                // Math.Max keeps a sub-second wait from showing as 0 s: 400 ms rounds to 0 and is
                // shown as 1.
                Etat?.Invoke($"1fichier demande de ralentir, nouvel essai dans {Math.Max(1, (int)Math.Round(delai.TotalSeconds))} s");
                await Task.Delay(delai, annulation);
                continue;
            }

            // For codes other than 401, Message(texte) is empty when the body isn't JSON or has no
            // string message, and Trim then drops the trailing space.
            if (JamaisReessayer.Contains((int)reponse.StatusCode))
            {
                throw new ErreurFichier((int)reponse.StatusCode,
                                        (int)reponse.StatusCode == 401
                                          ? "La clé API est refusée par 1fichier."
                                          : $"1fichier a refusé la demande (erreur {(int)reponse.StatusCode}). {Message(texte)}".Trim());
            }

            // Any other non-2xx status fails without a retry and without the body's message.
            if (!reponse.IsSuccessStatusCode)
                throw new ErreurFichier((int)reponse.StatusCode, $"1fichier ne répond pas correctement (erreur {(int)reponse.StatusCode}).");

            JsonElement doc;
            try
            {
                // An empty or whitespace body counts as an empty object. Clone detaches the root
                // from the parsed document so the returned element stays usable.
                doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(texte)
                                           ? "{}"
                                           : texte).RootElement.Clone();
            }
            catch (JsonException)
            {
                // Keeps the HTTP status even though it was a success code.
                throw new ErreurFichier((int)reponse.StatusCode, "Réponse illisible de 1fichier.");
            }

            // status: "KO" : le message décrit l'erreur.
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("status", out var etat) &&
                etat.ValueKind == JsonValueKind.String && etat.GetString() == "KO")
            {
                // The text is parsed again to get the message. An empty one falls back to a
                // generic "KO" text, with code 0.
                var message = Message(texte);
                throw new ErreurFichier(0, message is { Length: > 0 }
                                             ? message
                                             : "1fichier a répondu « KO ».");
            }

            return doc;
        }
    }

    /// <summary>
    /// Returns the top-level string "message" field of a JSON body, or an empty string otherwise.
    /// That covers non-JSON text, a non-object root (TryGetProperty throws and the catch swallows
    /// it), and a missing or non-string field.
    /// </summary>
    static string Message(string texte)
    {
        try
        {
            var doc = JsonDocument.Parse(texte).RootElement;
            if (doc.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// The returned ContenuDossier carries the requested id, not one from the response. Its name is
    /// the response's "name" field, null if absent. Subfolders and files are read only when their
    /// keys hold arrays.
    /// </summary>
    public async Task<ContenuDossier> ListerAsync(long dossierId, CancellationToken annulation = default)
    {
        var rep = await AppelerAsync("folder/ls.cgi", new { folder_id = dossierId, files = 1 }, annulation);
        var dossiers = new List<DossierFichier>();
        if (rep.TryGetProperty("sub_folders", out var sous) && sous.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in sous.EnumerateArray())
            {
                // Missing fields fall back to 0, null or DateTime.MinValue through Long, Texte and
                // Date, so a partial entry still yields a record. A "pass" of 1 sets MotDePasse.
                dossiers.Add(new DossierFichier(Long(d, "id"), Texte(d, "name"), Date(Texte(d, "create_date")),
                                                Texte(d, "shared"), Long(d, "pass") == 1,
                                                LirePartages(d)));
            }
        }

        var fichiers = LireFichiers(rep);
        return new ContenuDossier(dossierId, Texte(rep, "name"), dossiers, fichiers);
    }

    /// <summary>
    /// Entries without an email are skipped. An "rw" of 1 gives write access; any other value, or
    /// none, gives read-only.
    /// </summary>
    static List<Partage> LirePartages(JsonElement d)
    {
        var liste = new List<Partage>();
        if (d.TryGetProperty("shares", out var recus) && recus.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in recus.EnumerateArray())
            {
                var courriel = Texte(s, "email");
                if (!string.IsNullOrEmpty(courriel))
                    liste.Add(new Partage(courriel, Long(s, "rw") == 1));
            }
        }

        return liste;
    }

    /// <summary>
    /// Shared by ListerAsync and TousLesFichiersAsync. A missing "items" key, or one that isn't an
    /// array, gives an empty list.
    /// </summary>
    internal static List<FichierFichier> LireFichiers(JsonElement j)
    {
        var liste = new List<FichierFichier>();
        if (j.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in items.EnumerateArray())
            {
                liste.Add(new FichierFichier(Texte(f, "url"), Texte(f, "filename"), Long(f, "size"),
                                             Date(Texte(f, "date")), Texte(f, "content-type"),
                                             Texte(f, "checksum"), Long(f, "pass") == 1));
            }
        }

        return liste;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12 gives "12". Booleans, objects, JSON null and
    /// a missing key give null, as does a non-object element.
    /// </summary>
    internal static string Texte(JsonElement e, string nom) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nom, out var v)
            ? v.ValueKind switch
              {
                  JsonValueKind.String => v.GetString(),
                  JsonValueKind.Number => v.GetRawText(),
                  _ => null
              }
            : null;

    /// <summary>
    /// Accepts integers, fractional numbers cut toward zero (3.9 gives 3) and numeric strings such
    /// as "42". Anything else, including a non-object element, gives 0.
    /// </summary>
    internal static long Long(JsonElement e, string nom)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nom, out var v))
            return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            return n;
        if (v.ValueKind == JsonValueKind.Number)
            return (long)v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out n))
            return n;
        return 0;
    }

    /// <summary>
    /// Tries a Windows id, then an IANA id, since which one resolves depends on the platform's
    /// time-zone data. If neither is found, dates are treated as UTC.
    /// </summary>
    static TimeZoneInfo TrouverParis()
    {
        foreach (var nom in new[] { "Romance Standard Time", "Europe/Paris" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(nom);
            }
            catch
            {
            }
        }

        return TimeZoneInfo.Utc;
    }

    // Les dates de 1fichier sont à l'heure de Paris : on les ramène à l'heure locale.
    internal static DateTime Date(string s)
    {
        // Only the exact "yyyy-MM-dd HH:mm:ss" form is accepted; other formats, null or empty give
        // DateTime.MinValue.
        if (string.IsNullOrEmpty(s) ||
            !DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None,
                                    out var d))
            return DateTime.MinValue;
        try
        {
            // The Unspecified kind lets ConvertTime read d as Paris time. A time skipped by a
            // daylight-saving change makes ConvertTime throw, and the parsed value is then
            // returned unconverted.
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), Paris, TimeZoneInfo.Local);
        }
        catch
        {
            return d;
        }
    }

    // Le nom est borné à 250 caractères et ses caractères gênants sont remplacés.
    public static string NomDossier(string nom)
    {
        // Quotes become typographic quotes, slashes become hyphens and angle brackets become
        // parentheses, so "a/b<c>" becomes "a-b(c)". Trimming happens before the 250-character
        // cut.
        var n = (nom ?? "").Replace('\'', '’').Replace('"', '”').Replace('/', '-').Replace('\\', '-')
                           .Replace('<', '(').Replace('>', ')').Trim();
        if (n.Length > 250)
            n = n[..250];
        // A null, empty or all-whitespace name becomes the default folder name.
        return n.Length == 0
                 ? "Nouveau dossier"
                 : n;
    }

    /// <summary>
    /// Sends the cleaned name and the parent id. A response without a positive folder_id is
    /// reported as a failure with code 0.
    /// </summary>
    public async Task<long> CreerDossierAsync(long parent, string nom, CancellationToken annulation = default)
    {
        var rep = await AppelerAsync("folder/mkdir.cgi", new { name = NomDossier(nom), parent }, annulation);
        var id = Long(rep, "folder_id");
        if (id <= 0)
            throw new ErreurFichier(0, "1fichier n'a pas créé le dossier.");
        return id;
    }

    /// <summary>
    /// Renaming and moving use the same command; only the body's fields differ, name versus
    /// destination.
    /// </summary>
    public Task RenommerDossierAsync(long id, string nom, CancellationToken annulation = default) =>
        AppelerAsync("folder/mv.cgi", new { folder_id = id, name = NomDossier(nom) }, annulation);

    public Task DeplacerDossierAsync(long id, long destination, CancellationToken annulation = default) =>
        AppelerAsync("folder/mv.cgi", new { folder_id = id, destination }, annulation);

    /// <summary>
    /// EffacerDossierToutAsync calls this only after it has emptied the folder.
    /// </summary>
    public Task EffacerDossierAsync(long id, CancellationToken annulation = default) =>
        AppelerAsync("folder/rm.cgi", new { folder_id = id }, annulation);

    /// <summary>
    /// Depth-first: deletes the folder's files, recurses into each subfolder, then removes the
    /// folder itself. The count is files plus one per folder, so 3 files and one empty subfolder
    /// give 3 + 1 + 1 = 5. The lire delegate supplies each folder's contents and is not given the
    /// token.
    /// </summary>
    public async Task<int> EffacerDossierToutAsync(long id, Func<long, Task<ContenuDossier>> lire,
                                                   CancellationToken annulation = default)
    {
        var contenu = await lire(id);
        var n = 0;
        if (contenu.Fichiers.Count > 0)
        {
            await EffacerFichiersAsync(contenu.Fichiers.Select(f => f.Url).ToList(), annulation);
            n += contenu.Fichiers.Count;
        }

        foreach (var d in contenu.SousDossiers)
            n += await EffacerDossierToutAsync(d.Id, lire, annulation);
        await EffacerDossierAsync(id, annulation);
        return n + 1;
    }

    /// <summary>
    /// All shares go in one call, with notifView 0 for each email. An error mentioning #574 is
    /// swallowed; one mentioning #443 is rethrown with the same code and an explanation for the
    /// user.
    /// </summary>
    public async Task PartagerAsync(long id, IReadOnlyList<Partage> partages, CancellationToken annulation = default)
    {
        try
        {
            await AppelerAsync("folder/share.cgi",
                               new
                               {
                                   folder_id = id,
                                   emails = partages.Select(p => new
                                   {
                                       email = p.Courriel.Trim(), share_rw = p.Ecriture ? 1 : 0,
                                       notifView = 0
                                   }).ToArray()
                               }, annulation);
        }
        catch (ErreurFichier e) when (e.Message.Contains("#574"))
        {
        }
        catch (ErreurFichier e) when (e.Message.Contains("#443"))
        {
            throw new ErreurFichier(e.Code, "1fichier ne connaît pas ce courriel. La personne doit d'abord se créer un compte sur 1fichier.com (c'est gratuit), puis tu l'ajoutes avec le courriel de ce compte.");
        }
    }

    public static bool CourrielValide(string courriel)
    {
        var c = (courriel ?? "").Trim();
        var a = c.IndexOf('@');
        return a > 0 && a == c.LastIndexOf('@') && c.IndexOf('.', a) > a + 1 && !c.EndsWith('.') &&
               !c.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Unlike folder names, the new file name is sent as given, without NomDossier cleaning.
    /// </summary>
    public Task RenommerFichierAsync(string url, string nom, CancellationToken annulation = default) =>
        AppelerAsync("file/rename.cgi", new { urls = new[] { new { url, filename = nom } } }, annulation);

    // Les fichiers partent par lots de 100 au plus.
    const int TailleDeLot = 100;

    /// <summary>
    /// Chunk splits 250 URLs into calls of 100, 100 and 50, and an empty list makes no call. A
    /// failing lot throws and leaves the later lots unsent.
    /// </summary>
    public async Task DeplacerFichiersAsync(IList<string> urls, long destination, CancellationToken annulation = default)
    {
        foreach (var lot in urls.Chunk(TailleDeLot))
            await AppelerAsync("file/mv.cgi", new { urls = lot, destination }, annulation);
    }

    public async Task EffacerFichiersAsync(IList<string> urls, CancellationToken annulation = default)
    {
        // The body shape differs from the move command: each URL is wrapped in its own object
        // under "files".
        foreach (var lot in urls.Chunk(TailleDeLot))
            await AppelerAsync("file/rm.cgi", new { files = lot.Select(u => new { url = u }).ToArray() }, annulation);
    }

    /// <summary>
    ///     Faux quand l'offre connue du compte ne permet pas de télécharger. Indéterminée (pas encore
    ///     chargée), l'offre n'est pas refusée d'avance.
    /// </summary>
    public bool PeutTelecharger => infoGardee?.Client ?? true;

    /// <summary>
    ///     Le lien de téléchargement que 1fichier donne pour un fichier. Si le compte ne permet pas de
    ///     télécharger, on refuse ici sans appeler.
    /// </summary>
    public async Task<string> LienDirectAsync(string url, CancellationToken annulation = default)
    {
        // Uses only the cached info and doesn't call InfoAsync, so before the first InfoAsync the
        // request is attempted.
        if (!PeutTelecharger)
            throw new ErreurFichier(0, MessageGratuit);
        var rep = await AppelerAsync("download/get_token.cgi", new { url }, annulation);
        var lien = Texte(rep, "url");
        if (string.IsNullOrEmpty(lien))
            throw new ErreurFichier(0, "1fichier n'a pas donné de lien de téléchargement.");
        return lien;
    }

    /// <summary>
    ///     Le fichier où l'état du compte est gardé entre deux lancements.
    /// </summary>
    public string FichierInfo { get; set; }

    /// <summary>
    /// The shape written to FichierInfo: the info plus the UTC time it was read, so the five-minute
    /// age carries over between launches.
    /// </summary>
    sealed record InfoGardee(InfoCompte Info, DateTime Lue);

    public async Task<InfoCompte> InfoAsync(CancellationToken annulation = default)
    {
        // The file is read only while nothing is cached in memory. Unreadable or malformed content
        // is ignored, and the API is asked instead.
        if (infoGardee == null && FichierInfo != null && File.Exists(FichierInfo))
        {
            try
            {
                var mis = JsonSerializer.Deserialize<InfoGardee>(File.ReadAllText(FichierInfo));
                if (mis?.Info != null)
                {
                    infoGardee = mis.Info;
                    infoLue = mis.Lue;
                }
            }
            catch
            {
            }
        }

        // Info read 3 minutes ago is returned as is; at 6 minutes a new user/info.cgi call
        // replaces it.
        if (infoGardee != null && DateTime.UtcNow - infoLue < TimeSpan.FromMinutes(5))
            return infoGardee;
        var rep = await AppelerAsync("user/info.cgi", new { }, annulation);
        // A positive allowed_cold_storage wins; otherwise the default quota is used. Below it is
        // multiplied by 10^12, so 1 becomes 1,000,000,000,000 bytes.
        var limite = Long(rep, "allowed_cold_storage");
        if (limite <= 0)
            limite = Long(rep, "default_cold_storage_quota");
        // Client is true when the response has no "offer" field or its offer is above 0. An offer
        // of 0 therefore makes PeutTelecharger false.
        infoGardee = new InfoCompte(Long(rep, "hot_storage"), Long(rep, "cold_storage"),
                                    limite * 1000 * 1000 * 1000 * 1000, Date(Texte(rep, "subscription_end")),
                                    Long(rep, "upload_forbidden") == 1, Long(rep, "overquota") == 1,
                                    !rep.TryGetProperty("offer", out var o) || Long(rep, "offer") > 0);
        infoLue = DateTime.UtcNow;
        if (FichierInfo != null)
        {
            try
            {
                // Write failures are ignored; the in-memory cache still holds the info.
                File.WriteAllText(FichierInfo, JsonSerializer.Serialize(new InfoGardee(infoGardee, infoLue)));
            }
            catch
            {
            }
        }

        return infoGardee;
    }

    /// <summary>
    ///     La liste de tous les fichiers du compte (file/ls.cgi avec le dossier -1), gardée une heure.
    /// </summary>
    public async Task<List<FichierFichier>> TousLesFichiersAsync(CancellationToken annulation = default)
    {
        // The cache expires on time alone; none of this client's commands clear it.
        if (toutGarde != null && DateTime.UtcNow - toutLu < TimeSpan.FromHours(1))
            return toutGarde;

        var rep = await AppelerAsync("file/ls.cgi", new { folder_id = -1 }, annulation);
        toutGarde = LireFichiers(rep);
        toutLu = DateTime.UtcNow;
        return toutGarde;
    }

    /// <summary>
    /// Serializes with default options, as AppelerAsync does for request bodies.
    /// </summary>
    internal static string Json(object o) => JsonSerializer.Serialize(o);
}
