/*
 * Runs a Windows Forms launcher that checks signed release feeds for the game and for the launcher
 * itself, installs or rolls back game builds, starts the game, and hands a verified launcher
 * installer to Main to run after the window closes. LauncherForm shares three flags (busy,
 * downloading, exitRequested) and one CancellationTokenSource across its operations. Check,
 * Install and UpdateLauncher each set the flags, call RefreshInstall to redraw the buttons, and
 * clear everything again in their finally blocks. Closing the window during one of these
 * operations cancels it and defers the close until that cleanup has run. An update check starts
 * automatically when the window is first shown, unless the --preview argument was passed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Hunters;

/// <summary>
/// The async click handlers resume on the UI thread, so every field here is only read and written
/// on that thread.
/// </summary>
sealed class LauncherForm : Form
{
    readonly Updater updater;
    readonly LauncherUpdater launcherUpdater;
    /// <summary>
    /// Non-null only when the last launcher check returned a release. RefreshInstall shows the
    /// launcherUpdate button based on this value.
    /// </summary>
    LauncherRelease? launcherOffer;
    /// <summary>
    /// Passed to launcherUpdater.Check together with LauncherVersion to identify the running
    /// launcher build.
    /// </summary>
    const long LauncherSequence = 106L;
    /// <summary>
    /// Also shown in the header's edition label.
    /// </summary>
    const string LauncherVersion = "1.0.6";
    readonly Label status = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(166, 188, 198),
        Margin = new Padding(0, 12, 0, 22)
    };
    readonly Label version = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(105, 225, 205),
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 4)
    };
    readonly Label heading = new()
    {
        AutoSize = true,
        ForeColor = Color.White,
        Font = new Font("Segoe UI", 22F, FontStyle.Bold),
        Margin = new Padding(0, 14, 0, 20)
    };
    readonly ActionButton play = new() { Text = "PLAY GAME", Primary = true };
    /// <summary>
    /// RefreshInstall switches this text between INSTALL GAME and UPDATE GAME depending on whether
    /// a game is installed.
    /// </summary>
    readonly ActionButton update = new() { Text = "INSTALL GAME", Primary = true };
    readonly ActionButton check = new() { Text = "Check for updates" };
    readonly ActionButton launcherUpdate = new()
    {
        Text = "Update launcher & restart"
    };
    readonly ActionButton rollback = new()
    {
        Text = "Restore previous version",
        Quiet = true,
        Height = 34
    };
    readonly ActionButton exit = new() { Text = "Exit" };
    readonly ActionButton cancel = new()
    {
        Text = "Cancel download",
        Quiet = true,
        Height = 34
    };
    readonly DownloadProgress progress = new()
    {
        Height = 6,
        Margin = new Padding(0, 0, 0, 15)
    };
    /// <summary>
    /// Belongs to whichever operation is running and is null when idle. The cancel button and
    /// FormClosing call Cancel on it, and each operation disposes it and sets it back to null in
    /// finally.
    /// </summary>
    CancellationTokenSource? operation;
    /// <summary>
    /// The game release from the last successful check, or null after a failed check or before any
    /// check. Install does nothing while this is null.
    /// </summary>
    Release? offered;
    /// <summary>
    /// busy blocks re-entry into Check, Install and UpdateLauncher. downloading controls whether
    /// the progress bar and cancel button are visible. exitRequested records a close that was
    /// deferred by FormClosing.
    /// </summary>
    bool busy, downloading, exitRequested;
    /// <summary>
    /// When preview is true, the Shown handler skips the network check and only reports local
    /// install state.
    /// </summary>
    public LauncherForm(bool preview = false)
    {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Text = "Starfall Hunters  -  Bririzo Industries";
        ClientSize = new Size(1000, 620);
        MinimumSize = new Size(930, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 16, 22);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        var app = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bririzo Industries",
            "Starfall Hunters");
        updater = new Updater(app);
        launcherUpdater = new LauncherUpdater(updater.Root);
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
        Controls.Add(root);
        var header = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(10, 22, 29)
        };
        // The logo is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream to stay open. The copy lets the stream and the decoded original be disposed at
        // the end of the constructor.
        using var logoStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("bririzo-icon.png")!;
        using var original = Image.FromStream(logoStream);
        var logo = new Bitmap(original);
        header.Controls.Add(new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(30, 11),
            Size = new Size(48, 48)
        });
        // The copied bitmap is released together with the form.
        Disposed += (_, _) => logo.Dispose();
        header.Controls.Add(new Label
        {
            Text = "BRIRIZO INDUSTRIES",
            ForeColor = Color.FromArgb(194, 214, 222),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Location = new Point(91, 29),
            AutoSize = true
        });
        var edition = new Label
        {
            Text = $"WINDOWS  /  LAUNCHER {LauncherVersion}",
            AutoSize = true,
            ForeColor = Color.FromArgb(116, 145, 157),
            Font = new Font("Segoe UI", 8F),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        header.Controls.Add(edition);
        // Keeps the edition label 30 px from the right edge. For example, a 1000 px header and a
        // 180 px label give x = 790.
        header.Resize += (_, _) =>
            edition.Location = new Point(header.Width - edition.Width - 30, 29);
        root.Controls.Add(header, 0, 0);
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
        root.Controls.Add(body, 0, 1);
        body.Controls.Add(
            new FlightArtwork { Dock = DockStyle.Fill, Margin = Padding.Empty },
            0,
            0);
        var right = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(12, 27, 35),
            Padding = new Padding(35, 35, 35, 16),
            Margin = Padding.Empty
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        right.Controls.Add(actions);
        body.Controls.Add(right, 1, 0);
        var eyebrow = new Label
        {
            Text = "FLIGHT DECK",
            AutoSize = true,
            ForeColor = Color.FromArgb(120, 233, 240),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 2)
        };
        // The order in this array is the top-to-bottom order in the TopDown flow panel.
        foreach (Control control in new Control[]
        {
            eyebrow,
            heading,
            version,
            status,
            progress,
            play,
            update,
            launcherUpdate,
            check,
            exit,
            rollback,
            cancel
        })
        {
            actions.Controls.Add(control);
        }
        // On every layout pass, the usable width is the client width minus 24, with a floor of
        // 200. A 400 px panel gives 376, and a 150 px panel still gives 200. The labels get this
        // as MaximumSize so AutoSize wraps their text, and the listed controls are stretched to
        // match.
        actions.Layout += (_, _) =>
        {
            const int minimumWidth = 200;
            int width = Math.Max(minimumWidth, actions.ClientSize.Width - 24);
            foreach (var text in new Control[] { heading, version, status })
            {
                text.MaximumSize = new Size(width, 0);
            }
            foreach (var control in new Control[]
            {
                progress,
                play,
                update,
                launcherUpdate,
                check,
                exit,
                rollback,
                cancel
            })
            {
                control.Width = width;
            }
        };
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(10, 22, 29)
        };
        root.Controls.Add(footer, 0, 2);
        var website = new LinkLabel
        {
            Text = "Website & support",
            AutoSize = true,
            LinkColor = Color.FromArgb(154, 186, 197),
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Color.FromArgb(154, 186, 197),
            LinkBehavior = LinkBehavior.HoverUnderline,
            UseMnemonic = false,
            Location = new Point(30, 23)
        };
        website.LinkClicked += (_, _) =>
        {
            var info = new ProcessStartInfo("https://bririzoindustries.com")
            {
                UseShellExecute = true
            };
            Process.Start(info);
        };
        footer.Controls.Add(website);
        var legal = new LinkLabel
        {
            Text = "Terms of Use & Privacy Policy",
            AutoSize = true,
            Location = new Point(186, 23),
            LinkColor = website.LinkColor,
            ActiveLinkColor = website.ActiveLinkColor,
            VisitedLinkColor = website.VisitedLinkColor,
            UseMnemonic = false,
            LinkBehavior = website.LinkBehavior
        };
        legal.LinkClicked += (_, _) => PlayerAgreement.ShowDocuments(this);
        footer.Controls.Add(legal);
        exit.Click += (_, _) => Close();
        launcherUpdate.Click += async (_, _) => await UpdateLauncher();
        check.Click += async (_, _) => await Check();
        update.Click += async (_, _) => await Install();
        cancel.Click += (_, _) => operation?.Cancel();
        play.Click += (_, _) => Play();
        rollback.Click += (_, _) => Rollback();
        // RefreshInstall runs first so the buttons reflect the local install before any network
        // result arrives.
        Shown += async (_, _) =>
        {
            RefreshInstall();
            if (preview)
            {
                status.Text = updater.Current() is not null
                    ? "You're up to date. Your ship is ready."
                    : "Install the game to begin your first sortie.";
            }
            else
            {
                await Check();
            }
        };
        // While busy, the close is cancelled and the operation's token is cancelled. The
        // operation's finally then calls Close again with busy already false, and this handler
        // lets that second close through.
        FormClosing += (_, e) =>
        {
            if (busy)
            {
                operation?.Cancel();
                e.Cancel = true;
                exitRequested = true;
                status.Text = "Canceling safely before exiting...";
            }
        };
        FormClosed += (_, _) =>
        {
            updater.Dispose();
            launcherUpdater.Dispose();
        };
    }
    /// <summary>
    /// Looks for any process with one of three game process names. Reading ProcessName can throw
    /// for a process that is exiting, and that case counts as no match. Every inspected Process
    /// handle is disposed.
    /// </summary>
    bool GameRunning()
    {
        return Process.GetProcesses().Any(p =>
        {
            try
            {
                return p.ProcessName is "StarfallHunters" or "StarfallSiege"
                    or "StarfallSiege-Win64-Shipping";
            }
            catch
            {
                return false;
            }
            finally
            {
                p.Dispose();
            }
        });
    }
    /// <summary>
    /// Derives every button's visibility and enabled state from the installed record, offered,
    /// launcherOffer, busy and downloading. For example, installed sequence 5 and offered sequence
    /// 7 make newer true, so UPDATE GAME shows and is enabled when idle. With nothing installed and
    /// no offer, INSTALL GAME shows but stays disabled.
    /// </summary>
    void RefreshInstall()
    {
        var installed = updater.Current();
        bool newer = offered is not null &&
            (installed is null || offered.Sequence > installed.Release.Sequence);
        version.Text = installed is null
            ? "GAME NOT INSTALLED"
            : $"v{installed.Release.Version}  /  INSTALLED";
        // Priority order for the heading: downloading first, then busy, then install state.
        heading.Text = downloading ? "Preparing your sortie."
            : busy ? "Checking your flight deck."
            : installed is null ? "Your adventure starts here." : "Ready for your next sortie.";
        play.Visible = installed is not null;
        play.Enabled = !busy && installed is not null;
        update.Visible = installed is null || newer;
        update.Text = installed is null ? "INSTALL GAME" : "UPDATE GAME";
        update.Enabled = !busy && newer;
        check.Visible = !downloading;
        check.Enabled = !busy;
        // Offered only when idle and a previous.json record exists.
        rollback.Visible = !busy && updater.Current("previous.json") is not null;
        launcherUpdate.Visible = launcherOffer is not null && !downloading;
        launcherUpdate.Enabled = !busy;
        cancel.Visible = downloading;
        cancel.Enabled = downloading;
        progress.Visible = downloading;
    }
    /// <summary>
    /// Both checks share one 30-second token, so the timeout covers them together. A failed
    /// launcher check only clears launcherOffer, and the game check still runs.
    /// </summary>
    async Task Check()
    {
        if (busy) return;
        busy = true;
        RefreshInstall();
        operation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        status.Text = "Checking for a signed release...";
        bool install = false;
        try
        {
            launcherOffer = await launcherUpdater.Check(
                Program.ReleaseKey,
                LauncherVersion,
                LauncherSequence,
                operation.Token,
                Program.RecoveryKey);
        }
        catch (Exception)
        {
            launcherOffer = null;
        }
        try
        {
            offered = await updater.Check(
                Program.ReleaseKey,
                operation.Token,
                Program.RecoveryKey);
            var installed = updater.Current();
            // The status reads up to date only when the sequences are equal. Otherwise it lists
            // the offered version and notes, which is also the case when nothing is installed.
            status.Text = installed?.Release.Sequence == offered.Sequence
                ? "You're up to date."
                : $"Available: v{offered.Version}\n{offered.Notes}";
            // Automatic install happens only for an existing install with a strictly higher
            // offered sequence while the game is not running. A first install is left to the
            // button.
            install = installed is not null &&
                offered.Sequence > installed.Release.Sequence &&
                !GameRunning();
        }
        catch (Exception ex)
        {
            offered = null;
            status.Text = (updater.Current() is not null
                ? "Update check unavailable. Your installed game is still playable."
                : "Download service is not ready or could not be reached. Try Check for updates again shortly.") + "\n" + Friendly(ex);
        }
        finally
        {
            operation.Dispose();
            operation = null;
            busy = false;
            downloading = false;
            RefreshInstall();
            // BeginInvoke queues Close to run after this method returns, when busy is false, so
            // FormClosing no longer cancels it.
            if (exitRequested) BeginInvoke(Close);
        }
        // A launcher offer overwrites the game status message.
        if (launcherOffer is not null && !exitRequested)
        {
            status.Text = $"Launcher {launcherOffer.Version} is available. Update and restart when ready.";
        }
        // Runs after finally has cleared busy, because Install returns immediately while busy is
        // true.
        if (install && !exitRequested) await Install();
    }
    /// <summary>
    /// The download gets a two-hour token. The Progress callback was created on the UI thread, so
    /// the progress bar and status updates run there.
    /// </summary>
    async Task Install()
    {
        if (busy || offered is null) return;
        if (GameRunning())
        {
            status.Text = "Close Starfall Hunters before installing an update.";
            return;
        }
        busy = true;
        downloading = true;
        progress.Value = 0;
        operation = new CancellationTokenSource(TimeSpan.FromHours(2));
        RefreshInstall();
        try
        {
            await updater.Install(offered, new Progress<(int Percent, string Status)>(p =>
            {
                progress.Value = p.Percent;
                status.Text = p.Status;
            }), operation.Token);
            status.Text = "Ready to play.";
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is reported through Friendly before the note
            // about the kept installation.
            status.Text = Friendly(ex) + "\nYour previous installation and saves have been kept.";
        }
        finally
        {
            operation.Dispose();
            operation = null;
            busy = false;
            downloading = false;
            RefreshInstall();
            if (exitRequested) BeginInvoke(Close);
        }
    }
    /// <summary>
    /// Downloads the new launcher with a 30-minute token. The game-running check is repeated after
    /// the download, which can take a while. The installer is recorded in
    /// Program.PendingLauncherUpdate only after VerifyInstaller returns, and only then is restart
    /// set.
    /// </summary>
    async Task UpdateLauncher()
    {
        if (busy || launcherOffer is null) return;
        if (GameRunning())
        {
            status.Text = "Close the game before updating the launcher.";
            return;
        }
        busy = true;
        downloading = true;
        progress.Value = 0;
        operation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        RefreshInstall();
        bool restart = false;
        try
        {
            var installer = await launcherUpdater.Download(
                launcherOffer,
                new Progress<(int Percent, string Status)>(p =>
                {
                    progress.Value = p.Percent;
                    status.Text = p.Status;
                }),
                operation.Token);
            if (GameRunning()) throw new IOException("Close the game, then try the launcher update again.");
            LauncherUpdater.VerifyInstaller(installer);
            Program.PendingLauncherUpdate = installer;
            restart = true;
            status.Text = "Installing launcher update and restarting...";
        }
        catch (Exception ex)
        {
            status.Text = Friendly(ex) + "\nYour current launcher and game have been kept.";
        }
        finally
        {
            operation.Dispose();
            operation = null;
            busy = false;
            downloading = false;
            RefreshInstall();
        }
        // busy is already false here, so FormClosing lets this Close through. Main then starts the
        // pending installer.
        if (restart || exitRequested) Close();
    }
    /// <summary>
    /// Covers both a user cancel and a token timeout, because both surface as
    /// OperationCanceledException or its subclass TaskCanceledException.
    /// </summary>
    static string Friendly(Exception ex) =>
        ex is OperationCanceledException ? "Download canceled or timed out." : ex.Message;
    /// <summary>
    /// Failures are raised as exceptions and end up as status text. The working directory is set to
    /// the executable's own folder.
    /// </summary>
    void Play()
    {
        try
        {
            if (GameRunning())
            {
                status.Text = "The game is already running.";
                return;
            }
            var installed = updater.Current() ?? throw new IOException("Install the game first.");
            string executable = updater.Executable(installed);
            Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            });
            status.Text = "Game launched.";
        }
        catch (Exception ex)
        {
            status.Text = Friendly(ex);
        }
    }
    /// <summary>
    /// Runs synchronously without setting busy. The buttons are refreshed only after a successful
    /// restore.
    /// </summary>
    void Rollback()
    {
        try
        {
            if (GameRunning()) throw new IOException("Close the game before changing versions.");
            updater.Rollback();
            status.Text = "Previous release restored. Check for updates when you're ready.";
            RefreshInstall();
        }
        catch (Exception ex)
        {
            status.Text = Friendly(ex);
        }
    }
}
/// <summary>
/// Must run before the first form is created, because SetCompatibleTextRenderingDefault throws once
/// a window exists.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
static class Program
{
    /// <summary>
    /// PEM public keys (ECDSA P-256) that game and launcher releases are verified against. The
    /// recovery key is tried only when the release key fails.
    /// </summary>
    public const string ReleaseKey = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDepjCxRHgYdHcWCJWUVLpsxfYYrb
tKbS24+fxbZtNUYEtH8OT6U8os+O5uAlfxdEjUFoMasq3a8Tkn/JY/FOLA==
-----END PUBLIC KEY-----";
    public const string RecoveryKey = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4wzxxBA29jA41j4VLpXj/lZphYMw
eqz5yBHKdHzjOH3Jb1lSJDJm3pWjPBJhky4/ob1EEjYDL7NMAti0xPqscQ==
-----END PUBLIC KEY-----";
    /// <summary>
    /// Set by LauncherForm once the downloaded installer has passed VerifyInstaller; started after
    /// the window closes.
    /// </summary>
    public static LauncherInstall? PendingLauncherUpdate;
    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm(args.Contains("--preview")));
        // Application.Run returns only after the window has closed. At that point the verified
        // installer, if any, is started through the shell.
        if (PendingLauncherUpdate is not null)
        {
            Process.Start(new ProcessStartInfo(PendingLauncherUpdate.Path)
            {
                UseShellExecute = true
            });
        }
    }
}
