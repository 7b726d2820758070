/*
 * Action handlers of the main window, covering breadcrumb navigation, button enabling, refreshing,
 * account-wide search, opening, downloading, uploading, creating, moving, deleting and link
 * copying. They share the window state: the breadcrumb `chemin`, the current folder `courant`, the
 * displayed `elements`, the `modeRecherche` flag, the folder `cache`, the `client` and the
 * `transferts` queue. Most edits first change `elements` locally and call `Afficher` so the view
 * reacts at once. They then call `MettreAJourPlusTard` on each affected folder, which re-reads it
 * from 1fichier once the service allows a re-read. Downloads and uploads are only queued on
 * `transferts`; this code does not perform them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NuageFacile.Api;
using NuageFacile.Cache;
using NuageFacile.Sauvegarde;
using NuageFacile.Transferts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace NuageFacile;

/// <summary>La fenêtre principale : le compte 1fichier, la sauvegarde du PC et les transferts.</summary>
sealed partial class FenetrePrincipale : Window
{
    /// <summary>L'ariane de dossiers : les ancêtres cliquables puis le dossier courant. Cliquer rouvre ce dossier.</summary>
    void DessinerAriane()
    {
        // The bar is rebuilt from scratch on every call, so it always mirrors `chemin` exactly.
        ariane.Children.Clear();
        for (int i = 0; i < chemin.Count; i++)
        {
            var (id, nom) = chemin[i];
            // Each button keeps its own copy of the path prefix up to and including its crumb.
            // With three crumbs, clicking the second reopens that folder with a two-entry path, so
            // the deeper crumb is dropped. Because it is a copy, later changes to `chemin`, such
            // as the `Clear` in a search, do not affect it.
            var morceau = chemin.Take(i + 1).ToList();
            bool dernier = i == chemin.Count - 1;
            var bouton = new Button
            {
                Content = nom, Background = Brushes.Transparent, Padding = new Thickness(4, 3),
                FontSize = 15, Foreground = dernier ? Apparence.Encre : Apparence.Accent,
                FontWeight = dernier ? FontWeight.SemiBold : FontWeight.Normal
            };
            // The lambda captures this iteration's `id` and `morceau`, so each crumb opens its own
            // folder.
            bouton.Click += async (_, _) => await AllerA(id, morceau);
            ariane.Children.Add(bouton);
            // A separator goes only between crumbs, never after the current folder.
            if (!dernier)
                ariane.Children.Add(new TextBlock { Text = "›", Foreground = Apparence.Doux, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(2, 0) });
        }
    }

    /// <summary>
    /// Returns an empty list when the list has no selection collection, so callers can simply test
    /// `Count`.
    /// </summary>
    List<Element> Selection()
        => liste.SelectedItems?.OfType<Element>().ToList() ?? new List<Element>();

    /// <summary>Griser ce qui ne doit pas l'être : rien d'autre que Récupérer dans un dossier-sauvegarde,
    /// et renommer une seule chose à la fois.</summary>
    void MettreAJourBoutons()
    {
        var sel = Selection();
        bool sauve = EstSauvegarde();
        btnTelecharger.IsEnabled = sel.Count > 0 && !sauve;
        // `&&` binds tighter than `||`. Outside search mode, any single item can be renamed unless
        // this is the backup view. In search mode, only a single file can be renamed, never a
        // folder.
        btnRenommer.IsEnabled = sel.Count == 1 && !modeRecherche && !sauve
            || (sel.Count == 1 && modeRecherche && !sel[0].EstDossier);
        btnDeplacer.IsEnabled = sel.Count > 0 && !sauve;
        btnEffacer.IsEnabled = sel.Count > 0 && !sauve;
        // A file always offers its URL; a folder offers a link only when it already has a public
        // share link.
        btnLien.IsEnabled = sel.Count == 1 && !sauve && (!sel[0].EstDossier || !string.IsNullOrEmpty(sel[0].Dossier.LienPartage));
        // `Parent >= 0` excludes elements with parent -1, which the search gives to every file
        // result.
        btnPartager.IsEnabled = sel.Count == 1 && sel[0].EstDossier && sel[0].Parent >= 0 && !sauve;
        btnEnvoyer.IsEnabled = !modeRecherche && !sauve;
        btnNouveau.IsEnabled = !modeRecherche && !sauve;
        // The Récupérer button exists only in the backup view, where it is the single available
        // action.
        btnRecuperer.IsVisible = sauve;
        btnRecuperer.IsEnabled = sauve && sel.Count > 0;
        // Dans le miroir sauvegarde, les boutons de rangement sont cachés.
        foreach (var b in new[] { btnTelecharger, btnRenommer, btnDeplacer, btnEffacer, btnLien, btnPartager, btnEnvoyer, btnNouveau })
            b.IsVisible = !sauve;
    }

    /// <summary>Relit le dossier courant sur 1fichier.
    /// 1fichier ne permet de relire un dossier qu'au bout d'un certain délai ;
    /// pendant ce temps, on dit la durée au lieu de laisser tourner la lecture sans explication.</summary>
    async Task Actualiser()
    {
        // Search results and the backup view are not cached folders, so they are simply reopened
        // with a copy of the current path.
        if (modeRecherche || EstSauvegarde())
        {
            await AllerA(courant, chemin.ToList());
            return;
        }
        // A positive value means 1fichier does not yet allow re-reading; the user sees the wait
        // and nothing is reloaded.
        int attente = cache.SecondesAvantRelecture(courant);
        if (attente > 0) { lblEtat.Text = $"Ce dossier vient d'être lu. 1fichier permet de le relire dans {attente} s."; return; }
        // Dropping the cached entry makes the following `AllerA` fetch fresh contents.
        cache.Invalider(courant);
        await AllerA(courant, chemin.ToList());
    }

    /// <summary>Une modification vient d'être faite dans ce dossier : on oublie son cache tout de suite,
    /// puis on le relit après 1,5 s pour laisser passer les autres modifications, en attendant si besoin
    /// que 1fichier permette la relecture. La ligne du dossier et la vue sont alors mises à jour.</summary>
    void MettreAJourPlusTard(long id)
    {
        // The cache is forgotten immediately, so any display before the delayed refresh already
        // re-reads the folder.
        cache.Invalider(id);
        // `Add` returns false when a refresh for this folder is already pending, so a burst of
        // edits in one folder yields a single refresh.
        lock (dossiersAMettreAJour) if (!dossiersAMettreAJour.Add(id)) return;
        // Runs off the UI thread; every UI change below is marshalled through the dispatcher.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            int attente = cache.SecondesAvantRelecture(id);
            if (attente > 0)
            {
                // Only the status of the folder on screen is updated, and it is posted because
                // this code runs on a pool thread.
                if (id == courant) Dispatcher.UIThread.Post(() => lblEtat.Text = $"Mise à jour de la liste dans {attente} s");
                // Half a second is added as a margin: a wait of 3 s becomes 3.5 s.
                await Task.Delay(TimeSpan.FromSeconds(attente + 0.5));
            }
            // Unmarked before fetching, so an edit made during the fetch schedules a fresh refresh
            // instead of being absorbed.
            lock (dossiersAMettreAJour) dossiersAMettreAJour.Remove(id);
            try
            {
                // Uses the same `true` argument that `LireAJour` passes after invalidating.
                var c = await cache.ObtenirAsync(id, true);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The tree node is updated in every case. The list is refilled only if this
                    // folder is still the one on screen, outside search and backup views, since
                    // the user may have navigated during the wait.
                    RemplirNoeud(id, c);
                    if (id == courant && !modeRecherche && !EstSauvegarde()) Remplir(c);
                });
            }
            catch { /* tant pis : le prochain affichage du dossier relira */ }
        });
    }

    /// <summary>Cherche le mot dans tous les fichiers du compte et dans les dossiers déjà connus.</summary>
    async Task ChercherPartout()
    {
        // A null, empty or blank search box is treated as no word.
        var mot = recherche.Text?.Trim();
        if (string.IsNullOrEmpty(mot))
        {
            lblEtat.Text = "Écris d'abord un mot dans la zone de recherche.";
            recherche.Focus();
            return;
        }
        lblEtat.Text = "Recherche dans tout le compte…";
        try
        {
            // Files come from the whole account. Folders, by contrast, come only from folders
            // already in the cache, so folders never browsed are not found.
            var fichiers = await client.TousLesFichiersAsync();
            // Both sides go through `SansAccents`, so accented and unaccented spellings match.
            var filtre = SansAccents(mot);
            // Search mode is entered only after the file list has been fetched; on failure the
            // previous view stays.
            modeRecherche = true;
            // File results get parent -1, which turns off actions that need a known parent, such
            // as sharing and post-move refreshes.
            elements = fichiers.Where(f => SansAccents(f.Nom).Contains(filtre))
                .Select(f => new Element { Fichier = f, Parent = -1 })
                .ToList();
            // A folder seen under several cached parents is grouped by its id and listed once,
            // keeping the first parent found.
            elements.AddRange(cache.TousConnus()
                .SelectMany(c => c.SousDossiers.Select(d => (Parent: c.Id, Dossier: d)))
                .Where(x => SansAccents(x.Dossier.Nom).Contains(filtre))
                .GroupBy(x => x.Dossier.Id)
                .Select(g => new Element { Dossier = g.First().Dossier, Parent = g.First().Parent }));
            chemin.Clear();
            // The root (0) followed by a pseudo-crumb with id -1 that represents the search
            // itself.
            chemin.Add((0, "Mon 1fichier"));
            chemin.Add((-1, "Recherche « " + mot + " »"));
            DessinerAriane();
            Afficher();
            // The plural suffix is added only above one result, so zero and one stay singular.
            lblEtat.Text = $"{elements.Count} résultat{(elements.Count > 1 ? "s" : "")} pour « {mot} » dans tout le compte";
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
        }
    }

    /// <summary>Ouvre un dossier, regarde un fichier qui se lit directement, ou télécharge les autres.</summary>
    async Task Ouvrir(Element? e)
    {
        if (e == null) return;
        // In the backup view, opening follows the backup's own rules.
        if (EstSauvegarde())
        {
            await OuvrirDansSauvegarde(e);
            return;
        }
        if (e.EstDossier)
        {
            // In search mode, the current breadcrumb contains the -1 pseudo-crumb, so a folder
            // opened from results gets a fresh root-plus-folder path instead.
            var nouveauChemin = !modeRecherche
                ? chemin.Append((e.Dossier.Id, e.Nom)).ToList()
                : new List<(long Id, string Nom)> { (0, "Mon 1fichier"), (e.Dossier.Id, e.Nom) };
            await AllerA(e.Dossier.Id, nouveauChemin);
            return;
        }
        // Directly viewable files are opened through a direct link rather than downloaded, which
        // needs the same download right.
        if (Apparence.SeRegarde(e.Fichier.Type, e.Fichier.Nom))
        {
            if (!client.PeutTelecharger)
            {
                await Dialogues.Prevenir(this, "Regarder", ClientFichier.MessageGratuit);
                return;
            }
            try
            {
                lblEtat.Text = "Ouverture de « " + e.Nom + " »…";
                var lien = await client.LienDirectAsync(e.Fichier.Url);
                // `Lecteur.Ouvrir` returns the name shown in the status text.
                lblEtat.Text = $"« {e.Nom} » s'ouvre dans {Lecteur.Ouvrir(lien, e.Nom, reglages)}.";
            }
            catch (Exception ex)
            {
                lblEtat.Text = ex.Message;
            }
            return;
        }
        await Telecharger(new List<Element> { e });
    }

    async Task TelechargerSelection()
        => await Telecharger(Selection());

    /// <summary>Met les fichiers choisis (et le contenu des dossiers choisis) dans la file des téléchargements.</summary>
    public async Task Telecharger(List<Element> choix, string? dossierLocal = null)
    {
        // An empty selection does nothing, not even a status message.
        if (choix.Count == 0) return;
        if (!client.PeutTelecharger)
        {
            await Dialogues.Prevenir(this, "Télécharger", ClientFichier.MessageGratuit);
            return;
        }
        // Without an explicit target, the configured download folder is used.
        dossierLocal ??= reglages.DossierTelechargement;
        int n = 0;
        foreach (var e in choix)
        {
            if (e.EstDossier)
            {
                lblEtat.Text = "Préparation du dossier « " + e.Nom + " »…";
                try
                {
                    // Adds the number of files queued from the whole folder subtree; `continue`
                    // skips the single-file branch below.
                    n += await AjouterDossierATelecharger(e.Dossier.Id, Path.Combine(dossierLocal, Transfert.NomWindows(e.Nom)));
                    continue;
                }
                catch (Exception ex)
                {
                    // An error stops the loop: transfers already queued stay queued, and no
                    // summary is shown.
                    lblEtat.Text = ex.Message;
                    return;
                }
            }
            // The local name is passed through `Transfert.NomWindows` before being joined to the
            // target folder.
            transferts.Ajouter(new Transfert
            {
                Sens = SensTransfert.Telechargement, Url = e.Fichier.Url, Nom = e.Nom, Taille = e.Taille,
                CheminLocal = Path.Combine(dossierLocal, Transfert.NomWindows(e.Nom))
            });
            n++;
        }
        // The count covers folder contents too, e.g. one file plus a folder of 4 files gives "5
        // fichiers ajoutés".
        lblEtat.Text = $"{n} fichier{(n > 1 ? "s" : "")} ajouté{(n > 1 ? "s" : "")} aux téléchargements (dossier {dossierLocal}).";
    }

    /// <summary>Ajoute tout le contenu d'un dossier aux téléchargements ; un dossier vide est créé tel quel.</summary>
    async Task<int> AjouterDossierATelecharger(long id, string local)
    {
        // Reads through the cache with `false`, unlike the forced refreshes elsewhere.
        var contenu = await cache.ObtenirAsync(id, false);
        int n = 0;
        foreach (var f in contenu.Fichiers)
        {
            transferts.Ajouter(new Transfert
            {
                Sens = SensTransfert.Telechargement, Url = f.Url, Nom = f.Nom, Taille = f.Taille,
                CheminLocal = Path.Combine(local, Transfert.NomWindows(f.Nom))
            });
            n++;
        }
        // Recurses depth-first, each subfolder getting its own local subpath.
        foreach (var d in contenu.SousDossiers)
            n += await AjouterDossierATelecharger(d.Id, Path.Combine(local, Transfert.NomWindows(d.Nom)));
        // `n` counts files across the whole subtree, so a local folder is created only when the
        // subtree holds no file at all. Nested empty folders create their own directories, and
        // `CreateDirectory` accepts one that already exists.
        if (n == 0)
            Directory.CreateDirectory(local);
        return n;
    }

    async Task EnvoyerChoix()
    {
        var fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Fichiers à envoyer sur 1fichier",
            AllowMultiple = true
        });
        // Picked items without a local file path are dropped.
        var chemins = fichiers.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (chemins.Count > 0)
            await Envoyer(chemins, courant);
    }

    /// <summary>Met des fichiers et des dossiers du PC dans la file des envois vers ce dossier.</summary>
    public async Task Envoyer(List<string> chemins, long dossier)
    {
        int n = 0;
        foreach (var p in chemins)
        {
            try
            {
                // A local folder first has its remote folders created; the call returns the upload
                // transfers to queue.
                if (Directory.Exists(p))
                {
                    lblEtat.Text = "Création des dossiers pour « " + Path.GetFileName(p) + " »…";
                    var envois = await Envoi.PreparerDossierAsync(client, p, dossier);
                    foreach (var t in envois)
                        transferts.Ajouter(t);
                    n += envois.Count;
                    continue;
                }
                // A path that is neither an existing folder nor an existing file is skipped
                // silently.
                if (File.Exists(p))
                {
                    transferts.Ajouter(new Transfert
                    {
                        Sens = SensTransfert.Envoi, Nom = Path.GetFileName(p), CheminLocal = p,
                        Taille = new FileInfo(p).Length, DossierDistant = dossier
                    });
                    n++;
                }
            }
            catch (Exception ex)
            {
                lblEtat.Text = ex.Message;
                // Leaving here means the target folder is not scheduled for refresh and no summary
                // is shown.
                return;
            }
        }
        // Only the target folder is refreshed, after the delay, whether or not the queued uploads
        // have finished by then.
        MettreAJourPlusTard(dossier);
        lblEtat.Text = $"{n} fichier{(n > 1 ? "s" : "")} ajouté{(n > 1 ? "s" : "")} aux envois.";
    }

    async Task NouveauDossierDemande()
    {
        // A null answer means the dialog was cancelled.
        var nom = await Dialogues.Demander(this, "Nouveau dossier", "Nom du nouveau dossier :", "Nouveau dossier", "Créer");
        if (nom != null)
            await NouveauDossier(nom, courant);
    }

    /// <summary>Crée un dossier sur 1fichier ; renvoie son numéro, ou 0 en cas d'échec.</summary>
    public async Task<long> NouveauDossier(string nom, long parent = 0)
    {
        try
        {
            long id = await client.CreerDossierAsync(parent, nom);
            // The new row is added locally only when the parent is on screen, with the normalized
            // name and the local time as its date. The delayed refresh later replaces it with the
            // server's listing.
            if (parent == courant)
            {
                elements.Add(new Element
                {
                    Dossier = new DossierFichier(id, ClientFichier.NomDossier(nom), DateTime.Now, null, false, null),
                    Parent = parent
                });
                Afficher();
            }
            MettreAJourPlusTard(parent);
            lblEtat.Text = "Dossier « " + ClientFichier.NomDossier(nom) + " » créé.";
            return id;
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
            // Zero marks failure for callers; the error text goes to the status bar.
            return 0;
        }
    }

    async Task RenommerDemande()
    {
        var s = Selection();
        // Protected backup items cannot be renamed.
        if (s.Count != 1 || EstSauvegarde() || Protege(s)) return;
        var nom = await Dialogues.Demander(this, "Renommer", "Nouveau nom pour « " + s[0].Nom + " » :", s[0].Nom, "Renommer");
        // Renaming is skipped when the dialog is cancelled or the name is unchanged.
        if (nom != null && nom != s[0].Nom)
            await Renommer(s[0], nom);
    }

    async Task DeplacerDemande()
    {
        var s = Selection();
        if (s.Count == 0 || EstSauvegarde() || Protege(s)) return;
        // A null result means no destination was chosen.
        long? cible = await ChoisirDossier(s.Count == 1 ? "Déplacer « " + s[0].Nom + " » vers :" : $"Déplacer {s.Count} éléments vers :");
        if (cible.HasValue)
            await Deplacer(s, cible.Value);
    }

    /// <summary>Déplace fichiers et dossiers vers le dossier cible ; rien n'entre ni ne sort de la sauvegarde.</summary>
    public async Task Deplacer(List<Element> choix, long cible)
    {
        // Nothing moves into or out of the backup folder.
        if (Protege(choix) || EstDossierSauvegarde(cible))
        {
            lblEtat.Text = "Le dossier Sauvegarde-PC est géré par la sauvegarde de nuit : rien n'y entre ni n'en sort à la main.";
            return;
        }
        // Drops items that are the target folder itself or already inside it; moving folder 42
        // into 42 leaves nothing, and the method returns.
        choix = choix.Where(e => (!e.EstDossier || e.Dossier.Id != cible) && e.Parent != cible).ToList();
        if (choix.Count == 0) return;
        try
        {
            // Files move in one batched call, folders one call each.
            var urls = choix.Where(e => !e.EstDossier).Select(e => e.Fichier.Url).ToList();
            if (urls.Count > 0)
                await client.DeplacerFichiersAsync(urls, cible);
            foreach (var d in choix.Where(e => e.EstDossier))
                await client.DeplacerDossierAsync(d.Dossier.Id, cible);
            // Moved items leave the current list right away; the refreshes below resynchronise the
            // source and target folders.
            foreach (var e in choix)
                elements.Remove(e);
            Afficher();
            // Parent -1 (file search results) has no folder to refresh; `Distinct` avoids
            // scheduling a source twice.
            foreach (var p in choix.Select(e => e.Parent).Where(p => p >= 0).Distinct())
                MettreAJourPlusTard(p);
            MettreAJourPlusTard(cible);
            lblEtat.Text = $"{choix.Count} élément{(choix.Count > 1 ? "s" : "")} déplacé{(choix.Count > 1 ? "s" : "")}.";
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
        }
    }

    async Task EffacerDemande()
    {
        var s = Selection();
        if (s.Count == 0 || EstSauvegarde()) return;
        // At most eight names are listed; with 11 selected, eight appear followed by "… et 3
        // autres".
        string noms = string.Join("\n", s.Take(8).Select(e => "  • " + e.Nom)) + (s.Count > 8 ? $"\n  … et {s.Count - 8} autres" : "");
        bool avecDossier = s.Any(e => e.EstDossier);
        string message = $"Effacer {(s.Count == 1 ? "cet élément" : $"ces {s.Count} éléments")} de ton compte 1fichier ?\n\n{noms}\n\n"
            + (avecDossier ? "Un dossier est effacé avec tout ce qu'il contient. " : "")
            + "Les fichiers effacés restent 30 jours dans la corbeille de 1fichier.";
        // An extra warning is added when the backup root itself is among the items to delete.
        if (s.Any(EstLaSauvegarde))
            message += "\n\nAttention : Sauvegarde-PC est la sauvegarde chiffrée de tes programmes. Si tu l'effaces, la sauvegarde de nuit repartira de zéro.";
        if (await Dialogues.Confirmer(this, "Effacer", message, "Effacer", true))
            await Effacer(s);
    }

    /// <summary>Relit un dossier sur 1fichier, en attendant d'abord si 1fichier ne le permet pas encore.</summary>
    async Task<ContenuDossier> LireAJour(long id)
    {
        // Also passed as a callback to `EffacerDossierToutAsync`, so reading folder contents
        // during a recursive delete respects the same delay.
        int attente = cache.SecondesAvantRelecture(id);
        if (attente > 0)
        {
            lblEtat.Text = $"1fichier permet de relire ce dossier dans {attente} s, un instant…";
            // Waits out the delay plus half a second, then forces a fresh read.
            await Task.Delay(TimeSpan.FromSeconds(attente + 0.5));
        }
        cache.Invalider(id);
        return await cache.ObtenirAsync(id, true);
    }

    /// <summary>Efface les fichiers choisis, et les dossiers choisis avec tout leur contenu.</summary>
    public async Task Effacer(List<Element> choix)
    {
        try
        {
            // Files are deleted in one batch, then each folder with all its contents.
            var urls = choix.Where(e => !e.EstDossier).Select(e => e.Fichier.Url).ToList();
            if (urls.Count > 0)
                await client.EffacerFichiersAsync(urls);
            foreach (var d in choix.Where(e => e.EstDossier))
            {
                lblEtat.Text = "Effacement du dossier « " + d.Nom + " » et de son contenu…";
                await client.EffacerDossierToutAsync(d.Dossier.Id, LireAJour);
            }
            foreach (var e in choix)
                elements.Remove(e);
            Afficher();
            // Only the parents are refreshed; deleted folders need no refresh.
            foreach (var p in choix.Select(e => e.Parent).Where(p => p >= 0).Distinct())
                MettreAJourPlusTard(p);
            lblEtat.Text = $"{choix.Count} élément{(choix.Count > 1 ? "s" : "")} effacé{(choix.Count > 1 ? "s" : "")} (corbeille de 1fichier pendant 30 jours).";
        }
        catch (Exception ex)
        {
            lblEtat.Text = ex.Message;
        }
    }

    /// <summary>Copie le lien du fichier, ou le lien public du dossier, dans le presse-papiers.</summary>
    public async Task<string?> CopierLien(Element? e)
    {
        if (e == null) return null;
        // For a folder, only the public share link counts; for a file, its URL.
        var lien = e.EstDossier ? e.Dossier.LienPartage : e.Fichier.Url;
        if (string.IsNullOrEmpty(lien))
        {
            lblEtat.Text = "Ce dossier n'est pas partagé : il n'a pas de lien.";
            return null;
        }
        // The copy is skipped when no clipboard is available.
        if (Clipboard != null)
            await Clipboard.SetTextAsync(lien);
        lblEtat.Text = "Lien copié : " + lien;
        return lien;
    }

    /// <summary>
    /// Builds one line for the public link and one per person shared with; a null share list counts
    /// as empty, and with neither it returns an empty string.
    /// </summary>
    static string DescriptionPartage(DossierFichier d)
    {
        var lignes = new List<string>();
        if (!string.IsNullOrEmpty(d.LienPartage))
            lignes.Add("Lien public : " + d.LienPartage);
        foreach (var p in d.Partages ?? Array.Empty<Partage>())
            lignes.Add("Partagé avec " + p.Courriel + (p.Ecriture ? " (peut ajouter des fichiers)" : " (lecture seulement)"));
        return string.Join("\n", lignes);
    }
}
