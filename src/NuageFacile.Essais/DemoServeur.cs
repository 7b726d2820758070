/*
 * Answers every HTTP request in memory with a canned JSON body, so the app can be shown without a
 * network. SendAsync reads the request body and hands it, with the URL path, to Reponse, which
 * picks the reply by the end of that path: account information, a folder listing, or a bare OK
 * status for any other endpoint. Only folder 0 gets the populated root, built from fragments made
 * by Dossier and Fichier. Every other folder id gets an empty listing that echoes the id back.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NuageFacile.Api;
using NuageFacile.Cache;
using NuageFacile.Transferts;

namespace NuageFacile.Essais;

// Faux serveur de démonstration : informations du compte, racine garnie de dossiers (dont des
// dossiers partagés) et de fichiers, dossiers vides partout ailleurs.
sealed class DemoServeur : HttpMessageHandler
{
    /// <summary>
    /// Extra members appended after "pass":0 inside a folder object, giving it two share entries,
    /// one with rw 1 and one with rw 0; it starts with a comma because it is concatenated into the
    /// object.
    /// </summary>
    const string PartageMarc = ",\"shares\":[{\"email\":\"proche1@demo.example\",\"rw\":1,\"hide_links\":0},{\"email\":\"proche2@demo.example\",\"rw\":0,\"hide_links\":0}]";

    /// <summary>
    /// The name and date are inserted as they are, without JSON escaping, so the names passed here
    /// contain no quote or backslash.
    /// </summary>
    static string Dossier(long id, string nom, string date, string partages = "") =>
        $"{{\"id\":{id},\"name\":\"{nom}\",\"create_date\":\"{date}\",\"pass\":0{partages}}}";

    /// <summary>
    /// The fake link comes from the absolute value of the name's hash code; .NET randomizes string
    /// hash codes per process, so links stay stable within one run but change between runs.
    /// </summary>
    static string Fichier(string nom, long taille, string date, string type) =>
        $"{{\"url\":\"https://1fichier.com/?demo{Math.Abs(nom.GetHashCode())}\",\"filename\":\"{nom}\",\"size\":{taille},\"date\":\"{date}\",\"content-type\":\"{type}\",\"checksum\":\"x\",\"pass\":0}}";

    static string Reponse(string chemin, string corps)
    {
        // Matching on the path suffix means the base address of the request does not matter.
        if (chemin.EndsWith("user/info.cgi"))
            return "{\"status\":\"OK\",\"offer\":1,\"hot_storage\":412000000000,\"cold_storage\":1730000000000,\"allowed_cold_storage\":4,\"subscription_end\":\"2027-08-14 00:00:00\",\"overquota\":0,\"upload_forbidden\":0}";
        if (!chemin.EndsWith("folder/ls.cgi"))
            return "{\"status\":\"OK\"}";
        // A missing body, invalid JSON, a missing folder_id or a non-numeric one all leave id at
        // 0, and the empty catch swallows the parse error, so each of these cases falls through to
        // the root listing.
        long id = 0;
        try { id = JsonDocument.Parse(corps).RootElement.TryGetProperty("folder_id", out JsonElement x) ? x.GetInt64() : 0; } catch { }
        if (id == 0)
            return "{\"folder_id\":0,\"name\":\"\",\"sub_folders\":["
                + string.Join(",",
                    Dossier(11, "Chalet 2026", "2026-08-02 14:10:00"),
                    Dossier(12, "Documents", "2025-03-18 09:41:00"),
                    Dossier(13, "Films de famille", "2024-12-26 20:05:00"),
                    Dossier(14, "Musique", "2023-10-13 12:09:00"),
                    Dossier(15, "Photos du mariage", "2026-06-21 22:30:00", PartageMarc),
                    Dossier(16, "Pour un proche", "2026-11-20 10:00:00", ",\"shares\":[{\"email\":\"proche1@demo.example\",\"rw\":1,\"hide_links\":0}]"),
                    Dossier(17, "Vieux disques durs", "2022-05-07 16:48:00"))
                + "],\"items\":["
                + string.Join(",",
                    Fichier("Anniversaire de Zoé.mp4", 1_843_000_000, "2026-10-04 18:22:00", "video/mp4"),
                    Fichier("Chalet - tour du lac.mkv", 2_612_000_000, "2026-08-03 11:15:00", "video/x-matroska"),
                    Fichier("Déclaration d'impôts 2025.pdf", 1_240_000, "2026-04-12 20:31:00", "application/pdf"),
                    Fichier("Noël chez grand-maman.mp4", 3_905_000_000, "2025-12-25 21:47:00", "video/mp4"),
                    Fichier("Photos 2019.zip", 6_410_000_000, "2024-01-09 08:02:00", "application/zip"),
                    Fichier("Recette de tourtière.docx", 48_000, "2025-11-30 15:10:00",
                            "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
                    Fichier("Spectacle de fin d'année.mov", 1_127_000_000, "2026-06-19 19:40:00", "video/quicktime"))
                + "]}";
        return "{\"folder_id\":" + id + ",\"name\":\"\",\"sub_folders\":[],\"items\":[]}";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
    {
        // A request without content yields an empty body, which fails to parse above and so is
        // treated as folder 0.
        string corps = requete.Content == null ? "" : await requete.Content.ReadAsStringAsync(annulation);
        // The status is always 200; any failure is expressed only in the JSON body.
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(Reponse(requete.RequestUri.AbsolutePath, corps),
                Encoding.UTF8, "application/json"),
        };
    }
}
