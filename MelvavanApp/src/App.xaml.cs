/*
 * Runs startup from licence check to connection launch and turns the outcome into the process exit
 * code. RunAsync loads settings and branding, gets or activates the licence, may offer an update,
 * then calls OpenSessionAsync to obtain the permitted connections and a server session id.
 * OpenSessionAsync chooses the sign-in path from the licence's Identification value, writes
 * received connections to disk and reports refused ones as a notice. The connections are launched
 * directly or through a picker window, and the session id is closed in a finally block once that
 * ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Melvavan.Api;
using Melvavan.Connections;
using Melvavan.Licensing;

namespace Melvavan.App
{
    public partial class App : Application
    {
        internal static string Version =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Dossier du programme. En développement, c'est le dossier de compilation : les connexions
        /// y sont copiées telles quelles, et le lanceur lit donc <c>connexions\</c> comme une future
        /// installation.
        /// </summary>
        internal static string ProgramFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// OnStartup can only await as async void, and an exception escaping such a method is not
        /// returned to any caller, so every failure is caught here and ends with exit code 1.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // RunAsync returns 0 when something was launched or an update took over, 1 when
                // nothing was started.
                Shutdown(await RunAsync(e.Args));
            }
            catch (Exception error)
            {
                MessageBox.Show(
                    Branded.Message(Branded.Title + " n'a pas pu démarrer :\n\n" + error.Message),
                    Branded.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>Code de retour du processus : <c>1</c> si rien n'a été lancé.</summary>
        private static async Task<int> RunAsync(string[] arguments)
        {
            // Loaded first because the API factory and later steps read BaseAddress, Updates,
            // UpdateChannel and UserName from it.
            AppSettings settings = AppSettings.Load(AppSettings.DefaultPath);
            Branded.Load();
            // The API is supplied as a factory, so the licence manager builds a client for each
            // use instead of holding one.
            var licences = new LicenceManager(
                LicenceManager.DefaultPath,
                new LicenceVerifier(TrustedKeys.All),
                () => new MelvavanApi(settings.BaseAddress),
                ComputerId.Current(),
                Version);

            // Release mode ends right after the release attempt, with code 0 even when the server
            // answers with an error, and is handled before the verification-key check.
            if (arguments.Contains("--liberer", StringComparer.OrdinalIgnoreCase))
            {
                try { await licences.ReleaseAsync(); return 0; }
                catch (MelvavanApiException) { return 0; }
            }

            // Without any trusted key no licence can be verified, so startup stops here with code
            // 1.
            if (TrustedKeys.All.Count == 0)
            {
                MessageBox.Show(
                    "Cette version de Télébureau ne contient pas encore les clés de vérification des licences.",
                    "Télébureau", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }

            Journal.Write("Démarrage de Télébureau " + Version + " sur " + Environment.MachineName + ".");

            // The presence of --verifier-licence, in any letter case, becomes the argument of
            // GetAsync.
            LicenceStatus status = await licences.GetAsync(
                arguments.Contains("--verifier-licence", StringComparer.OrdinalIgnoreCase));
            // Logs either the pending activation with its optional reason, or the customer, expiry
            // and an offline marker.
            Journal.Write(status.NeedsActivation
                ? "Licence : à activer." + (status.Message == null ? string.Empty : " " + status.Message)
                : $"Licence : {status.Content.Customer}, valide jusqu'au {status.Content.ValidUntil:yyyy-MM-dd HH:mm}{(status.Offline ? ", hors ligne" : string.Empty)}.");
            LicenceContent licence = status.Content;
            // No licence content means activation is needed; closing the activation window without
            // a licence exits with 1.
            if (licence is null)
            {
                var activation = new ActivationWindow(licences, status.Message);
                if (activation.ShowDialog() != true || activation.Licence is null) return 1;
                licence = activation.Licence;
                // Status is read again after activation so branding and the offline state below
                // come from the new licence.
                status = await licences.GetAsync();
            }

            await Branded.RefreshAsync(status.Branding, licences, settings.BaseAddress);

            // Returning true means an installer was started or a mandatory update was refused;
            // either way the program exits with 0.
            if (settings.Updates && await UpdateAsync(settings)) return 0;

            // The launcher knows the installed connections under the program folder and the
            // per-user folder; it also supplies the fallback list when the server is unreachable.
            var launcher = new ConnectionLauncher(
                System.IO.Path.Combine(ProgramFolder, "connexions"),
                ConnectionLauncher.DefaultUserFolder);
            (System.Collections.Generic.IReadOnlyList<Connection> connections, string sessionId, string notice)
                = await OpenSessionAsync(settings, licences, licence, launcher);
            // A null list means sign-in was cancelled or refused, and the user has already been
            // told.
            if (connections is null) return 1;

            // The finally block closes the server session whatever happens in the launch or
            // window, exceptions included.
            try
            {
                if (connections.Count == 0)
                {
                    MessageBox.Show(Branded.Message("Aucune connexion n'est permise pour ce compte sur ce poste."),
                        Branded.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return 1;
                }

                // These derived settings are passed to every launch and decide whether an
                // administrator option can be offered.
                ConnectionSettings overrides = settings.Effective(licence);
                // Licence encore utilisable mais vérifiée depuis trop longtemps : on le dit au
                // démarrage, pas à chaque clic.
                notice ??= status.Offline ? status.Message : null;
                // Only a single connection, with no administrator option and no notice to show,
                // skips the picker; any notice forces the window so the user sees it.
                if (connections.Count == 1
                    && !ConnectionLauncher.CanOfferAdmin(connections[0], overrides)
                    && notice is null)
                    return ConnectWindow.Launch(launcher, connections[0], overrides) ? 0 : 1;

                var window = new ConnectWindow(launcher, connections, overrides, licence, notice);
                return window.ShowDialog() == true ? 0 : 1;
            }
            finally
            {
                // In the local fallback there is no session id, so nothing is closed; errors while
                // closing are ignored because the exit code is already decided.
                if (sessionId is not null)
                {
                    try
                    {
                        // A new client is needed because those used in OpenSessionAsync are
                        // disposed when it returns.
                        using var api = new MelvavanApi(settings.BaseAddress);
                        await api.CloseSessionAsync(sessionId);
                    }
                    catch (MelvavanApiException) { }
                }
            }
        }

        /// <summary>Ouvre une session, au besoin après avoir demandé les identifiants Windows.</summary>
        private static async Task<(System.Collections.Generic.IReadOnlyList<Connection>, string, string)>
            OpenSessionAsync(AppSettings settings, LicenceManager licences,
                LicenceContent licence, ConnectionLauncher launcher)
        {
            // True for any value other than null or "aucune", including "entra"; only when it is
            // false may an unreachable server fall back to installed connections.
            bool serverUsed = licence.Identification is not null and not "aucune";

            try
            {
                // Microsoft sign-in: fetch the tenant configuration with the stored credentials,
                // get an ID token interactively, then open the session with it.
                if (licence.Identification == "entra")
                {
                    using var api = new MelvavanApi(settings.BaseAddress);
                    EntraConfiguration configuration = await api.GetEntraConfigurationAsync(licences.StoredCredentials());

                    string idToken;
                    // If the Microsoft sign-in fails or is abandoned, the user is warned and the
                    // null tuple signals cancellation.
                    try { idToken = await EntraSignIn.IdTokenAsync(configuration); }
                    catch (Microsoft.Identity.Client.MsalException error)
                    {
                        MessageBox.Show(Branded.Message("Connexion Microsoft non terminée : " + error.Message),
                            Branded.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return (null, null, null);
                    }

                    SessionResponse entra;
                    try
                    {
                        // If the server asks for a second factor, or for one to be set up, the
                        // catch below collects the code instead of failing.
                        entra = await api.OpenSessionAsync(
                            licences.SessionRequest(new EntraIdentification { IdToken = idToken }));
                    }
                    catch (MelvavanApiException error) when (error.Code is "deuxieme_facteur_requis"
                                                                  or "deuxieme_facteur_a_configurer")
                    {
                        // Each code attempt gets a new ID token and sends it together with the
                        // entered code through its own client.
                        var codeWindow = new LoginWindow(licence.Label, null, async input =>
                        {
                            using var retry = new MelvavanApi(settings.BaseAddress);
                            string id = await EntraSignIn.IdTokenAsync(configuration);
                            return await retry.OpenSessionAsync(licences.SessionRequest(
                                new EntraIdentification { IdToken = id, Code = input.Code }));
                        });
                        // The window is switched to ask only for the code, given the account label
                        // and the server's error.
                        codeWindow.AskCodeOnly("compte Microsoft", error);
                        if (codeWindow.ShowDialog() != true || codeWindow.Session is null)
                            return (null, null, null);
                        entra = codeWindow.Session;
                    }

                    // Write saves the received connections to the default folder and returns the
                    // usable list; refused names come back in removed, so two refused entries A
                    // and B give the notice "Connexions refusées : A ; B".
                    System.Collections.Generic.IReadOnlyList<Connection> local = ReceivedConnections.Write(
                        entra.Connections, ReceivedConnections.DefaultFolder,
                        out System.Collections.Generic.IReadOnlyList<string> removed);
                    string entraNotice = removed.Count == 0 ? null : "Connexions refusées : " + string.Join(" ; ", removed);
                    return (local, entra.Session, entraNotice);
                }

                // Without an identification mode the session is requested with no identity; a
                // transient error or 404 here falls back to installed connections.
                if (!serverUsed)
                {
                    using var api = new MelvavanApi(settings.BaseAddress);
                    SessionResponse direct = await api.OpenSessionAsync(licences.SessionRequest(null));
                    System.Collections.Generic.IReadOnlyList<Connection> local = ReceivedConnections.Write(
                        direct.Connections, ReceivedConnections.DefaultFolder,
                        out System.Collections.Generic.IReadOnlyList<string> removed);
                    string directNotice = removed.Count == 0 ? null : "Connexions refusées : " + string.Join(" ; ", removed);
                    return (local, direct.Session, directNotice);
                }

                {
                    // The login window's callback opens the session: "ad" builds connector-based
                    // credentials, any other mode sends the user's input as it is.
                    var activeDirectory = licence.Identification == "ad";
                    // Captured by the callback and read after the dialog closes; it stays null
                    // unless an AD session was opened.
                    string adPassword = null;
                    var login = new LoginWindow(
                        licence.Label,
                        licence.User?.Name ?? settings.UserName,
                        async user =>
                        {
                            using var api = new MelvavanApi(settings.BaseAddress);
                            if (!activeDirectory)
                                return await api.OpenSessionAsync(licences.SessionRequest(user));

                            var credentials = licences.StoredCredentials();
                            // The connector is fetched with the stored credentials, then
                            // AdCredentials.Create combines it with the name, password,
                            // activation, code and the current UTC time.
                            var connector = await api.GetConnectorAsync(credentials);
                            var request = Melvavan.Ad.AdCredentials.Create(
                                connector, user.User, user.Password, credentials.Activation,
                                user.Code, System.DateTimeOffset.UtcNow);
                            SessionResponse session = await api.OpenSessionAsync(licences.SessionRequest(request));
                            // Stored only after the server accepted the session, so a rejected
                            // password is never kept.
                            adPassword = user.Password;
                            return session;
                        });
                    if (login.ShowDialog() != true || login.Session is null)
                        return (null, null, null);

                    // After an AD sign-in the same password is saved for each remote desktop
                    // server of the received connections.
                    if (adPassword is not null)
                    {
                        System.Collections.Generic.IReadOnlyList<Connection> local = ReceivedConnections.Write(
                            login.Session.Connections, ReceivedConnections.DefaultFolder,
                            out System.Collections.Generic.IReadOnlyList<string> removed);
                        KeepForRemoteDesktop(local, login.Session.User.Name, adPassword);
                        return (local, login.Session.Session,
                            removed.Count == 0 ? null : "Connexions refusées : " + string.Join(" ; ", removed));
                    }

                    // Non-AD login: same write and notice, without saving any credentials.
                    System.Collections.Generic.IReadOnlyList<Connection> received = ReceivedConnections.Write(
                        login.Session.Connections, ReceivedConnections.DefaultFolder,
                        out System.Collections.Generic.IReadOnlyList<string> refused);
                    string notice = refused.Count == 0 ? null : "Connexions refusées : " + string.Join(" ; ", refused);
                    return (received, login.Session.Session, notice);
                }
            }
            catch (MelvavanApiException error) when (!serverUsed &&
                (error.IsTransient || error.Status == System.Net.HttpStatusCode.NotFound))
            {
                // Serveur injoignable ou mode d'identification désactivé :
                // on retombe sur les connexions installées sur le poste.
                return (launcher.Connections(), null, "Serveur injoignable : connexions installées sur ce poste.");
            }
            catch (MelvavanApiException error)
            {
                // Any other API error is logged with its code, or with the numeric HTTP status
                // such as 403 when no code is given, then shown to the user.
                Journal.Write("Session refusée : " + (error.Code ?? ((int)error.Status).ToString(System.Globalization.CultureInfo.InvariantCulture)) + ".");
                MessageBox.Show(Branded.Message(error.Message), Branded.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return (null, null, null);
            }
        }

        /// <summary>
        /// The file's content holds the last check result and its write time gives the once-a-day
        /// limit.
        /// </summary>
        private static string UpdateStamp => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Melvavan", "mise-a-jour.txt");

        /// <summary>
        /// Interroge le serveur de mises à jour au plus une fois par jour, et propose l'installation :
        /// obligatoire pour la session, sinon optionnelle. Renvoie <c>true</c> si l'installation a
        /// été lancée ou si une mise à jour obligatoire a été refusée — le programme s'arrête alors.
        /// </summary>
        private static async Task<bool> UpdateAsync(AppSettings settings)
        {
            string stamp = UpdateStamp;
            // A result stamped "ok" three hours ago skips the check; a stamp holding "obligatoire"
            // is checked again at every start, whatever its age.
            if (System.IO.File.Exists(stamp) &&
                DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(1) &&
                System.IO.File.ReadAllText(stamp) != "obligatoire")
                return false;

            Melvavan.Updates.UpdateCheck check;
            using (var service = new Melvavan.Updates.UpdateService("https://deploy.example"))
            {
                try
                {
                    // After five seconds the request is cancelled; network, timeout and JSON
                    // errors return false without rewriting the stamp, so the next start tries
                    // again.
                    using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                    check = await service.CheckAsync(
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, settings.UpdateChannel,
                        timeout.Token);
                }
                catch (Exception error) when (error is System.Net.Http.HttpRequestException
                    or System.Threading.Tasks.TaskCanceledException or System.Text.Json.JsonException)
                { return false; }
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(stamp)!);
            // The stamp is written even when no update is offered; a null check counts as "ok".
            System.IO.File.WriteAllText(stamp, (check?.Mandatory ?? false) ? "obligatoire" : "ok");
            if (check?.Version is null)
            {
                // A mandatory result without a version to install only warns, and startup
                // continues.
                if (check is { Mandatory: true })
                    MessageBox.Show(
                        "Cette version de Télébureau n'est plus prise en charge" +
                        (check.Reason is null ? "." : " : " + check.Reason),
                        "Télébureau", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            MessageBoxResult answer = MessageBox.Show(
                check.Mandatory
                    ? "Mise à jour obligatoire : Télébureau " + check.Version.Version + "." +
                      (check.Reason is null ? string.Empty : "\n\n" + check.Reason) + "\n\nL'installer maintenant ?"
                    : "Télébureau " + check.Version.Version + " est disponible. L'installer maintenant ?",
                "Télébureau", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Refusing a mandatory update stops the program; refusing an optional one lets it
            // continue.
            if (answer != MessageBoxResult.Yes)
                return check.Mandatory;

            try
            {
                // A new service is created because the one used for the check was disposed above.
                using var service = new Melvavan.Updates.UpdateService("https://deploy.example");
                string setup = await service.DownloadAsync(check.Version,
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Melvavan"));
                Journal.Write("Mise à jour vers " + check.Version.Version + " lancée.");
                // Returning true makes RunAsync exit so the installer can run.
                Melvavan.Updates.UpdateService.Install(setup);
                return true;
            }
            catch (Exception error) when (error is Melvavan.Updates.UpdateVerificationException
                or System.Net.Http.HttpRequestException or System.IO.IOException
                or System.ComponentModel.Win32Exception)
            {
                // A failed install is reported, and a mandatory update still stops the program.
                MessageBox.Show(Branded.Message("La mise à jour n'a pas pu être installée : " + error.Message),
                    Branded.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return check.Mandatory;
            }
        }

        /// <summary>Mémorise les identifiants pour chaque serveur des connexions.</summary>
        private static void KeepForRemoteDesktop(
            System.Collections.Generic.IEnumerable<Connection> connections, string user, string password)
        {
            // Both the gateway and the direct RDP file of each connection are read for their "full
            // address:s" value; files without a server are skipped, and a failed save is ignored
            // so the remaining servers are still handled.
            foreach (Connection connection in connections)
                foreach (string file in new[] { connection.GatewayRdp, connection.DirectRdp })
                    if (file is not null)
                    {
                        string server = RdpFile.Read(file).Value("full address:s");
                        if (!string.IsNullOrEmpty(server))
                            try { RemoteDesktopCredentials.Save(server, user, password); }
                            catch (System.ComponentModel.Win32Exception) { }
                    }
        }
    }
}
