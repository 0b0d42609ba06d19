/*
 * Builds a modal five-page options dialog and carries its edits back only on save. The constructor
 * makes one nav button and one panel per page and fills each page from two stores: the keys file
 * loaded from state.KeysPath, and state.Settings. ShowPage then swaps which panel is visible.
 * Edits stay in the controls and in the bindings dictionary until SaveAll maps each selected index
 * back to a stored string, writes the keys file, then the settings, and sets DialogResult to OK.
 * The patch download and the memory-card buttons act at once instead: downloading rebuilds the
 * patch list, and each card action runs through SaveAction and then refreshes the card summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SpyroLauncher
{
    // Graphics, patch, control, save and language options. Game-side
    // settings are written to the keys file, launcher-side ones to the
    // launcher's own settings.
    internal class OptionsForm : Form
    {
        // The emulation speed choices, in percent.
        private static readonly int[] Speeds =
            {  100, 130, 150, 180, 200, 250, 300 };

        // The 2D scaling methods, in the order shown.
        private static readonly string[] LookValues = { "sharp_edges", "sharp", "crisp", "crisp_edges", "soft", "soft_edges" };

        // The 2D sharpness levels, in the order shown.
        private static readonly string[] Sharp2dValues = { "soft", "sharp", "sharpest" };

        // The time-trial pace limiter choices.
        private static readonly string[] PaceValues = { "", "30", "off" };

        /// <summary>
        /// Read from in every Build method and in SaveAll to locate the keys file, the settings,
        /// the patch list and the memory card.
        /// </summary>
        private readonly GameState state;
        private readonly KeysFile keys;
        /// <summary>
        /// Fixed at construction; when true, the video and saves pages add a warning note and the
        /// saves page disables its first three actions.
        /// </summary>
        private readonly bool gameRunning;
        /// <summary>
        /// Parallel to pages: the nav button and panel at the same index belong to the same page,
        /// which ShowPage relies on when it highlights one and shows the other.
        /// </summary>
        private readonly List<Button> navButtons = new List<Button>();
        private readonly List<Panel> pages = new List<Panel>();

        private CheckBox fullscreen, widescreen;
        private ComboBox scale, look, sharp2d, pace;

        // Community patches.
        private CheckedListBox sections;
        /// <summary>
        /// sectionText shows the chosen section's description and author; listSource shows when the
        /// local list was last written, or that there is none.
        /// </summary>
        private Label sectionText, listSource;
        private Button download;
        /// <summary>
        /// Kept index-for-index with sections.Items, so that ShowSection can look up a row's
        /// details by its SelectedIndex.
        /// </summary>
        private List<PnachSection> sectionList = new List<PnachSection>();

        // Emulation speed.
        private ComboBox eeSpeed;

        // The pad: a bind button per key, captured by pressing it.
        private readonly Dictionary<string, Button> bindButtons = new Dictionary<string, Button>();
        /// <summary>
        /// The pending binding for each pad key, seeded from the keys file. Capture and the
        /// defaults button change only this and the button text, so Cancel discards those changes
        /// and only SaveAll writes them.
        /// </summary>
        private readonly Dictionary<string, string> bindings = new Dictionary<string, string>();
        private ComboBox mouseStick, mouseInvert;
        private NumericUpDown mouseSpeed;

        // Memory cards.
        private Label cardInfo;

        /// <summary>
        /// Every page is built here, before the first ShowPage call. Each Build method fills its
        /// controls from the current stored values, so the dialog opens showing what is saved.
        /// </summary>
        public OptionsForm(GameState state, bool gameRunning)
        {
            this.state = state;
            this.gameRunning = gameRunning;
            this.keys = new KeysFile(state.KeysPath);

            Text = T.Get("options");
            ClientSize = new Size(780, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = MainForm.Back;
            ForeColor = MainForm.TextMain;
            Font = new Font("Segoe UI", 9.5f);

            // The pages, down the left.
            string[] names = { "page.video", "page.extras", "page.controls", "page.saves", "page.language" };
            // Each iteration makes a nav button 46 px below the last one and a panel in the shared
            // area to the right, so page i has button i and panel i.
            for (int i = 0; i < names.Length; i++)
            {
                // The delegate captures this copy rather than i; with the loop variable, every
                // button would see its final value and open a page past the end.
                int index = i;
                Button nav = MainForm.MakeButton(T.Get(names[i]), false,
                    new Rectangle(16, 20 + i * 46, 160, 38));
                nav.TextAlign = ContentAlignment.MiddleLeft;
                nav.Padding = new Padding(10, 0, 0, 0);
                nav.Click += delegate { ShowPage(index); };
                navButtons.Add(nav);
                Controls.Add(nav);

                Panel page = new Panel
                {
                    Bounds = new Rectangle(196, 12, 570, 466),
                    Visible = false,
                    BackColor = MainForm.Back
                };
                pages.Add(page);
                Controls.Add(page);
            }

            // The order must match names, since the nav index selects the panel by that position.
            BuildVideo(pages[0]);
            BuildExtras(pages[1]);
            BuildControls(pages[2]);
            BuildSaves(pages[3]);
            BuildLanguage(pages[4]);

            // OK and Cancel apply to every page at once.
            Button ok = MainForm.MakeButton(T.Get("save"), true, new Rectangle(516, 490, 120, 36));
            // SaveAll sets DialogResult only when every write succeeds, so a failure leaves the
            // dialog open with a warning.
            ok.Click += delegate { SaveAll(); };
            Button cancel = MainForm.MakeButton(T.Get("cancel"), false, new Rectangle(646, 490, 120, 36));
            // Nothing is written on cancel; pending bindings, patch checks and other edits are
            // dropped with the form. Actions already taken on the saves page or by a download are
            // not undone.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter triggers the save button and Escape the cancel button.
            AcceptButton = ok;
            CancelButton = cancel;

            ShowPage(0);
        }

        private void ShowPage(int index)
        {
            // Exactly one panel is made visible and its nav button takes the accent colour; all
            // others revert to the plain panel colour.
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = i == index;
                navButtons[i].BackColor = i == index ? MainForm.Accent : MainForm.Panel2;
            }
        }

        // ---- pages -----------------------------------------------------

        private static Label Heading(Panel page, string text, int y)
        {
            // Placed at x 0, so all page content shares the panel's left edge.
            Label l = new Label
            {
                Text = text,
                Font = new Font("Segoe UI Semibold", 12),
                ForeColor = MainForm.Gold,
                AutoSize = true,
                Location = new Point(0, y)
            };
            page.Controls.Add(l);
            return l;
        }

        private static Label Note(Panel page, string text, int y, int height)
        {
            // Fixed height from the caller, with the width 4 px short of the page. The label is
            // returned so a caller can recolour it, as the warning notes do.
            Label l = new Label
            {
                Text = text,
                ForeColor = MainForm.TextDim,
                Location = new Point(0, y),
                Size = new Size(page.Width - 4, height)
            };
            page.Controls.Add(l);
            return l;
        }

        // A labelled choice: the label on the left, the choice on the right,
        // one row.
        private static ComboBox Choice(Panel page, string label, string[] items, int y)
        {
            // The label sits 3 px lower than the box, which lines its text up with the text inside
            // the combo box on the same row.
            page.Controls.Add(new Label
            {
                Text = label,
                AutoSize = false,
                Location = new Point(0, y + 3),
                Size = new Size(262, 22)
            });

            // DropDownList lets the user only pick an entry, so SelectedIndex is the only value to
            // read back.
            ComboBox box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(266, y),
                Width = 296,
                BackColor = MainForm.Panel2,
                ForeColor = MainForm.TextMain,
                FlatStyle = FlatStyle.Flat
            };
            box.Items.AddRange(items);
            page.Controls.Add(box);
            return box;
        }

        // A labelled change: the check box keeps its own label to the right
        // of the box, which is the convention for a check box.
        private static CheckBox Check(Panel page, string text, int y)
        {
            CheckBox box = new CheckBox
            {
                Text = text,
                AutoSize = true,
                Location = new Point(0, y),
                FlatStyle = FlatStyle.Flat
            };
            page.Controls.Add(box);
            return box;
        }

        // Finds a value in a list, ignoring case; an unknown value gives the
        // fallback.
        private static int IndexOf(string[] values, string value, int fallback)
        {
            // Ordinal and case-insensitive, so "SHARP" in Sharp2dValues gives 1, and a value such
            // as "blurry" gives the fallback.
            for (int i = 0; i < values.Length; i++)
            {
                if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return fallback;
        }

        private void BuildVideo(Panel page)
        {
            Heading(page, T.Get("page.video"), 0);

            fullscreen = Check(page, T.Get("video.fullscreen"), 40);
            // Only the exact string "1" checks the box; a missing or other value leaves it
            // unchecked.
            fullscreen.Checked = state.Settings.Get("fullscreen", "0") == "1";

            widescreen = Check(page, T.Get("video.widescreen"), 68);
            widescreen.Checked = state.Settings.Get("widescreen", "0") == "1";
            Note(page, T.Get("video.widescreenNote"), 94, 36);

            // Entry i describes the multiple i at 640·i by 448·i; for example, entry 2 carries
            // 1280 and 896. The label key for 1 differs from the label key for the others.
            string[] scales = new string[4];
            for (int i = 1; i <= 4; i++)
                scales[i - 1] = T.Format(i == 1 ? "video.scale1" : "video.scaleN", i,
                    640 * i, 448 * i);
            scale = Choice(page, T.Get("video.scale"), scales, 140);
            int current;
            // A stored "3" selects index 2. Anything unparsable or outside 1–4, such as "7", falls
            // back to index 0, the ×1 entry.
            scale.SelectedIndex = int.TryParse(keys.Get("scale", "1"), out current) && current >= 1 && current <= 4
                ? current - 1 : 0;

            look = Choice(page, T.Get("video.look"), new string[]
            {
                T.Get("look.sharp_edges"), T.Get("look.sharp"), T.Get("look.crisp"),
                T.Get("look.crisp_edges"), T.Get("look.soft"), T.Get("look.soft_edges")
            }, 176);
            // Spaces become underscores before matching, so a stored "crisp edges" selects
            // "crisp_edges". Unknown values fall back to index 0, which is also the default.
            look.SelectedIndex = IndexOf(LookValues, keys.Get("look", "sharp_edges").Replace(' ', '_'), 0);

            sharp2d = Choice(page, T.Get("video.sharp2d"),
                new string[] { T.Get("sharp2d.soft"), T.Get("sharp2d.sharp"), T.Get("sharp2d.sharpest") }, 212);
            // The fallback of 1 is "sharp", the same as the default used when the key is missing.
            sharp2d.SelectedIndex = IndexOf(Sharp2dValues, keys.Get("sharp_2d", "sharp"), 1);

            pace = Choice(page, T.Get("video.pace"),
                new string[] { T.Get("pace.auto"), T.Get("pace.30"), T.Get("pace.off") }, 248);
            string p = keys.Get("pace", "").ToLowerInvariant();
            // Prefix matching: "30" or "30fps" selects the 30 entry, while "off" or anything
            // starting with "60" selects off. Empty or unrecognised values select automatic.
            pace.SelectedIndex = p.StartsWith("30") ? 1 : p == "off" || p.StartsWith("60") ? 2 : 0;
            Note(page, T.Get("video.note"), 290, 80);

            if (gameRunning)
                Note(page, T.Get("video.running"), 376, 40).ForeColor = MainForm.Gold;
        }

        // ---- community patches ---------------------------------------

        private void BuildExtras(Panel page)
        {
            Heading(page, T.Get("page.extras"), 0);
            Note(page, T.Get("extras.intro"), 34, 56);

            // The label depends on whether a local patch list already exists; after a download it
            // is switched to the update text regardless.
            download = MainForm.MakeButton(
                T.Get(File.Exists(Pnach.LocalPath(state)) ? "extras.update" : "extras.download"),
                false, new Rectangle(0, 94, 200, 32));
            download.Click += delegate { DownloadList(); };
            page.Controls.Add(download);

            listSource = new Label
            {
                ForeColor = MainForm.TextDim,
                Location = new Point(210, 100),
                Size = new Size(356, 22),
                AutoEllipsis = true
            };
            page.Controls.Add(listSource);

            // CheckOnClick toggles a row's check with one click. The same click also selects the
            // row, which raises SelectedIndexChanged and refreshes the details below.
            sections = new CheckedListBox
            {
                Location = new Point(0, 136),
                Size = new Size(566, 110),
                CheckOnClick = true,
                IntegralHeight = false,
                BackColor = MainForm.Panel2,
                ForeColor = MainForm.TextMain,
                BorderStyle = BorderStyle.None
            };
            sections.SelectedIndexChanged += delegate { ShowSection(); };
            page.Controls.Add(sections);

            // Must exist before FillSections runs, because selecting the first row there raises
            // ShowSection, which writes into this label.
            sectionText = Note(page, "", 252, 54);

            eeSpeed = Choice(page, T.Get("extras.speed"), SpeedNames(), 314);
            // Array.IndexOf returns -1 for a speed not in Speeds, such as 120, and Math.Max turns
            // that into 0, the 100 % entry. Unparsable text is read as 100.
            eeSpeed.SelectedIndex = Math.Max(0, Array.IndexOf(Speeds,
                ParseInt(state.Settings.Get("ee_speed", "100"), 100)));
            Note(page, T.Get("extras.speedNote"), 346, 54);

            Note(page, T.Get("extras.rebuildNote"), 404, 54).ForeColor = MainForm.Gold;

            FillSections();
        }

        private static string[] SpeedNames()
        {
            // Names are parallel to Speeds, so the selected index converts straight back to a
            // percentage in SaveAll. 100 uses its own label; the others read like "150 %".
            string[] names = new string[Speeds.Length];
            for (int i = 0; i < Speeds.Length; i++)
                names[i] = Speeds[i] == 100 ? T.Get("extras.speed100") : Speeds[i] + " %";
            return names;
        }

        private static int ParseInt(string text, int fallback)
        {
            int value;
            // Returns the fallback for null, empty or non-numeric text, and for numbers outside
            // the int range.
            return int.TryParse(text, out value) ? value : fallback;
        }

        // (Re)builds the list of sections from the .pnach on disk, keeping
        // every section that is currently chosen -- the list changes as
        // the community does, and a choice must not silently go with it.
        private void FillSections()
        {
            string path = Pnach.LocalPath(state);
            sectionList = Pnach.Sections(path);
            // The previously chosen names, used both to pre-check matching rows and to find chosen
            // names that the new list lacks.
            List<string> chosen = new List<string>(Pnach.Split(state.ChosenPatches));

            // Clearing also drops the selection, and sectionList is already replaced, so the two
            // stay aligned once both are refilled.
            sections.Items.Clear();
            foreach (PnachSection s in sectionList)
                sections.Items.Add(s.Name, chosen.Contains(s.Name));

            // A section that was chosen but is no longer in the list is
            // still chosen -- nothing is lost by it going away.
            foreach (string name in chosen)
            {
                // Matching is by exact, case-sensitive name; a chosen name that differs only in
                // case from a listed one gets its own extra row.
                if (sectionList.FindIndex(delegate (PnachSection s) { return s.Name == name; }) >= 0)
                    continue;
                sectionList.Add(new PnachSection { Name = name, Description = T.Get("extras.gone") });
                sections.Items.Add(name, true);
            }

            // The "g" format renders the file's last write time as a short date and time in the
            // current culture.
            listSource.Text = File.Exists(path)
                ? T.Format("extras.source", File.GetLastWriteTime(path).ToString("g"))
                : T.Get("extras.noList");

            // Setting the index raises SelectedIndexChanged, which fills sectionText. With no rows
            // there is no event, so the text is cleared by hand.
            if (sections.Items.Count > 0)
                sections.SelectedIndex = 0;
            else
                sectionText.Text = "";
        }

        private void ShowSection()
        {
            int i = sections.SelectedIndex;
            // Guards against -1 when nothing is selected and against any index past the end of
            // sectionList.
            if (i < 0 || i >= sectionList.Count)
            {
                sectionText.Text = "";
                return;
            }
            PnachSection s = sectionList[i];
            string text = s.Description;
            // The author line is appended only for a non-empty author, and the newline separator
            // only when a description precedes it.
            if (s.Author.Length > 0)
                text += (text.Length > 0 ? "\n" : "") + T.Format("extras.author", s.Author);
            sectionText.Text = text;
        }

        private void DownloadList()
        {
            // The wait cursor covers the whole request; the finally block restores it on success,
            // on a false result and on an exception.
            Cursor = Cursors.WaitCursor;
            try
            {
                // A false result still reaches the relabel and refill below, so the list shown
                // always reflects whatever is now on disk.
                if (!Pnach.Download(state))
                    MessageBox.Show(this, T.Get("extras.none"), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                download.Text = T.Get("extras.update");
                FillSections();
            }
            catch (Exception e)
            {
                // Any exception from the download or the refill is reported with its message; the
                // list and the button keep their earlier state.
                MessageBox.Show(this, T.Format("extras.failed", e.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Cursor = Cursors.Default; }
        }

        private string CheckedSections()
        {
            List<string> chosen = new List<string>();
            foreach (object x in sections.CheckedItems)
                chosen.Add(x.ToString());
            // Checked names are joined with "|" in list order, so checked rows "A" and "B" give
            // "A|B", and no checked rows give an empty string.
            return string.Join("|", chosen.ToArray());
        }

        private void BuildControls(Panel page)
        {
            Heading(page, T.Get("page.controls"), 0);

            Panel list = new Panel
            {
                Location = new Point(0, 34),
                Size = new Size(566, 250),
                AutoScroll = true,
                BackColor = MainForm.Panel2
            };
            page.Controls.Add(list);

            // Rows start 6 px down and step by 34 px; the panel's AutoScroll adds a scroll bar
            // once the rows overflow its 250 px height.
            int y = 6;
            foreach (string[] button in KeysFile.Buttons)
            {
                // Each entry of KeysFile.Buttons holds the key name at [0] and its default binding
                // at [1].
                string name = button[0];
                bindings[name] = keys.Get(name, button[1]);

                list.Controls.Add(new Label
                {
                    Text = T.Get("pad." + name),
                    Location = new Point(10, y + 5),
                    Size = new Size(200, 22)
                });

                Button b = MainForm.MakeButton(bindings[name], false, new Rectangle(214, y, 320, 30));
                b.TextAlign = ContentAlignment.MiddleLeft;
                // The lambda captures the per-row name, so each button opens the capture dialog
                // for its own key.
                b.Click += delegate { CaptureKey(name); };
                bindButtons[name] = b;
                list.Controls.Add(b);
                y += 34;
            }

            Button defaults = MainForm.MakeButton(T.Get("controls.defaults"), false,
                new Rectangle(0, 292, 200, 30));
            // Resets only the pending bindings and their button text; nothing reaches the keys
            // file until Save.
            defaults.Click += delegate
            {
                foreach (string[] button in KeysFile.Buttons)
                {
                    bindings[button[0]] = button[1];
                    bindButtons[button[0]].Text = button[1];
                }
            };
            page.Controls.Add(defaults);

            Button open = MainForm.MakeButton(T.Get("controls.open"), false,
                new Rectangle(210, 292, 200, 30));
            open.Click += delegate
            {
                // When there is no keys file yet, one is created by writing the current or default
                // scale, so the editor has a file to open. The dialog's other pending choices are
                // not written here; they reach keys only in SaveAll.
                if (!keys.Exists)
                {
                    keys.Set("scale", keys.Get("scale", "1"));
                    keys.Save();
                }
                // The path is quoted so a folder with spaces opens as one argument; a failure to
                // start the editor is ignored.
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + state.KeysPath + "\""); }
                catch (Exception) { }
            };
            page.Controls.Add(open);

            mouseStick = Choice(page, T.Get("controls.mouseStick"),
                new string[] { T.Get("mouse.off"), T.Get("mouse.left"), T.Get("mouse.right") }, 334);
            // The fallback of 0 maps an unknown value to off; SaveAll maps the index back through
            // the same three strings.
            mouseStick.SelectedIndex = IndexOf(new string[] { "off", "left", "right" },
                keys.Get("mouse_stick", "off"), 0);

            page.Controls.Add(new Label
            {
                Text = T.Get("controls.mouseSpeed"),
                Location = new Point(0, 373),
                Size = new Size(262, 22)
            });
            decimal speedValue;
            // Parsed with the invariant culture, so "1.5" reads as one and a half on every system
            // locale; an unparsable value reads as 1.
            if (!decimal.TryParse(keys.Get("mouse_speed", "1"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out speedValue))
                speedValue = 1;
            // The stored speed is clamped into 0.1–10 before assignment, because a Value outside
            // Minimum and Maximum would throw. For example, "25" shows as 10 and "0" shows as 0.1.
            mouseSpeed = new NumericUpDown
            {
                Location = new Point(266, 370),
                Width = 90,
                Minimum = 0.1M,
                Maximum = 10,
                DecimalPlaces = 1,
                Increment = 0.1M,
                Value = Math.Min(10, Math.Max(0.1M, speedValue)),
                BackColor = MainForm.Panel2,
                ForeColor = MainForm.TextMain
            };
            page.Controls.Add(mouseSpeed);

            mouseInvert = Choice(page, T.Get("controls.mouseInvert"),
                new string[] { T.Get("mouse.off"), T.Get("invert.x"), T.Get("invert.y"), T.Get("invert.both") }, 404);
            string inv = keys.Get("mouse_invert", "off").ToLowerInvariant();
            // "xy" is accepted as a synonym for both, but SaveAll writes it back as "both"; any
            // other value selects off.
            mouseInvert.SelectedIndex = inv == "x" ? 1 : inv == "y" ? 2 : (inv == "both" || inv == "xy") ? 3 : 0;

            Note(page, T.Get("controls.note"), 436, 40);
        }

        /// <summary>
        /// The capture dialog gets the key's label, its pending binding and its default. Its Result
        /// is copied only when the dialog returns OK.
        /// </summary>
        private void CaptureKey(string name)
        {
            using (KeyCaptureForm capture = new KeyCaptureForm(T.Get("pad." + name),
                bindings[name], KeysFile.Default(name)))
            {
                if (capture.ShowDialog(this) != DialogResult.OK)
                    return;
                bindings[name] = capture.Result;
                bindButtons[name].Text = capture.Result;
            }
        }

        private void BuildSaves(Panel page)
        {
            Heading(page, T.Get("page.saves"), 0);

            cardInfo = Note(page, "", 36, 46);
            cardInfo.ForeColor = MainForm.TextMain;

            // The row index is passed to SaveAction and selects its switch case, so reordering
            // these rows changes which action each button runs.
            string[][] rows =
            {
                new[] { "saves.backup", "saves.backupNote" },
                new[] { "saves.restore", "saves.restoreNote" },
                new[] { "saves.import", "saves.importNote" },
                new[] { "saves.export", "saves.exportNote" },
                new[] { "saves.folder", "saves.folderNote" }
            };

            int y = 92;
            for (int i = 0; i < rows.Length; i++)
            {
                int index = i;
                Button b = MainForm.MakeButton(T.Get(rows[i][0]), false, new Rectangle(0, y, 236, 34));
                b.Click += delegate { SaveAction(index); };
                // While the game runs, restoring would be overwritten by it.
                b.Enabled = !gameRunning || index == 3 || index == 4;
                page.Controls.Add(b);

                page.Controls.Add(new Label
                {
                    Text = T.Get(rows[i][1]),
                    ForeColor = MainForm.TextDim,
                    Location = new Point(248, y),
                    Size = new Size(318, 44)
                });
                // Each row takes 54 px; after five rows y is 362, so the running note lands at
                // 366.
                y += 54;
            }

            if (gameRunning)
                Note(page, T.Get("saves.running"), y + 4, 40).ForeColor = MainForm.Gold;

            ShowCard();
        }

        private void ShowCard()
        {
            // With a card present, the summary shows its last write time in the current culture's
            // "g" format and how many backups exist.
            string path = MemoryCard.CardPath(state);
            cardInfo.Text = File.Exists(path)
                ? T.Format("saves.card", File.GetLastWriteTime(path).ToString("g"),
                    MemoryCard.Backups(state).Count)
                : T.Get("saves.noCard");
        }

        /// <summary>
        /// An early return after a cancelled dialog or a declined confirmation skips the card
        /// refresh, since nothing changed. After an exception the refresh still runs.
        /// </summary>
        private void SaveAction(int index)
        {
            try
            {
                switch (index)
                {
                    case 0: // back up now
                        string made = MemoryCard.Backup(state);
                        // A null result from Backup is reported as no card; otherwise only the new
                        // backup's file name is shown.
                        MessageBox.Show(this, made == null ? T.Get("saves.noCard")
                            : T.Format("saves.backedUp", Path.GetFileName(made)), Text);
                        break;

                    case 1: // restore a backup
                        // The backup folder is created first so the open dialog can start inside
                        // it even before any backup exists.
                        Directory.CreateDirectory(MemoryCard.BackupDir(state));
                        using (OpenFileDialog dialog = new OpenFileDialog
                        {
                            Title = T.Get("saves.restore"),
                            Filter = T.Get("saves.filter"),
                            InitialDirectory = MemoryCard.BackupDir(state)
                        })
                        {
                            if (dialog.ShowDialog(this) != DialogResult.OK) return;
                            if (!Confirm("saves.confirmRestore")) return;
                            ReplaceCard(dialog.FileName);
                        }
                        break;

                    case 2: // import from elsewhere
                        // The dialog starts in the Documents folder's PCSX2\memcards subfolder
                        // when it exists, and in the dialog's default folder otherwise.
                        string from = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            @"PCSX2\memcards");
                        using (OpenFileDialog dialog = new OpenFileDialog
                        {
                            Title = T.Get("saves.import"),
                            Filter = T.Get("saves.filter")
                        })
                        {
                            if (Directory.Exists(from)) dialog.InitialDirectory = from;
                            if (dialog.ShowDialog(this) != DialogResult.OK) return;
                            if (!Confirm("saves.confirmImport")) return;
                            ReplaceCard(dialog.FileName);
                        }
                        break;

                    case 3: // export a copy for another console
                        string current = MemoryCard.CardPath(state);
                        // Export needs an existing card; without one it reports that and stops.
                        if (!File.Exists(current))
                        {
                            MessageBox.Show(this, T.Get("saves.noCard"), Text);
                            return;
                        }
                        using (SaveFileDialog dialog = new SaveFileDialog
                        {
                            Title = T.Get("saves.export"),
                            Filter = T.Get("saves.filter"),
                            FileName = state.Info.Name + ".ps2"
                        })
                        {
                            if (dialog.ShowDialog(this) != DialogResult.OK) return;
                            // The third argument allows overwriting, which the save dialog has
                            // already let the user confirm.
                            File.Copy(current, dialog.FileName, true);
                        }
                        break;

                    case 4: // open the folder
                        // Created first so the explorer window opens on an existing folder.
                        Directory.CreateDirectory(MemoryCard.BackupDir(state));
                        System.Diagnostics.Process.Start("explorer.exe",
                            "\"" + MemoryCard.BackupDir(state) + "\"");
                        break;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            ShowCard();
        }

        private bool Confirm(string key)
        {
            // Only an explicit Yes returns true; No or closing the box counts as a refusal.
            return MessageBox.Show(this, T.Get(key), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // Replaces the game's card with a chosen file, keeping a copy of the
        // one it had -- a restore must never be the way to lose progress.
        private void ReplaceCard(string source)
        {
            // Full paths are compared case-insensitively, so picking the current card itself, even
            // by a different relative path or in different case, does nothing.
            if (Path.GetFullPath(source).Equals(Path.GetFullPath(MemoryCard.CardPath(state)),
                    StringComparison.OrdinalIgnoreCase))
                return;
            // Replace returns the file name kept from the old card, or null, and the message
            // reports which.
            string kept = MemoryCard.Replace(state, source);
            MessageBox.Show(this, kept == null ? T.Get("saves.replaced")
                : T.Format("saves.replacedBackup", Path.GetFileName(kept)), Text);
        }

        private void BuildLanguage(Panel page)
        {
            Heading(page, T.Get("page.language"), 0);

            // The entries line up with LanguageValues: automatic is stored as an empty string,
            // then "en" and "pt".
            language = Choice(page, T.Get("language.launcher"),
                new string[] { T.Get("language.auto"), "English", "Português" }, 40);
            // An unknown or missing stored value selects automatic.
            language.SelectedIndex = IndexOf(LanguageValues,
                state.Settings.Get("language", ""), 0);

            Note(page, T.Get("language.note"), 80, 60);
        }

        private static readonly string[] LanguageValues = { "", "en", "pt" };
        private ComboBox language;

        /// <summary>
        /// The keys file is saved before any launcher setting is set, so if that save throws, the
        /// settings are left as they were and the dialog stays open.
        /// </summary>
        private void SaveAll()
        {
            try
            {
                // Index 0–3 is stored as scale 1–4, the inverse of the read in BuildVideo.
                keys.Set("scale", (scale.SelectedIndex + 1).ToString());
                // Math.Max guards against a SelectedIndex of -1, which would otherwise index past
                // the start of the array.
                keys.Set("look", LookValues[Math.Max(0, look.SelectedIndex)]);
                keys.Set("sharp_2d", Sharp2dValues[Math.Max(0, sharp2d.SelectedIndex)]);

                // "Automatic" removes the line, so the game's own default
                // applies.
                if (pace.SelectedIndex <= 0) keys.Unset("pace");
                else keys.Set("pace", PaceValues[pace.SelectedIndex]);

                foreach (string[] button in KeysFile.Buttons)
                {
                    // Without a keys file, only bindings that differ from
                    // the default are written.
                    if (keys.Exists || bindings[button[0]] != button[1])
                        keys.Set(button[0], bindings[button[0]]);
                }
                keys.Set("mouse_stick", new[] { "off", "left", "right" }[Math.Max(0, mouseStick.SelectedIndex)]);
                // Written with the invariant "0.0" format, so 1.5 is stored as "1.5" on every
                // locale, matching the invariant parse used when loading.
                keys.Set("mouse_speed", mouseSpeed.Value.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture));
                keys.Set("mouse_invert", new[] { "off", "x", "y", "both" }[Math.Max(0, mouseInvert.SelectedIndex)]);

                keys.Save();

                state.Settings.Set("fullscreen", fullscreen.Checked ? "1" : "0");
                state.Settings.Set("widescreen", widescreen.Checked ? "1" : "0");
                state.Settings.Set("patches", CheckedSections());
                // The index maps back through Speeds, so the second entry is stored as "130".
                state.Settings.Set("ee_speed", Speeds[Math.Max(0, eeSpeed.SelectedIndex)].ToString());
                state.Settings.Set("language", LanguageValues[Math.Max(0, language.SelectedIndex)]);
                // Setting DialogResult on a modal form closes it, and the caller sees OK only on
                // this successful path.
                DialogResult = DialogResult.OK;
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
