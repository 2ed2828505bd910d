/*
 * Lists the connections with the licence label and an optional notice, and starts Remote Desktop
 * on the chosen one. The selection handler keeps the admin box and the Connect button in step with
 * the selected item; OnConnect hands both to Launch, which asks the launcher for a plan, runs
 * mstsc with its arguments and journals the path taken. The window closes with a true result only
 * when Launch succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Melvavan.Api;
using Melvavan.Connections;

namespace Melvavan.App
{
    public partial class ConnectWindow : Window
    {
        private readonly ConnectionLauncher _launcher;
        private readonly ConnectionSettings _settings;

        public ConnectWindow(ConnectionLauncher launcher, IReadOnlyList<Connection> connections,
            ConnectionSettings settings, LicenceContent licence, string notice)
        {
            _launcher = launcher;
            _settings = settings;
            InitializeComponent();
            Branded.Apply(this, LogoImage, SupportLink);
            LabelText.Text = licence.Label;
            NoticeText.Text = notice ?? string.Empty;
            // A null notice collapses its block; an empty string leaves it visible but blank.
            NoticeText.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
            ConnectionList.ItemsSource = connections;
            ConnectionList.SelectedIndex = 0;
        }

        private void OnSupport(object sender, RoutedEventArgs e) => Branded.ShowSupport(this);

        /// <summary>The admin choice is offered only where the settings and the connection both allow it.</summary>
        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var connection = ConnectionList.SelectedItem as Connection;
            bool admin = connection is not null && ConnectionLauncher.CanOfferAdmin(connection, _settings);
            AdminBox.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            // Unchecking a hidden box stops a choice made for an earlier connection from being
            // sent with this one.
            if (!admin) AdminBox.IsChecked = false;
            ConnectButton.IsEnabled = connection is not null;
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            // On failure Launch has already shown the warning, so the window stays open for
            // another try.
            if (ConnectionList.SelectedItem is Connection connection
                && Launch(_launcher, connection, _settings, AdminBox.IsChecked == true))
                DialogResult = true;
        }

        /// <summary>Prépare le <c>.rdp</c> utilisateur et démarre <c>mstsc</c> ; <c>false</c> si la connexion n'a pas pu s'ouvrir.</summary>
        public static bool Launch(ConnectionLauncher launcher, Connection connection, ConnectionSettings settings, bool admin = false)
        {
            try
            {
                // Prepare throws InvalidOperationException for refused admin mode or an unsigned
                // file, as the tests show; nothing is started then.
                LaunchPlan plan = launcher.Prepare(connection, settings, admin);
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"), plan.Arguments));
                Journal.Write("Connexion « " + connection.Name + " » lancée"
                    + (plan.Direct ? " en direct" : " par la passerelle") + (admin ? ", en mode administration." : "."));
                return true;
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception)
            {
                // Only these three exception types become a warning; any other one reaches the
                // caller.
                MessageBox.Show(Branded.Message("La connexion n'a pas pu être ouverte : " + error.Message),
                    Branded.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
