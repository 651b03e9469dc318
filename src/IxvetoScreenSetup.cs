using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

// Ixveto Insights TV setup. Downloads the latest Ixveto Insights installer, checks
// its RSA signature with the public key below, and only then runs it through
// PowerShell.
static class IxvetoScreenSetup
{
    static readonly string Base = Environment.GetEnvironmentVariable("IXVETO_SETUP_BASE") ?? "https://screen-installer.example"; // the variable names another site

    // Public key for checking installer signatures (the .sig next to each .ps1).
    const string PublicKeyXml =
        "<RSAKeyValue><Modulus>xWHEId1WHwCgrkKoSQu33Q/qLJJ2nIzgEUcaJZfBA/FQvqg2QAGo3CwzEeUihuqdfKWmeEXgJHyWR5DhUKpqxt3gkTALiZdtdZ1yJaV7Ip8RcgPtOxUWRrie9ldEyu9mFJEUBb6XWkIRtj0RKVx0d68uxbYxxjhGLE92c0aDCdwx4BGNbLTYOvkMmT3YHwyF+zU0oF8yCegSHYSRCjdJHYMYEhxyobAule1SGIzpLDZSzkSJryIVinfmY6rDfrQWE0ipomYdK3XV7x5t0kKOjh4Sjn4yUfARd1Oq36oMvoL1dCHOOuOo+3m5r4bwHpZtW1K9jJV7fIbm2IAe2crXz7AmtNklubKHpU7JUKDl8+yVCfqiV1+qCuXilcelYFA0bEJLopIRfZqsE1EZPC+keyT+iD3AFJ2zRoy8098NV98rNTqTY4uj3sRZSDx0sNqsoKGWn/TX6UpYkKYEe9WSVU0qoFCNYXQZF/Qzmpq6JwH7xRFNpR1kmEiEVmg7UePZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    const string Name = "IxvetoInsights";
    const string Title = "Ixveto Insights";
    const string Id = "insights";

    // The browser's managed-settings registry key, scoped to the running Windows
    // user.
    const string PolicySubKey = @"Software\Policies\Helium";

    // Internal switch: "this process is one that Windows elevated, and its only
    // job is to grant the user with the given SID FullControl of
    // HKU\<SID>\Software\Policies\Helium."
    const string GrantSwitch = "--grant-policy-key";

    const string GrantProduct = "Ixveto Insights";
    const string GrantExeName = Name + "Setup.exe";
    const string GrantCaption = "NorlaRia";

