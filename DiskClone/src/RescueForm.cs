/*
 * Shows a window for choosing a damaged disk and an image file, then runs a rescue copy or a
 * read-only scan on a worker thread while it shows the growing map, the progress and a log. The
 * Start button calls Run, which builds a RescueJob and awaits RescueOperation.Run. The worker
 * sends progress through Report, which passes it to the UI thread. It also hands over the live map
 * by setting current, which a one-second timer copies into the view. Browse and Preview choose the
 * output file and show any saved map, so that a stopped job can be resumed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DiskClone
{
    public sealed class RescueForm : Form
    {
        /// <summary>
        /// Shown as a Yes/No question before a scan-only run; Run cancels the start on any answer
        /// other than Yes.
        /// </summary>
        internal const string ScanWarning = "Analýza přečte celý disk, ale žádná data neukládá.\n\nPoškozenému disku může každé další čtení uškodit a disk může během analýzy selhat úplně. Data, která by šla dnes zachránit, pak už zachránit nepůjdou.\n\nPokud vám na datech záleží, použijte raději Záchranu poškozeného disku: vytvoří stejnou mapu a data přitom rovnou ukládá.\n\nChcete přesto spustit jen analýzu?";
        /// <summary>
        /// Set once in the constructor. It picks the scan or rescue wording, the map path Preview
        /// looks for and the ScanOnly flag of the job.
        /// </summary>
        readonly bool scanOnly;
        readonly Options options;
        readonly ComboBox source;
        readonly TextBox output;
        readonly NumericUpDown timeout;
        readonly RescueMapView view;
        readonly ProgressBar progress;
        readonly Label status;
        readonly Label summary;
        readonly TextBox log;
        readonly Button start;
        readonly Button stop;
        readonly Button close;
        readonly System.Windows.Forms.Timer refresh;
        /// <summary>
        /// Run creates a new one for each job. The Stop button cancels it, and the worker receives
        /// its token.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// Latest map of the running or previewed job. The worker thread assigns it through the
        /// callback in Run, and the refresh timer and the end of Run read it on the UI thread.
        /// </summary>
        RescueMap current;
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false). It makes Run and Browse return at once
        /// and keeps the form from closing.
        /// </summary>
        bool busy;
        /// <summary>
        /// UTC time of the last numeric progress update that Report let through; MinValue lets the
        /// first one pass.
        /// </summary>
        DateTime lastReport = DateTime.MinValue;

        public RescueForm(DiskInfo[] disks, bool scan, Options preferences)
        {
            scanOnly = scan;
            options = preferences;
            Text = scan ? "DiskClone · mapa disku" : "DiskClone · záchrana poškozeného disku";
            Size = new Size(980, 800);
            MinimumSize = new Size(860, 700);
            StartPosition = FormStartPosition.CenterParent;
            Theme.Apply(this);

            source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            output = new TextBox { Dock = DockStyle.Fill };
            // Per-read limit in seconds, from 5 to 600, passed to the job as TimeoutSeconds.
            timeout = new NumericUpDown { Minimum = 5, Maximum = 600, Value = 30, Width = 80 };
            view = new RescueMapView { Dock = DockStyle.Fill };
            progress = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100 };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            summary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White };
            start = new UiButton { Primary = true, Glyph = "play" };
            stop = new UiButton { Glyph = "stop", Text = "Zastavit" };
            close = new UiButton { Text = "Zavřít" };

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(26, 14, 24, 12), BackColor = Theme.Canvas };
            // Pixel heights of the nine layout rows. The 0 entry marks the map row, which takes
            // all remaining height as 100 percent.
            int[] rows = { 46, 74, 122, 30, 0, 26, 30, 110, 56 };
            for (int i = 0; i < rows.Length; i++) layout.RowStyles.Add(rows[i] == 0 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.Absolute, rows[i]));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = scan ? "Mapa disku" : "Záchrana poškozeného disku", Font = Theme.Font(17, true), ForeColor = Theme.Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 0, 0);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = scan ? Theme.Bad : Theme.Ink, Margin = new Padding(2, 0, 0, 6), Text = scan ? "POZOR: analýza jen čte a nic neukládá. Poškozený disk může dalším čtením utrpět a data mohou být ztracena.\nNa důležitá data použijte záchrannou kopii – mapu vytvoří také a data přitom ukládá." : "Čitelná místa se ukládají do obrazu IMG, vadná se přeskakují a zkoušejí až nakonec po malých kusech.\nStav se průběžně ukládá: po zastavení, pádu nebo odpojení disku spusťte stejnou úlohu se stejným souborem a bude pokračovat." }, 0, 1);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = Theme.Surface, Padding = new Padding(14, 10, 14, 8), Margin = new Padding(0, 0, 0, 8) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            Theme.Border(panel);
            panel.Controls.Add(Caption("Poškozený disk"), 0, 0);
            panel.Controls.Add(source, 1, 0); panel.SetColumnSpan(source, 2);
            panel.Controls.Add(Caption(scan ? "Soubor budoucího obrazu" : "Záchranný obraz (.img)"), 0, 1);
            panel.Controls.Add(output, 1, 1);
            var browse = new UiButton { Text = "Vybrat…", Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 4) };
            browse.Click += delegate { Browse(); };
            panel.Controls.Add(browse, 2, 1);
            panel.Controls.Add(Caption("Limit jednoho čtení (s)"), 0, 2);
            panel.Controls.Add(timeout, 1, 2);
            layout.Controls.Add(panel, 0, 2);
            summary.ForeColor = Theme.Muted;
            summary.Text = "Zelená přečteno · šedá nečteno · žlutá odloženo · oranžová chyba čtení · červená nečitelné";
            layout.Controls.Add(summary, 0, 3);
            var mapPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(1), Margin = new Padding(0, 0, 0, 6) };
            Theme.Border(mapPanel); mapPanel.Controls.Add(view);
            layout.Controls.Add(mapPanel, 0, 4);
            layout.Controls.Add(progress, 0, 5);
            layout.Controls.Add(status, 0, 6);
            var logPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 4, 0, 4) };
            Theme.Border(logPanel); logPanel.Controls.Add(log); layout.Controls.Add(logPanel, 0, 7);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
            start.Text = scan ? "Spustit analýzu" : "Spustit / pokračovat";
            // The panel flows right to left, so adding close, stop, start in that order shows them
            // on screen as start, stop, close.
            foreach (Button b in new[] { close, stop, start })
            {
                b.AutoSize = true;
                b.MinimumSize = new Size(130, 38);
                b.Margin = new Padding(8, 8, 0, 0);
                buttons.Controls.Add(b);
            }
            layout.Controls.Add(buttons, 0, 8);

            start.Click += async delegate { await Run(); };
            // Only signals the token. The worker stops when it next checks it, and Run's
            // OperationCanceledException branch then resets the form.
            stop.Click += delegate { if (cancel != null) { cancel.Cancel(); status.Text = "Zastavuji po dokončení právě čteného bloku…"; } };
            close.Click += delegate { Close(); };
            stop.Enabled = false;
            foreach (DiskInfo disk in disks) source.Items.Add(disk);
            if (source.Items.Count > 0) source.SelectedIndex = 0;
            refresh = new System.Windows.Forms.Timer { Interval = 1000 };
            // Runs once a second while busy. If the worker has replaced the map object, the view
            // gets the new one; otherwise the view only repaints so that blocks changed in place
            // appear. The colour summary is refreshed either way.
            refresh.Tick += delegate { if (current != null) { if (view.Map != current) view.Map = current; else view.Invalidate(); summary.Text = current.Summary(); } };
            // While a job runs, closing is cancelled and the user is told to press Stop first.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show(this, "Nejprve operaci zastavte tlačítkem Zastavit. Stav se uloží a lze pokračovat později.", "DiskClone"); } };
        }

        static Label Caption(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Ink, Margin = Padding.Empty }; }

        /// <summary>
        /// Lets the user choose the image file; it does nothing while a job runs.
        /// </summary>
        void Browse()
        {
            if (busy) return;
            // OverwritePrompt is off because choosing an existing image is how an interrupted
            // rescue is continued.
            using (var save = new SaveFileDialog { Filter = "RAW obraz (*.img)|*.img", DefaultExt = "img", AddExtension = true, OverwritePrompt = false, Title = scanOnly ? "Kam se má uložit mapa (vedle budoucího obrazu)" : "Nový záchranný obraz nebo rozpracovaný obraz k pokračování" })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // A map file next to the image (MapPath with false) marks an unfinished rescue
                // that can be resumed.
                bool resuming = File.Exists(RescueOperation.MapPath(save.FileName, false));
                // In rescue mode, an existing file without such a map is refused so that an
                // unrelated file is not used as the image. Scan mode accepts any name.
                if (!scanOnly && File.Exists(save.FileName) && !resuming)
                {
                    MessageBox.Show(this, "Soubor už existuje a nepatří k rozpracované záchraně. Zvolte nový název.", "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                output.Text = save.FileName;
                Preview();
            }
        }

        /// <summary>
        /// Loads the saved map for the chosen output, if there is one, and shows it with its
        /// summary, so earlier progress is visible before resuming. The map path depends on
        /// scanOnly.
        /// </summary>
        void Preview()
        {
            // If no map file exists, the method returns before loading. Any load error is ignored
            // and leaves the view unchanged.
            try
            {
                string map = RescueOperation.MapPath(output.Text, scanOnly);
                if (!File.Exists(map)) return;
                current = RescueMap.Load(map);
                view.Map = current;
                summary.Text = "Rozpracováno: " + current.Summary();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes to the on-screen log and to ActivityLog. It changes a control, so it must run on
        /// the UI thread.
        /// </summary>
        void Append(string text) { log.AppendText(text + Environment.NewLine); ActivityLog.Write(text); }

        /// <summary>
        /// Switches between idle and running. Inputs and Close are disabled while running, Stop is
        /// enabled, Power.KeepAwake blocks sleep, and the refresh timer runs only during the job.
        /// </summary>
        void SetBusy(bool value)
        {
            busy = value;
            start.Enabled = close.Enabled = source.Enabled = output.Enabled = timeout.Enabled = !value;
            stop.Enabled = value; Power.KeepAwake(value);
            if (value) refresh.Start(); else refresh.Stop();
        }

        /// <summary>
        /// Progress callback called from the worker thread.
        /// </summary>
        void Report(long done, long total, string stage)
        {
            // BeginInvoke needs a window handle, so reports that arrive before the handle exists
            // or after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // done 0 with total 1 means stage is a text message. It is logged and switches the bar
            // to marquee instead of showing a fraction.
            bool message = done == 0 && total == 1;
            DateTime now = DateTime.UtcNow;
            // Numeric updates are limited to one per 250 ms. The final one (done equal to total)
            // and messages always pass, so the bar ends on the true value.
            if (!message && done != total && (now - lastReport).TotalMilliseconds < 250) return;
            if (!message) lastReport = now;
            // Posts the update to the UI thread without waiting, so the worker is never blocked by
            // drawing.
            BeginInvoke((Action)delegate
            {
                if (message)
                {
                    Append(stage);
                    status.Text = stage;
                    progress.Style = ProgressBarStyle.Marquee;
                    return;
                }
                progress.Style = ProgressBarStyle.Continuous;
                // Percent of bytes done, clamped to 0..100; a total of zero or less shows 0.
                // Example: 3 GiB done of 12 GiB gives 300/12 = 25.
                progress.Value = (int)Math.Max(0, Math.Min(100, total <= 0 ? 0 : done * 100D / total));
                status.Text = stage + " · " + RescueMap.Units(done) + " / " + RescueMap.Units(total);
            });
        }

        /// <summary>
        /// Starts one job and waits for it. Whatever the result, the finally block shows the last
        /// map and summary and leaves the busy state.
        /// </summary>
        async Task Run()
        {
            if (busy) return;
            if (!Program.Admin()) { MessageBox.Show(this, "Spusťte DiskClone jako správce."); return; }
            // Buffer size comes from the given preferences, or 4 MiB when there are none.
            var job = new RescueJob { Source = source.SelectedItem as DiskInfo, Output = output.Text.Trim(), ScanOnly = scanOnly, TimeoutSeconds = (int)timeout.Value, BufferMiB = options != null ? options.BufferMiB : 4 };
            if (job.Source == null || job.Output.Length == 0) { MessageBox.Show(this, "Vyberte poškozený disk a soubor obrazu."); return; }
            // No is the default button, so pressing Enter does not start a scan.
            if (scanOnly && MessageBox.Show(this, ScanWarning, "Mapa disku – možné poškození dat", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Busy state and a new token are set before the worker starts, so Stop works at once.
            SetBusy(true); cancel = new CancellationTokenSource(); status.Text = "Čekejte, připravuji úlohu…"; progress.Style = ProgressBarStyle.Marquee;
            Append("Spouštím: " + Text + " · " + job.Source + " · " + DateTime.Now.ToString("g"));
            try
            {
                string result = await Task.Run(delegate
                {
                    // The map callback runs on the worker thread and only stores the reference;
                    // the refresh timer puts it on screen.
                    return RescueOperation.Run(job, cancel.Token, Report, delegate(RescueMap map) { current = map; });
                });
                view.Map = current; status.Text = "Dokončeno"; progress.Value = 100; Append(result);
                MessageBox.Show(this, result, "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // Reached after Stop. The saved state lets the same job be started again to
                // continue.
                status.Text = "Zastaveno. Stav je uložen; stejnou úlohu lze spustit znovu a bude pokračovat.";
                Append(status.Text + (current != null ? " " + current.Summary() : ""));
            }
            catch (RescueStalledException ex)
            {
                // RescueStalledException means the disk stopped being available. Its message is
                // shown as a warning, and the job can be resumed later.
                status.Text = "Disk není dostupný. Stav je uložen; po připojení lze pokračovat.";
                Append(ex.Message); MessageBox.Show(this, ex.Message, "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { status.Text = "Operace selhala. Dosavadní stav zůstal uložen."; Append(ex.Message); MessageBox.Show(this, ex.Message, "DiskClone", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { progress.Style = ProgressBarStyle.Continuous; view.Map = current; if (current != null) summary.Text = current.Summary(); SetBusy(false); }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the timer and the last token source. The base call disposes the child
            // controls.
            if (disposing) { refresh.Dispose(); if (cancel != null) cancel.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
