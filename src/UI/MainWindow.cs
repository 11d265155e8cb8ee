using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Hlgt;
using QLDAutoCADPlugin.Services;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using Themes = QLDAutoCADPlugin.Themes;

namespace QLDAutoCADPlugin.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps each drawer id to its tile checkbox. AddDrawerGroup fills it and also uses its keys
        /// to skip ids already placed, so every id gets at most one tile even when it is listed in
        /// more than one group.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _drawerChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Records loaded from the HLGT workbook. The list is replaced as a whole on each load and
        /// starts empty, so Count == 0 means nothing has been loaded yet.
        /// </summary>
        private List<HlgtRecord> _hlgtRecords = new List<HlgtRecord>();
        /// <summary>
        /// Position of the record shown in the HLGT details. It is reset to 0 on load and kept in
        /// 0..Count-1 by the wraparound in Prev/Next.
        /// </summary>
        private int _hlgtIndex;
        /// <summary>
        /// First segment of the status bar text. RefreshStatusBar joins it with the connection
        /// state and the version label.
        /// </summary>
        private string _statusMessage = "Sẵn sàng";

        public MainWindow()
        {
            // The named controls exist only after InitializeComponent, so every other step below
            // must come after it.
            InitializeComponent();
            Themes.ThemeManager.Apply(this, Themes.ThemeManager.LoadSaved());
            RefreshThemeToggleIcon();
            // This must run before SetAppStatus, because RefreshStatusBar builds its text from
            // LblVersion and LblConnected.
            RefreshHeaderMeta();
            LoadSettings();
            BuildDrawerCheckboxes();
            // This runs after LoadSettings, so it sets the startup status and replaces any status
            // LoadSettings set.
            SetAppStatus("Sẵn sàng");
            Topmost = true;
            // Each time the window loses focus while visible and not minimized, Topmost is set
            // again so the window stays above other windows.
            Deactivated += (_, __) =>
            {
                if (IsVisible && WindowState != WindowState.Minimized)
                    Topmost = true;
            };
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle icon is refreshed afterwards because its text depends on the new
            // ThemeManager.Current.
            Themes.ThemeManager.Toggle(this);
            RefreshThemeToggleIcon();
        }

        private void RefreshThemeToggleIcon()
        {
            if (BtnThemeToggle == null) return;
            // The button shows the theme it will switch to, so a Dark current theme gives the
            // label "Light".
            BtnThemeToggle.Content = Themes.ThemeManager.Current == Themes.AppTheme.Dark ? "Light" : "Dark";
            BtnThemeToggle.ToolTip = Themes.ThemeManager.Current == Themes.AppTheme.Dark
                ? "Chuyển Light mode"
                : "Chuyển Dark mode";
        }

        private void RefreshHeaderMeta()
        {
            try
            {
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                LblVersion.Text = ver != null
                    ? $"v{ver.Major}.{ver.Minor}.{ver.Build}"
                    : "v2.3.4";
            }
            catch { LblVersion.Text = "v2.3.4"; }

            try
            {
                // Connected means AutoCAD has an active document. A null DocumentManager
                // short-circuits to null and shows Idle.
                var doc = Core.Application.DocumentManager?.MdiActiveDocument;
                LblConnected.Text = doc != null ? "● Connected" : "○ Idle";
                LblConnected.Foreground = doc != null
                    ? (System.Windows.Media.Brush)FindResource("BrushConnected")
                    : (System.Windows.Media.Brush)FindResource("BrushHeaderSub");
                string acad = "AutoCAD";
                try
                {
                    // Only the first two characters of ACADVER are kept, so a value starting
                    // "24.1" gives "AutoCAD 24". Shorter values or a failed read leave plain
                    // "AutoCAD".
                    var v = Core.Application.GetSystemVariable("ACADVER")?.ToString() ?? "";
                    if (v.Length >= 2) acad = "AutoCAD " + v.Substring(0, 2);
                }
                catch { }
                LblAcadVersion.Text = acad;
            }
            catch
            {
                // Any failure in the connection block, including a missing brush resource, resets
                // both labels to their idle defaults.
                LblConnected.Text = "○ Idle";
                LblAcadVersion.Text = "AutoCAD";
            }
        }

        private void SetAppStatus(string text)
        {
            // A null text falls back to the default ready message instead of leaving a blank
            // segment.
            _statusMessage = text ?? "Sẵn sàng";
            RefreshStatusBar();
        }

        private void RefreshStatusBar()
        {
            if (LblAppStatus == null) return;
            var ver = LblVersion?.Text ?? "v2.3.4";
            // The connection state is read back from the label text: "● Connected" contains
            // "Connected", while "○ Idle" does not.
            var conn = LblConnected?.Text?.Contains("Connected") == true
                ? "Đã kết nối AutoCAD"
                : "Chưa kết nối AutoCAD";
            // Produces text such as "message  ·  connection  ·  v1.2.3", recomputed from the
            // current labels on each call.
            LblAppStatus.Text = $"{_statusMessage}  ·  {conn}  ·  {ver}";
        }

        private void LoadSettings()
        {
            QldSettings.EnsureDefaults();
            // The saved data path is used when present, otherwise the default path from
            // QldSettings.
            TxtExcel.Text = QldSettings.ExcelDataPath ?? QldSettings.DefaultExcelPath;
            TxtHlgtExcel.Text = QldSettings.HlgtExcelPath ?? "";
            // Blank saved HLGT text values leave whatever the text boxes already hold instead of
            // clearing them.
            if (!string.IsNullOrWhiteSpace(QldSettings.HlgtTitle))
                TxtHlgtTitle.Text = QldSettings.HlgtTitle;
            if (!string.IsNullOrWhiteSpace(QldSettings.HlgtChieuDi))
                TxtHlgtChieuDi.Text = QldSettings.HlgtChieuDi;
            if (!string.IsNullOrWhiteSpace(QldSettings.HlgtChieuVe))
                TxtHlgtChieuVe.Text = QldSettings.HlgtChieuVe;
            // Both km boxes are written together, and only when either saved value is positive.
            // Two zeros count as nothing saved.
            if (QldSettings.HlgtKmStart > 0 || QldSettings.HlgtKmEnd > 0)
            {
                TxtHlgtKmStart.Text = QldSettings.HlgtKmStart.ToString();
                TxtHlgtKmEnd.Text = QldSettings.HlgtKmEnd.ToString();
            }

            UpdatePathDisplay();
            UpdateBlockLibraryState();
            // A non-blank path, including the default, marks the Excel file as chosen.
            if (!string.IsNullOrWhiteSpace(TxtExcel.Text))
                SetAppStatus("Đã chọn Excel");
        }

        private void UpdateBlockLibraryState()
        {
            try
            {
                // The resolved path is not used here. The call acts only as a check, and any
                // exception disables the import button and explains why in its tooltip.
                QldSettings.ResolveBlockTemplatePath();
                BtnImportBlocks.IsEnabled = true;
                BtnImportBlocks.ToolTip = null;
            }
            catch
            {
                BtnImportBlocks.IsEnabled = false;
                BtnImportBlocks.ToolTip = "Thư viện block chưa sẵn sàng. Cài lại QLD Tool hoặc liên hệ hỗ trợ.";
            }
        }

        private void UpdatePathDisplay()
        {
            var path = TxtExcel.Text?.Trim() ?? "";
            // The full path goes into the tooltip because the box may be too narrow to show it
            // all.
            TxtExcel.ToolTip = string.IsNullOrEmpty(path) ? null : path;
            ScrollPathToEnd(TxtExcel);
        }

        private static void ScrollPathToEnd(TextBox box)
        {
            if (string.IsNullOrEmpty(box.Text)) return;
            // The caret is moved to the end and the box scrolled as far right as possible, so the
            // file name at the end of a long path stays visible.
            box.CaretIndex = box.Text.Length;
            box.ScrollToHorizontalOffset(double.MaxValue);
        }

        private void PathTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb) ScrollPathToEnd(tb);
        }

        private void SaveSettings()
        {
            // Blank paths are stored as null rather than empty. Title and direction texts are
            // stored trimmed and may end up empty.
            QldSettings.ExcelDataPath = string.IsNullOrWhiteSpace(TxtExcel.Text) ? null : TxtExcel.Text.Trim();
            QldSettings.HlgtExcelPath = string.IsNullOrWhiteSpace(TxtHlgtExcel.Text) ? null : TxtHlgtExcel.Text.Trim();
            QldSettings.HlgtTitle = TxtHlgtTitle.Text?.Trim();
            QldSettings.HlgtChieuDi = TxtHlgtChieuDi.Text?.Trim();
            QldSettings.HlgtChieuVe = TxtHlgtChieuVe.Text?.Trim();
            // Km values are only overwritten when they parse, so non-numeric text keeps the
            // previously saved number.
            if (int.TryParse(TxtHlgtKmStart.Text, out var hs)) QldSettings.HlgtKmStart = hs;
            if (int.TryParse(TxtHlgtKmEnd.Text, out var he)) QldSettings.HlgtKmEnd = he;
        }

        private void BuildDrawerCheckboxes()
        {
            // Clearing both the panel and the dictionary lets this rebuild without duplicate tiles
            // or stale keys.
            DrawerCheckList.Children.Clear();
            _drawerChecks.Clear();

            // The fixed groups appear in this order. Ids the catalog does not know are dropped
            // inside AddDrawerGroup.
            AddDrawerGroup("Lý trình", new[] { "COT_KM", "COT_H" });
            AddDrawerGroup("An toàn giao thông", new[] { "BIENBAO", "HOLAN", "COC_TIEU" });
            AddDrawerGroup("Mặt đường", new[] { "MATDUONG", "DODOC" });
            AddDrawerGroup("Công trình", new[] { "CONG", "RANH", "KE" });
            AddDrawerGroup("Khác", new[] { "DAUNOI", "DIAPHAN" });

            // Catalog drawers not named in any group above are appended under "Khác" one at a
            // time.
            foreach (var d in DrawerCatalog.All)
            {
                if (!_drawerChecks.ContainsKey(d.Id))
                    AddDrawerGroup("Khác", new[] { d.Id });
            }
        }

        private void AddDrawerGroup(string title, IEnumerable<string> ids)
        {
            // Unknown ids (FindById returning null) and ids that already have a tile are filtered
            // out. A group with no remaining drawers adds nothing.
            var defs = ids.Select(DrawerCatalog.FindById).Where(d => d != null && !_drawerChecks.ContainsKey(d.Id)).ToList();
            if (defs.Count == 0) return;

            foreach (var d in defs)
            {
                var cb = DrawerTileFactory.Create(d, title, this);
                // Every check change re-evaluates the Run Selected button, so it is enabled
                // exactly while at least one tile is checked.
                cb.Checked += (_, __) => UpdateRunSelectedState();
                cb.Unchecked += (_, __) => UpdateRunSelectedState();
                _drawerChecks[d.Id] = cb;
                DrawerCheckList.Children.Add(cb);
            }
        }

        private void UpdateRunSelectedState()
        {
            BtnRunSelected.IsEnabled = _drawerChecks.Values.Any(c => c.IsChecked == true);
        }

        private void BtnBrowseExcel_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm",
                Title = "Chọn file Excel dữ liệu"
            };
            if (dlg.ShowDialog() == true)
            {
                // Choosing a file persists the path at once, before any drawing runs.
                TxtExcel.Text = dlg.FileName;
                SaveSettings();
                UpdatePathDisplay();
                SetAppStatus("✓ Đã chọn Excel");
            }
        }

        private void BtnImportBlocks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The form's current values are persisted before the import starts.
                SaveSettings();
                DrawService.ImportBlocksFromTemplate();
                MessageBox.Show("Đã nạp block vào bản vẽ.", "OK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures are shown with both the outer and the innermost exception message.
                MessageBox.Show(BuildErrorMessage(ex), "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDrawBinhDo_Click(object sender, RoutedEventArgs e)
        {
            var title = TxtTitle.Text.Trim();
            // Validation runs in order: title, then integer km values, then end greater than
            // start. Start 10 with end 10 is rejected.
            if (string.IsNullOrEmpty(title))
            {
                MessageBox.Show("Chưa nhập tên bình đồ", "Thiếu dữ liệu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(TxtKmStart.Text, out var kmStart) || !int.TryParse(TxtKmEnd.Text, out var kmEnd))
            {
                MessageBox.Show("Km phải là số nguyên", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (kmEnd <= kmStart)
            {
                MessageBox.Show("Km kết thúc phải lớn hơn Km bắt đầu", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaveSettings();
            // The new-or-existing choice is read on the UI thread before anything is awaited.
            var veMoi = OptNew.IsChecked == true;
            // The button is disabled for the run so a second click cannot start an overlapping
            // drawing.
            BtnDrawBinhDo.IsEnabled = false;
            ProgressBinhDo.Visibility = Visibility.Visible;
            ProgressBinhDo.Value = 0;
            LblBinhDoStatus.Text = "Đang vẽ khung bình đồ...";

            try
            {
                // DrawBinhDo runs synchronously inside the lambda on the UI thread. The progress
                // animation's remaining steps therefore run after the drawing returns.
                await RunWithProgressAsync(ProgressBinhDo, () =>
                {
                    DrawService.DrawBinhDo(kmStart, kmEnd, veMoi, title);
                    return System.Threading.Tasks.Task.CompletedTask;
                });
                LblBinhDoStatus.Text = "Hoàn thành";
                SetAppStatus("✓ Đã vẽ bình đồ");
                MessageBox.Show("Đã vẽ xong khung bình đồ", "Hoàn thành", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex), "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block restores the button and hides the bar whether drawing
                // succeeded or threw.
                ProgressBinhDo.Visibility = Visibility.Collapsed;
                ProgressBinhDo.Value = 0;
                LblBinhDoStatus.Text = string.Empty;
                BtnDrawBinhDo.IsEnabled = true;
            }
        }

        private async void BtnRunSelected_Click(object sender, RoutedEventArgs e)
        {
            // Each checked tile's Tag is read as its drawer id.
            var ids = _drawerChecks.Values.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            await RunDrawersAsync(ids);
        }

        private async void BtnRunAll_Click(object sender, RoutedEventArgs e)
        {
            var ids = new List<string>();
            // Run All takes every catalog id, whatever the checkboxes show.
            foreach (var d in DrawerCatalog.All) ids.Add(d.Id);
            await RunDrawersAsync(ids);
        }

        private async System.Threading.Tasks.Task RunDrawersAsync(IList<string> drawerIds)
        {
            // An empty id list returns before any button or progress state is changed.
            if (drawerIds.Count == 0) return;
            SaveSettings();

            BtnRunSelected.IsEnabled = false;
            BtnRunAll.IsEnabled = false;
            ProgressDetail.Visibility = Visibility.Visible;
            ProgressDetail.Value = 0;

            try
            {
                // The lambda fills the results through the closure, since the work delegate itself
                // only returns a Task.
                IReadOnlyList<(string Name, int Count)> results = null;
                await RunWithProgressAsync(ProgressDetail, () =>
                {
                    results = DrawService.DrawDetails(drawerIds);
                    return System.Threading.Tasks.Task.CompletedTask;
                });

                // Each result becomes a bullet line; ("X", 3) gives "• X: 3 đối tượng". Null or
                // empty results show the short completion text.
                var lines = results == null ? "" : string.Join("\n", results.Select(r => $"• {r.Name}: {r.Count} đối tượng"));
                MessageBox.Show(string.IsNullOrEmpty(lines) ? "Đã vẽ xong." : "Đã vẽ xong:\n" + lines,
                    "Hoàn thành", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex), "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ProgressDetail.Visibility = Visibility.Collapsed;
                // Run Selected is restored through UpdateRunSelectedState rather than set to true,
                // so it stays disabled when nothing is checked.
                UpdateRunSelectedState();
                BtnRunAll.IsEnabled = true;
            }
        }

        private static async System.Threading.Tasks.Task RunWithProgressAsync(ProgressBar bar, Func<System.Threading.Tasks.Task> work)
        {
            // The animation starts first. It sets the bar to 1 and yields at its first delay, and
            // only then does the work run.
            var progressTask = AnimateProgressAsync(bar, 90);
            await work();
            // The bar reaches 100 only after the work and the animation to 90 both finish, so a
            // run takes at least about 90 × 30 ms. If the work throws, the exception reaches the
            // caller before the animation is awaited.
            await progressTask;
            bar.Value = 100;
        }

        private static async System.Threading.Tasks.Task AnimateProgressAsync(ProgressBar bar, int max)
        {
            // Steps of one every 30 ms, so reaching max = 90 takes about 2.7 s.
            for (int i = 1; i <= max; i++)
            {
                bar.Value = i;
                await System.Threading.Tasks.Task.Delay(30);
            }
        }

        private static string BuildErrorMessage(Exception ex)
        {
            // GetBaseException follows the InnerException chain to its end. With no inner
            // exception it returns the same object, and only one message is shown.
            var inner = ex.GetBaseException();
            return inner == ex ? ex.Message : ex.Message + "\n\nChi tiết: " + inner.Message;
        }

        private void BtnHlgtBrowseExcel_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm",
                Title = "Chọn file Excel HLGT"
            };
            if (dlg.ShowDialog() == true)
            {
                // The HLGT path is saved immediately. Records are not loaded until «Nạp hồ sơ
                // Excel» is pressed.
                TxtHlgtExcel.Text = dlg.FileName;
                SaveSettings();
            }
        }

        private void BtnHlgtDrawPlan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Settings are saved before validation, so typed values persist even when the
                // title or km check fails.
                SaveSettings();
                var title = TxtHlgtTitle.Text.Trim();
                if (string.IsNullOrWhiteSpace(title))
                {
                    MessageBox.Show("Chưa nhập tiêu đề.", "HLGT", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // TryParseHlgtKm shows its own message, so a false result just stops here.
                if (!TryParseHlgtKm(out var kmStart, out var kmEnd)) return;

                var chieuDi = TxtHlgtChieuDi.Text?.Trim() ?? "";
                var chieuVe = TxtHlgtChieuVe.Text?.Trim() ?? "";
                // The returned count is used as the number of frames in the status text.
                var n = HlgtService.DrawPlan(title, kmStart, kmEnd, true, chieuDi, chieuVe);

                // Lưu hướng vào workbook để lần sau không phải gõ lại
                try
                {
                    // Write-back happens only when a workbook path is set. Any failure is ignored
                    // so the drawing result is still reported.
                    if (!string.IsNullOrWhiteSpace(QldSettings.HlgtExcelPath))
                        HlgtExcelReader.SavePlanDirections(QldSettings.HlgtExcelPath, chieuDi, chieuVe);
                }
                catch { }

                LblHlgtStatus.Text = $"Đã vẽ {n} khung bình đồ HLGT (KM{kmStart}→KM{kmEnd}). " +
                    "DimStyle mặc định: HLGT_SOHOA (scale 0.7, vẽ 2→hiện 1).";
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex), "HLGT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnHlgtLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveSettings();
                var path = QldSettings.HlgtExcelPath;
                // The path just saved from the form must name an existing file before anything is
                // read.
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    MessageBox.Show("Chưa chọn file Excel HLGT trên tab này.", "HLGT", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Loading replaces the list and restarts at the first record. A throwing Load
                // keeps the previous list and index.
                _hlgtRecords = HlgtExcelReader.Load(path);
                _hlgtIndex = 0;

                // Đồng bộ hướng từ sheet HLGT (nếu có cột/ô thiết lập)
                try
                {
                    // Directions from the workbook override the text boxes only when non-blank.
                    // Read errors are ignored so the records still show.
                    HlgtExcelReader.LoadPlanDirections(path, out var di, out var ve);
                    if (!string.IsNullOrWhiteSpace(di)) TxtHlgtChieuDi.Text = di;
                    if (!string.IsNullOrWhiteSpace(ve)) TxtHlgtChieuVe.Text = ve;
                }
                catch { }

                RefreshHlgtUi();
                LblHlgtStatus.Text = $"Đã nạp {_hlgtRecords.Count} hồ sơ từ sheet HLGT.";
                SetAppStatus($"✓ Đã nạp {_hlgtRecords.Count} hồ sơ Excel");
                // After a load the details tab is brought to the front.
                TabHlgtDetails.IsSelected = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex), "HLGT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnHlgtPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_hlgtRecords.Count == 0) return;
            // Steps back with wraparound. In a list of 5, index 0 goes to (0 - 1 + 5) % 5 = 4.
            _hlgtIndex = (_hlgtIndex - 1 + _hlgtRecords.Count) % _hlgtRecords.Count;
            RefreshHlgtUi();
        }

        private void BtnHlgtNext_Click(object sender, RoutedEventArgs e)
        {
            if (_hlgtRecords.Count == 0) return;
            // Steps forward with wraparound, so index 4 of 5 goes to 0.
            _hlgtIndex = (_hlgtIndex + 1) % _hlgtRecords.Count;
            RefreshHlgtUi();
        }

        private void BtnHlgtOpen_Click(object sender, RoutedEventArgs e)
        {
            FocusCurrentHlgtCase();
        }

        private void FocusCurrentHlgtCase()
        {
            try
            {
                // Km values come from the form, and FocusCase receives only the start km.
                SaveSettings();
                var rec = CurrentHlgtRecord();
                if (rec == null) return;

                if (!TryParseHlgtKm(out var kmStart, out var kmEnd)) return;
                LblHlgtStatus.Text = HlgtService.FocusCase(rec, kmStart);
                // The window is moved back to the left edge and shown on top after AutoCAD has
                // been told to focus the case.
                KeepFormLeft();
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex), "HLGT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void KeepFormLeft()
        {
            try
            {
                // The window is pinned near the work area's top-left corner. Height and width are
                // raised to at least 780 and 720, then width is capped at half the work area. For
                // a 1366-wide area, 720 exceeds 683, so width becomes max(MinWidth, 614.7).
                var wa = System.Windows.SystemParameters.WorkArea;
                Left = wa.Left + 8;
                Top = wa.Top + 40;
                if (Height < 780) Height = 780;
                if (Width < 720) Width = 720;
                if (Width > wa.Width * 0.50) Width = Math.Max(MinWidth, wa.Width * 0.45);
                // A minimized window is restored before Show and Activate, otherwise it would stay
                // hidden in the taskbar.
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Show();
                Topmost = true;
                Activate();
            }
            catch { }
        }

        private bool TryParseHlgtKm(out int kmStart, out int kmEnd)
        {
            kmStart = kmEnd = 0;
            // Both values are trimmed and must parse as integers. The end must be strictly greater
            // than the start, so 5→5 is rejected with a warning.
            if (!int.TryParse(TxtHlgtKmStart.Text.Trim(), out kmStart) ||
                !int.TryParse(TxtHlgtKmEnd.Text.Trim(), out kmEnd))
            {
                MessageBox.Show("Lý trình đầu/cuối phải là số nguyên (Km).", "HLGT", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (kmEnd <= kmStart)
            {
                MessageBox.Show("Lý trình cuối phải lớn hơn lý trình đầu.", "HLGT", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private HlgtRecord CurrentHlgtRecord()
        {
            // With nothing loaded, a warning is shown and null is returned, so callers stop.
            if (_hlgtRecords.Count == 0)
            {
                MessageBox.Show("Chưa nạp hồ sơ Excel HLGT.", "HLGT", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // A number in the STT box takes priority. If it matches a record's Stt, the first such
            // record becomes current; non-numeric or unmatched input keeps the current index.
            if (int.TryParse(TxtHlgtStt.Text, out var stt))
            {
                var found = _hlgtRecords.FindIndex(x => x.Stt == stt);
                if (found >= 0) _hlgtIndex = found;
            }
            return _hlgtRecords[_hlgtIndex];
        }

        private void RefreshHlgtUi()
        {
            // The index is shown 1-based, so index 0 of 3 reads "1 / 3".
            LblHlgtIndex.Text = _hlgtRecords.Count == 0
                ? "0 / 0"
                : $"{_hlgtIndex + 1} / {_hlgtRecords.Count}";

            if (_hlgtRecords.Count == 0)
            {
                LblHlgtInfo.Text = "Chọn Excel HLGT rồi bấm «Nạp hồ sơ Excel».";
                return;
            }

            var rec = _hlgtRecords[_hlgtIndex];
            // Writing Stt into the box keeps CurrentHlgtRecord in step with Prev/Next navigation.
            TxtHlgtStt.Text = rec.Stt.ToString();
            // The positive DienTich is preferred, e.g. 12.5 gives "12.5 m2". Otherwise positive
            // length and width give text such as "5x2.5 m2", else the area is empty. "0.##" keeps
            // at most two decimals and drops trailing zeros.
            var dienTich = rec.DienTich > 0
                ? $"{rec.DienTich:0.##} m2"
                : (rec.ChieuDai > 0 && rec.ChieuRong > 0 ? $"{rec.ChieuDai:0.##}x{rec.ChieuRong:0.##} m2" : "");
            var info = $"Ngày lập: {HlgtRecord.FormatDateOnly(rec.NgayLap)}\nTại: {rec.LyTrinh}/{rec.Duong} ({rec.BenTuyenDisplay})\nÔng: {rec.ChuHo}\nLoại vi phạm: {rec.LoaiViPham}\nDiện tích: {dienTich}";
            // The handling status line is added only when that field has text.
            if (!string.IsNullOrWhiteSpace(rec.TinhTrangXuLy))
                info += $"\nTình trạng xử lý: {rec.TinhTrangXuLy.Trim()}";
            LblHlgtInfo.Text = info;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hide keeps this window instance, its loaded records and form state for the next time
            // it is shown.
            Hide();
        }
    }
}
