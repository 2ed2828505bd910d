/*
 * Dialog that asks for a licence key and activates it through the licence manager. On success it
 * keeps the returned licence in Licence and closes with a true DialogResult. On a server or state
 * error it shows the error text and lets the user edit the key and try again.
 */
using System.Windows;

namespace Melvavan.App
{
    public partial class ActivationWindow : Window
    {
        private readonly Melvavan.Licensing.LicenceManager _licences;

        public ActivationWindow(Melvavan.Licensing.LicenceManager licences, string message)
        {
            _licences = licences;
            InitializeComponent();
            Branded.Apply(this, LogoImage, SupportLink);
            // The caller's message may be null; ShowMessage then hides the message area.
            ShowMessage(message);
        }

        public Melvavan.Api.LicenceContent Licence { get; private set; }

        private void OnSupport(object sender, RoutedEventArgs e) => Branded.ShowSupport(this);

        /// <summary>
        /// The button stays disabled until LicenceKey.Normalize accepts the typed text, so a
        /// malformed key cannot be submitted.
        /// </summary>
        private void OnKeyChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
            ActivateButton.IsEnabled = Melvavan.Licensing.LicenceKey.Normalize(KeyBox.Text) != null;

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // Both controls are locked during the request so the key cannot be changed or sent
            // twice, and any previous error is cleared.
            ActivateButton.IsEnabled = false;
            KeyBox.IsEnabled = false;
            ShowMessage(null);
            try
            {
                Licence = await _licences.ActivateAsync(KeyBox.Text, System.Environment.MachineName);
                // Setting DialogResult closes the dialog; the caller then reads Licence.
                DialogResult = true;
            }
            catch (Melvavan.Api.MelvavanApiException error) { ShowMessage(error.Message); }
            catch (System.InvalidOperationException error) { ShowMessage(error.Message); }
            finally
            {
                KeyBox.IsEnabled = true;
                // Same rule as OnKeyChanged, so after a failure the button comes back only if the
                // key is still well formed.
                ActivateButton.IsEnabled = Melvavan.Licensing.LicenceKey.Normalize(KeyBox.Text) != null;
            }
        }

        private void ShowMessage(string message)
        {
            MessageText.Text = message ?? string.Empty;
            MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