    // Reports whether policies can currently be written, without throwing on
    // this Windows user's own "not permitted" answer.
    static bool PolicyKeyWritable()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                return k != null;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (SecurityException) { return false; }
    }

    // Grants the given Windows user FullControl of its own
    // HKU\<SID>\Software\Policies\Helium key, and nothing else. Only reached
    // inside a process Windows itself elevated. Returns the process exit code.
    static int GrantPolicyKey(string sid)
    {
        // Only domain or local accounts (S-1-5-21-…) and Azure AD accounts (S-1-12-1-…) with
        // exactly four further numeric parts pass. For example, S-1-5-21-11-22-33-1001 passes,
        // while S-1-5-18 or anything with spaces returns 10 before any registry access.
        if (sid == null
            || !Regex.IsMatch(sid, @"^S-1-(5-21|12-1)(-\d+){4}$"))
            return 10;
        SecurityIdentifier user = new SecurityIdentifier(sid);
        using (RegistryKey hku = Registry.Users.OpenSubKey(sid, true))
        {
            if (hku == null)
                // The user has no loaded profile, so there is no HKCU
                // for that user to hold policy in the first place.
                return 11;
            // Opening HKU\<SID> writable needs the elevation this process was started with. The
            // key is created here if it does not yet exist.
            RegistryKey policy = hku.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            try
            {
                RegistrySecurity acl = policy.GetAccessControl();
                // ContainerInherit carries FullControl down to subkeys the browser settings create
                // later, not just this key.
                acl.AddAccessRule(new RegistryAccessRule(
                    user, RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                policy.SetAccessControl(acl);
            }
            finally { if (policy != null) policy.Dispose(); }
        }
        return 0;
    }

    // Makes sure the browser's registry key is writable for the running Windows
    // user, restarting through UAC when it is not. When that fails, loops
    // offering the only two outs: ask again, or go on without the settings.
    static void EnsurePolicyKey()
    {
        while (!PolicyKeyWritable())
        {
            string failure = AskForGrant();
            // The writability check, not the text returned, decides success. An elevated copy that
            // exited 0 but left the key unwritable still shows the dialog.
            if (PolicyKeyWritable()) return;
            DialogResult choice = MessageBox.Show(
                GrantProduct + " needs an administrator's permission once so its browser keeps its settings (" +
                "Ixveto pinned in the toolbar, only Ixveto's sites).\n\n" + failure +
                "\n\nRetry: ask Windows again (choose Yes)." +
                "\nCancel: go on without these settings (run this setup again later to add them).",
                GrantCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (choice != DialogResult.Retry) return;
        }
    }

    static string AskForGrant()
    {
        string sid = WindowsIdentity.GetCurrent().User.Value;
        // Stage a one-off copy of this program in the temporary directory, hand
        // it to Windows to elevate, and clean it up once it has finished.
        string stage = Path.Combine(Path.GetTempPath(), "IxvetoGrant-" + Guid.NewGuid().ToString("N"));
        string program = Path.Combine(stage, GrantExeName);
        // If staging the copy fails, the running executable is elevated in place, and the cleanup
        // below then leaves it alone.
        try
        {
            Directory.CreateDirectory(stage);
            File.WriteAllBytes(program, File.ReadAllBytes(Application.ExecutablePath));
        }
        catch (Exception) { program = Application.ExecutablePath; }

        // A SID never contains spaces, so it reaches the elevated copy as a single argument.
        ProcessStartInfo ask = new ProcessStartInfo(program, GrantSwitch + " " + sid)
        {
            UseShellExecute = true,  // lets Windows show its own permission prompt
            Verb = "runas"
        };
        try
        {
            using (Process grant = Process.Start(ask))
            {
                grant.WaitForExit();
                return grant.ExitCode == 0
                    ? ""
                    : "Windows allowed it, but the change did not finish (code " + grant.ExitCode + ").";
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // 1223 is the Win32 code Windows returns when its elevation prompt is declined or
            // dismissed.
            return ex.NativeErrorCode == 1223
                ? "Windows' permission prompt was answered No or closed."
                : "Windows could not ask for permission: " + ex.Message;
        }
        finally
        {
            if (program != Application.ExecutablePath)
                try { Directory.Delete(stage, true); } catch (Exception) { }
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Exit codes: 0 ok, 1 user declined, 2 download or signature failure,
        //             3 installer failure, 4 unexpected error.

        if (args.Length == 2 && args[0] == GrantSwitch)
        {
            // Any exception in the elevated copy, including a SID the parser rejects, becomes exit
            // code 12, which the caller shows as "code 12". This path shows no window.
            try { return GrantPolicyKey(args[1]); }
            catch { return 12; }
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            DialogResult go = MessageBox.Show(
                "Install Ixveto Insights on this computer?\n\n" +
                "Ixveto Insights opens full screen on this TV, and opens by itself when" +
                " Windows starts. It installs for your Windows user only and keeps" +
                " itself up to date. Windows may ask once for an administrator's" +
                " permission so Ixveto Insights can keep its browser settings.\n\n" +
                "To close it: Ctrl+W.",
                "NorlaRia", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (go != DialogResult.OK) return 1;

            EnsurePolicyKey();

            // .NET Framework 4.5 does not enable TLS 1.2 by default. It has to be set before the
            // first download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", Name);
            Directory.CreateDirectory(dir);

            byte[] script, sig;
            using (WebClient web = new WebClient())
            {
                // The script and its signature must come from the same version. A cached copy of
                // either would fail verification.
                web.Headers.Add("Cache-Control", "no-cache");
                script = web.DownloadData(Base + "/ext/ixveto-insights.ps1");
                // The signature file holds base64 text. Trim drops the trailing newline the
                // decoder would reject.
                sig = Convert.FromBase64String(
                    Encoding.ASCII.GetString(web.DownloadData(Base + "/ext/ixveto-insights.ps1.sig")).Trim());
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKeyXml);
                // Only these exact verified bytes are written and run. Nothing reaches disk before
                // this check passes.
                if (!rsa.VerifyData(script, CryptoConfig.MapNameToOID("SHA256"), sig))
                {
                    MessageBox.Show(
                        "The NorlaRia file did not pass its security check, so nothing was installed.",
                        "NorlaRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 2;
                }
            }

            string scriptPath = Path.Combine(dir, "ixveto-screen.ps1");
            File.WriteAllBytes(scriptPath, script);

            ProcessStartInfo psi = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\" -Install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            if (RunInstaller(psi) != 0)
            {
                MessageBox.Show(
                    "Ixveto Insights could not finish installing. Details are in:\n" +
                    Path.Combine(dir, "ixveto-screen.log"),
                    "NorlaRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }

            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Ixveto Insights could not be installed: " + ex.Message,
                "NorlaRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 4;
        }
    }

    // Runs the installer behind a small progress window, so the user sees it
    // working. Any failure to start it surfaces as a real exception; the caller
    // handles (and reports) it.
    static int RunInstaller(ProcessStartInfo psi)
    {
        // Stays -1 only if the window closed without the process having exited.
        int exitCode = -1;
        Exception failure = null;
        Process process = null;

        using (Form window = new Form())
        using (Timer timer = new Timer())
        {
            window.Text = "NorlaRia";
            window.Width = 460;
            window.Height = 150;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.MaximizeBox = false;
            window.MinimizeBox = false;
            window.ControlBox = false;
            window.ShowInTaskbar = true;

            Label text = new Label();
            text.Text = "Downloading and installing Ixveto Insights...\nThis can take a few minutes.";
            text.Dock = DockStyle.Top;
            text.Height = 62;
            text.Padding = new Padding(22, 16, 22, 0);

            ProgressBar bar = new ProgressBar();
            bar.Dock = DockStyle.Top;
            bar.Height = 20;
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 25;

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(22, 0, 22, 18);
            body.Controls.Add(bar);
            // Top-docked controls added later sit higher, so the text ends up above the bar.
            body.Controls.Add(text);
            window.Controls.Add(body);

            // Polls the process without blocking the window's own message loop.
            timer.Interval = 150;
            timer.Tick += delegate
            {
                // The process is still null until Shown has started it. The first ticks only come
                // after that.
                if (process == null || !process.HasExited) return;
                exitCode = process.ExitCode;
                timer.Stop();
                window.Close();
            };

            // Start only once the window is on screen; if the installer cannot
            // even be started, say so instead of hanging on this window.
            window.Shown += delegate
            {
                try { process = Process.Start(psi); timer.Start(); }
                catch (Exception ex) { failure = ex; window.Close(); }
            };

            // ControlBox is off, so this returns only through the tick or the start failure
            // closing the window.
            window.ShowDialog();
        }

        if (process != null) process.Dispose();
        // The start failure is rethrown once the window is gone, so Main reports it and returns 4.
        if (failure != null) throw failure;
        return exitCode;
    }
}
