/*
 * Builds the application's modal dialogs in code: a text prompt, a yes/no confirmation, a notice,
 * a sharing editor and an API key prompt. Each public method creates its window through Fenetre,
 * fills it with a StackPanel of Texte and Boutons helpers, and awaits ShowDialog. Button handlers
 * write a local result and then close, so the method returns null, false or nothing when the
 * window closes any other way. The static CaptureProchaine path is shared by every dialog: the
 * next window to open saves itself as a PNG and closes at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using NuageFacile.Api;

namespace NuageFacile;

/// <summary>
/// Fenêtres modales de Nuage Facile.
/// Demander pose une question ouverte, Confirmer une question fermée, Prevenir annonce
/// une nouvelle.
/// </summary>
static class Dialogues
{
    /// <summary>
    /// Creates the common window shell: fixed width, height fitted to content, centred on the
    /// owner. Every dialog built here gets the capture handler below.
    /// </summary>
    static Window Fenetre(string titre, double largeur = 440)
    {
        var f = new Window
        {
            Title = titre,
            Width = largeur,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
            ShowInTaskbar = false
        };
        f.Opened += async (_, _) =>
        {
            // The path is read and then cleared before the wait, so only the first dialog to open
            // after it is set gets captured.
            var png = CaptureProchaine;
            if (png == null) return;
            CaptureProchaine = null;
            // Waits so that layout and the first render are finished before the snapshot; the
            // window is then closed without any button, so the caller gets its "cancelled" result.
            await Task.Delay(800);
            var d = f.RenderScaling;
            // The bitmap size is in device pixels. For example, a 440 × 200 window at scaling 1.5
            // gives 660 × 300 pixels, saved at 144 DPI.
            using (var image = new RenderTargetBitmap(
                new PixelSize((int)(f.Bounds.Width * d), (int)(f.Bounds.Height * d)),
                new Vector(96 * d, 96 * d)))
            {
                image.Render(f);
                image.Save(png);
            }
            f.Close();
        };
        return f;
    }

    static StackPanel Boutons(params Button[] b)
    {
        var panneau = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        foreach (var bouton in b)
            panneau.Children.Add(bouton);
        return panneau;
    }

    /// <summary>
    /// IsDefault lets Enter trigger this button; the brush falls back to the accent colour when no
    /// background is given.
    /// </summary>
    static Button Principal(string texte, IBrush? fond = null) => new()
    {
        Content = texte,
        Background = fond ?? Apparence.Accent,
        Foreground = Brushes.White,
        Padding = new Thickness(18, 7),
        IsDefault = true,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>
    /// IsCancel lets Escape trigger it; its handlers only close the window, so the result stays
    /// unset.
    /// </summary>
    static Button Annuler() => new()
    {
        Content = "Annuler",
        Padding = new Thickness(18, 7),
        IsCancel = true
    };

    static TextBlock Texte(string t) => new()
    {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Apparence.Encre,
        LineHeight = 20
    };

    /// <summary>
    /// Returns the trimmed text, or null if the user cancels or closes the window; valeur pre-fills
    /// the field.
    /// </summary>
    public static async Task<string?> Demander(Window parent, string titre,
        string question, string valeur = "", string bouton = "OK")
    {
        var f = Fenetre(titre);
        string? resultat = null;
        var champ = new TextBox { Text = valeur, Margin = new Thickness(0, 10, 0, 0) };
        var ok = Principal(bouton);
        var non = Annuler();
        // Empty or blank input is ignored and the window stays open, so a non-null result is never
        // blank.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(champ.Text)) { resultat = champ.Text.Trim(); f.Close(); } };
        non.Click += (_, _) => f.Close();
        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children = { Texte(question), champ, Boutons(non, ok) }
        };
        f.Opened += (_, _) =>
        {
            champ.Focus();
            // prêt à retaper le nom, l'extension restée hors sélection
            var p = valeur.LastIndexOf('.');
            champ.SelectionStart = 0;
            champ.SelectionEnd = p > 0 ? p : valeur.Length;
        };
        await f.ShowDialog(parent);
        return resultat;
    }

    /// <summary>
    /// Returns true only when the main button was clicked; danger switches that button to the
    /// danger colour.
    /// </summary>
    public static async Task<bool> Confirmer(Window parent, string titre,
        string question, string bouton, bool danger = false)
    {
        var f = Fenetre(titre, 480);
        bool oui = false;
        var ok = Principal(bouton, danger ? Apparence.Danger : null);
        var non = Annuler();
        ok.Click += (_, _) => { oui = true; f.Close(); };
        non.Click += (_, _) => f.Close();
        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children = { Texte(question), Boutons(non, ok) }
        };
        // Focus starts on the cancel button.
        f.Opened += (_, _) => non.Focus();
        await f.ShowDialog(parent);
        return oui;
    }

    /// <summary>
    /// Shows a notice and waits until the window is closed, however that happens.
    /// </summary>
    public static async Task Prevenir(Window parent, string titre, string texte)
    {
        var f = Fenetre(titre, 460);
        var ok = Principal("OK");
        ok.Click += (_, _) => f.Close();
        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children = { Texte(texte), Boutons(ok) }
        };
        await f.ShowDialog(parent);
    }

    /// <summary>
    /// Qui a accès à un dossier partagé. Chaque personne est reliée au dossier par son
    /// courriel, avec ou sans le droit d'y ajouter des fichiers.
    /// </summary>
    public static async Task<List<Partage>?> Partager(Window parent, string nomDossier,
        IReadOnlyList<Partage> actuels)
    {
        // The work is done on a copy of the current shares. resultat stays null unless Enregistrer
        // succeeds, so cancelling returns null rather than a partial list.
        var f = Fenetre($"Partager « {nomDossier} »", 540);
        var liste = actuels.ToList();
        List<Partage>? resultat = null;

        var lignes = new StackPanel { Spacing = 4, Margin = new Thickness(0, 12, 0, 0) };
        var erreur = new TextBlock
        {
            Foreground = Apparence.Danger,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // Rebuilds every row from liste. It is called after each add or remove, so the rows always
        // show the list's current state.
        void Afficher()
        {
            lignes.Children.Clear();
            if (liste.Count == 0)
                lignes.Children.Add(new TextBlock
                {
                    Text = "Ce dossier n'est partagé avec personne.",
                    Foreground = Apparence.Doux,
                    FontStyle = FontStyle.Italic
                });
            foreach (var partage in liste.ToList())
            {
                // p is captured per row and reassigned in the checkbox handler, so the later
                // IndexOf and Remove calls match the element now in the list.
                var p = partage;
                var ligne = new Grid { ColumnDefinitions = new("*,Auto,Auto"), Background = Apparence.Ciel };
                var adresse = new TextBlock
                {
                    Text = p.Courriel,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Apparence.Encre
                };
                var ecrit = new CheckBox
                {
                    Content = "Peut ajouter des fichiers",
                    IsChecked = p.Ecriture,
                    Margin = new Thickness(8, 0)
                };
                ecrit.IsCheckedChanged += (_, _) =>
                {
                    var i = liste.IndexOf(p);
                    if (i < 0) return;
                    // The share is replaced with a modified copy through a with expression, not
                    // changed in place. The element is found by equality, and a share already
                    // removed (index −1) is left alone.
                    p = p with { Ecriture = ecrit.IsChecked == true };
                    liste[i] = p;
                };
                var retirer = new Button
                {
                    Content = "Retirer",
                    Padding = new Thickness(10, 4),
                    Margin = new Thickness(4, 4, 6, 4)
                };
                // Removing a share rebuilds the whole panel, which drops this row and its
                // handlers.
                retirer.Click += (_, _) => { liste.Remove(p); Afficher(); };
                Grid.SetColumn(ecrit, 1);
                Grid.SetColumn(retirer, 2);
                ligne.Children.Add(adresse);
                ligne.Children.Add(ecrit);
                ligne.Children.Add(retirer);
                lignes.Children.Add(ligne);
            }
        }

        Afficher();

        var courriel = new TextBox { Watermark = "nom@exemple.com" };
        var peutEcrire = new CheckBox { Content = "Peut ajouter des fichiers", IsChecked = true, Margin = new Thickness(8, 0, 0, 0) };

        // Ajout : ce qui reste dans la boîte à l'enregistrement y part aussi.
        void Ajouter()
        {
            var s = (courriel.Text ?? "").Trim();
            erreur.IsVisible = true;
            if (!ClientFichier.CourrielValide(s))
            {
                erreur.Text = "Ce courriel n'est pas complet (exemple : nom@exemple.com).";
                return;
            }
            if (liste.Any(x => string.Equals(x.Courriel, s, StringComparison.OrdinalIgnoreCase)))
            {
                erreur.Text = "Cette personne est déjà dans la liste.";
                return;
            }
            erreur.IsVisible = false;
            liste.Add(new Partage(s, peutEcrire.IsChecked == true));
            courriel.Text = "";
            Afficher();
            courriel.Focus();
        }

        var ajouter = new Button
        {
            Content = "Ajouter",
            Padding = new Thickness(14, 6),
            Margin = new Thickness(8, 0, 0, 0)
        };
        ajouter.Click += (_, _) => Ajouter();
        // Enter in the address box adds the address and is marked handled, so it does not reach
        // any other control.
        courriel.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; Ajouter(); } };

        var ajout = new Grid
        {
            ColumnDefinitions = new("*,Auto,Auto"),
            Margin = new Thickness(0, 16, 0, 0),
            Children = { courriel, peutEcrire, ajouter }
        };
        Grid.SetColumn(peutEcrire, 1);
        Grid.SetColumn(ajouter, 2);

        var ok = Principal("Enregistrer");
        var non = Annuler();
        // Without this, Enter would trigger Enregistrer from anywhere in the dialog instead of
        // adding the typed address.
        ok.IsDefault = false;
        ok.Click += (_, _) =>
        {
            // un courriel déjà tapé est ajouté tel quel, sans obliger à appuyer le bouton
            if (!string.IsNullOrWhiteSpace(courriel.Text))
            {
                // A failed add keeps the dialog open with the error shown, so an invalid address
                // is not lost silently.
                Ajouter();
                if (erreur.IsVisible) return;
            }
            // Returns the edited copy, which also holds any checkbox changes and removals made in
            // the dialog.
            resultat = liste;
            f.Close();
        };
        non.Click += (_, _) => f.Close();

        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children =
            {
                Texte("La personne verra ce dossier dans son propre compte 1fichier (un " +
                    "compte gratuit suffit). Si elle « peut ajouter des fichiers », ce qu'elle y " +
                    "met arrive dans ton compte, mais elle peut aussi changer ce qu'il y a dans " +
                    "le dossier."),
                lignes, ajout, erreur,
                Boutons(non, ok)
            }
        };
        f.Opened += (_, _) => courriel.Focus();
        await f.ShowDialog(parent);
        return resultat;
    }

    /// <summary>
    /// Asks for the API key in a masked field and returns it trimmed, or null if cancelled. A
    /// caller-supplied message replaces the default explanation.
    /// </summary>
    public static async Task<string?> DemanderCle(Window parent, string? message = null)
    {
        var f = Fenetre("Ta clé 1fichier", 500);
        string? resultat = null;
        var champ = new TextBox
        {
            PasswordChar = '•',
            Margin = new Thickness(0, 12, 0, 0),
            Watermark = "Colle ta clé API ici"
        };
        var ou = new Button
        {
            Content = "Où trouver ma clé ?",
            Background = Brushes.Transparent,
            Foreground = Apparence.Accent,
            Padding = new Thickness(0, 6),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // Opens the account settings page where the key can be found.
        ou.Click += (_, _) => Lecteur.OuvrirPage("https://1fichier.com/console/params.pl");
        var ok = Principal("Se connecter");
        var non = Annuler();
        ok.Click += (_, _) =>
        {
            // As in Demander, a blank key keeps the window open.
            if (!string.IsNullOrWhiteSpace(champ.Text)) { resultat = champ.Text.Trim(); f.Close(); }
        };
        non.Click += (_, _) => f.Close();
        var texte = message ?? "Pour voir ton compte, Nuage Facile a besoin de ta clé API " +
            "1fichier. Sur 1fichier.com : Mon compte, Paramètres, partie « Clé API ». La clé " +
            "reste sur ce PC, chiffrée par Windows.";
        f.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children = { Texte(texte), champ, ou, Boutons(non, ok) }
        };
        f.Opened += (_, _) => champ.Focus();
        await f.ShowDialog(parent);
        return resultat;
    }

    /// <summary>
    /// Chemin PNG : quand il est posé, la prochaine boîte qui s'ouvre
    /// s'enregistre dans ce fichier puis se ferme — pour les essais en silence.
    /// </summary>
    public static string? CaptureProchaine { get; set; } = Program.Option(Program.Arguments, "--capture-dialogue");
}
