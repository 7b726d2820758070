/*
 * Builds and runs the main window of a cloud file client. The left pane holds the logo, a storage
 * gauge, an update button and the folder tree. The right pane holds the action buttons, a
 * breadcrumb and search row, a sortable file list, a transfer panel and a status bar. The
 * constructor loads settings, creates two HTTP clients and every control, then calls Construire to
 * lay them out and Brancher to wire them. Demarrer runs once the window has opened, and closing
 * the window saves its size, the current folder and the transfer queue. The sort fields tri and
 * triInverse are shared between the column header buttons and Afficher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NuageFacile.Api;
using NuageFacile.Cache;
using NuageFacile.Transferts;

namespace NuageFacile;

/// <summary>La fenêtre principale : arbre des dossiers, liste des fichiers, transferts.</summary>
internal sealed partial class FenetrePrincipale : Window
{
    /// <summary>
    /// Loaded once in the constructor; the Closing handler writes the window size and last folder
    /// back into it and saves it.
    /// </summary>
    private readonly Reglages reglages;
    private readonly string[] args;
    /// <summary>
    /// client, cache and transferts are not assigned by the constructor, so the Closing handler and
    /// the "Retirer les finis" button reach transferts through ?. to tolerate it still being null.
    /// </summary>
    private ClientFichier client;
    private CacheDossiers cache;
    private FileTransferts transferts;
    /// <summary>
    /// Two separate clients: the download one is given an infinite timeout so long downloads are
    /// not cut off by HttpClient's default limit, while the upload one comes from
    /// Envoi.NouveauClient.
    /// </summary>
    private readonly HttpClient httpTelechargement;
    private readonly HttpClient httpEnvoi;

    // ---- Navigation ----
    private long courant;
    /// <summary>
    /// Starts with the root entry, id 0, so the breadcrumb is never empty at startup.
    /// </summary>
    private readonly List<(long Id, string Nom)> chemin;   // fil d'Ariane
    private List<Element> elements;
    private bool modeRecherche;
    /// <summary>
    /// Holds "nom", "taille" or "date", the same keys the three column header buttons pass to
    /// AjouterEntete.
    /// </summary>
    private string tri;
    private bool triInverse;

    // ---- Contrôles ----
    private readonly TreeView arbre;
    /// <summary>
    /// Maps a folder id to its item in the tree.
    /// </summary>
    private readonly Dictionary<long, TreeViewItem> noeuds;
    private readonly ListBox liste;
    private readonly StackPanel ariane;
    private readonly TextBox recherche;
    private readonly TextBlock lblEtat;
    private readonly TextBlock lblEspace;
    private readonly Button btnMaj;
    private readonly MiseAJour miseAJour;
    private VersionDisponible nouvelleVersion;
    private readonly ProgressBar jauge;
    private readonly TextBlock lblVide;
    private readonly Grid entete;
    private readonly Button btnTelecharger, btnEnvoyer, btnNouveau, btnRenommer, btnDeplacer,
        btnEffacer, btnLien, btnPartager, btnActualiser, btnPartout, btnRecuperer;

    private readonly StackPanel lignesTransferts;
    private readonly Border panneauTransferts;
    private readonly TextBlock titreTransferts;
    /// <summary>
    /// Marked volatile so a write made on another thread is seen by the thread that reads it; it
    /// starts true.
    /// </summary>
    private volatile bool transfertsChanges = true;
    private readonly HashSet<long> dossiersAMettreAJour = new();

    // ---- Glisser-déplacer interne ----
    private List<Element> glisses;
    private Avalonia.Point departGlisser;

    /// <summary>Format du presse-papiers interne pour les éléments glissés dans l'application.</summary>
    private const string FormatInterne = "nuage-facile-elements";

    private readonly Dictionary<Guid, LigneTransfert> lignes = new();

    // ---- La sauvegarde chiffrée ----
    private const string NomSauvegarde = "Sauvegarde-PC";
    private const long IdDansSauvegarde = -2;
    private readonly NuageFacile.Sauvegarde.SauvegardeChiffree sauvegarde = new();

    /// <summary>Interroge la condition quatre fois par seconde jusqu'à obtenir un résultat, ou abandonne au bout du délai.</summary>
    private static async Task<T> Attendre<T>(Func<T> condition, int secondes) where T : class
    {
        // Runs secondes * 4 rounds of 250 ms, so 10 seconds gives 40 checks, about 10 s in all.
        // The condition is checked before each delay, so an immediate result costs no wait, and
        // zero or negative secondes returns null without calling it.
        for (int i = 0; i < secondes * 4; i++)
        {
            var resultat = condition();
            if (resultat != null) return resultat;
            await Task.Delay(250);
        }
        // Timeout is reported as null, which is why T is restricted to reference types.
        return null;
    }

    /// <summary>
    /// Every control field is created before Construire runs, because Construire places those same
    /// instances into the layout.
    /// </summary>
    public FenetrePrincipale(string[] args)
    {
        reglages = Reglages.Charger();
        this.args = args;

        Title = "Nuage Facile";
        Width = reglages.Largeur;
        Height = reglages.Hauteur;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        // Logo returns null when the resource cannot be read; any failure building the icon is
        // swallowed and the window keeps the default icon.
        try
        {
            Icon = new WindowIcon(Logo());
        }
        catch { /* l'icône n'est pas critique */ }

        httpTelechargement = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        httpEnvoi = Envoi.NouveauClient();

        // Root of the breadcrumb trail, folder id 0.
        chemin = new() { (0, "Mon 1fichier") };
        elements = new();
        tri = "nom";

        // ---------------------------------------------------------------- Contrôles
        arbre = new TreeView { Background = Brushes.Transparent, Padding = new Thickness(6, 4) };
        noeuds = new Dictionary<long, TreeViewItem>();

        liste = new ListBox { SelectionMode = SelectionMode.Multiple, Background = Brushes.White, BorderThickness = new Thickness(0) };

        ariane = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        recherche = new TextBox { Width = 240, VerticalAlignment = VerticalAlignment.Center, Watermark = "Chercher dans ce dossier" };
        lblEtat = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Apparence.Doux, TextTrimming = TextTrimming.CharacterEllipsis };
        lblEspace = new TextBlock { Margin = new Thickness(0, 4, 0, 0), Foreground = Apparence.Doux, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // A --source-maj command line option overrides the update source; otherwise the official
        // source is used.
        miseAJour = new MiseAJour(Program.Option(Program.Arguments, "--source-maj") ?? MiseAJour.SourceOfficielle);
        btnMaj = new Button
        {
            IsVisible = false,
            Margin = new Thickness(16, 0, 16, 10),
            Padding = new Thickness(12, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFE2A0")),
            Foreground = Apparence.Encre,
            FontWeight = FontWeight.SemiBold
        };

        jauge = new ProgressBar
        {
            Height = 5,
            Minimum = 0,
            Maximum = 1,
            MinWidth = 0,
            CornerRadius = new CornerRadius(3)
        };
        lblVide = new TextBlock
        {
            Foreground = Apparence.Doux,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 60, 0, 0),
            IsVisible = false,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        };

        // Column widths 40, *, 110 and 160 are meant to line up with the file rows; columns 1 to 3
        // receive the Nom, Taille and Date sort buttons, and column 0 stays empty.
        entete = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,110,160"), Background = Apparence.Ciel };

        btnTelecharger = Apparence.Bouton("\uE896", "Télécharger", null);
        btnEnvoyer     = Apparence.Bouton("\uE898", "Envoyer", null);
        btnNouveau     = Apparence.Bouton("\uE8F4", "Nouveau dossier", null);
        btnRenommer    = Apparence.Bouton("\uE8AC", "Renommer", null);
        btnDeplacer    = Apparence.Bouton("\uE8DE", "Déplacer", null);
        btnEffacer     = Apparence.Bouton("\uE74D", "Effacer", Apparence.Danger);
        btnLien        = Apparence.Bouton("\uE71B", "Copier le lien", null);
        btnPartager    = Apparence.Bouton("\uE72D", "Partager", null);
        btnActualiser  = Apparence.BoutonIcone("\uE72C", "Actualiser (F5)");
        btnPartout     = Apparence.Bouton("\uE721", "Chercher partout", null);
        btnRecuperer   = Apparence.Bouton("\uE777", "Récupérer sur le PC", null);

        lignesTransferts = new StackPanel { Spacing = 2 };
        panneauTransferts = new Border
        {
            BorderBrush = Apparence.Filet,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brushes.White,
            IsVisible = false
        };
        titreTransferts = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Apparence.Encre, VerticalAlignment = VerticalAlignment.Center };

        // Layout first, then Brancher, so event wiring runs against controls that are already in
        // the tree.
        Content = Construire();
        Brancher();

        // Startup work waits for Opened, so it runs only once the window is on screen.
        Opened += async (_, _) => await Demarrer();
        Closing += (_, _) =>
        {
            // Size is stored only in the Normal state, so a maximized or minimized size never
            // overwrites the saved one.
            if (WindowState == WindowState.Normal) { reglages.Largeur = Width; reglages.Hauteur = Height; }
            reglages.DernierDossier = courant;
            reglages.Enregistrer();
            // Transfers are saved on close, after the settings.
            transferts?.Enregistrer();
        };
    }

    // ============================================================ Construction de la fenêtre

    private Control Construire()
    {
        // ---- En-tête : marque + espace ----
        var marque = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Margin = new Thickness(16, 16, 16, 4),
            Children =
            {
                new Avalonia.Controls.Image { Source = Logo(), Width = 26, Height = 26 },
                new TextBlock { Text = "Nuage Facile", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Apparence.Encre, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        var pied = new StackPanel
        {
            Margin = new Thickness(16, 6, 16, 12),
            Children = { jauge, lblEspace }
        };
        // The gauge runs from 0 to 1, so callers set a fraction of space used rather than a
        // percentage.
        jauge.Foreground = Apparence.Accent; jauge.Background = Apparence.Filet;

        var cote = new DockPanel { Background = Apparence.Ciel };
        var haut = new StackPanel
        {
            Children = { marque, pied, btnMaj }
        };
        // Clicking the update banner starts the install; the button stays hidden until something
        // makes it visible.
        btnMaj.Click += async (_, _) => await InstallerMaj();
        DockPanel.SetDock(haut, Dock.Top);
        cote.Children.Add(haut);
        // The tree scrolls horizontally as well, so deeply nested folder names are not clipped.
        cote.Children.Add(new ScrollViewer { Content = arbre, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });

        // ---- En-tête central : boutons d'action + chemin + recherche ----
        var barreActions = new WrapPanel { Margin = new Thickness(10, 8, 10, 4) };
        foreach (var b in new[] { btnTelecharger, btnEnvoyer, btnNouveau, btnRenommer, btnDeplacer, btnEffacer, btnLien, btnPartager, btnRecuperer })
            barreActions.Children.Add(b);
        // Added to the action bar but hidden at start, so it keeps its place for when it is shown
        // later.
        btnRecuperer.IsVisible = false;

        // The breadcrumb takes the stretching first column, and search, "Chercher partout" and
        // refresh keep their natural widths on the right.
        var ligneRecherche = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(16, 2, 12, 8) };
        ligneRecherche.Children.Add(ariane);
        Grid.SetColumn(recherche, 1); ligneRecherche.Children.Add(recherche);
        Grid.SetColumn(btnPartout, 2); ligneRecherche.Children.Add(btnPartout);
        Grid.SetColumn(btnActualiser, 3); ligneRecherche.Children.Add(btnActualiser);

        // ---- Liste des fichiers ----
        liste.Classes.Add("fichiers");
        AjouterEntete("Nom", 1, "nom", HorizontalAlignment.Left);
        AjouterEntete("Taille", 2, "taille", HorizontalAlignment.Right);
        AjouterEntete("Date", 3, "date", HorizontalAlignment.Left);

        // A null item yields no content, so an emptied recycled container shows nothing instead of
        // failing.
        liste.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Element>((e, _) => e is null ? null : Ligne(e)); // recyclée, une ligne est vidée

        // lblVide shares the cell with the list and is drawn over it when shown.
        var zone = new Panel { Children = { liste, lblVide } };
        var droite = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { entete, zone }
        };
        // Row 0 holds the column headers and row 1 the list, so the headers stay fixed while the
        // list scrolls.
        Grid.SetRow(zone, 1);

        // ---- Panneau des transferts ----
        var titreLigne = new DockPanel { Margin = new Thickness(16, 8, 12, 4) };
        var retirer = new Button
        {
            Content = "Retirer les finis",
            Background = Brushes.Transparent,
            Foreground = Apparence.Accent,
            Padding = new Thickness(8, 3)
        };
        // Uses ?. because the button may be clicked before transferts is created.
        retirer.Click += (_, _) => transferts?.RetirerFinis();
        DockPanel.SetDock(retirer, Dock.Right);
        titreLigne.Children.Add(retirer);
        titreLigne.Children.Add(titreTransferts);

        var panneau = new DockPanel();
        DockPanel.SetDock(titreLigne, Dock.Top);
        panneau.Children.Add(titreLigne);
        panneau.Children.Add(new ScrollViewer
        {
            Content = lignesTransferts,
            MaxHeight = 170,
            Margin = new Thickness(8, 0, 8, 8)
        });
        panneauTransferts.Child = panneau;

        var barreEtat = new Border
        {
            Background = Apparence.Ciel,
            BorderBrush = Apparence.Filet,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 5),
            Child = lblEtat
        };

        // ---- Tout réunir : bannières en haut, bannière d'état en bas ----
        var fond = new DockPanel();
        // Docked children must be added before droite, which as the last child fills the remaining
        // space; barreEtat is docked to the bottom first so it sits below the transfer panel.
        foreach (var (ctrl, dock) in new (Control, Dock)[]
                 { (barreActions, Dock.Top), (ligneRecherche, Dock.Top), (barreEtat, Dock.Bottom), (panneauTransferts, Dock.Bottom) })
        {
            DockPanel.SetDock(ctrl, dock);
            fond.Children.Add(ctrl);
        }
        fond.Children.Add(droite);

        // 260 px for the side pane, a 1 px splitter column, and the rest for the main area;
        // dragging the splitter resizes the side pane.
        var racine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("260,1,*")
        };
        racine.Children.Add(cote);
        var separateur = new GridSplitter
        {
            Background = Apparence.Filet,
            ResizeDirection = GridResizeDirection.Columns
        };
        Grid.SetColumn(separateur, 1);
        racine.Children.Add(separateur);
        Grid.SetColumn(fond, 2);
        racine.Children.Add(fond);

        return racine;
    }

    /// <summary>Le logo, lu dans les ressources. Sans lui, on met une case vide plutôt que d'échouer.</summary>
    private static Avalonia.Media.Imaging.Bitmap Logo()
    {
        try
        {
            // The resource stream is disposed once the bitmap has been built from it.
            using var flux = Avalonia.Platform.AssetLoader.Open(new Uri("avares://NuageFacile/logo.png"));
            return new Avalonia.Media.Imaging.Bitmap(flux);
        }
        catch
        {
            // Any load failure gives null, which the image control shows as an empty box and the
            // constructor's try around WindowIcon absorbs.
            return null;
        }
    }

    /// <summary>
    /// Adds one sort button to the header grid in the given column; clicking it changes tri and
    /// triInverse and redraws the list.
    /// </summary>
    private void AjouterEntete(string texte, int colonne, string cle, HorizontalAlignment alignement)
    {
        var b = new Button
        {
            Content = texte,
            Background = Brushes.Transparent,
            Foreground = Apparence.Doux,
            FontSize = 12,
            Padding = new Thickness(8, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = alignement,
            CornerRadius = new CornerRadius(0)
        };
        b.Click += (_, _) =>
        {
            // Clicking the active column flips the direction, and clicking another column resets
            // it to ascending: with tri "nom" and triInverse false, Nom gives true, Nom again
            // gives false, then Taille gives false with tri "taille".
            triInverse = tri == cle && !triInverse;
            tri = cle;
            Afficher();
        };
        Grid.SetColumn(b, colonne);
        entete.Children.Add(b);
    }
}
