using System;
using System.Threading.Tasks;
using System.Windows;
using Melvavan.Api;

namespace Melvavan.App
{
    public partial class LoginWindow : Window
    {
        private readonly Func<PasswordIdentification, Task<SessionResponse>> _open;

        /// <param name="open">Ouvre la session avec ce qui a été saisi ; lève <see cref="MelvavanApiException"/> en cas de refus.</param>
        public LoginWindow(string label, string userName, Func<PasswordIdentification, Task<SessionResponse>> open)
        {
            _open = open;
            InitializeComponent();
            Branded.Apply(this, LogoImage, SupportLink);
            LabelText.Text = label;
            UserBox.Text = userName ?? string.Empty;
        }

        /// <summary>La session, une fois acceptée par le serveur.</summary>
        public SessionResponse Session { get; private set; }

        /// <summary>Ne demande que le code du deuxième facteur, pour le compte nommé.</summary>
        public void AskCodeOnly(string account, MelvavanApiException error)
        {
            CredentialsPanel.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            CodeLabel.Text = "Code de vérification du " + account + " :";
            ShowError(error);
        }

        private void OnSupport(object sender, RoutedEventArgs e) => Branded.ShowSupport(this);

        private void OnInputChanged(object sender, RoutedEventArgs e) => OkButton.IsEnabled = Complete();

        /// <summary>
        /// The inputs are locked while the request runs, as in ActivationWindow; the code is sent only
        /// once its field is shown.
        /// </summary>
        private async void OnOk(object sender, RoutedEventArgs e)
        {
            Lock(true);
            ShowMessage(null);
            try
            {
                Session = await _open(new PasswordIdentification
                {
                    User = UserBox.Text,
                    Password = PasswordBox.Password,
                    Code = CodePanel.Visibility == Visibility.Visible ? CodeBox.Text.Trim() : null,
                });
                DialogResult = true;
            }
            catch (MelvavanApiException error) { ShowError(error); }
            catch (InvalidOperationException error) { ShowMessage(error.Message); }
            finally { Lock(false); }
        }

        private void Lock(bool locked)
        {
            UserBox.IsEnabled = PasswordBox.IsEnabled = CodeBox.IsEnabled = !locked;
            OkButton.IsEnabled = !locked && Complete();
        }

        /// <summary>Vrai quand aucun champ affiché n'est vide.</summary>
        private bool Complete() =>
            (CredentialsPanel.Visibility != Visibility.Visible
             || (!string.IsNullOrWhiteSpace(UserBox.Text) && PasswordBox.Password.Length > 0))
            && (CodePanel.Visibility != Visibility.Visible || !string.IsNullOrWhiteSpace(CodeBox.Text));

        /// <summary>
        /// A second-factor error reveals the code field; one that asks to set it up also shows the
        /// otpauth link to add to an authenticator app.
        /// </summary>
        private void ShowError(MelvavanApiException error)
        {
            ShowMessage(error.Message);
            if (error.Code is "deuxieme_facteur_requis" or "deuxieme_facteur_a_configurer")
                CodePanel.Visibility = Visibility.Visible;
            string otpauth = error.Code == "deuxieme_facteur_a_configurer" ? error.Otpauth : null;
            OtpauthBox.Text = otpauth ?? string.Empty;
            OtpauthPanel.Visibility = otpauth is null ? Visibility.Collapsed : Visibility.Visible;
            OkButton.IsEnabled = Complete();
        }

        private void ShowMessage(string message)
        {
            MessageText.Text = message ?? string.Empty;
            MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
