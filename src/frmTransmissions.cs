/*
 * A window that lists document transmission records in five status tabs, with a text pane below
 * that shows the full record for the selected row. A one-second UI timer starts a background load
 * when a store or service change event has set the dirty flag, or when five seconds have passed.
 * StartLoad reads a snapshot and the shared transmitter status on a pool thread, then hands them
 * back through SafeInvoke to Render. Render rebuilds every grid and keeps each grid's selection
 * and scroll position. Any selection change fetches the full record in the background, and the
 * result is dropped if the selection moved meanwhile. Header buttons act on the selected record
 * and mark the view dirty, while the check boxes write straight to Settings and save it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IxviRo.Parochos;

namespace IxviRo
{
    /// <summary>
    /// Οθόνη επισκόπησης των διαβιβάσεων. Η ανάγνωση από τη βάση γίνεται σε παρασκήνιο, ώστε
    /// το παράθυρο να μην παγώνει ακόμη κι αν η βάση αργήσει.
    /// </summary>
    public class frmTransmissions : Form
    {
        /// <summary>
        /// These captions are the keys of _grids and the values TabOf returns, so each TabOf string
        /// must match one entry exactly. The array order is also the tab page order, which Render
        /// relies on through Array.IndexOf.
        /// </summary>
        private static readonly string[] TabNames = new[] { "Εκκρεμούν", "Χρειάζονται παρέμβαση", "Πριν την έναρξη", "Ολοκληρώθηκαν", "Εξαιρέθηκαν" };

        private readonly TransmissionService _service;
        private readonly Settings _settings;

        private readonly Label _lblStatus = new Label();
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// One grid per tab, keyed by the bare caption. The key stays fixed while the visible tab
        /// text gains a row count.
        /// </summary>
        private readonly Dictionary<string, DataGridView> _grids = new Dictionary<string, DataGridView>();
        private readonly TextBox _txtDetails = new TextBox();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread. That is where StartLoad's checks
        /// and _loading live.
        /// </summary>
        private readonly Timer _refreshTimer = new Timer { Interval = 1000 };
        private readonly CheckBox _ckbEnabled = new CheckBox();
        private readonly CheckBox _ckbDryRun = new CheckBox();
        private readonly CheckBox _ckbManualStart = new CheckBox();
        private readonly DateTimePicker _dtpStart = new DateTimePicker();

        /// <summary>
        /// The last snapshot read from the store. It is replaced whole by each successful load and
        /// is the only source for Render and SelectedRecord.
        /// </summary>
        private List<TransmissionRecord> _records = new List<TransmissionRecord>();
        /// <summary>
        /// The full record fetched for the current selection. It is null when nothing is selected
        /// or the fetch failed or returned nothing, and CopySelectedJson copies from it.
        /// </summary>
        private TransmissionRecord _details;
        /// <summary>
        /// Set by change events and by the header actions, and cleared when a load starts. It is
        /// volatile so that a write made on another thread is seen by the UI-thread tick.
        /// </summary>
        private volatile bool _dirty = true;
        /// <summary>
        /// Prevents overlapping loads. It is set in StartLoad and cleared only inside the
        /// continuation that SafeInvoke runs on the UI thread.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// MinValue makes the five-second check true at once until the first load completes.
        /// </summary>
        private DateTime _lastLoad = DateTime.MinValue;

        public frmTransmissions(TransmissionService service, Settings settings)
        {
            _service = service;
            _settings = settings;

            BuildLayout();

            // Both handlers only flag the view as dirty. They are removed again in OnFormClosed.
            _service.Store.Changed += MarkDirty;
            _service.StatusChanged += MarkDirty;

            _refreshTimer.Tick += (s, e) =>
            {
                // Example: if nothing changed and the last load was 4.2 s ago, the tick does
                // nothing; about a second later the five-second fallback fires. While a load is
                // running, StartLoad returns early, so extra ticks cost nothing.
                if (_dirty || (DateTime.Now - _lastLoad).TotalSeconds >= 5)
                {
                    StartLoad();
                }
            };
            // The timer runs from construction, but StartLoad refuses to load until the window
            // handle exists.
            _refreshTimer.Start();
        }

        #region Διάταξη

        /// <summary>
        /// Builds a top header (status label, action buttons, settings controls) and, below it, the
        /// tab grids over the details box in a horizontal split.
        /// </summary>
        private void BuildLayout()
        {
            Text = "Διαβιβάσεις παραστατικών στον πάροχο";
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Size = new System.Drawing.Size(1150, 720);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.White;

            var header = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(8) };

            _lblStatus.SetBounds(8, 6, 560, 44);
            _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // Asks the service for an immediate cycle and marks the view dirty, so the next tick
            // reloads even before any change event arrives.
            var btnRefresh = MakeButton("Έλεγχος τώρα", 8, (s, e) => { _service.RunNow(); _dirty = true; });
            // ForSelected fills {0} in the confirmation text with Serie/Numero and only calls
            // RequestSend after the user answers Yes.
            var btnSend = MakeButton("Αποστολή τώρα", 128, (s, e) => ForSelected(r => _service.RequestSend(r.Key), "Να σταλεί τώρα το παραστατικό {0};"));
            // Passes the inverse of the record's current Excluded flag, so one button both
            // excludes and restores. There is no confirmation because the message is null.
            var btnExclude = MakeButton("Εξαίρεση / επαναφορά", 248, (s, e) => ForSelected(r => _service.Exclude(r.Key, !r.Excluded), null));
            var btnCopy = MakeButton("Αντιγραφή JSON", 408, (s, e) => CopySelectedJson());
            // Wider than MakeButton's default of 115. At left 248 it ends at 398, just before the
            // copy button at 408.
            btnExclude.Width = 150;

            _ckbEnabled.Text = "Αυτόματη διαβίβαση";
            _ckbEnabled.SetBounds(580, 52, 150, 24);
            _ckbEnabled.Checked = _settings.ParochosAutoTransmit;
            // Saved immediately, then a service run is requested so the new setting applies
            // without waiting for the next cycle.
            _ckbEnabled.CheckedChanged += (s, e) => { _settings.ParochosAutoTransmit = _ckbEnabled.Checked; _settings.Save(); _service.RunNow(); };

            _ckbDryRun.Text = "Λειτουργία δοκιμής (χωρίς αποστολή)";
            _ckbDryRun.SetBounds(735, 52, 230, 24);
            _ckbDryRun.Checked = _settings.ParochosDryRun;
            _ckbDryRun.CheckedChanged += (s, e) => { _settings.ParochosDryRun = _ckbDryRun.Checked; _settings.Save(); _service.RunNow(); };

            _ckbManualStart.Text = "Έναρξη από:";
            _ckbManualStart.SetBounds(580, 26, 95, 24);
            _ckbManualStart.Checked = _settings.ParochosStartDate != null;
            _dtpStart.SetBounds(678, 26, 150, 24);
            _dtpStart.Format = DateTimePickerFormat.Custom;
            _dtpStart.CustomFormat = "dd/MM/yyyy HH:mm";
            // Falls back from the saved local start date, to the service's start date, to midnight
            // today. This is assigned before startChanged is attached, so setting up the picker
            // does not write settings.
            _dtpStart.Value = _settings.ParochosStartDateLocal() ?? _service.StartDate ?? DateTime.Today;
            _dtpStart.Enabled = _ckbManualStart.Checked;
            // Shared by the check box and the picker. The picker is editable only while the box is
            // checked, and settings hold its value only then; otherwise they hold null. Unlike the
            // other check boxes, this handler saves but does not ask the service to run.
            EventHandler startChanged = (s, e) =>
            {
                _dtpStart.Enabled = _ckbManualStart.Checked;
                _settings.ParochosStartDate = _ckbManualStart.Checked ? (DateTime?)_dtpStart.Value : null;
                _settings.Save();
            };
            _ckbManualStart.CheckedChanged += startChanged;
            _dtpStart.ValueChanged += startChanged;

            var lblStartHint = new Label
            {
                Text = "(αλλιώς από το πρώτο MARK)",
                ForeColor = System.Drawing.Color.DimGray,
                AutoSize = true,
                Location = new System.Drawing.Point(835, 30)
            };

            // All header controls use absolute positions inside the 92-pixel header.
            header.Controls.AddRange(new Control[] { _lblStatus, btnRefresh, btnSend, btnExclude, btnCopy, _ckbEnabled, _ckbDryRun, _ckbManualStart, _dtpStart, lblStartHint });

            _tabs.Dock = DockStyle.Fill;
            // Creates one tab and one grid per caption, in TabNames order, so tab indices line up
            // with that array.
            foreach (var name in TabNames)
            {
                var page = new TabPage(name);
                var grid = MakeGrid();
                page.Controls.Add(grid);
                _tabs.TabPages.Add(page);
                _grids[name] = grid;
            }
            // Switching tabs reloads the details for the newly visible grid's selection.
            _tabs.SelectedIndexChanged += (s, e) => LoadDetails();

            _txtDetails.Multiline = true;
            _txtDetails.ReadOnly = true;
            _txtDetails.ScrollBars = ScrollBars.Both;
            _txtDetails.WordWrap = false;
            _txtDetails.Font = new System.Drawing.Font("Consolas", 9F);
            _txtDetails.Dock = DockStyle.Fill;
            _txtDetails.BackColor = System.Drawing.Color.White;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            split.Panel1.Controls.Add(_tabs);
            split.Panel2.Controls.Add(_txtDetails);

            // The Fill split is added before the Top header, so the header docks first and the
            // split takes the remaining space. In the opposite order, the header would overlap the
            // split.
            Controls.Add(split);
            Controls.Add(header);
        }

        /// <summary>
        /// Every button sits on the same row at y 56. Only the left position and the handler
        /// differ.
        /// </summary>
        private Button MakeButton(string text, int left, EventHandler click)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, Location = new System.Drawing.Point(left, 56), Size = new System.Drawing.Size(115, 28) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A read-only, single-row-select grid with fixed columns. Render adds values by position,
        /// so this column order must match the order of the values it passes.
        /// </summary>
        private DataGridView MakeGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoGenerateColumns = false,
                BackgroundColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.None,
                Columns =
                {
                    Column("Doc", "Παραστατικό", 90),
                    Column("Date", "Έκδοση", 115),
                    Column("Total", "Ποσό", 70, DataGridViewContentAlignment.MiddleRight),
                    Column("Status", "Κατάσταση", 150),
                    Column("Attempts", "Προσπ.", 50, DataGridViewContentAlignment.MiddleRight),
                    Column("Next", "Επόμενη προσπάθεια", 115),
                    Column("Mark", "MARK", 120),
                    Column("Message", "Σφάλμα / παρατήρηση", 400)
                }
            };
            // The message column absorbs whatever width the fixed columns leave.
            grid.Columns["Message"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Render's clearing and reselecting also raise this event, so one rebuild can start
            // several fetches. Each result is applied only if its key is still the selected one.
            grid.SelectionChanged += (s, e) => LoadDetails();
            return grid;
        }

        /// <summary>
        /// Builds an auto-sortable text column named so that the grid can be looked up by column
        /// name, as MakeGrid does for Message.
        /// </summary>
        private static DataGridViewTextBoxColumn Column(string name, string header, int width, DataGridViewContentAlignment alignment = DataGridViewContentAlignment.MiddleLeft)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Automatic,
                DefaultCellStyle = { Alignment = alignment }
            };
        }

        #endregion

        #region Ανάγνωση της βάσης

        /// <summary>
        /// Exclusion outranks every status. A BeforeStart record with ForceSend set is shown as
        /// pending. Pending, Retry, DryRun and any other status also fall to the pending tab.
        /// </summary>
        private static string TabOf(TransmissionRecord record)
        {
            if (record.Excluded)
            {
                return "Εξαιρέθηκαν";
            }

            switch (record.Status)
            {
                case TransmissionStatus.Manual:
                    return "Χρειάζονται παρέμβαση";
                case TransmissionStatus.BeforeStart:
                    return record.ForceSend ? "Εκκρεμούν" : "Πριν την έναρξη";
                case TransmissionStatus.Done:
                    return "Ολοκληρώθηκαν";
                default:
                    return "Εκκρεμούν";
            }
        }

        /// <summary>
        /// A forced send that is not yet Done shows as queued, whatever its status. Statuses
        /// without their own text show the enum name.
        /// </summary>
        private static string StatusOf(TransmissionRecord record)
        {
            if (record.ForceSend && record.Status != TransmissionStatus.Done)
            {
                return "Αποστολή τώρα (σε αναμονή)";
            }

            switch (record.Status)
            {
                case TransmissionStatus.Pending: return "Σε αναμονή";
                case TransmissionStatus.Retry: return "Νέα προσπάθεια";
                case TransmissionStatus.Manual: return "Χρειάζεται παρέμβαση";
                case TransmissionStatus.Done: return "Διαβιβάστηκε";
                case TransmissionStatus.DryRun: return "Δοκιμή: έτοιμο για αποστολή";
                case TransmissionStatus.BeforeStart: return "Πριν την έναρξη";
                default: return record.Status.ToString();
            }
        }

        private void StartLoad()
        {
            // Before the handle exists the result could not be applied and _loading would stay set.
            if (_loading || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // Cleared before the read starts, so a change that arrives during the read sets it
            // again and causes another load on a later tick instead of being lost.
            _loading = true;
            _dirty = false;

            System.Threading.Tasks.Task.Run(() =>
            {
                // Runs on a thread-pool thread. An exception here faults the task and is reported
                // in the status label.
                var list = _service.Store.Snapshot(30);
                TransmitterStatus active = null;
                // A failure here is only logged. Active stays null, and the label then falls back
                // to the service's own status text.
                try { active = _service.Store.ReadActiveStatus(); } catch (Exception ex) { Logger.Debug("Parochos: " + ex.Message); }
                return Tuple.Create(list, active);
            }).ContinueWith(t =>
            {
                // The continuation runs on a pool thread, whether the task faulted or not.
                // SafeInvoke moves the work onto the UI thread.
                SafeInvoke(() =>
                {
                    // Cleared even on failure, so a later tick can retry.
                    _loading = false;
                    _lastLoad = DateTime.Now;

                    // On failure, the previous _records and grids stay on screen and only the
                    // label changes.
                    if (t.IsFaulted)
                    {
                        _lblStatus.Text = "Δεν ήταν δυνατή η ανάγνωση από τη βάση: " + t.Exception?.GetBaseException().Message;
                        _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                        return;
                    }

                    _records = t.Result.Item1;
                    Render(t.Result.Item2);
                });
            });
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. If the form is disposed or has no
        /// handle, the action is silently skipped. Exceptions raised when the handle goes away
        /// between the check and the call are swallowed.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(action);
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Refreshes the status label, then rebuilds every tab from _records, not just the visible
        /// one.
        /// </summary>
        private void Render(TransmitterStatus active)
        {
            UpdateStatusLabel(active);

            foreach (var name in TabNames)
            {
                var grid = _grids[name];
                // Captured before Rows.Clear, which loses both the selection and the scroll
                // position.
                var selected = SelectedId(grid);
                var scroll = grid.FirstDisplayedScrollingRowIndex;

                // Newest issue date first.
                var rows = _records.Where(r => TabOf(r) == name).OrderByDescending(r => r.IssueDate).ToList();

                grid.SuspendLayout();
                grid.Rows.Clear();
                foreach (var r in rows)
                {
                    // Values follow MakeGrid's column order. The next-attempt cell is blank when
                    // there is none. FirstLine returns null for a blank error, so the message cell
                    // falls back to the last note, or stays empty when there are no notes.
                    var index = grid.Rows.Add(
                        r.Serie + "/" + r.Numero,
                        r.IssueDate.ToString("dd/MM/yyyy HH:mm"),
                        r.Total.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
                        StatusOf(r),
                        r.Attempts,
                        r.NextAttempt?.ToString("dd/MM HH:mm") ?? string.Empty,
                        r.Mark,
                        FirstLine(r.LastError) ?? r.Notes.LastOrDefault());

                    // The tag holds the string key that SelectedId reads back and that selection
                    // restore compares.
                    grid.Rows[index].Tag = TransmissionRecord.KeyOf(r.Key);

                    // Records that need manual action are shown in dark red.
                    if (r.Status == TransmissionStatus.Manual)
                    {
                        grid.Rows[index].DefaultCellStyle.ForeColor = System.Drawing.Color.DarkRed;
                    }
                }

                // Drops whatever selection the rebuild left, then reselects the old key only if it
                // is still in this tab. A record that moved to another tab ends up with no row
                // selected here.
                grid.ClearSelection();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if ((string)row.Tag == selected)
                    {
                        row.Selected = true;
                    }
                }

                // Restored only if still in range. Example: if the grid was scrolled to row 40 and
                // now has 12 rows, it keeps its default position.
                if (scroll >= 0 && scroll < grid.Rows.Count)
                {
                    grid.FirstDisplayedScrollingRowIndex = scroll;
                }

                grid.ResumeLayout();

                // Built from the bare caption each time, e.g. "Εκκρεμούν (3)", so the counts never
                // pile up in the title.
                _tabs.TabPages[Array.IndexOf(TabNames, name)].Text = name + " (" + rows.Count + ")";
            }

            // Refreshes the details once more after all grids are rebuilt.
            LoadDetails();
        }

        /// <summary>
        /// Prefers the shared active status read from the store and otherwise shows the service's
        /// own text. The dry-run flag comes from that status when present and otherwise from local
        /// settings; dry-run turns the label orange.
        /// </summary>
        private void UpdateStatusLabel(TransmitterStatus active)
        {
            var sb = new System.Text.StringBuilder();

            if (active != null)
            {
                sb.Append(active.StatusText);
                sb.AppendLine();
                sb.Append("Τερματικό διαβίβασης: ").Append(active.IsActive ? active.Terminal : "κανένα ενεργό");
                if (active.LastCycle != null)
                {
                    sb.Append("   Τελευταίος έλεγχος: ").Append(active.LastCycle.Value.ToString("dd/MM/yyyy HH:mm:ss"));
                }
                if (active.StartDate != null)
                {
                    sb.AppendLine().Append("Έναρξη ελέγχου: ").Append(active.StartDate.Value.ToString("dd/MM/yyyy HH:mm"));
                }
            }
            else
            {
                sb.Append(_service.StatusText);
            }

            var dry = active?.DryRun ?? _settings.ParochosDryRun;
            if (dry)
            {
                sb.Append("   ΛΕΙΤΟΥΡΓΙΑ ΔΟΚΙΜΗΣ");
            }

            _lblStatus.Text = sb.ToString();
            _lblStatus.ForeColor = dry ? System.Drawing.Color.DarkOrange : System.Drawing.Color.Black;
        }

        #endregion

        #region Επιλογή και λεπτομέρειες

        /// <summary>
        /// SelectedIndex is -1 when no tab is selected, and Math.Max maps that to the first tab.
        /// </summary>
        private DataGridView CurrentGrid
        {
            get { return _grids[TabNames[Math.Max(0, _tabs.SelectedIndex)]]; }
        }

        /// <summary>
        /// MultiSelect is off, so there is at most one selected row. The result is null when there
        /// is none or when its tag is not a string.
        /// </summary>
        private static string SelectedId(DataGridView grid)
        {
            return grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as string : null;
        }

        /// <summary>
        /// Looks the key up in the last snapshot, not in the store. The result can lag behind the
        /// store until the next load and is null if the key is no longer in the snapshot.
        /// </summary>
        private TransmissionRecord SelectedRecord()
        {
            var id = SelectedId(CurrentGrid);
            if (id == null)
            {
                return null;
            }
            return _records.FirstOrDefault(r => TransmissionRecord.KeyOf(r.Key) == id);
        }

        /// <summary>
        /// With no selection, it clears the pane at once. Otherwise it fetches a fresh copy of the
        /// record through Store.Find off the UI thread.
        /// </summary>
        private void LoadDetails()
        {
            var record = SelectedRecord();
            if (record == null)
            {
                _details = null;
                _txtDetails.Text = string.Empty;
                return;
            }

            var key = record.Key;
            System.Threading.Tasks.Task.Run(() => _service.Store.Find(key)).ContinueWith(t =>
            {
                SafeInvoke(() =>
                {
                    var current = SelectedRecord();
                    // Drops the result if the user selected another record while the fetch ran, so
                    // a slow fetch for an old row cannot overwrite the pane.
                    if (current == null || TransmissionRecord.KeyOf(current.Key) != TransmissionRecord.KeyOf(key))
                    {
                        return;
                    }
                    // A failed or empty fetch clears the pane, so Copy JSON never takes another
                    // row's request.
                    _details = t.IsFaulted ? null : t.Result;
                    if (_details != null)
                    {
                        ShowDetails(_details);
                    }
                    else
                    {
                        // The exception is non-null here because the task faulted.
                        _txtDetails.Text = t.IsFaulted ? "Δεν ήταν δυνατή η ανάγνωση από τη βάση: " + t.Exception.GetBaseException().Message : string.Empty;
                    }
                });
            });
        }

        /// <summary>
        /// Adds the error, notes, request and response sections only when they have content.
        /// </summary>
        private void ShowDetails(TransmissionRecord r)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("Παραστατικό: {0}/{1}   Έκδοση: {2:dd/MM/yyyy HH:mm:ss}   Ποσό: {3:0.00}", r.Serie, r.Numero, r.IssueDate, r.Total).AppendLine();
            sb.AppendFormat("Κατάσταση: {0}   Προσπάθειες: {1}   externalSystemId: {2}   MARK: {3}", StatusOf(r), r.Attempts, r.ExternalSystemId, r.Mark).AppendLine();
            sb.AppendFormat("Τελευταία ενημέρωση: {0:dd/MM/yyyy HH:mm:ss} από {1}", r.UpdatedAt, r.Terminal).AppendLine();

            if (!string.IsNullOrWhiteSpace(r.LastError))
            {
                sb.AppendLine().AppendLine("ΣΦΑΛΜΑ:").AppendLine(r.LastError);
            }

            if (r.Notes.Count > 0)
            {
                sb.AppendLine().AppendLine("ΠΑΡΑΤΗΡΗΣΕΙΣ:");
                foreach (var note in r.Notes)
                {
                    sb.AppendLine(" - " + note);
                }
            }

            if (!string.IsNullOrWhiteSpace(r.LastRequest))
            {
                sb.AppendLine().AppendLine("ΑΙΤΗΜΑ:").AppendLine(r.LastRequest);
            }

            if (!string.IsNullOrWhiteSpace(r.LastResponse))
            {
                sb.AppendLine().AppendLine("ΑΠΑΝΤΗΣΗ ΠΑΡΟΧΟΥ:").AppendLine(r.LastResponse);
            }

            // Example: "a\r\nb\nc" first becomes "a\nb\nc", then every \n becomes
            // Environment.NewLine. Text with bare line feeds then shows its line breaks in the
            // TextBox, and the comparison below stays stable.
            var normalized = sb.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

            // Γράφεται μόνο αν άλλαξε, ώστε να μην τινάζει την κύλιση της οθόνης.
            if (_txtDetails.Text != normalized)
            {
                _txtDetails.Text = normalized;
            }
        }

        /// <summary>
        /// Does nothing when no row is selected or the user declines the confirmation. A failing
        /// action is logged and shown. After any attempt, whether it succeeded or failed, the view
        /// is marked dirty for the next tick.
        /// </summary>
        private void ForSelected(Action<TransmissionRecord> action, string confirm)
        {
            var record = SelectedRecord();
            if (record == null)
            {
                return;
            }

            if (confirm != null && MessageBox.Show(this, string.Format(confirm, record.Serie + "/" + record.Numero), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                action(record);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            _dirty = true;
        }

        /// <summary>
        /// Copies the request of the record last loaded into the details pane. It does nothing when
        /// there is none or the request is blank.
        /// </summary>
        private void CopySelectedJson()
        {
            if (_details != null && !string.IsNullOrWhiteSpace(_details.LastRequest))
            {
                Clipboard.SetText(_details.LastRequest);
            }
        }

        #endregion

        /// <summary>
        /// Returns null for null or blank text, and otherwise the text up to the first CR or LF.
        /// Example: "Timeout\r\nat send" gives "Timeout".
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var i = text.IndexOfAny(new[] { '\r', '\n' });
            return i < 0 ? text : text.Substring(0, i);
        }

        /// <summary>
        /// Only raises the flag. The reload happens on the next tick, so a burst of events causes a
        /// single load.
        /// </summary>
        private void MarkDirty(object sender, EventArgs e)
        {
            _dirty = true;
        }

        /// <summary>
        /// Unsubscribes and stops the timer. A load already in flight still finishes, but
        /// SafeInvoke applies its result only while the form has a live handle.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _service.Store.Changed -= MarkDirty;
            _service.StatusChanged -= MarkDirty;
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
