using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NuageFacile;

/// <summary>
/// L'allure commune à toutes les fenêtres : couleurs, boutons plats, icônes de la police
/// Segoe Fluent Icons (Segoe MDL2 Assets sur les anciens Windows) et tailles en français.
/// </summary>
static class Apparence
{
    public static readonly IBrush Encre = new SolidColorBrush(Color.Parse("#1F2328"));
    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#0A66C2"));
    public static readonly IBrush Doux = new SolidColorBrush(Color.Parse("#6B7280"));
    public static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#C42B1C"));
    public static readonly IBrush Filet = new SolidColorBrush(Color.Parse("#E3E6EA"));
    public static readonly IBrush Ciel = new SolidColorBrush(Color.Parse("#F4F7FB"));

    static readonly FontFamily Icones = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Un glyphe de la police d'icônes.</summary>
    public static TextBlock Icone(string glyphe, double taille, IBrush couleur) => new()
    {
        Text = glyphe, FontFamily = Icones, FontSize = taille, Foreground = couleur,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>Un bouton plat : une icône et son libellé.</summary>
    public static Button Bouton(string glyphe, string texte, IBrush? couleur)
    {
        var encre = couleur ?? Encre;
        return new Button
        {
            Background = Brushes.Transparent, Foreground = encre, Padding = new Thickness(10, 6),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 7,
                Children = { Icone(glyphe, 14, encre), new TextBlock { Text = texte, VerticalAlignment = VerticalAlignment.Center } }
            }
        };
    }

    /// <summary>Un bouton plat sans libellé ; l'infobulle dit ce qu'il fait.</summary>
    public static Button BoutonIcone(string glyphe, string infobulle)
    {
        var b = new Button { Background = Brushes.Transparent, Padding = new Thickness(8, 6), Content = Icone(glyphe, 14, Encre) };
        ToolTip.SetTip(b, infobulle);
        return b;
    }

    static string Extension(string? nom) => Path.GetExtension(nom ?? "").TrimStart('.').ToLowerInvariant();

    static readonly string[] Videos = ["mp4", "mkv", "avi", "mov", "wmv", "webm", "m4v", "mpg", "mpeg", "ts", "flv"];
    static readonly string[] Sons = ["mp3", "flac", "wav", "ogg", "m4a", "aac", "opus", "wma"];
    static readonly string[] Images = ["jpg", "jpeg", "png", "gif", "bmp", "webp", "heic", "tif", "tiff"];
    static readonly string[] Archives = ["zip", "rar", "7z", "tar", "gz", "bz2", "xz"];

    /// <summary>Le genre d'un fichier : par son type MIME, sinon par son extension.</summary>
    static string Genre(string? type, string? nom)
    {
        type = (type ?? "").ToLowerInvariant();
        var ext = Extension(nom);
        if (type.StartsWith("video/") || Videos.Contains(ext)) return "video";
        if (type.StartsWith("audio/") || Sons.Contains(ext)) return "audio";
        if (type.StartsWith("image/") || Images.Contains(ext)) return "image";
        if (type.Contains("zip") || type.Contains("compressed") || type.Contains("x-tar") || Archives.Contains(ext)) return "archive";
        if (type == "application/pdf" || ext == "pdf") return "pdf";
        if (type.StartsWith("text/") || type.Contains("document") || ext is "txt" or "doc" or "docx" or "odt" or "rtf") return "texte";
        return "";
    }

    /// <summary>L'icône d'un fichier selon son genre.</summary>
    public static string IconePour(string? type, string? nom) => Genre(type, nom) switch
    {
        "video" => "\uE714",
        "audio" => "\uE8D6",
        "image" => "\uEB9F",
        "archive" => "\uF012",
        "pdf" => "\uEA90",
        "texte" => "\uE8A5",
        _ => "\uE7C3",
    };

    /// <summary>Ce qui s'ouvre tout de suite dans un lecteur ou une visionneuse : vidéo, son, image.</summary>
    public static bool SeRegarde(string? type, string? nom) => Genre(type, nom) is "video" or "audio" or "image";

    /// <summary>Une taille de fichier en octets, sur 1024 : 12 o, 1,5 Ko, 350,8 Mo, 1,7 Go.</summary>
    public static string Taille(long octets) => Unites(octets, 1024);

    /// <summary>La même chose sur 1000 : 1fichier compte le stockage ainsi.</summary>
    public static string TailleDecimale(long octets) => Unites(octets, 1000);

    static string Unites(long octets, double base_)
    {
        string[] unites = ["o", "Ko", "Mo", "Go", "To"];
        double v = octets;
        int i = 0;
        while (Math.Abs(v) >= base_ && i < unites.Length - 1) { v /= base_; i++; }
        return i == 0 ? $"{octets} o" : v.ToString("0.#", Fr) + " " + unites[i];
    }
}
