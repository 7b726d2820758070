/*
 * Checks the request body ClientFichier builds to share a folder, the error it raises when the
 * server answers KO, and which addresses CourrielValide accepts. A FauxServeur records each
 * request, so no network is used and the sent body can be read back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using NuageFacile.Api;

namespace NuageFacile.Essais;

// Le partage d'un dossier : ce qui part chez 1fichier, le refus d'un courriel inconnu, les courriels acceptés.
internal static class EssaisPartage
{
    public static IEnumerable<(string, Func<Task<bool>>)> Liste()
    {
        yield return ("PartageCorps", async () =>
        {
            FauxServeur faux = new FauxServeur();
            ClientFichier c = new ClientFichier("cle", faux);
            // The first address carries spaces and write access. The body must hold it trimmed
            // with share_rw 1, and the second with share_rw 0, under folder_id 42.
            await c.PartagerAsync(42, new List<Partage> { new Partage(" alex@courriel.example ", true), new Partage("sam@courriel.example", false) });
            JsonElement corps = JsonDocument.Parse(faux.Demandes[0].Corps).RootElement;
            JsonElement emails = corps.GetProperty("emails");
            return faux.Demandes[0].Url.EndsWith("folder/share.cgi") && corps.GetProperty("folder_id").GetInt64() == 42
                && emails.GetArrayLength() == 2
                && emails[0].GetProperty("email").GetString() == "alex@courriel.example" && emails[0].GetProperty("share_rw").GetInt32() == 1
                && emails[1].GetProperty("email").GetString() == "sam@courriel.example" && emails[1].GetProperty("share_rw").GetInt32() == 0;
        });

        // #443 : la personne n'a pas de compte 1fichier, on le lui dit en clair.
        yield return ("PartageCourrielInconnu", async () =>
        {
            // The HTTP status is 200, so the failure has to be read from the KO status in the
            // body.
            FauxServeur faux = new FauxServeur().Ajouter(HttpStatusCode.OK, "{\"status\":\"KO\",\"message\":\"Unknown email #443\"}");
            ClientFichier c = new ClientFichier("cle", faux);
            try
            {
                await c.PartagerAsync(42, new List<Partage> { new Partage("personne@nulle.example", false) });
                // Reaching this line means no ErreurFichier was raised, which fails the test.
                return false;
            }
            catch (ErreurFichier e) { return e.Message.Contains("se créer un compte sur 1fichier.com"); }
        });

        // Surrounding spaces are accepted. A missing or doubled @, an empty local part, a domain
        // without a dot or ending with one, an inner space and null are all rejected.
        yield return ("CourrielValide", () => Task.FromResult(
            ClientFichier.CourrielValide("alex@courriel.example") && ClientFichier.CourrielValide(" a.b@c.fr ")
            && !ClientFichier.CourrielValide("alex") && !ClientFichier.CourrielValide("@courriel.example")
            && !ClientFichier.CourrielValide("a@@b.example") && !ClientFichier.CourrielValide("a@b")
            && !ClientFichier.CourrielValide("a@b.example.") && !ClientFichier.CourrielValide("a b@c.example")
            && !ClientFichier.CourrielValide(null)));
    }
}
