using Avalonia;

namespace NuageFacile;

public static class Program
{
    // Arguments du processus.
    public static string[] Arguments { get; private set; } = [];

    // Valeur suivant un drapeau.
    public static string? Option(string[] args, string nom)
    {
        var i = Array.IndexOf(args, nom);
        // Only the first occurrence of the flag counts. If the flag is the last argument, the
        // result is null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // Point d'entrée du processus (STA exigé par Avalonia).
    [STAThread]
    public static int Main(string[] args)
    {
        Arguments = args;

        // Essais en ligne de commande : le rapport est écrit dans le dossier donné.
        if (args.Length >= 2 && args[0] == "--essai")
            return Rapport(args[1], "rapport.txt", Essais.EssaisHorsLigne.Lancer);
        if (args.Length >= 2 && args[0] == "--essai-reel")
            return Rapport(args[1], "rapport-reel.txt", r => Essais.EssaisReels.Lancer(r, args[1]));

        // This runs on every normal start. Without "--apres-maj" the PID is null and only leftover
        // files are cleaned.
        MiseAJour.Nettoyer(Option(args, "--apres-maj"), Reglages.DossierDonnees);
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    static int Rapport(string dossier, string nom, Func<System.Text.StringBuilder, int> essais)
    {
        var sb = new System.Text.StringBuilder();
        int fautes;
        try { fautes = essais(sb); }
        // Un essai qui plante ne doit pas faire perdre déjà ce qui a été vu avant.
        catch (Exception e) { fautes = 1; sb.AppendLine("ERREUR " + e); }
        // The report always ends with a verdict line, and the exit code is 0 only when no fault
        // was counted.
        sb.AppendLine(fautes == 0 ? "TOUT EST BON" : fautes + " FAUTE(S)");
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, nom), sb.ToString());
        return fautes == 0 ? 0 : 1;
    }
}
