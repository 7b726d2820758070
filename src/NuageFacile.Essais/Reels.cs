using System.Text;

namespace NuageFacile.Essais;

// La chaîne complète sur le compte dont la clé est gardée.
internal static class EssaisReels
{
    public static int Lancer(StringBuilder r, string dossier)
    {
        r.AppendLine("✗ pas encore");
        return 1;
    }
}
