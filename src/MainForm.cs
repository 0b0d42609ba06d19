/*
 * Drives the launcher's single window. It reads the install state from GameState to decide which
 * actions to show, and it lets the player pick a disc image, which is checked for the expected
 * boot program and for free space before a build starts. A BuildRunner sends output lines into a
 * locked queue. A 150 ms UI timer drains that queue into a ProgressParser, the status labels, the
 * bar and a capped log box. The runner's Finished event is passed back to the UI thread with
 * BeginInvoke. The runner and game fields are the shared state: RefreshState shows the progress
 * view while runner is non-null and disables actions while game is non-null, so callers set or
 * clear them before calling it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SpyroLauncher {

    // The whole interface lives in one window. It shows the install state
    // and its actions, and it swaps to a progress view during a build.
    internal class MainForm : Form {

        /// <summary>
        /// Shared palette, internal so other classes in the assembly can use the same colours
        /// together with MakeButton.
        /// </summary>
        internal static readonly Color Back = Color.FromArgb(23, 18, 31);
        internal static readonly Color Panel2 = Color.FromArgb(36, 28, 48);
        internal static readonly Color Accent = Color.FromArgb(123, 79, 201);
        internal static readonly Color AccentHover = Color.FromArgb(146, 104, 222);
        internal static readonly Color Gold = Color.FromArgb(236, 190, 98);
        internal static readonly Color TextMain = Color.FromArgb(236, 230, 245);
        internal static readonly Color TextDim = Color.FromArgb(160, 150, 178);

        /// <summary>
        /// Below this many free bytes on the drive holding state.Root, PickAndInstall asks before
        /// building.
        /// </summary>
        private const long NeededBytes = 8589934592L;   // 8 GB

        private readonly GameState state;
        private readonly Label status;
        private readonly Label hint;
        private readonly Button primary;
        private readonly Button faster;
        private readonly Button reinstall;
        private readonly Button openFolder;
        private readonly Button options;

        private readonly Label progressStatus;
        private readonly Label progressDetail;
        private readonly ProgressBar bar;
        private readonly LinkLabel detailsLink;
        private readonly Button cancel;
        private readonly TextBox logBox;
        private readonly Panel progressPanel;

        /// <summary>
        /// Non-null only while a build is in progress; RefreshState uses it to pick the progress
        /// view, and StartBuild refuses a second build while it is set.
        /// </summary>
        private BuildRunner runner;
        /// <summary>
        /// The runner's Line handler enqueues here under lock(pending), and FlushLines drains it on
        /// the UI thread under the same lock.
        /// </summary>
        private readonly Queue<string> pending = new Queue<string>();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread; output is applied to controls in
        /// batches every 150 ms instead of once per line.
        /// </summary>
        private readonly Timer flush = new Timer { Interval = 150 };
        private bool showLog;
        /// <summary>
        /// Created fresh for each build, so status and percent start over; FlushLines does nothing
        /// while it is null.
        /// </summary>
        private ProgressParser parser;

        /// <summary>
        /// Builds both views up front: the state-page controls go directly on the form and the
        /// progress controls go inside a hidden progressPanel; the final RefreshState decides which
        /// view is visible.
        /// </summary>
        public MainForm(GameState state) {
            this.state = state;
            Text = state.Info.Title;
            ClientSize = new Size(780, 470);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            ForeColor = TextMain;
            Font = new Font("Segoe UI", 10f);

            // A failure to extract the icon is ignored, so the form still opens with the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            Add(new Label { Text = "The Legend of Spyro",
                Font = new Font("Segoe UI Light", 22f), ForeColor = TextDim,
                AutoSize = true, Location = new Point(36, 26) });
            Add(new Label { Text = "The Eternal Night",
                Font = new Font("Segoe UI Semibold", 30f), ForeColor = Gold,
                AutoSize = true, Location = new Point(32, 62) });
            Add(new Label { Text = T.Get("subtitle"), Font = new Font("Segoe UI", 9.5f),
                ForeColor = TextDim, AutoSize = true, Location = new Point(38, 120) });

            // status and hint start empty because RefreshState and OnFinished write their text.
            status = Add(new Label { Font = new Font("Segoe UI Semibold", 13f),
                AutoSize = true, Location = new Point(36, 168) });
            hint = Add(new Label { ForeColor = TextDim,
                Location = new Point(38, 200), Size = new Size(700, 66) });

            // primary gets its label from RefreshState, either play or install.
            primary   = Add(MakeButton("", true,  new Rectangle(36, 280, 230, 52)));
            primary.Font = new Font("Segoe UI Semibold", 13f);
            primary.Click += delegate { OnPrimary(); };
            faster    = Add(MakeButton(T.Get("faster"), false, new Rectangle(280, 280, 170, 52)));
            // ImageForRebuild may return null, and StartBuild then returns without doing anything.
            faster.Click += delegate { StartBuild(state.ImageForRebuild(), true); };
            reinstall = Add(MakeButton(T.Get("reinstall"), false, new Rectangle(464, 280, 240, 52)));
            reinstall.Click += delegate { PickAndInstall(); };
            openFolder = Add(MakeButton(T.Get("openFolder"), false, new Rectangle(36, 344, 160, 36)));
            openFolder.Click += delegate {
                // The path is quoted so a root containing spaces reaches explorer as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + state.Root + "\""); };
            options = Add(MakeButton(T.Get("options"), false, new Rectangle(208, 344, 160, 36)));
            options.Click += delegate { ShowOptions(); };

            // Occupies the same area as the status, hint and action buttons; RefreshState shows
            // either this panel or those controls.
            progressPanel = Add(new Panel { Location = new Point(36, 160), Size = new Size(708, 270),
                Visible = false, BackColor = Back });
            progressStatus = new Label { Font = new Font("Segoe UI Semibold", 13f),
                AutoSize = true, Location = new Point(0, 8) };
            bar = new ProgressBar { Location = new Point(2, 44), Size = new Size(704, 18),
                Maximum = 100, Style = ProgressBarStyle.Continuous };
            progressDetail = new Label { ForeColor = TextDim,
                Location = new Point(0, 70), Size = new Size(706, 22), AutoEllipsis = true };
            detailsLink = new LinkLabel { Text = T.Get("details"), AutoSize = true,
                Location = new Point(0, 98), LinkColor = AccentHover, ActiveLinkColor = Gold };
            detailsLink.LinkClicked += delegate { ToggleDetails(); };
            cancel = MakeButton(T.Get("cancel"), false, new Rectangle(586, 92, 120, 32));
            cancel.Click += delegate { OnCancel(); };
            // Hidden until the details link is clicked; a fixed-width font without wrapping keeps
            // build output aligned.
            logBox = new TextBox { Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, WordWrap = false, Visible = false,
                Location = new Point(0, 132), Size = new Size(706, 134),
                BackColor = Panel2, ForeColor = TextDim, BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.5f) };
            progressPanel.Controls.AddRange(new Control[] { progressStatus, bar,
                progressDetail, detailsLink, cancel, logBox });

            Add(new Label { Text = T.Get("credits"), Font = new Font("Segoe UI", 8f),
                ForeColor = TextDim, Location = new Point(36, 436), Size = new Size(720, 30) });

            flush.Tick += delegate { FlushLines(); };
            FormClosing += OnClosing;
            RefreshState();
        }

        /// <summary>
        /// Generic, so each call returns the control with its own type and can be assigned to a
        /// typed field in the same expression.
        /// </summary>
        private C Add<C>(C control) where C : Control {
            Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Main buttons use the accent colours; the others use the panel colour with a muted border
        /// and hover colour.
        /// </summary>
        internal static Button MakeButton(string text, bool main, Rectangle bounds) {
            Button button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = main ? Accent : Color.FromArgb(90, 78, 112);
            button.FlatAppearance.MouseOverBackColor = main ? AccentHover : Color.FromArgb(52, 42, 68);
            button.BackColor = main ? Accent : Panel2;
            button.ForeColor = TextMain;
            return button;
        }

        // ---- state pages ----------------------------------------------

        private void RefreshState() {
            // Recomputes the page from runner, game and state. While building, every state-page
            // control is hidden and nothing else is updated.
            bool building = runner != null;
            bool running = game != null;
            progressPanel.Visible = building;
            foreach (Control c in new Control[] { status, hint, primary, faster, reinstall, openFolder, options })
                c.Visible = !building;
            if (building) return;

            // When the install is not prepared, only the status and the root path are shown, plus
            // the open-folder and options buttons.
            if (!state.Prepared) {
                status.Text = T.Get("notPrepared");
                hint.Text = state.Root;
                primary.Visible = faster.Visible = reinstall.Visible = false;
                return;
            }
            if (state.Installed) {
                // A positive recorded count offers the faster rebuild if an image is available.
                // For example, 3 recorded programs with a usable image shows the faster button and
                // a hint formatted with 3.
                int recorded = state.RecordedPrograms();
                status.Text = running ? T.Get("running") : T.Get("installed");
                // Pending patches take priority over the faster hint, and the faster hint takes
                // priority over the plain installed hint.
                hint.Text = state.PatchesPending ? T.Get("patchesPending")
                    : recorded > 0 ? T.Format("fasterHint", recorded)
                    : T.Get("installedHint");
                primary.Text = T.Get("play");
                faster.Visible = recorded > 0 && state.ImageForRebuild() != null;
                reinstall.Visible = true;
            } else {
                status.Text = T.Get("notInstalled");
                hint.Text = T.Get("notInstalledHint");
                primary.Text = T.Get("install");
                faster.Visible = false;
                reinstall.Visible = false;
            }
            // While the game runs, the actions that build or play stay visible but are disabled.
            primary.Enabled = faster.Enabled = reinstall.Enabled = !running;
        }

        // ---- build -----------------------------------------------------

        private void OnPrimary() {
            // The same button plays once the game is installed and installs before that.
            if (state.Installed) { Play(); return; }
            PickAndInstall();
        }

        /// <summary>
        /// Runs in a fixed order: pick the image, check the disc, check the space, then remember
        /// the path and build. Any step can end it with nothing changed.
        /// </summary>
        private void PickAndInstall() {
            string iso;
            using (OpenFileDialog dialog = new OpenFileDialog {
                       Title = T.Get("pickIso"), Filter = T.Get("isoFilter"), CheckFileExists = true }) {
                // Opens the dialog in the folder of the last image used, if that folder still
                // exists.
                string last = state.Settings.Get("iso", "");
                if (last.Length > 0 && Directory.Exists(Path.GetDirectoryName(last)))
                    dialog.InitialDirectory = Path.GetDirectoryName(last);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                iso = dialog.FileName;
            }

            // Confirm it is the game before committing to a multi-GB copy
            // and a long build.
            try {
                // The boot program named inside the image is compared, ignoring case, with the
                // expected executable; any read error goes to the catch and is shown to the
                // player.
                string boot = DiscImage.BootProgram(iso);
                if (!boot.Equals(state.Info.Elf, StringComparison.OrdinalIgnoreCase)) {
                    MessageBox.Show(this, T.Format("wrongDisc", boot), Text, MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            } catch (Exception exception) {
                MessageBox.Show(this, T.Format("unreadableDisc", exception.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Warn when the drive holding the install is short of space.
            try {
                // If the drive cannot be queried, the exception is swallowed and the build goes
                // ahead without a warning. Example: with 5 GB free, the message shows 5 whole
                // gigabytes, truncated, and the build proceeds only on Yes.
                long free = new DriveInfo(Path.GetPathRoot(state.Root)).AvailableFreeSpace;
                if (free < NeededBytes
                    && MessageBox.Show(this, T.Format("lowSpace", free / (1024L * 1024 * 1024), 8L),
                           Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            } catch (Exception) { }

            // Saved only after both checks pass, so a rejected image is never remembered.
            state.Settings.Set("iso", iso);
            StartBuild(iso, false);
        }

        private void StartBuild(string iso, bool makeFaster) {
            // Does nothing without an image or while a build is already running.
            if (iso == null || runner != null) return;
            parser = new ProgressParser { Faster = makeFaster };
            // Recorded when the build starts, so it matches what the build
            // was given.
            builtPatches = File.Exists(Pnach.LocalPath(state)) ? state.ChosenPatches : "";
            runner = new BuildRunner();
            // The handlers are attached before Start, so early lines and the finish event are not
            // missed.
            runner.Line += delegate(string text) {
                lock (pending) pending.Enqueue(text); };
            runner.Finished += delegate(int code, string log) {
                // Finished may be raised on another thread, so OnFinished is passed to the UI
                // thread with BeginInvoke; a window closed during the build has nothing to update.
                try { BeginInvoke(new Action(delegate { OnFinished(code, log, makeFaster); })); }
                catch (InvalidOperationException) { } };
            logBox.Clear();
            bar.Value = 0;
            progressStatus.Text = parser.Status;
            progressDetail.Text = "";
            cancel.Enabled = true;
            // runner is set before this call, so the progress view is shown.
            RefreshState();
            flush.Start();
            // If Start throws, runner is cleared and the timer is stopped, so the form returns to
            // the state page and another build can be started.
            try { runner.Start(state, iso, makeFaster); }
            catch (Exception exception) {
                runner = null;
                flush.Stop();
                RefreshState();
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void FlushLines() {
            List<string> fresh = new List<string>();
            // Queued lines are copied out under the lock, and the controls are updated outside it,
            // so the runner never waits on UI work.
            lock (pending) { while (pending.Count > 0) fresh.Add(pending.Dequeue()); }
            if (fresh.Count == 0 || parser == null) return;

            // Everything goes to the detail log; the status line only moves
            // on recognised progress, so the screen cannot jump about.
            string latest = null;
            foreach (string line in fresh) {
                // A line counts as the latest raw line only if the parser does not recognise it,
                // it is not blank and it does not start with @; the last such line in the batch
                // wins.
                if (!parser.Feed(line) && line.Trim().Length > 0 && !line.StartsWith("@"))
                    latest = line.Trim();
            }
            progressStatus.Text = parser.Status;
            // The bar never moves backwards and is capped at 100. Example: with the bar at 40, a
            // parser value of 35 keeps 40, and a value of 120 gives 100.
            bar.Value = Math.Max(bar.Value, Math.Min(100, parser.Percent));
            // With a parser detail, the raw line is appended after a separator; without one, the
            // raw line replaces the text, or the previous text stays.
            progressDetail.Text = parser.Detail.Length > 0
                ? parser.Detail + (latest != null ? "  ·  " + latest : "")
                : (latest ?? progressDetail.Text);

            logBox.AppendText(string.Join(Environment.NewLine, fresh.ToArray())
                + Environment.NewLine);
            // Past 400000 characters the log is cut to its last 200000, which bounds memory during
            // a long build and keeps the newest output.
            if (logBox.TextLength > 400000)
                logBox.Text = logBox.Text.Substring(logBox.TextLength - 200000);
        }

        private void OnFinished(int code, string log, bool makeFaster) {
            // Any lines still queued are flushed before the timer stops, so the log is complete.
            FlushLines();
            flush.Stop();
            // Cancelled is read before runner is cleared; clearing runner makes RefreshState
            // return to the state page.
            bool cancelled = runner != null && runner.Cancelled;
            runner = null;
            RefreshState();

            if (cancelled) { status.Text = T.Get("cancelled"); return; }
            if (code == 0) {
                bar.Value = 100;
                // Only a successful build saves the patch set captured in StartBuild.
                state.Settings.Set("built_patches", builtPatches);
                // The page is recomputed after the setting is saved, and then the status is
                // overwritten with the completion message.
                RefreshState();
                status.Text = T.Get(makeFaster ? "doneFaster" : "done");
            } else if (MessageBox.Show(this, T.Format("failed", log),
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK) {
                // On failure the message includes the log path, and OK opens that log in Notepad;
                // a failure to start Notepad is ignored.
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + log + "\""); }
                catch (Exception) { }
            }
        }

        private void ToggleDetails() {
            showLog = !showLog;
            logBox.Visible = showLog;
            detailsLink.Text = T.Get(showLog ? "hideDetails" : "details");
        }

        private void OnCancel() {
            // Asks for confirmation first. The button is then disabled so the request is sent
            // once; OnFinished later reads the runner's Cancelled flag and reports cancellation. A
            // build that ended while the question was open has nothing left to cancel.
            if (runner == null) return;
            if (MessageBox.Show(this, T.Get("confirmCancel"), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
                || runner == null) return;
            cancel.Enabled = false;
            runner.Cancel();
        }

        // ---- after the build --------------------------------------------

        private System.Diagnostics.Process game;
        /// <summary>
        /// The patch set captured when the current build started; it is saved only if the build
        /// succeeds.
        /// </summary>
        private string builtPatches = "";

        private void Play() {
            try {
                // UseShellExecute must be false for EnvironmentVariables to apply, so the game
                // executable is started directly with state.Recomp as its working directory.
                System.Diagnostics.ProcessStartInfo start =
                    new System.Diagnostics.ProcessStartInfo(state.Exe, state.PlayArguments());
                start.WorkingDirectory = state.Recomp;
                start.UseShellExecute = false;
                // The configuration reaches the game as environment variables.
                foreach (KeyValuePair<string, string> pair in state.PlayEnvironment())
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                game = System.Diagnostics.Process.Start(start);
                // Exited fires only with EnableRaisingEvents set, which comes after the handler so
                // that a game that ends at once is not missed. The handler marshals back to the
                // UI thread to clear game, restore the window and re-enable the actions.
                game.Exited += delegate { BeginInvoke(new Action(delegate {
                    game = null;
                    WindowState = FormWindowState.Normal;
                    RefreshState();
                })); };
                game.EnableRaisingEvents = true;
                // The launcher minimises while the game runs, and RefreshState shows the running
                // status with actions disabled.
                WindowState = FormWindowState.Minimized;
                RefreshState();
            } catch (Exception exception) {
                // Cleared so that a failed start does not leave the page in the running state.
                game = null;
                MessageBox.Show(this, T.Format("startFailed", exception.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---- options -------------------------------------------------

        private void ShowOptions() {
            // The dialog is told whether the game is running; any result other than OK leaves
            // everything unchanged.
            using (OptionsForm form = new OptionsForm(state, game != null))
                if (form.ShowDialog(this) != DialogResult.OK) return;

            RefreshState();
            // A rebuild is offered only if patches are pending, the game is not running and an
            // image is available for rebuilding.
            if (state.PatchesPending && game == null && state.ImageForRebuild() != null
                && MessageBox.Show(this, T.Get("rebuildForPatches"), Text,
                       MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartBuild(state.ImageForRebuild(), false);
        }

        private void OnClosing(object sender, FormClosingEventArgs e) {
            // Closing during a build needs confirmation: No cancels the close, and Yes asks the
            // runner to stop, unless the build ended meanwhile, and lets the window close with
            // the timer stopped.
            if (runner == null) return;
            if (MessageBox.Show(this, T.Get("confirmCancel"), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }
            if (runner != null) runner.Cancel();
            flush.Stop();
        }
    }
}
