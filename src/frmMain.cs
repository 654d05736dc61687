/*
 * Loads the program's single Settings object and shows it on two tabs: terminal rows in a grid,
 * and everything else in bound text boxes and check boxes. It then starts the background work that
 * uses those settings: ICG folder watchers, the optional TCP and settings servers, the
 * transmission service, a timer that reconciles preloaded payments, and the updater. Each request
 * a watcher reports goes through HandleRequest: read the request file, pick a row with
 * ChooseTerminal, create the device, run a sale or refund, write the ICG response and delete the
 * request. Edits change _settings in memory at once; SaveSettings writes them to disk and restarts
 * the watchers. Work running off the UI thread reaches controls through BeginInvoke, Invoke or
 * Program.UiContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxviRo.EftPos;
using IxviRo.EftPos.WebEcr;
using IxviRo.ICG;
using IxviRo.Parochos;
using IxviRo.Updates;

namespace IxviRo
{
    /// <summary>
    /// Κύρια οθόνη: κρατά το ένα αντικείμενο Settings του προγράμματος, δείχνει και αποθηκεύει τις
    /// ρυθμίσεις και τα τερματικά, και ξεκινά όσα τρέχουν στο παρασκήνιο (φάκελοι ICG, διακομιστές).
    /// </summary>
    public class frmMain : Form
    {
        /// <summary>
        /// The grid, the bound text boxes, the servers, the transmission service and the progress
        /// window all read or change this same instance, and Save writes whatever it holds at that
        /// moment.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Wraps the settings' own EftPosSettings list rather than a copy, so rows added or removed
        /// in the grid change that list directly and are saved with it.
        /// </summary>
        private readonly BindingList<EftPosSettings> _rows;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _lblStatus = new Label();
        private readonly Label _lblServerIps = new Label();
        private readonly List<ICGWatcher> _watchers = new List<ICGWatcher>();
        /// <summary>
        /// One lock object per ICG folder, created on that folder's first request; the dictionary
        /// itself is locked only while a gate is looked up or added.
        /// </summary>
        private readonly Dictionary<string, object> _folderLocks = new Dictionary<string, object>();
        /// <summary>
        /// Unlike requests, which are serialized per folder, files reported through ZRecieved are
        /// handled one at a time across all folders.
        /// </summary>
        private readonly object _zLock = new object();
        private Server _server;
        private SettingsServer _settingsServer;
        private readonly AppUpdater _updater;
        private readonly Label _lblUpdate = new Label();
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and may write to _lblUpdate
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _updateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly TransmissionService _transmission;
        private readonly Label _lblTransmission = new Label();
        private frmTransmissions _frmTransmissions;
        /// <summary>
        /// Fires on thread-pool threads; _reconcileLock keeps two runs from overlapping.
        /// </summary>
        private readonly System.Threading.Timer _reconcileTimer;
        private readonly object _reconcileLock = new object();

        /// <param name="_">The program passes false; no caller passes anything else.</param>
        public frmMain(bool _)
        {
            _settings = Settings.Load();
            // BuildSettingsPage binds text boxes to Provider's properties and Pair passes it on,
            // so a settings file without a provider gets an empty one.
            _settings.Provider = _settings.Provider ?? new Provider();
            _rows = new BindingList<EftPosSettings>(_settings.EftPosSettings);

            BuildLayout();
            // Watchers start before the window is shown; each folder's CheckFolder runs on a
            // background task.
            StartWatchers();
            StartServers();
            // Ένα config που δεν διαβάζεται δίνει «χωρίς σύνδεση», όχι σφάλμα εκκίνησης.
            var store = new TransmissionStateStore(() =>
            {
                // This runs whenever the store calls it, so the connection string comes from
                // _settings as they stand at that moment.
                try { return ConnectionHelper.BuildConnectionString(_settings); }
                catch (Exception ex) { Logger.Debug("Parochos: " + ex.Message); return null; }
            });
            _transmission = new TransmissionService(_settings, store);
            // Subscribed before Start, so status changes from the first cycle already reach the
            // label.
            _transmission.StatusChanged += (s, e) => ShowTransmissionStatus();
            _transmission.Start();
            // Zero or a negative value becomes one minute; 15 gives 15 minutes. The due time
            // equals the period, so the first reconcile runs one interval after startup, not at
            // once.
            var reconcileInterval = TimeSpan.FromMinutes(Math.Max(1, _settings.ParochosIntervalMinutes));
            _reconcileTimer = new System.Threading.Timer(_ => ReconcilePreloaded(), null, reconcileInterval, reconcileInterval);
            _updater = new AppUpdater(_settings.UpdateManifestUrl);
            // The event is answered by posting ExitForUpdate to the UI context, because it stops
            // the watchers and closes the form, which belongs on the UI thread.
            _updater.ExitRequested += (s, e) => Program.UiContext.Post(_ => ExitForUpdate(), null);
            _updater.Start();
        }

        public Settings Settings => _settings;

        #region Διάταξη

        private void BuildLayout()
        {
            Text = "IxviRo - Πληρωμές με κάρτα";
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Size = new System.Drawing.Size(1150, 640);
            StartPosition = FormStartPosition.CenterScreen;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildTerminalsPage());
            tabs.TabPages.Add(BuildSettingsPage());
            tabs.TabPages.Add(BuildHelpPage());

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            var btnSave = MakeButton("Αποθήκευση", 8, 8, (s, e) => SaveSettings());
            _lblStatus.SetBounds(130, 14, 1000, 20);
            _lblStatus.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            footer.Controls.AddRange(new Control[] { btnSave, _lblStatus });

            // The Fill tab control is added before the Bottom footer. WinForms docks the
            // last-added control first, so the footer takes its 44 pixels and the tabs fill what
            // is left.
            Controls.Add(tabs);
            Controls.Add(footer);
        }

        private TabPage BuildTerminalsPage()
        {
            var page = new TabPage("Τερματικά POS");
            var buttons = new Panel { Dock = DockStyle.Top, Height = 40 };
            // A new row starts as Cardlink with LogLevel Error, written as the enum names the Type
            // and LogLevel combo columns hold.
            buttons.Controls.Add(MakeButton("Προσθήκη", 8, 6, (s, e) => _rows.Add(new EftPosSettings { Type = EftPosType.Cardlink.ToString(), LogLevel = LogLevel.Error.ToString() })));
            // Removing the row removes it from the settings list at once; the file keeps it until
            // the next save.
            buttons.Controls.Add(MakeButton("Διαγραφή", 128, 6, (s, e) => { if (SelectedRow() != null) _rows.Remove(SelectedRow()); }));
            buttons.Controls.Add(MakeButton("Έλεγχος", 248, 6, (s, e) => RunOnSelected("Έλεγχος", CheckTerminal)));
            buttons.Controls.Add(MakeButton("Κλειδί API", 368, 6, (s, e) => RunOnSelected("Κλειδί API", RedeemApiKey)));
            buttons.Controls.Add(MakeButton("Λήψη τερματικών", 488, 6, (s, e) => RunOnSelected("Λήψη τερματικών", row => LoadTerminals(row, PickTerminal)), 140));
            buttons.Controls.Add(MakeButton("Σύζευξη", 638, 6, (s, e) => RunOnSelected("Σύζευξη", Pair)));

            _grid.Dock = DockStyle.Fill;
            // Only the columns listed below are shown, each bound by DataPropertyName to an
            // EftPosSettings property.
            _grid.AutoGenerateColumns = false;
            // New rows come only from the Add button, which sets their defaults.
            _grid.AllowUserToAddRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.Columns.Add(TextColumn("Keyword", "Λέξη κλειδί", 100));
            _grid.Columns.Add(ComboColumn("Type", "Τύπος", 140, new CustomModelGridColumn().DataSource));
            _grid.Columns.Add(TextColumn("IpAddress", "IP", 110));
            _grid.Columns.Add(TextColumn("Port", "Θύρα", 60));
            _grid.Columns.Add(ComboColumn("LogLevel", "Καταγραφή", 80, new CustomLogLevelColumn().DataSource));
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Default", HeaderText = "Προεπιλογή", Width = 75 });
            _grid.Columns.Add(TextColumn("TerminalId", "Terminal Id", 90));
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "TerminalPrintReceipt", HeaderText = "Απόδειξη", Width = 65 });
            _grid.Columns.Add(TextColumn("WebEcrAuthenticationCode", "Κωδικός ενεργοποίησης", 150));
            // Read-only because RedeemApiKey fills this, not the user.
            _grid.Columns.Add(TextColumn("WebEcrApiKey", "API key", 150, true));
            _grid.Columns.Add(TextColumn("WebEcrUsername", "Χρήστης (live)", 120));
            _grid.Columns.Add(TextColumn("WebEcrPassword", "Κωδικός (live)", 120));
            // Read-only because LoadTerminals stores the chosen terminal object here;
            // CellFormatting shows it as text.
            _grid.Columns.Add(TextColumn("WebEcrTerminal", "Τερματικό Web ECR", 120, true));
            _grid.Columns.Add(TextColumn("BaseUrl", "Διεύθυνση (κενό: του κώδικα)", 200));
            _grid.Columns.Add(TextColumn("VivaClientId", "Viva Client ID", 150));
            _grid.Columns.Add(TextColumn("VivaClientSecret", "Viva Client Secret", 150));
            _grid.CellFormatting += (s, e) =>
            {
                if (e.Value is WebEcrTerminal terminal)
                {
                    // Shows the terminal's TerminalID, or its Id when TerminalID is null, instead
                    // of the object's type name.
                    e.Value = terminal.TerminalID ?? terminal.Id;
                    e.FormattingApplied = true;
                }
            };
            // A value the grid cannot convert, such as letters in Port or a Type missing from the
            // combo list, raises no exception and is not committed.
            _grid.DataError += (s, e) => e.ThrowException = false;
            _grid.DataSource = _rows;

            // Same docking rule as in BuildLayout: the grid is added before the button bar so the
            // bar docks at the top and the grid fills the rest.
            page.Controls.Add(_grid);
            page.Controls.Add(buttons);
            return page;
        }

        private TabPage BuildSettingsPage()
        {
            var page = new TabPage("Ρυθμίσεις") { AutoScroll = true };
            int y = 10;
            // AddFolder moves y down 30 pixels per line, so the three folder lines stack.
            AddFolder(page, ref y, "FrontRest", nameof(Settings.FrontRestEnabled), nameof(Settings.FrontRestFolder));
            AddFolder(page, ref y, "FrontRetail", nameof(Settings.FrontRetailEnabled), nameof(Settings.FrontRetailFolder));
            AddFolder(page, ref y, "Manager", nameof(Settings.ManagerEnabled), nameof(Settings.ManagerFolder));
            y += 8;
            AddCheck(page, 10, y, "Λέξη κλειδί από τον χρήστη", _settings, nameof(Settings.UsernameKeyword));
            AddCheck(page, 250, y, "Λέξη κλειδί από την εφαρμογή", _settings, nameof(Settings.ApplicationKeyword));
            AddCheck(page, 490, y, "Λέξη κλειδί από τον τρόπο πληρωμής", _settings, nameof(Settings.PaymentIDKeyword));
            y += 34;
            AddText(page, 10, y, "Πάροχος Id", _settings.Provider, nameof(Provider.Id));
            AddText(page, 300, y, "Περιγραφή", _settings.Provider, nameof(Provider.Description));
            y += 30;
            AddText(page, 10, y, "ProviderId", _settings.Provider, nameof(Provider.ProviderId));
            AddText(page, 300, y, "VivaProviderId", _settings.Provider, nameof(Provider.VivaProviderId));
            y += 38;
            AddCheck(page, 10, y, "Δοκιμαστικό περιβάλλον", _settings, nameof(Settings.IsDemo));
            AddCheck(page, 250, y, "Διακομιστής TCP", _settings, nameof(Settings.IsTcpServerEnabled));
            AddText(page, 490, y, "Θύρα", _settings, nameof(Settings.ServerPort));
            y += 30;
            _lblServerIps.SetBounds(10, y, 700, 20);
            page.Controls.Add(_lblServerIps);
            y += 34;
            AddText(page, 10, y, "Διακομιστής βάσης", _settings, nameof(Settings.DbServer));
            AddText(page, 300, y, "Βάση", _settings, nameof(Settings.DbName));
            y += 30;
            AddText(page, 10, y, "Χρήστης βάσης", _settings, nameof(Settings.DbUsername));
            AddText(page, 300, y, "Κωδικός βάσης", _settings, nameof(Settings.DbPassword)).UseSystemPasswordChar = true;
            y += 38;
            AddCheck(page, 10, y, "Παράθυρο προόδου", _settings, nameof(Settings.ShowProgressBar));
            AddText(page, 300, y, "Ακύρωση μετά από (δλ)", _settings, nameof(Settings.CancelButtonVisibleDelay));
            y += 30;
            AddText(page, 10, y, "Διαβίβαση κάθε (λεπτά)", _settings, nameof(Settings.ParochosIntervalMinutes));
            AddText(page, 300, y, "Αναμονή έκδοσης (λεπτά)", _settings, nameof(Settings.ParochosGraceMinutes));
            y += 30;
            page.Controls.Add(MakeButton("Διαβιβάσεις", 10, y, (s, e) => ShowTransmissions()));
            _lblTransmission.SetBounds(130, y + 6, 1000, 20);
            page.Controls.Add(_lblTransmission);
            return page;
        }

        private void AddFolder(Control parent, ref int y, string caption, string enabledProperty, string folderProperty)
        {
            AddCheck(parent, 10, y, caption, _settings, enabledProperty);
            var txt = new TextBox();
            txt.SetBounds(130, y, 500, 23);
            // OnPropertyChanged writes each keystroke into _settings. A folder typed here is only
            // watched after SaveSettings restarts the watchers.
            txt.DataBindings.Add("Text", _settings, folderProperty, false, DataSourceUpdateMode.OnPropertyChanged);
            parent.Controls.Add(txt);
            parent.Controls.Add(MakeButton("...", 640, y - 1, (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = txt.Text })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Setting Text goes through the binding, so the chosen folder reaches
                        // _settings as if typed.
                        txt.Text = dialog.SelectedPath;
                    }
                }
            }, 40));
            y += 30;
        }

        private static void AddCheck(Control parent, int x, int y, string caption, object source, string property)
        {
            var ckb = new CheckBox { Text = caption, AutoSize = true, Location = new System.Drawing.Point(x, y) };
            ckb.DataBindings.Add("Checked", source, property, false, DataSourceUpdateMode.OnPropertyChanged);
            parent.Controls.Add(ckb);
        }

        private static TextBox AddText(Control parent, int x, int y, string caption, object source, string property)
        {
            var lbl = new Label { Text = caption, Location = new System.Drawing.Point(x, y + 3), AutoSize = true };
            var txt = new TextBox();
            txt.SetBounds(x + 165, y, 110, 23);
            // Formatting is enabled so the binding converts text to the property's type. This lets
            // the same helper serve numeric settings such as ServerPort and
            // ParochosIntervalMinutes.
            txt.DataBindings.Add("Text", source, property, true, DataSourceUpdateMode.OnPropertyChanged);
            parent.Controls.Add(lbl);
            parent.Controls.Add(txt);
            return txt;
        }

        private static Button MakeButton(string text, int left, int top, EventHandler click, int width = 110)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, Location = new System.Drawing.Point(left, top), Size = new System.Drawing.Size(width, 28) };
            b.Click += click;
            return b;
        }

        private static DataGridViewTextBoxColumn TextColumn(string property, string header, int width, bool readOnly = false)
        {
            return new DataGridViewTextBoxColumn { DataPropertyName = property, Name = property, HeaderText = header, Width = width, ReadOnly = readOnly };
        }

        private static DataGridViewComboBoxColumn ComboColumn(string property, string header, int width, object choices)
        {
            return new DataGridViewComboBoxColumn { DataPropertyName = property, Name = property, HeaderText = header, Width = width, DataSource = choices };
        }

        #endregion

        #region Ρυθμίσεις και τερματικά

        public void SaveSettings()
        {
            // Commits a cell still being edited, so its value is in the row before Save writes the
            // list.
            _grid.EndEdit();
            ShowStatus(_settings.Save() ? "Οι ρυθμίσεις αποθηκεύτηκαν. Οι φάκελοι ICG παρακολουθούνται ξανά." : "Οι ρυθμίσεις δεν αποθηκεύτηκαν· δείτε το αρχείο καταγραφής.");
            // Watchers restart even when saving failed, because the in-memory folders and switches
            // already hold the new values.
            StartWatchers();
        }

        private EftPosSettings SelectedRow()
        {
            // Null when the grid has no rows or none is current.
            return _grid.CurrentRow?.DataBoundItem as EftPosSettings;
        }

        /// <summary>
        /// Runs a terminal action off the UI thread and shows its outcome, or its error, in the
        /// status line, so the window stays usable while the terminal answers.
        /// </summary>
        public Task RunOnSelected(string caption, Func<EftPosSettings, string> action)
        {
            // The row is read here, on the UI thread, because the grid must not be touched from
            // the worker task.
            var row = SelectedRow();
            if (row == null)
            {
                ShowStatus("Επιλέξτε τερματικό.");
                return Task.CompletedTask;
            }
            ShowStatus(caption + "...");
            // Returns the task so callers can await it; the button handlers ignore it.
            return Task.Run(() =>
            {
                string result;
                try
                {
                    result = action(row);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    result = "Σφάλμα: " + ex.Message;
                }
                // ShowStatus posts to the UI thread when called from this worker.
                ShowStatus(caption + ": " + result);
            });
        }

        private string CheckTerminal(EftPosSettings row)
        {
            var device = CreateDevice(row);
            // Initialize comes first: for MellonEftPosDevice it points the native library at the
            // row's address before the echo.
            device.Initialize();
            // Mellon must echo the text back unchanged. VivaCloudPosDevice ignores the text and
            // checks that a token is issued. VivaLocalPosDevice accepts any HTTP answer.
            return device.CheckHealth("IxviRo") ? "Το τερματικό απαντά." : "Το τερματικό δεν απάντησε.";
        }

        private EftPosDevice CreateDevice(EftPosSettings row)
        {
            // A null device means the factory knows no device for the row's Type. It becomes an
            // exception whose message RunOnSelected or HandleRequest show.
            var device = EftPosFactory.CreateEftPosDevice(row, _settings.IsDemo);
            if (device == null)
            {
                throw new Exception("Ο τύπος " + row.Type + " δεν υποστηρίζεται.");
            }
            return device;
        }

        /// <summary>
        /// Turns the row's authentication code into an API key, which the device writes into the
        /// row; the settings are saved so the key survives a restart.
        /// </summary>
        private string RedeemApiKey(EftPosSettings row)
        {
            var device = CreateDevice(row);
            device.Initialize();
            // MellonEftPosDevice and both Viva devices return false here, so those rows always
            // report that no key was issued.
            var redeemed = device.RedeemApiKey();
            // Saved whatever the outcome, so anything the device wrote into the row is kept.
            _settings.Save();
            // The row changed on a worker thread without notifying the grid, so the grid is
            // redrawn.
            RefreshGrid();
            return redeemed ? "Το κλειδί αποθηκεύτηκε." : "Το κλειδί δεν εκδόθηκε.";
        }

        /// <summary>
        /// Lists the account's terminals and stores the one chosen in the row.
        /// </summary>
        public string LoadTerminals(EftPosSettings row, Func<List<WebEcrTerminal>, WebEcrTerminal> choose)
        {
            var device = CreateDevice(row);
            device.Initialize();
            // A null list counts as empty; Mellon and both Viva devices return an empty list,
            // giving "none found".
            var terminals = device.GetTerminals() ?? new List<WebEcrTerminal>();
            if (terminals.Count == 0)
            {
                return "Δεν βρέθηκαν τερματικά.";
            }
            // The chooser runs on this worker thread; PickTerminal moves its dialog onto the UI
            // thread.
            var chosen = choose(terminals);
            if (chosen == null)
            {
                return "Δεν επιλέχθηκε τερματικό.";
            }
            row.WebEcrTerminal = chosen;
            _settings.Save();
            RefreshGrid();
            return "Επιλέχθηκε το τερματικό " + (chosen.TerminalID ?? chosen.Id) + ".";
        }

        private WebEcrTerminal PickTerminal(List<WebEcrTerminal> terminals)
        {
            WebEcrTerminal chosen = null;
            // Invoke, not BeginInvoke, because the worker needs the chosen terminal before it goes
            // on.
            Invoke(new MethodInvoker(() =>
            {
                using (var dialog = new Form { Text = "Επιλογή τερματικού", Size = new System.Drawing.Size(420, 300), StartPosition = FormStartPosition.CenterParent })
                {
                    // Select keeps the order of terminals, so the list's SelectedIndex maps
                    // straight back to the terminal.
                    var list = new ListBox { Dock = DockStyle.Fill, DataSource = terminals.Select(t => $"{t.TerminalID} {t.FriendlyName} ({t.Id})").ToList() };
                    var ok = new Button { Text = "Επιλογή", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                    dialog.Controls.Add(list);
                    dialog.Controls.Add(ok);
                    dialog.AcceptButton = ok;
                    // Closing the dialog without the button leaves chosen null, which
                    // LoadTerminals reports as no choice.
                    if (dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0)
                    {
                        chosen = terminals[list.SelectedIndex];
                    }
                }
            }));
            return chosen;
        }

        private string Pair(EftPosSettings row)
        {
            // Only EDPSJsonEftPosDevice has Pair; any other type answers with a message instead of
            // an error.
            if (!(CreateDevice(row) is EDPSJsonEftPosDevice device))
            {
                return "Η σύζευξη αφορά τερματικά EDPSJson.";
            }
            device.Initialize();
            return "Terminal Id " + device.Pair(_settings.Provider);
        }

        private void RefreshGrid()
        {
            // BeginInvoke needs the window handle; before the handle exists the grid has not been
            // drawn, so there is nothing to refresh.
            if (IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(() => _grid.Refresh()));
            }
        }

        public string StatusText => _lblStatus.Text;

        /// <summary>
        /// One transmissions screen at a time, over the running service and this form's Settings,
        /// so its switches reach the service's next cycle.
        /// </summary>
        public frmTransmissions ShowTransmissions()
        {
            // A closed form is disposed, so closing the screen makes the next call build a new
            // one.
            if (_frmTransmissions == null || _frmTransmissions.IsDisposed)
            {
                _frmTransmissions = new frmTransmissions(_transmission, _settings);
            }
            _frmTransmissions.Show();
            _frmTransmissions.Activate();
            return _frmTransmissions;
        }

        /// <summary>
        /// The preloaded payments of transmitted tickets are settled with the provider every
        /// transmission interval, off the UI thread; a run still going skips the next tick.
        /// </summary>
        private void ReconcilePreloaded()
        {
            if (!Monitor.TryEnter(_reconcileLock))
            {
                return;
            }
            // Every exception is caught and logged, because an unhandled exception in a
            // System.Threading.Timer callback ends the process.
            try
            {
                PreloadedPaymentsReconciler.Run();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                Monitor.Exit(_reconcileLock);
            }
        }

        /// <summary>StatusChanged comes from the transmission thread.</summary>
        private void ShowTransmissionStatus()
        {
            // BeginInvoke would throw on a disposed form or one without a handle, so status
            // changes in those cases are dropped.
            if (!IsDisposed && IsHandleCreated)
            {
                // StatusText is read when the posted delegate runs, so the label shows the latest
                // status at that time.
                BeginInvoke(new MethodInvoker(() => _lblTransmission.Text = "Διαβίβαση παραστατικών: " + _transmission.StatusText));
            }
        }

        private void ShowStatus(string text)
        {
            // Logged even when the form is gone, so the text is never lost.
            Logger.Info(text);
            if (IsDisposed)
            {
                return;
            }
            // From another thread the text is posted to the UI thread; on the UI thread it is set
            // directly.
            if (InvokeRequired && IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(() => _lblStatus.Text = text));
            }
            else
            {
                _lblStatus.Text = text;
            }
        }

        #endregion

        #region Φάκελοι ICG

        private void StartWatchers()
        {
            // Stopping first lets SaveSettings call this again without leaving the old watchers
            // running beside the new ones.
            StopWatchers();
            var folders = new[]
            {
                (_settings.FrontRestEnabled, _settings.FrontRestFolder),
                (_settings.FrontRetailEnabled, _settings.FrontRetailFolder),
                (_settings.ManagerEnabled, _settings.ManagerFolder)
            };
            foreach (var (enabled, folder) in folders)
            {
                if (!enabled)
                {
                    continue;
                }
                // A missing folder is only logged; the other enabled folders are still watched.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    Logger.Info("Ο φάκελος ICG δεν υπάρχει: " + folder);
                    continue;
                }
                var watcher = new ICGWatcher(folder);
                // Each loop pass has its own watcher variable, so each handler passes its own
                // folder.
                watcher.RequestRecieved += (s, e) => HandleRequest(watcher.Folder, e.FileName);
                watcher.ZRecieved += (s, e) => HandleZRequest(e.FileName);
                _watchers.Add(watcher);
                Logger.Info("Παρακολούθηση φακέλου " + folder);
                // CheckFolder runs on a background task, so startup and SaveSettings do not wait
                // for it.
                Task.Run(() => watcher.CheckFolder());
            }
        }

        private void StopWatchers()
        {
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }
            _watchers.Clear();
        }

        /// <summary>
        /// Serves one REQUEST.TXT: one request at a time per folder; a second report of the same
        /// file finds it already answered and deleted.
        /// </summary>
        public void HandleRequest(string folder, string fileName)
        {
            object gate;
            lock (_folderLocks)
            {
                // The dictionary is locked only to find or create the folder's gate. Two folders
                // can pay at the same time while requests in one folder wait their turn.
                if (!_folderLocks.TryGetValue(folder, out gate))
                {
                    _folderLocks[folder] = gate = new object();
                }
            }
            lock (gate)
            {
                if (!File.Exists(fileName))
                {
                    return;
                }
                // Paired with End in the finally block; ExitForUpdate checks EftActivity.IsBusy
                // and waits while a payment is in progress.
                EftActivity.Begin();
                frmProgressBar frm = null;
                try
                {
                    ICGResponse response;
                    // The progress window's cancel button cancels this source. For the Viva
                    // devices, Wait then throws OperationCanceledException, which the catch below
                    // turns into a code 99 response.
                    using (var cts = new CancellationTokenSource())
                    {
                        try
                        {
                            // ReadWhileWritten tries up to 20 times with 250 ms pauses, so a file
                            // still being written gets about 4.75 seconds (19 pauses) before its
                            // last result or error counts.
                            var request = fileName.ReadWhileWritten(ICGXmlParser.CreateICGRequest);
                            var row = ChooseTerminal(request);
                            if (row == null)
                            {
                                // ChooseTerminal falls back to the first row, so null here means
                                // no terminal rows exist at all.
                                throw new Exception("Δεν βρέθηκε εγκατεστημένο τερματικό Pos.");
                            }
                            // Enum.Parse is case-sensitive and throws on an unknown name, which
                            // also ends as a code 99 response.
                            var type = (EftPosType)Enum.Parse(typeof(EftPosType), row.Type);
                            // The window opens only once a row is found, so a request with no
                            // terminal is answered without one.
                            frm = ShowProgress(_settings, cts);
                            UpdateProgress(frm, "Προετοιμασία συναλλαγής...");
                            var saleRequest = EFTPosParser.CreateSaleRequest(request, type);
                            saleRequest.providerId = _settings.Provider?.ProviderId;
                            // VivaCloudPosDevice.Body parses vivaProviderId with int.Parse, so a
                            // Viva payment fails while the provider's VivaProviderId is empty.
                            saleRequest.vivaProviderId = _settings.Provider?.VivaProviderId;
                            var device = CreateDevice(row);
                            UpdateProgress(frm, "Επικοινωνία με τερματικό σε εξέλιξη...");
                            device.Initialize();
                            // A negative amount is a refund, zero or more a sale: an Importe of
                            // -12.50 goes to Refund. Mellon drops the minus sign, and the Viva
                            // bodies take Math.Abs of the amount.
                            var saleResponse = request.Importe < 0 ? device.Refund(saleRequest, cts.Token) : device.Sale(saleRequest, cts.Token);
                            _settings.Save();
                            UpdateProgress(frm, "Ανάγνωση δεδομένων απο τερματικό...");
                            response = EFTPosParser.CreateICGResponse(saleResponse, type);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            // Any failure from reading to parsing becomes a response with codes 99
                            // and the exception's message. It is written like a normal answer, so
                            // the POS gets a reply for failures too.
                            response = new ICGResponse { CodError = 99, RespCode = "99", DescError = ex.Message };
                        }
                    }
                    // The response is written before the request is deleted. If writing throws,
                    // the outer catch logs it and the request file stays.
                    ICGXmlParser.WriteICGResponce(response, folder);
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    CloseProgress(frm);
                    EftActivity.End();
                }
            }
        }

        /// <summary>
        /// The row whose TerminalId is the request's terminal; else, as Server.GetPosSettings
        /// orders it, the row of the keyword the settings' flags take from the request, then the
        /// Default row, then the first.
        /// </summary>
        public EftPosSettings ChooseTerminal(ICGRequest request)
        {
            var rows = _settings.EftPosSettings;
            // The flags are tried in order: user name, then application, then payment id. For
            // example, with UsernameKeyword set and NomCajera "BAR", the row whose Keyword is
            // exactly "BAR" (ordinal, case-sensitive) is chosen. With no flag set, the keyword
            // step is skipped.
            string keyword = _settings.UsernameKeyword ? request.NomCajera
                : _settings.ApplicationKeyword ? request.ICGTipoApp
                : _settings.PaymentIDKeyword ? request.FP
                : null;
            // The TerminalId match requires a non-empty TerminalId, so rows without one never
            // match a request whose TerminalID is also empty.
            return rows.FirstOrDefault(a => !string.IsNullOrEmpty(a.TerminalId) && a.TerminalId == request.TerminalID)
                ?? rows.FirstOrDefault(a => keyword != null && string.Equals(a.Keyword, keyword))
                ?? rows.FirstOrDefault(a => a.Default)
                ?? rows.FirstOrDefault();
        }

        #endregion

        #region Προεπεξεργασμένες πληρωμές

        private void HandleZRequest(string fileName)
        {
            lock (_zLock)
            {
                // The same file may be reported more than once; a file already handled and gone is
                // skipped.
                if (File.Exists(fileName))
                {
                    PreloadedHandler.HandlePreloaded(fileName);
                }
            }
        }

        #endregion

        #region Παράθυρο προόδου

        public static frmProgressBar ShowProgress(Settings settings, CancellationTokenSource cts)
        {
            // Returning null turns UpdateProgress and CloseProgress into logging or nothing.
            if (!settings.ShowProgressBar || Program.UiContext == null)
            {
                return null;
            }
            frmProgressBar frm = null;
            // Send waits for the UI thread, so frm is assigned before it is returned; Post would
            // return null.
            Program.UiContext.Send(_ =>
            {
                // A delay of 0 or less becomes 1.
                frm = new frmProgressBar(Math.Max(1, settings.CancelButtonVisibleDelay));
                frm.CancelRequested += (s, e) => cts.Cancel();
                frm.Show();
            }, null);
            return frm;
        }

        /// <summary>
        /// Runs on the UI thread, where a form the user has already closed is seen as disposed.
        /// </summary>
        public static void UpdateProgress(frmProgressBar frm, string message)
        {
            Logger.Info(message);
            if (frm != null)
            {
                // Post does not block the payment thread. The IsDisposed check runs on the UI
                // thread when the message is shown.
                Program.UiContext.Post(_ => { if (!frm.IsDisposed) frm.UpdateMessage(message); }, null);
            }
        }

        public static void CloseProgress(frmProgressBar frm)
        {
            if (frm != null)
            {
                Program.UiContext.Post(_ => { if (!frm.IsDisposed) frm.ThreadSafeClose(); }, null);
            }
        }

        #endregion

        #region Διακομιστές

        private void StartServers()
        {
            // Neither server starts while the TCP switch is off. StartServers runs only from the
            // constructor, so turning the switch on takes effect at the next start.
            if (!_settings.IsTcpServerEnabled)
            {
                return;
            }
            try
            {
                // If either constructor throws, the error is logged and shown in the label, and
                // the rest of the program keeps running.
                _server = new Server(_settings);
                _settingsServer = new SettingsServer();
                _lblServerIps.Text = "Ρυθμίσεις τερματικών για άλλους σταθμούς: " + string.Join(", ", _settingsServer.ServerIps) + " θύρα 9099";
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                _lblServerIps.Text = "Ο διακομιστής δεν ξεκίνησε: " + ex.Message;
            }
        }

        #endregion

        #region Αναβάθμιση

        private TabPage BuildHelpPage()
        {
            var page = new TabPage("Βοήθεια");
            page.Controls.Add(new Label { Text = "Έκδοση " + AppUpdater.CurrentVersion, Location = new System.Drawing.Point(10, 10), AutoSize = true });
            _lblUpdate.SetBounds(10, 40, 1000, 20);
            page.Controls.Add(_lblUpdate);
            // Ticks come from the message loop after the constructor has finished. By then
            // _updater is assigned, although BuildLayout runs before it is.
            _updateTimer.Tick += (s, e) => _lblUpdate.Text = "Αναβάθμιση: " + _updater.StatusText;
            _updateTimer.Start();
            return page;
        }

        /// <summary>The installer waits for this process to exit: stop taking requests, let a running payment finish, close.</summary>
        private void ExitForUpdate()
        {
            // Watchers stop first, so no new request starts while a running payment is awaited.
            StopWatchers();
            if (EftActivity.IsBusy)
            {
                // Checks again every second on the UI thread until no payment is running.
                Task.Delay(1000).ContinueWith(t => Program.UiContext.Post(_ => ExitForUpdate(), null));
                return;
            }
            Close();
        }

        #endregion

        /// <summary>
        /// Closing the window disposes it, so the watchers, the updater and the transmission stop
        /// here whether the form is closed or disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The watchers stop first so no new request starts while the other services shut
                // down.
                StopWatchers();
                _updateTimer.Dispose();
                _updater?.Dispose();
                _transmission?.Dispose();
                _reconcileTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
