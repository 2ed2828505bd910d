using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melvavan.Api;
using Melvavan.Branding;
using Melvavan.Licensing;

namespace Melvavan.App
{
    /// <summary>
    /// La personnalisation appliquée à chaque fenêtre et à chaque message. Avant <see cref="Load"/>,
    /// ce sont les valeurs par défaut : le programme doit toujours pouvoir démarrer.
    /// </summary>
    internal static class Branded
    {
        private static AppliedBranding _current = new AppliedBranding();

        internal static string Title => _current.DisplayName;

        internal static void Load() => _current = new BrandingStore(BrandingStore.DefaultFolder).Current();

        /// <summary>Le texte, suivi de la ligne de contact du support quand il y en a une.</summary>
        internal static string Message(string text) =>
            _current.Contact is null ? text : text + "\n\n" + _current.Contact;

        internal static void Apply(Window window, Image logo, FrameworkElement supportLink)
        {
            window.Title = Title;
            if (_current.IconPath is not null)
                window.Icon = Bitmap(_current.IconPath);
            logo.Source = _current.LogoPath is null ? null : Bitmap(_current.LogoPath);
            logo.Visibility = _current.LogoPath is null ? Visibility.Collapsed : Visibility.Visible;
            if (_current.Colour is not null)
            {
                window.BorderBrush = (Brush)new BrushConverter().ConvertFromString(_current.Colour);
                window.BorderThickness = new Thickness(4);
            }
            supportLink.Visibility = _current.Support is null ? Visibility.Collapsed : Visibility.Visible;
        }

        internal static void ShowSupport(Window owner)
        {
            BrandingSupport support = _current.Support;
            if (support is null) return;
            string text = string.Join("\n", new[]
            {
                support.Name,
                support.Phone is null ? null : "Téléphone : " + support.Phone,
                support.Email is null ? null : "Courriel : " + support.Email,
                support.Site is null ? null : "Site : " + support.Site,
                support.Hours is null ? null : "Heures : " + support.Hours,
                support.Message,
            }.Where(line => line is not null));
            MessageBox.Show(owner, text, Title + " — soutien technique", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Récupère la personnalisation annoncée si elle est nouvelle. Une erreur du serveur, de fichier
        /// ou de JSON va au journal : le programme continue avec ce qu'il a.
        /// </summary>
        internal static async Task RefreshAsync(string announced, LicenceManager licences, string baseAddress)
        {
            try
            {
                if (await new BrandingStore(BrandingStore.DefaultFolder)
                        .UpdateAsync(announced, licences, () => new MelvavanApi(baseAddress)))
                    Load();
            }
            catch (Exception error) when (error is MelvavanApiException or IOException
                or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                Journal.Write("Personnalisation non mise à jour : " + error.Message);
            }
        }

        private static BitmapImage Bitmap(string path)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // Read at once so the file stays free for the next branding update.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            return image;
        }
    }
}
