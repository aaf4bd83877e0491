/*
 * Builds the main window of a disk cloning and imaging tool: a side navigation, an overview page
 * with task tiles and disk cards, and one shared work page whose fields are re-labelled, shown,
 * hidden and enabled for four modes (disk to disk, disk to image, image to disk, image to image).
 * The `mode` field picks the mode. StartJob turns it and the saved Options into a Job, can ask
 * PartitionEditor for a new partition plan, requires typed confirmation before overwriting a disk,
 * and runs Operations.Run or PartitionWorkflow.Restore on a worker thread. Worker progress comes
 * back through Report, which throttles updates and marshals them onto the UI thread. The `busy`
 * and `loading` flags act as a shared guard: most entry points return early while either is set,
 * so only one long operation or disk listing runs at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DiskClone {
    /// <summary>
    /// The overview page and the work page both sit inside `content`, and only one is visible at a
    /// time; Home and SetMode switch between them.
    /// </summary>
    public sealed class MainForm : Form {
        /// <summary>
        /// After RefreshDisks, `source` and `target` list only non-system disks. In `outputFormat`,
        /// index 0 means RAW IMG and 1 means VHDX, and SetMode moves this list between two parents.
        /// </summary>
        readonly ComboBox source = new ComboBox(), target = new ComboBox(), outputFormat = new ComboBox();
        readonly TextBox input = new TextBox(), output = new TextBox(), log = new TextBox();
        readonly Label title = new Label(), intro = new Label(), status = new Label(), summary = new Label();
        readonly CheckBox resizeBefore = new CheckBox { Text = "Upravit velikosti oddílů před uložením / klonováním", AutoSize = true };
        readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// These three are created as UiButton so the constructor can cast them back to set Primary
        /// and Glyph.
        /// </summary>
        readonly Button start = new UiButton(), stop = new UiButton(), refresh = new UiButton();
        readonly TableLayoutPanel fields = new TableLayoutPanel();
        readonly Panel content = new Panel();
        /// <summary>
        /// There is one link per work mode. Link i calls SetMode(i), and SetMode marks as active
        /// only the link whose index equals the mode.
        /// </summary>
        readonly NavButton[] navigation = new NavButton[4];
        /// <summary>
        /// `homeView` stays null until BuildHome runs, and Home checks this so it does nothing
        /// before the overview page exists.
        /// </summary>
        NavButton homeLink; Control workView, homeView;
        readonly Label homeStatus = new Label();
        readonly FlowLayoutPanel driveCards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
        /// <summary>
        /// StartJob creates this for each run, and SetBusy(false) disposes and clears it. The Stop
        /// button cancels it only if it is present.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// `busy` covers a whole job or mount, and `loading` covers a disk listing or plan
        /// preparation; most handlers return early if either is true. `imageOutputVhdx` keeps the
        /// mode 3 format choice for this session only, while the mode 1 choice is saved in Options.
        /// </summary>
        bool busy, loading, imageOutputVhdx = true;
        /// <summary>
        /// The work modes are 0 disk to disk, 1 disk to image, 2 image to disk and 3 image to
        /// image. SetMode also uses the value as an index into four-entry text arrays.
        /// </summary>
        int mode = 0;
        Options options = Options.Load();
        /// <summary>
        /// This single-shot delay collects a burst of device notifications into one disk refresh;
        /// see WndProc.
        /// </summary>
        readonly System.Windows.Forms.Timer deviceTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// This is the throttle and speed state for Report: the time of the last UI update, plus
        /// the current stage's name, starting byte count and stopwatch, so the speed covers only
        /// bytes done since that stage began.
        /// </summary>
        DateTime lastProgress = DateTime.MinValue;
        readonly Stopwatch stageWatch = new Stopwatch();
        string speedStage = "";
        long stageStartBytes;
        /// <summary>
        /// After this constructor, the work page is only shown, hidden, re-labelled or partly
        /// moved; the drive cards are the only controls rebuilt later.
        /// </summary>
        public MainForm() {
            Text = "DiskClone 0.6.1 · klonování a záloha disku";
            Size = new Size(1180, 860); MinimumSize = new Size(1040, 800); StartPosition = FormStartPosition.CenterScreen;
            Theme.Apply(this);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 226));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // These are the side bar row heights: brand, overview link, four mode links, partition
            // layout, settings, filler, note. The 0 entry becomes a percent row that takes all
            // spare height, which pushes the version note in the last row to the bottom.
            var sideRows = new[] { 70, 42, 42, 42, 42, 42, 42, 42, 0, 66 };
            var side = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = sideRows.Length, ColumnCount = 1, BackColor = Theme.Side, Padding = new Padding(12, 20, 10, 14), Margin = Padding.Empty };
            foreach (var row in sideRows) side.RowStyles.Add(row == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, row));
            root.Controls.Add(side, 0, 0);
            side.Controls.Add(Theme.Brand(200), 0, 0);
            homeLink = SideLink("Přehled", "home", Home);
            side.Controls.Add(homeLink, 0, 1);
            string[] navText = { "Disk → disk", "Záloha IMG / VHDX", "IMG → disk", "IMG → IMG / VHDX" };
            string[] navGlyph = { "clone", "save", "restore", "convert" };
            // Copying i into m gives each lambda its own value. Capturing the shared loop variable
            // instead would make every link call SetMode(4), the value i has after the loop.
            for (int i = 0; i < 4; i++) { int m = i; navigation[i] = SideLink(navText[i], navGlyph[i], () => SetMode(m)); side.Controls.Add(navigation[i], 0, i + 2); }
            side.Controls.Add(SideLink("Rozložení oddílů", "layout", OpenPartitions), 0, 6);
            side.Controls.Add(SideLink("Nastavení", "gear", Settings), 0, 7);
            side.Controls.Add(new Label { Text = "Windows x64 · verze 0.6.1\nZměny se provádějí až\npo potvrzení plánu.", ForeColor = Theme.SideText, BackColor = Theme.Side, Dock = DockStyle.Fill, Font = Theme.Font(8.5f), Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.BottomLeft }, 0, 9);

            content.Dock = DockStyle.Fill; content.BackColor = Theme.Canvas; content.Padding = new Padding(26, 14, 24, 12); content.Margin = Padding.Empty;
            root.Controls.Add(content, 1, 0);
            // The work page rows are headline, intro, field box, option and summary area, actions,
            // progress bar, status, log (the 0 entry, filling the rest) and tool buttons.
            int[] rows = { 50, 46, 230, 92, 52, 22, 30, 0, 52 };
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = Theme.Canvas };
            foreach (int height in rows) panel.RowStyles.Add(height == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
            content.Controls.Add(panel);
            // The panel is stored so SetMode and Home can toggle it against the overview page,
            // which is added later to the same `content` panel.
            workView = panel;
            var headline = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            headline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headline.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            title.Dock = DockStyle.Fill; title.Font = Theme.Font(17, true); title.ForeColor = Theme.Ink; title.TextAlign = ContentAlignment.MiddleLeft; title.Margin = Padding.Empty;
            headline.Controls.Add(title, 0, 0);
            // Button returns a UiButton typed as Button, so the cast here is needed to set
            // IconOnly.
            var settingsButton = Button("", Settings, false, "gear"); ((UiButton)settingsButton).IconOnly = true; settingsButton.Margin = new Padding(4, 6, 0, 6); settingsButton.AccessibleName = "Nastavení"; headline.Controls.Add(settingsButton, 1, 0);
            panel.Controls.Add(headline, 0, 0);
            intro.Dock = DockStyle.Fill; intro.ForeColor = Theme.Ink; intro.Margin = new Padding(2, 0, 0, 0); panel.Controls.Add(intro, 0, 1);
            var box = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(18, 12, 14, 12), Margin = new Padding(0, 4, 0, 8) };
            Theme.Border(box); panel.Controls.Add(box, 0, 2);
            // The grid has three columns (label, control, button) and four rows (source disk,
            // image input, target disk, output file). SetMode finds labels and buttons by these
            // cell positions, so rearranging this grid changes what those lookups return.
            fields.Dock = DockStyle.Fill; fields.BackColor = Theme.Surface; fields.ColumnCount = 3; fields.RowCount = 4; fields.Margin = Padding.Empty;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            for (int i = 0; i < 4; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            box.Controls.Add(fields);
            // Any change in disk selection rebuilds the summary, which names the chosen target in
            // the overwrite modes.
            foreach (var c in new[] { source, target }) { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Dock = DockStyle.Fill; c.Margin = new Padding(3, 10, 3, 6); c.DropDownWidth = 850; c.SelectedIndexChanged += (s, e) => Summary(); }
            // Both path boxes are read-only, so only the browse dialogs fill them; BrowseOutput is
            // where existing files are refused.
            input.Dock = output.Dock = DockStyle.Fill; input.ReadOnly = output.ReadOnly = true; input.Margin = output.Margin = new Padding(3, 10, 3, 6); input.TextChanged += (s, e) => Summary();
            fields.Controls.Add(Label("Zdrojový disk"), 0, 0); fields.Controls.Add(source, 1, 0);
            refresh.Text = "Obnovit disky"; ((UiButton)refresh).Glyph = "refresh"; Style(refresh); refresh.Click += async (s, e) => await RefreshDisks(); fields.Controls.Add(refresh, 2, 0);
            fields.Controls.Add(Label("Zdrojový IMG"), 0, 1);
            // This panel holds both the image path box and the format list in one cell. In mode 1,
            // SetMode shows only the format list here; in mode 3, it moves the list out to cell
            // (1,0).
            var panelInput = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(3, 10, 3, 6), BackColor = Theme.Surface };
            panelInput.Controls.Add(input); fields.Controls.Add(panelInput, 1, 1);
            outputFormat.Dock = DockStyle.Fill; outputFormat.Margin = new Padding(3, 10, 3, 6); outputFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            outputFormat.Items.AddRange(new object[] { "RAW IMG — kopie pro obnovu / zápis na disk", "VHDX — virtuální disk připojitelný ve Windows" });
            // This is set before the change handler below is attached, so the initial selection
            // does not write back to Options.
            outputFormat.SelectedIndex = options.OutputVhdx ? 1 : 0;
            panelInput.Controls.Add(outputFormat);
            fields.Controls.Add(Button("Vybrat IMG…", () => BrowseInput(), false, "folder"), 2, 1);
            fields.Controls.Add(Label("Cílový disk"), 0, 2); fields.Controls.Add(target, 1, 2);
            fields.Controls.Add(Button("Oddíly…", () => OpenPartitions(), false, "layout"), 2, 2);
            fields.Controls.Add(Label("Cílový soubor"), 0, 3); fields.Controls.Add(output, 1, 3);
            fields.Controls.Add(Button("Uložit jako…", () => BrowseOutput(), false, "save"), 2, 3);
            summary.Dock = DockStyle.Fill; summary.ForeColor = Color.FromArgb(180, 83, 9); summary.Font = Theme.Font(9.5f);
            var settingArea = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Margin = new Padding(2, 0, 0, 0) };
            settingArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); settingArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            settingArea.Controls.Add(resizeBefore, 0, 0); settingArea.Controls.Add(summary, 0, 1);
            panel.Controls.Add(settingArea, 0, 3);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            // The start handler is async, so the UI stays responsive while StartJob awaits the
            // worker.
            start.Text = "Spustit"; ((UiButton)start).Primary = true; ((UiButton)start).Glyph = "play"; Style(start); start.Font = Theme.Font(10.5f, true); start.Margin = new Padding(0, 4, 8, 6);
            start.Click += async (s, e) => await StartJob();
            stop.Text = "Zastavit"; ((UiButton)stop).Glyph = "stop"; Style(stop); stop.Margin = new Padding(0, 4, 0, 6); stop.Enabled = false;
            // Cancelling only signals the token, and the running copy stops at its next check. The
            // status therefore asks the user to wait, and the button is disabled against repeat
            // clicks until SetBusy(false) resets it.
            stop.Click += (s, e) => { cancel?.Cancel(); stop.Enabled = false; status.Text = "Čekám na dokončení právě probíhajícího čtení/zápisu…"; };
            actions.Controls.Add(start, 0, 0); actions.Controls.Add(stop, 1, 0); panel.Controls.Add(actions, 0, 4);
            progress.Dock = DockStyle.Fill; progress.Margin = new Padding(0, 5, 0, 5); panel.Controls.Add(progress, 0, 5);
            status.Text = "Připraveno"; status.Dock = DockStyle.Fill; status.ForeColor = Theme.Muted; status.Font = Theme.Font(9.5f); status.TextAlign = ContentAlignment.MiddleLeft; panel.Controls.Add(status, 0, 6);
            var logBox = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(12, 10, 4, 8), Margin = new Padding(0, 2, 0, 4) };
            Theme.Border(logBox);
            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Dock = DockStyle.Fill; log.BorderStyle = BorderStyle.None;
            log.BackColor = Theme.Surface; log.ForeColor = Theme.Ink; log.Font = new Font("Consolas", 9f * Theme.FontScale);
            logBox.Controls.Add(log); panel.Controls.Add(logBox, 0, 7);
            var tools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Margin = Padding.Empty };
            // These column widths are percentages that add up to 100.
            foreach (float p in new float[] { 32, 24, 22, 22 }) tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, p));
            var mountRO = Button("Připojit VHDX jen pro čtení…", () => Mount(false), false, "disk");
            mountRO.Margin = new Padding(0, 6, 8, 6); tools.Controls.Add(mountRO, 0, 0);
            var mountRW = Button("Odpojit VHDX…", () => Mount(true), false, "external");
            mountRW.Margin = new Padding(0, 6, 8, 6); tools.Controls.Add(mountRW, 1, 0);
            var openLog = Button("Protokoly", OpenLogs, false, "folder");
            openLog.Margin = new Padding(0, 6, 8, 6); tools.Controls.Add(openLog, 2, 0);
            var help = Button("Nápověda", Help, false, "help");
            help.Margin = new Padding(0, 6, 0, 6); tools.Controls.Add(help, 3, 0);
            panel.Controls.Add(tools, 0, 8);
            // Changing the format clears the output path, because BrowseOutput chose its filter
            // and extension for the previous format. Mode 3 keeps the choice in memory, and mode 1
            // saves it to Options. SetMode also sets SelectedIndex, which re-enters this handler
            // with the new mode already stored.
            outputFormat.SelectedIndexChanged += (s, e) => {
                output.Text = "";
                if (mode == 3) imageOutputVhdx = outputFormat.SelectedIndex == 1;
                else if (mode == 1) { options.OutputVhdx = outputFormat.SelectedIndex == 1; options.Save(); }
                Summary();
            };
            // SetMode runs while homeView is still null, so it only sets up the work page.
            // BuildHome then adds the overview, and Home shows it as the starting page.
            SetMode(0);
            BuildHome();
            Home();
            // Repair of interrupted operations is awaited before the first disk listing, so disks
            // it returns to their earlier state are listed only after that step.
            Shown += async (s, e) => {
                await RepairInterrupted();
                await RefreshDisks();
            };
            // Each device message restarts this 1400 ms timer, so a burst of messages leads to one
            // refresh 1.4 s after the last message.
            deviceTimer.Interval = 1400;
            // Stopping the timer first makes it fire once. The refresh is skipped, not queued, if
            // a job or listing is running.
            deviceTimer.Tick += async (s, e) => {
                deviceTimer.Stop();
                if (!busy && !loading) await RefreshDisks();
            };
            // Closing is refused while a job runs, so the user must stop it and wait for
            // SetBusy(false) before the window can close.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, "Nejprve operaci zastavte a počkejte na uzavření disku.", "DiskClone"); } };
        }
        Label Label(string s) { return new Label { Text = s, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Ink }; }
        void Style(Button b) { b.Dock = DockStyle.Fill; b.Font = Theme.Font(9.75f); b.Margin = new Padding(6, 6, 0, 5); }
        /// <summary>
        /// Every button built here is a UiButton, and the given action runs on each click with no
        /// arguments.
        /// </summary>
        Button Button(string text, Action action, bool primary = false, string glyph = null) { var b = new UiButton { Text = text, Primary = primary, Glyph = glyph }; Style(b); b.Click += (s, e) => action(); return b; }
        NavButton SideLink(string text, string glyph, Action action) {
            var link = new NavButton { Text = text, Glyph = glyph, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 2), Font = Theme.Font(9.75f) };
            link.Click += (s, e) => action();
            return link;
        }
        /// <summary>
        /// Shows the overview page unless a job or listing is running or the page is not built yet,
        /// then clears all mode links and marks the overview link active.
        /// </summary>
        void Home() {
            if (busy || loading || homeView == null) return;
            workView.Visible = false; homeView.Visible = true;
            foreach (var item in navigation) item.Active = false;
            homeLink.Active = true;
        }
        void BuildHome() {
            // The rows are heading, hint, the tile grid (four 108-pixel rows plus top margin), the
            // drive list taking the remaining height, and a status line.
            int[] rows = { 50, 34, 442, 0, 28 };
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, BackColor = Theme.Canvas };
            foreach (int height in rows) page.RowStyles.Add(height == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
            page.Controls.Add(new Label { Text = "Přehled", Font = Theme.Font(17, true), ForeColor = Theme.Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 0, 0);
            page.Controls.Add(new Label { Text = "Vyberte úlohu. Každá změna disku vyžaduje kontrolu a potvrzení.", ForeColor = Theme.Ink, Dock = DockStyle.Fill, Margin = new Padding(2, 0, 0, 0) }, 0, 1);

            var tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Margin = new Padding(0, 6, 0, 0) };
            for (int i = 0; i < 2; i++) tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); for (int i = 0; i < 4; i++) tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            string[] titles = {
                "Klonovat disk\n\nÚplný přenos oddílů a dat na jiný fyzický disk.",
                "Zálohovat disk\n\nVytvořit bezpečnou kopii ve formátu IMG nebo VHDX.",
                "IMG → disk\n\nObnovit celý obraz na vybraný cílový disk.",
                "Upravit nebo převést IMG\n\nNová kopie IMG/VHDX s volitelnou změnou oddílů.",
                "Rozložení oddílů\n\nPřehled velikostí, návrh změn pro NTFS, FAT32 a exFAT.",
                "Nastavení\n\nOvěřování kopie, velikost bufferu a volby přenosu.",
                "Záchrana poškozeného disku\n\nKopie do obrazu s mapou vadných míst a pokračováním po odpojení.",
                "Mapa disku\n\nAnalýza čitelnosti bez kopie. Poškozenému disku může uškodit."
            };
            for (int i = 0; i < titles.Length; i++) {
                int n = i;
                // The tile index picks the action: 0 to 3 open the matching work mode, 4 the
                // partition editor, 5 settings, 6 a rescue copy and 7 a scan-only rescue (n == 7).
                // For example, i = 6 fails the first three tests and calls OpenRescue(false).
                Action action = i < 4 ? new Action(() => SetMode(n)) : i == 5 ? new Action(Settings) : i == 4 ? new Action(OpenPartitions) : new Action(() => OpenRescue(n == 7));
                // Tiles go two per row, with i % 2 as the column and i / 2 as the row, so tile 5
                // lands in column 1, row 2. Left-column tiles get a right margin as the gap, and
                // the first text line becomes the accessible name.
                var tile = new ActionTile(titles[i], i) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, i % 2 == 0 ? 12 : 0, 12), AccessibleName = titles[i].Split('\n')[0] };
                tile.Click += (s, e) => action();
                tiles.Controls.Add(tile, i % 2, i / 2);
            }
            page.Controls.Add(tiles, 0, 2);

            var driveArea = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Margin = new Padding(0, 6, 0, 0) };
            driveArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); driveArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            driveArea.Controls.Add(new Label { Text = "Dostupné disky", Font = Theme.Font(9, true), ForeColor = Theme.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 0, 0, 0) }, 0, 0);
            driveCards.BackColor = Theme.Canvas; driveCards.Margin = Padding.Empty;
            driveArea.Controls.Add(driveCards, 0, 1);
            page.Controls.Add(driveArea, 0, 3);
            homeStatus.Dock = DockStyle.Fill; homeStatus.Font = Theme.Font(9); homeStatus.ForeColor = Theme.Muted; homeStatus.TextAlign = ContentAlignment.MiddleLeft; homeStatus.Text = "Načítám dostupná zařízení…";
            page.Controls.Add(homeStatus, 0, 4);
            // The overview is added to the same panel as the work page, and Home and SetMode
            // toggle the Visible flag of each.
            content.Controls.Add(page); homeView = page;
        }
        /// <summary>
        /// As an async void method, it catches and shows its own exceptions because the click
        /// handler cannot observe them. `loading` blocks other entry points both while disks are
        /// listed off the UI thread and while the modal rescue dialog is open. System disks are
        /// removed before the dialog receives the list.
        /// </summary>
        async void OpenRescue(bool scanOnly) {
            if (busy || loading) return;
            if (!Program.Admin()) { MessageBox.Show(this, "Spusťte aplikaci jako správce."); return; }
            try {
                loading = true;
                DiskInfo[] all = await Task.Run(() => WindowsStorage.List());
                DiskInfo[] disks = all.Where(d => !d.System).ToArray();
                using (var form = new RescueForm(disks, scanOnly, options)) { form.ShowDialog(this); }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            finally { loading = false; }
        }
        /// <summary>
        /// This follows the same pattern as OpenRescue. The editor also receives the current target
        /// selection (null if none) and the current image path text.
        /// </summary>
        async void OpenPartitions() {
            if (busy || loading) return;
            if (!Program.Admin()) { MessageBox.Show(this, "Spusťte aplikaci jako správce."); return; }
            try {
                loading = true;
                DiskInfo[] all = await Task.Run(() => WindowsStorage.List());
                DiskInfo[] disks = all.Where(d => !d.System).ToArray();
                using (var editor = new PartitionEditor(disks, target.SelectedItem as DiskInfo, input.Text, options)) editor.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            finally { loading = false; }
        }
        /// <summary>
        /// Switches the work page to mode m, which must be 0 to 3 to index the four-entry arrays.
        /// It hides the overview, sets the title and hint, marks the nav link, then shows, enables
        /// and re-labels the grid cells for the mode. It also clears the output path left from the
        /// previous mode.
        /// </summary>
        void SetMode(int m) {
            if (busy || loading) return;
            if (homeView != null) homeView.Visible = false;
            if (workView != null) workView.Visible = true;
            mode = m;
            string[] titles = {"Úplný klon disku", "Záloha celého disku", "Obnovení IMG na disk", "Úprava / převod obrazu"};
            string[] detail = {"Přeneste všechny sektory, oddíly i zaváděcí data na nový disk.", "Zvolte výstupní formát IMG nebo připojitelný VHDX. Kopie vzniká přímo, bez mezisouboru IMG.", "Zapište úplný obraz na stejně velký nebo větší fyzický disk.", "Uložte novou kopii IMG nebo VHDX. Úpravy oddílů zapněte volbou níže."};
            title.Text = titles[m];
            intro.Text = detail[m] + "\nSystémový disk použijte z jiného Windows nebo WinPE.";
            for (int i = 0; i < 4; i++) navigation[i].Active = i == m;
            if (homeLink != null) homeLink.Active = false;
            // The source disk is used in modes 0 and 1. The image box is hidden in mode 1, where
            // its row shows the format list, and in mode 3 the source row gives its cell to the
            // format list.
            source.Enabled = m < 2; input.Visible = m != 1; source.Visible = m != 3;
            if (m == 3) {
                // In conversion mode the source disk row is hidden, so the format list moves into
                // cell (1,0) and that row's label is renamed; the hidden source list leaves that cell,
                // since Mono's layout keeps a cell for hidden controls. Other modes move the list back
                // into the panel beside the image path.
                if (outputFormat.Parent != fields) { outputFormat.Parent.Controls.Remove(outputFormat); fields.SetCellPosition(source, new TableLayoutPanelCellPosition(1, 4)); fields.Controls.Add(outputFormat, 1, 0); }
                ((Label)fields.GetControlFromPosition(0, 0)).Text = "Výstupní formát";
                // This restores the session choice for mode 3. Setting it fires the format
                // handler, which stores the same value back.
                outputFormat.SelectedIndex = imageOutputVhdx ? 1 : 0;
            } else {
                // Moving the list back beside the image box and returning the source list to cell
                // (1,0) undoes the mode 3 layout; this is skipped if the list is already there.
                if (outputFormat.Parent != input.Parent) { outputFormat.Parent.Controls.Remove(outputFormat); input.Parent.Controls.Add(outputFormat); fields.SetCellPosition(source, new TableLayoutPanelCellPosition(1, 0)); }
                ((Label)fields.GetControlFromPosition(0, 0)).Text = "Zdrojový disk";
                // Mode 1 loads the saved format. Modes 0 and 2 keep whatever index is set, but the
                // list is hidden just below.
                if (m == 1) outputFormat.SelectedIndex = options.OutputVhdx ? 1 : 0;
            }
            outputFormat.Visible = m == 1 || m == 3; outputFormat.Enabled = m == 1 || m == 3;
            ((Label)fields.GetControlFromPosition(0, 1)).Text = m == 1 ? "Výstupní formát" : "Zdrojový IMG";
            // Enable rules per mode: the image input in 2 and 3, the target disk in 0 and 2, and
            // the output file in 1 and 3.
            input.Enabled = m >= 2; target.Enabled = m == 0 || m == 2; output.Enabled = m == 1 || m == 3; output.Text = "";
            // Cell (2,1) holds the image browse button and cell (2,3) the save-as button, and each
            // is enabled in the same modes as the box it fills.
            fields.GetControlFromPosition(2, 1).Enabled = m >= 2; fields.GetControlFromPosition(2, 3).Enabled = m == 1 || m == 3;
            Summary();
        }
        /// <summary>
        /// Rebuilds the text under the fields. Modes 0 and 2 overwrite a disk, so the text warns
        /// and names the chosen target. Other modes show the output format (in 1 and 3), the
        /// read-only source, and the verify, sector and buffer settings. Rescue is mentioned only
        /// for modes 0 and 1, matching StartJob, which passes it only when mode &lt; 2.
        /// </summary>
        void Summary() {
            bool overwrite = mode == 0 || mode == 2;
            summary.Text = overwrite ? "POZOR: všechny oddíly a data na cílovém disku budou přepsány.\n" + (target.SelectedItem == null ? "Vyberte cílový disk." : target.SelectedItem.ToString()) :
                ((mode == 1 || mode == 3 ? "Výstup: " + (outputFormat.SelectedIndex == 1 ? "VHDX (512 B)" : "RAW IMG") + ". " : "") + "Zdroj se otevírá jen pro čtení.\nOvěření SHA-256: " + (options.Verify ? "zapnuto" : "vypnuto") + (options.Rescue && mode < 2 ? " · záchranný režim" : "") + " · sektor externího IMG: " + options.Sector + " B · buffer: " + options.BufferMiB + " MiB");
        }
        /// <summary>
        /// Reloads disks off the UI thread and rebuilds both lists and the drive cards. Previous
        /// selections are kept by disk Number: if disk 2 was the target and is still present and
        /// not a system disk, it is selected again; otherwise the selection becomes null. Errors go
        /// to the log and status line, and finally clears the flags so a failure does not lock the
        /// UI.
        /// </summary>
        async Task RefreshDisks() {
            if (busy || loading) return;
            loading = true; refresh.Enabled = false;
            try {
                DiskInfo[] old = new DiskInfo[] { source.SelectedItem as DiskInfo, target.SelectedItem as DiskInfo };
                // -1 stands for no selection; FirstOrDefault then finds no match and the list ends
                // up with nothing selected.
                int sn = old[0] == null ? -1 : old[0].Number, tn = old[1] == null ? -1 : old[1].Number;
                DiskInfo[] disks = await Task.Run(() => WindowsStorage.Dashboard());
                source.Items.Clear(); target.Items.Clear();
                foreach (var item in disks.Where(x => !x.System)) { source.Items.Add(item); target.Items.Add(item); }
                source.SelectedItem = disks.FirstOrDefault(d => d.Number == sn && !d.System);
                target.SelectedItem = disks.FirstOrDefault(d => d.Number == tn && !d.System);
                // This count includes system disks, which get a card but are not offered in the
                // lists.
                status.Text = "Nalezeno fyzických disků: " + disks.Length;
                homeStatus.Text = status.Text;
                while (driveCards.Controls.Count > 0) driveCards.Controls[0].Dispose();
                foreach (DiskInfo item in disks) {
                    var card = new DiskCard(item);
                    // Clicking a card makes that disk the source and opens backup mode 1, while a
                    // system disk card only shows a note.
                    card.Click += (senderControl, eventArgs) => {
                        if (busy || loading) return;
                        if (item.System) { homeStatus.Text = "Systémový disk klonujte z jiného Windows nebo WinPE. Zde je zobrazen pouze informativně."; return; }
                        source.SelectedItem = item; SetMode(1);
                    };
                    driveCards.Controls.Add(card);
                }
                if (disks.Length == 0) {
                    driveCards.Controls.Add(new Label { Text = "Nejsou dostupné žádné disky. Zkuste Obnovit disky nebo spusťte program jako správce.", AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(Theme.S(2), Theme.S(6), 0, 0) });
                }
            }
            catch (Exception ex) { Append(ex.Message); status.Text = "Seznam disků se nepodařilo načíst."; }
            finally { loading = false; refresh.Enabled = true; }
        }
        /// <summary>
        /// Only .img files can be picked as input, and the TextChanged handler refreshes the
        /// summary after the path changes.
        /// </summary>
        void BrowseInput() { if (busy) return; using (var d = new OpenFileDialog { Filter = "Úplný RAW obraz (*.img)|*.img", Title = "Vyberte úplný obraz disku" }) if (d.ShowDialog(this) == DialogResult.OK) input.Text = d.FileName; }
        /// <summary>
        /// Picks the output file for mode 1 or 3, using a filter and default extension that match
        /// the selected format.
        /// </summary>
        void BrowseOutput() {
            if (busy) return;
            if (mode != 1 && mode != 3) { MessageBox.Show(this, "Nejprve vyberte zálohu disku nebo převod IMG → VHDX."); return; }
            bool vhdx = outputFormat.SelectedIndex == 1;
            using (var d = new SaveFileDialog { Filter = vhdx ? "Virtuální disk (*.vhdx)|*.vhdx" : "RAW obraz (*.img)|*.img", DefaultExt = vhdx ? "vhdx" : "img", AddExtension = true, OverwritePrompt = false })
                if (d.ShowDialog(this) == DialogResult.OK) {
                    // The dialog's own overwrite prompt is off. Instead, an existing file of that
                    // name, or an existing sidecar named after it plus .diskclone.json, is refused
                    // and no path is stored.
                    if (File.Exists(d.FileName) || File.Exists(d.FileName + ".diskclone.json")) { MessageBox.Show(this, "Soubor už existuje. DiskClone existující soubory nepřepisuje; zvolte nový název.", "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    output.Text = d.FileName;
                }
        }
        /// <summary>
        /// This modal dialog edits the shared Options, and values are saved only when Save is
        /// pressed. The summary is refreshed after the dialog closes either way.
        /// </summary>
        void Settings() {
            if (busy || loading) return;
            using (var f = new Form { Text = "Nastavení DiskClone", Size = new Size(590, 480), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
                Theme.Apply(f);
                var t = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 16), ColumnCount = 1, RowCount = 8, BackColor = Theme.Canvas };
                int[] rows = { 40, 56, 32, 40, 32, 40, 78, 50 }; foreach (int row in rows) t.RowStyles.Add(new RowStyle(SizeType.Absolute, row));
                var verify = new CheckBox { Text = "Ověřit zapsanou kopii pomocí SHA-256", Checked = options.Verify, Dock = DockStyle.Fill };
                var sector = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                sector.Items.AddRange(new object[] { "512 B", "4096 B (4Kn)" }); sector.SelectedIndex = options.Sector == 4096 ? 1 : 0;
                var buffer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                int[] sizes = {1, 4, 16, 32, 64}; foreach (int x in sizes) buffer.Items.Add(x + " MiB");
                // IndexOf returns -1 for a buffer size not in the list, so Math.Max falls back to
                // the first entry, 1 MiB.
                buffer.SelectedIndex = Math.Max(0, Array.IndexOf(sizes, options.BufferMiB));
                var rescue = new CheckBox { Text = "Záchranný režim: pokračovat přes nečitelné sektory zdrojového disku\n(nahradí je nulami a uloží jejich mapu; kopie pak není úplná)", Checked = options.Rescue, Dock = DockStyle.Fill };
                t.Controls.Add(verify, 0, 0); t.Controls.Add(rescue, 0, 1); t.Controls.Add(Label("Logický sektor externího IMG bez metadat:"), 0, 2); t.Controls.Add(sector, 0, 3); t.Controls.Add(Label("Buffer čtení, zápisu a ověřování:"), 0, 4); t.Controls.Add(buffer, 0, 5);
                var warn = Label("Vyzkoušejte 16 nebo 32 MiB. Vyšší hodnota nemusí být rychlejší.\nVětší buffer spotřebuje více RAM a může prodloužit čekání\nna zastavení aktuálního bloku."); warn.ForeColor = Theme.Muted; warn.Font = Theme.Font(9.5f); t.Controls.Add(warn, 0, 6);
                // The sector is stored as 4096 for the second entry and 512 otherwise. The buffer
                // size comes from the same array that filled the list, so index and value stay
                // aligned.
                var ok = Button("Uložit", () => { options.Verify = verify.Checked; options.Rescue = rescue.Checked; options.Sector = sector.SelectedIndex == 1 ? 4096 : 512; options.BufferMiB = sizes[buffer.SelectedIndex]; options.Save(); f.DialogResult = DialogResult.OK; }, true);
                ok.Dock = DockStyle.Top; ok.Height = 38; ok.Margin = new Padding(0, 8, 0, 0); t.Controls.Add(ok, 0, 7);
                f.Controls.Add(t); f.ShowDialog(this); Summary();
            }
        }
        /// <summary>
        /// Returns true only after the user types exactly SMAZAT followed by the disk number, for
        /// example "SMAZAT 3" for disk 3. The case-sensitive match keeps the button disabled until
        /// the text is right, and closing the dialog any other way returns false.
        /// </summary>
        bool Confirm(DiskInfo d) {
            using (var f = new Form { Text = "Potvrzení přepsání disku", Size = new Size(660, 300), StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false }) {
                Theme.Apply(f);
                var t = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 16), RowCount = 3, BackColor = Theme.Canvas }; t.RowStyles.Add(new RowStyle(SizeType.Absolute, 105)); t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); t.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                t.Controls.Add(Label("Budou přepsána všechna data na tomto disku:\n" + d + "\nPro potvrzení napište přesně: SMAZAT " + d.Number), 0, 0);
                var box = new TextBox { Dock = DockStyle.Fill }; t.Controls.Add(box, 0, 1);
                var yes = Button("Potvrdit přepsání cíle", () => { if (box.Text == "SMAZAT " + d.Number) f.DialogResult = DialogResult.OK; }, true);
                yes.Dock = DockStyle.Top; yes.Height = 38; yes.Margin = new Padding(0, 8, 0, 0); yes.Enabled = false;
                box.TextChanged += (s, e) => yes.Enabled = box.Text == "SMAZAT " + d.Number;
                t.Controls.Add(yes, 0, 2); f.Controls.Add(t); return f.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// Applies the busy state to every control that starts work and asks Power to keep the
        /// machine awake while busy. Clearing it returns the progress bar from marquee style, then
        /// disposes and drops the cancellation source, so a later Stop click has nothing to cancel.
        /// </summary>
        void SetBusy(bool value) {
            busy = value;
            Power.KeepAwake(value);
            foreach (var item in navigation) item.Enabled = !value;
            fields.Enabled=!value; resizeBefore.Enabled=!value; start.Enabled=!value; stop.Enabled=value; refresh.Enabled=!value;
            if (!value) { progress.Style=ProgressBarStyle.Continuous; cancel?.Dispose(); cancel=null; }
        }
        /// <summary>
        /// Runs the selected operation in a fixed order: check inputs, optionally build a partition
        /// plan, ask for overwrite confirmation, then set busy and run on a worker thread.
        /// Cancelling any step before SetBusy returns without changing state.
        /// </summary>
        async Task StartJob() {
            if (busy || loading) return;
            if (!Program.Admin()) { MessageBox.Show(this, "Spusťte DiskClone jako správce."); return; }
            // Job.Mode refines the UI mode by output format. Mode 1 with VHDX becomes 4, mode 3
            // with RAW IMG becomes 5, and all others keep their value, so mode 3 with VHDX stays
            // 3. Rescue is passed only for modes 0 and 1, which read a disk.
            var j = new Job { Mode=mode==1&&outputFormat.SelectedIndex==1?4:(mode==3&&outputFormat.SelectedIndex==0?5:mode), Source=source.SelectedItem as DiskInfo, Target=target.SelectedItem as DiskInfo,
                Input=input.Text, Output=output.Text, Verify=options.Verify, Sector=options.Sector, BufferMiB=options.BufferMiB, Rescue=options.Rescue&&mode<2 };
            // Each mode needs its own inputs: a source disk for 0 and 1, a target disk for 0 and
            // 2, an existing image file for 2 and 3, and an output path for 1 and 3.
            if ((mode<2&&j.Source==null)||((mode==0||mode==2)&&j.Target==null)||(mode>=2&&!File.Exists(j.Input))||((mode==1||mode==3)&&string.IsNullOrWhiteSpace(j.Output))) { MessageBox.Show(this,"Vyberte zdroj a cíl operace."); return; }
            PartitionRestoreJob layoutJob = null;
            // Reading the layout runs off the UI thread, so `loading` and the disabled fields
            // block other actions meanwhile. A null plan means the editor was cancelled, and
            // finally restores the flags even on that early return.
            if (resizeBefore.Checked) {
                try {
                    loading = true; fields.Enabled = false; resizeBefore.Enabled = false;
                    layoutJob = await PrepareLayoutJob(j);
                    if (layoutJob == null) return;
                } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Návrh oddílů"); return; }
                finally { loading = false; fields.Enabled = true; resizeBefore.Enabled = true; }
            }
            // Confirmation is asked only in the overwrite modes, after any plan was accepted. The
            // matching phrase is then copied into the job and, if there is one, the layout job.
            if ((mode == 0 || mode == 2) && !Confirm(j.Target)) return;
            if (j.Target != null && (mode == 0 || mode == 2)) j.Confirmation = "SMAZAT " + j.Target.Number;
            if (layoutJob != null) layoutJob.Confirmation = j.Confirmation;
            // Speed state is reset here so Report treats its first call as the start of a new
            // stage.
            SetBusy(true); cancel=new CancellationTokenSource(); progress.Value=0; speedStage=""; stageWatch.Reset(); Append("Buffer: "+j.BufferMiB+" MiB"); Append("Spouštím: "+title.Text+" · "+DateTime.Now.ToString("g"));
            // The worker runs either the plain operation or, when a plan was prepared, the
            // partition restore workflow, and both report through Report. The token is read from
            // `cancel` when the worker starts, before finally disposes the source.
            try { string result = await Task.Run(() => layoutJob == null ? Operations.Run(j, cancel.Token, Report) : PartitionWorkflow.Restore(layoutJob, cancel.Token, Report)); status.Text = "Dokončeno"; progress.Value = 100; Append(result); MessageBox.Show(this, result, "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (OperationCanceledException) { status.Text = (mode==0||mode==2)?"Zastaveno. Pokud už začal zápis, je cílový disk neúplný.":"Zastaveno. Neúplný výstupní soubor byl odstraněn."; Append(status.Text); }
            catch (Exception ex) { status.Text="Operace selhala"; Append(ex.Message); MessageBox.Show(this,ex.Message,"DiskClone",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            finally { SetBusy(false); }
        }
        /// <summary>
        /// Turns a Job into a PartitionRestoreJob after the user edits a plan. The layout is read
        /// from the source disk for Job modes 0, 1 and 4, and otherwise from the input image using
        /// the configured sector size. Image outputs (modes 1, 3, 4, 5) start from the layout's own
        /// capacity, and disk targets from the target size. Returns null unless the editor closes
        /// with OK.
        /// </summary>
        async Task<PartitionRestoreJob> PrepareLayoutJob(Job job) {
            bool fromDisk = job.Mode == 0 || job.Mode == 1 || job.Mode == 4;
            bool targetImage = job.Mode == 1 || job.Mode == 3 || job.Mode == 4 || job.Mode == 5;
            PartitionLayout layout = await Task.Run(() => fromDisk ? LayoutReader.CopySource(job.Source) : LayoutReader.Image(job.Input, job.Sector));
            long capacity = targetImage ? layout.Capacity : job.Target.Size;
            bool saveVhdx = job.Mode == 3 || job.Mode == 4;
            // VHDX output (modes 3 and 4) rounds the capacity up to a whole MiB: 1,000,000,000
            // bytes becomes 954 × 1,048,576 = 1,000,341,504. `checked` turns an overflow near
            // long.MaxValue into an OverflowException, which StartJob shows.
            if (saveVhdx) capacity = checked((capacity + (1024L * 1024L) - 1) / (1024L * 1024L) * (1024L * 1024L));
            // For image outputs, the editor gets no disk list and no target disk.
            DiskInfo[] disks = targetImage ? new DiskInfo[0] : new [] { job.Target };
            using (var editor = new PartitionEditor(disks, targetImage ? null : job.Target, fromDisk ? job.Source.ToString() : job.Input, options)) {
                editor.ConfigurePlanning(layout, capacity, !targetImage, "");
                if (editor.ShowDialog(this) != DialogResult.OK) return null;
                PartitionPlan plan = editor.ResultPlan;
                // The editor may have changed the capacity, so for VHDX output it is rounded to a
                // MiB again and the plan is validated once more.
                if (saveVhdx) { plan.Capacity = checked((plan.Capacity + (1024L * 1024L) - 1) / (1024L * 1024L) * (1024L * 1024L)); plan.Validate(); }
                return new PartitionRestoreJob { Image=job.Input, Source=fromDisk?job.Source:null, Target=targetImage?null:job.Target, Output=job.Output,
                    SaveOnly=targetImage, SaveVhdx=saveVhdx, Plan=plan, Directory=editor.WorkingDirectory, KeepWork=editor.RetainWorking,
                    BufferMiB=job.BufferMiB, Verify=job.Verify };
            }
        }
        /// <summary>
        /// Progress callback called from the worker thread; a change of stage name restarts the
        /// speed measurement. Updates within 180 ms of the last one are dropped, except the first
        /// (done 0) and last (done equals total). total == 1 marks a step with no byte count: the
        /// bar turns to marquee, the status shows only the stage, and the step is logged when done
        /// is 0.
        /// </summary>
        void Report(long done,long total,string stage){
            if (stage != speedStage) { speedStage = stage; stageStartBytes = done; stageWatch.Restart(); }
            DateTime now=DateTime.UtcNow;
            if(done!=total && done>0 && (now-lastProgress).TotalMilliseconds<180)return;
            lastProgress=now;
            double seconds=stageWatch.Elapsed.TotalSeconds;
            // Speed counts only bytes since the stage began: 512 MiB in 4 s gives 128.0 MiB/s.
            // Below 0.05 s of elapsed time, no speed is shown.
            double mibPerSecond=seconds>0.05?Math.Max(0,done-stageStartBytes)/1048576.0/seconds:0;
            string speed=mibPerSecond>0?" · "+mibPerSecond.ToString("0.0")+" MiB/s":"";
            // Remaining time appears after 3 s in a stage. With 10 GiB left at 128 MiB/s, 10240 /
            // 128 = 80 s, shown as "1 min 20 s".
            if(mibPerSecond>0 && seconds>3 && total>1 && done<total) speed+=" · zbývá "+Remaining((total-done)/1048576.0/mibPerSecond);
            // Controls are changed only through BeginInvoke on the UI thread, and the update is
            // skipped once the form is disposed or has no handle.
            if(!IsDisposed && IsHandleCreated) BeginInvoke((Action)(()=>{
                // The percentage is clamped to the range 0 to 100 and is 0 when total is 0.
                progress.Value=(int)Math.Max(0,Math.Min(100,(total==0?0:done*100.0/total)));
                progress.Style=total==1?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
                status.Text=total==1?stage:stage+" · "+(done/1073741824.0).ToString("0.00")+" / "+(total/1073741824.0).ToString("0.00")+" GiB"+speed;
                if(done==0 && total==1)Append(stage);
            }));
        }
        /// <summary>
        /// Formats seconds as hours and minutes, minutes and seconds, or seconds alone: 3725 s
        /// gives "1 h 02 min" and 95 s gives "1 min 35 s". Negative, NaN or infinite input gives a
        /// dash.
        /// </summary>
        static string Remaining(double seconds) {
            if(seconds<0 || double.IsNaN(seconds) || double.IsInfinity(seconds))return "—";
            var span=TimeSpan.FromSeconds(seconds);
            if(span.TotalHours>=1)return (int)span.TotalHours+" h "+span.Minutes.ToString("00")+" min";
            if(span.TotalMinutes>=1)return span.Minutes+" min "+span.Seconds.ToString("00")+" s";
            return span.Seconds+" s";
        }
        /// <summary>
        /// Each entry is followed by a blank line in the window and is also written to ActivityLog.
        /// </summary>
        void Append(string s){ log.AppendText(s+Environment.NewLine+Environment.NewLine); ActivityLog.Write(s); }
        /// <summary>
        /// Opens the log folder in Explorer after creating it if needed. A null folder does
        /// nothing, and other errors are shown in a message box.
        /// </summary>
        void OpenLogs() {
            string folder = ActivityLog.Folder;
            if (folder == null) return;
            try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute=true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "DiskClone"); }
        }
        /// <summary>
        /// Mounts an image read-only or unmounts it through WindowsStorage.Ps. Names containing
        /// ".partial." in any case are refused. The form is busy during the call, but Stop is
        /// disabled because no cancellation source is created here.
        /// </summary>
        async void Mount(bool unmount) { if (busy || loading) return; if (!Program.Admin()) { MessageBox.Show(this,"Spusťte aplikaci jako správce."); return; } using (var d=new OpenFileDialog{Filter="Virtuální disk (*.vhdx)|*.vhdx",Title=unmount?"Odpojit obraz":"Připojit obraz pouze pro čtení"}){ if(d.ShowDialog(this)!=DialogResult.OK)return; if(d.FileName.IndexOf(".partial.",StringComparison.OrdinalIgnoreCase)>=0){MessageBox.Show(this,"Neúplný obraz nelze připojit.");return;} SetBusy(true); stop.Enabled=false; try{ await Task.Run(()=>WindowsStorage.Ps(unmount?"Dismount":"Mount",new PathRequest<string>(d.FileName))); Append(unmount?"VHDX odpojen.":"VHDX připojen pouze pro čtení. Pokud jednotka není vidět, zkontrolujte Správu disků (shodné identifikátory, neznámý nebo šifrovaný systém souborů)."); }catch(Exception ex){MessageBox.Show(this,ex.Message);} finally{SetBusy(false);} } }
        void Help() { MessageBox.Show(this, "1. Disk → disk: přímá sektorová kopie.\n2. Disk → IMG: kompletní záloha do souboru.\n3. IMG → disk: obnovení zálohy včetně oddílů a bootovacích dat.\n4. IMG → VHDX: virtuální disk pro čtení ve Windows (512 B).\n\nCíl musí být stejně velký nebo větší a mít stejný logický sektor. Oddíly se automaticky nezvětšují. Systémové a používané disky nelze klonovat za běhu; spusťte aplikaci z jiného systému/WinPE. Pevný cílový disk zůstává offline; USB médium je po dobu kopírování uzamčeno.\n\nPřed prvním startem klonu odpojte původní disk. Přenos Windows do jiného počítače ani oprava poškozených dat nejsou zaručeny.\n\nPodrobnosti: CTI_ME.txt vedle aplikace.", "DiskClone · nápověda"); }
        /// <summary>
        /// Asks what to do with disks the journal lists from an unfinished operation. Yes restores
        /// each disk and forgets its entry only if the restore succeeds, so failed disks are asked
        /// about again at the next start. No forgets all entries without changes, and Cancel keeps
        /// them all. A failure is reported per disk and does not stop the loop.
        /// </summary>
        async Task RepairInterrupted() {
            DiskInfo[] pending=DiskJournal.Pending(); if(pending.Length==0)return;
            string text=string.Join("\n",pending.Select(d=>"Disk "+d.Number+" · "+d.Name+(string.IsNullOrWhiteSpace(d.Serial)?"":" · SN "+d.Serial)));
            DialogResult answer=MessageBox.Show(this,"Předchozí operace DiskClone nebyla dokončena a tyto disky mohly zůstat offline nebo jen pro čtení:\n\n"+text+"\n\nAno = vrátit původní stav disků\nNe = záznam zahodit, stav neměnit\nStorno = zeptat se při příštím spuštění","DiskClone · nedokončená operace",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);
            if(answer==DialogResult.Cancel)return;
            foreach(DiskInfo item in pending){
                if(answer==DialogResult.No){DiskJournal.Forget(item);continue;}
                try{await Task.Run(()=>WindowsStorage.Restore(item));DiskJournal.Forget(item);}
                catch(Exception ex){MessageBox.Show(this,"Disk "+item.Number+" se nepodařilo vrátit do původního stavu:\n"+ex.Message+"\n\nRuční postup je v CTI_ME.txt (část OBNOVA PO PŘERUŠENÍ)." ,"DiskClone");}
            }
        }
        /// <summary>
        /// After normal handling, message 0x0219 always calls WindowsStorage.InvalidateList, but it
        /// restarts the refresh timer only when no job is running.
        /// </summary>
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            if (m.Msg == 0x0219) WindowsStorage.InvalidateList();
            if (m.Msg == 0x0219 && !busy) { deviceTimer.Stop(); deviceTimer.Start(); }
        }
        /// <summary>
        /// Disposes the device timer and any remaining cancellation source together with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) { deviceTimer.Dispose(); cancel?.Dispose(); } base.Dispose(disposing);
        }
    }
}
