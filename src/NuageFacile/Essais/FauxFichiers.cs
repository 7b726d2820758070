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
        var corps = requete.Content == null ? "" : await requete.Content.ReadAsStringAsync(annulation);
        Demandes.Add((requete.RequestUri!.ToString(), corps, DateTime.UtcNow));

        var (code, reponse) = Reponses.Count > 0 ? Reponses.Dequeue() : (HttpStatusCode.OK, "{\"status\":\"OK\"}");

        return new HttpResponseMessage(code)
        {
            Content = new StringContent(reponse, Encoding.UTF8, "application/json"),
        };
    }
}
