/*
 * Decides which projects the sidebar shows (the selected group, or search matches), tracks which
 * are expanded, and repaints rows by walking the generated visual tree rather than through
 * bindings. View-model property and collection changes go through DeferRefresh, which merges a
 * burst of them into one RefreshProjectVisuals pass at Loaded priority. A press on a project or
 * folder button records a pending item. Once the pointer passes the system drag distance, a
 * ReorderDrag starts, the control captures the mouse, and its own PreviewMouseMove and
 * PreviewMouseLeftButtonUp handlers carry the drag. A folder dragged over another project opens a
 * gap in that project's folder list, and mouse-up moves the folder there instead of saving a
 * reorder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.ViewModels;

namespace ElneRo.Views
{
    public partial class SidebarView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Casts on each access: a DataContext of another type throws, and a null one yields null,
        /// so every member that uses it assumes the MainViewModel is already attached.
        /// </summary>
        private ElneRo.ViewModels.MainViewModel Vm => (ElneRo.ViewModels.MainViewModel)DataContext;
        /// <summary>
        /// Ids of expanded projects, the only expansion state; it survives refreshes, searches and
        /// group switches, and RefreshProjectVisuals reads it for chevrons, folder lists and tree
        /// visibility.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _expandedProjectIds = new();

        /// <summary>
        /// Empty means the filtered group view is shown; otherwise ApplyActiveFilter builds a match
        /// list and RefreshProjectVisuals also narrows the folder rows.
        /// </summary>
        private string _searchQuery = "";
        /// <summary>
        /// Kept so DeferRefresh can abort a refresh that has not run yet, so several change
        /// notifications in a row cause a single RefreshProjectVisuals.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation? _pendingRefresh;

        /// <summary>
        /// Buttons whose hit testing was switched off for a drag, remembered so that exactly these
        /// get it back when the drag ends.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Windows.Controls.Button> _hoverSuppressed = new();

        /// <summary>
        /// Press position from GetPosition(null), compared with later move positions to decide when
        /// a press becomes a drag.
        /// </summary>
        private System.Windows.Point _pressOrigin;
        /// <summary>
        /// Set by a press on a project button and cleared by release, capture loss or drag start;
        /// each press handler clears the other pending field, so at most one of the two is set.
        /// </summary>
        private ElneRo.Models.Project? _pendingProject;
        private ElneRo.Models.Folder? _pendingFolder;
        /// <summary>
        /// Non-null only while a drag runs; the mouse handlers check these first and send moves to
        /// the active one.
        /// </summary>
        private ReorderDrag<ElneRo.Models.Project>? _projectDrag;
        private ReorderDrag<ElneRo.Models.Folder>? _folderDrag;

        // 폴더를 끌어 다른 프로젝트 위에 놓을 때의 대상 (드롭 시 그 프로젝트로 이동)
        private ElneRo.Models.Project? _folderDropProject;
        // 폴더가 그 프로젝트의 어떤 폴더 앞/뒤에 놓일지
        private ElneRo.Models.Folder? _folderDropAnchor;
        /// <summary>
        /// True when the moved folder goes before _folderDropAnchor; false only when the gap is
        /// past the last folder, so the folder goes after it.
        /// </summary>
        private bool _folderDropBefore;

        // 이동 대상 프로젝트의 기존 폴더 앞뒤로 벌어지는 "들어갈 칸"
        private int _destGapIndex = -1;
        /// <summary>
        /// Project whose folder list has an open gap; null when no gap session exists, which lets a
        /// new session start when the cursor reaches another project.
        /// </summary>
        private string? _destGapProjId;
        /// <summary>
        /// Realized folder rows of the destination project in top-to-bottom order; an index into
        /// this list is a gap position, and Count means after the last row.
        /// </summary>
        private System.Collections.Generic.List<(System.Windows.Controls.Button Btn, ElneRo.Models.Folder Folder, double Top, double H)> _destSlots = new();
        /// <summary>
        /// Elements pushed down for the gap, each reset by CloseDestGap.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Windows.FrameworkElement> _destShifted = new();
        /// <summary>
        /// Height of one row step: the distance between the first two rows' tops, or a single row's
        /// height plus 4.
        /// </summary>
        private double _destPitch;
        /// <summary>
        /// The destination project's FolderTree border and its height before the gap opened, used
        /// to grow the tree by one step while the gap is shown.
        /// </summary>
        private System.Windows.Controls.Border? _destFolderTree;
        private double _destFolderTreeNatural;

        /// <summary>
        /// Token for a running folder tree animation; as a record it compares by value, so two
        /// tokens with the same Expand value are equal.
        /// </summary>
        private sealed record TreeAnim(bool Expand);
        /// <summary>
        /// Holds a token per FolderTree border only while an animation runs, without keeping
        /// discarded borders alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.Border, TreeAnim> _treeAnims = new();

        /// <summary>
        /// Filtered view over Vm.Projects, reused as long as the Projects instance stays the same.
        /// </summary>
        private System.Windows.Data.ListCollectionView? _groupView;
        /// <summary>
        /// Group id last applied, used to tell a real group switch from a repeated notification.
        /// </summary>
        private string? _filterGroupId;
        /// <summary>
        /// While true, RefreshProjectVisuals snaps folder trees open or closed instead of animating
        /// them.
        /// </summary>
        private bool _skipFolderTreeAnim;

        public SidebarView()
        {
            InitializeComponent();

            // The callback stores each new query and reapplies the filter, which is the only way
            // the search changes the list.
            new PanelSearch(SidebarSearchBox, q => { _searchQuery = q; ApplyActiveFilter(); }, 180);

            // Drag moves and the release are handled on the whole control, because a started drag
            // captures the mouse to this control in SubTree mode.
            PreviewMouseMove += OnProjectListPreviewMouseMove;
            PreviewMouseLeftButtonUp += OnProjectListPreviewMouseLeftButtonUp;
            LostMouseCapture += OnProjectListLostMouseCapture;

            // The host window's sidebar column can only be reached once the control sits in a
            // window.
            Loaded += (_, _) => { UpdateSidebarMinWidth(); };

            // Handlers are attached each time the DataContext changes to a MainViewModel.
            DataContextChanged += (_, _) =>
            {
            if (DataContext is ElneRo.ViewModels.MainViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.SelectedFolder))
                    {
                        if (vm.SelectedFolder != null)
                        {
                            // Selecting a folder expands its project; HashSet.Add returns false if
                            // the project is already expanded, so previews are preloaded only on a
                            // new expansion.
                            if (_expandedProjectIds.Add(vm.SelectedFolder.ProjectId))
                                _ = vm.PreloadProjectPreviewsAsync(vm.SelectedFolder.ProjectId);

                            // If the folder's project is outside the selected group, the view
                            // switches to that project's effective group so the row can be shown.
                            var proj = vm.Projects.FirstOrDefault(p => p.Id == vm.SelectedFolder.ProjectId);
                            if (proj != null && !vm.IsInSelectedGroup(proj))
                                vm.SelectedProjectGroupId = vm.EffectiveGroupId(proj);
                        }
                        DeferRefresh();
                    }
                    else if (e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.SelectedProjectGroup))
                    {
                        UpdateHeaderTitle();
                    }
                    else if (e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.IsTrashMode))
                    {
                        UpdateTrashHighlight();
                    }
                    else if (e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.ThreadRooms) ||
                             e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.Folders) ||
                             e.PropertyName == nameof(ElneRo.ViewModels.MainViewModel.Projects))
                    {
                        DeferRefresh();
                    }
                };
                // Collection changes only queue a refresh, so several additions in one pass
                // repaint once.
                vm.Projects.CollectionChanged += (_, _) =>
                {
                    DeferRefresh();
                };
                vm.Folders.CollectionChanged += (_, _) =>
                {
                    DeferRefresh();
                };
                vm.ThreadRooms.CollectionChanged += (_, _) =>
                {
                    DeferRefresh();
                };
                // A relocked group refreshes at once; RefreshProjectVisuals drops the ids of
                // projects that are no longer accessible, which collapses them.
                vm.GroupRelocked += _ => RefreshProjectVisuals();
                vm.ProjectGroupFilterChanged += OnProjectGroupFilterChanged;
                // Applies the current group filter, header and list source once for the new view
                // model instead of waiting for the event.
                OnProjectGroupFilterChanged();

                // Restores the expansion for a folder that was selected before this view model was
                // attached.
                if (vm.SelectedFolder != null)
                {
                    _expandedProjectIds.Add(vm.SelectedFolder.ProjectId);
                    _ = vm.PreloadProjectPreviewsAsync(vm.SelectedFolder.ProjectId);
                }
                DeferRefresh();
                UpdateTrashHighlight();
            }
            };
        }

        private void UpdateSidebarMinWidth()
        {
            // Does nothing unless the control is hosted in MainWindow; there it sets the sidebar
            // column's minimum width to 180.
            if (Window.GetWindow(this) is not MainWindow mw) return;
            mw.SidebarColDef.MinWidth = 180;
        }

        private void DeferRefresh()
        {
            // Abort cancels the earlier queued refresh if it has not run yet; Loaded priority runs
            // after layout, so newly generated item containers exist when the visual tree is
            // walked.
            _pendingRefresh?.Abort();
            _pendingRefresh = Dispatcher.BeginInvoke(RefreshProjectVisuals, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        internal async void AddProject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A null result means the dialog was cancelled; the 20-character limit is applied
            // through the dialog's maxLength.
            var name = PromptDialog.Show("새 프로젝트", "프로젝트 이름을 입력하세요 (최대 20자):", maxLength: 20);
            if (name == null) return;

            await Vm.AddProjectCommand.ExecuteAsync(name);
        }

        internal async void AddSeparator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A separator is added through the same add-project command, with a fixed marker name
            // in place of a user-entered one.
            await Vm.AddProjectCommand.ExecuteAsync("__tellator_separator__");
        }

        private async void DeleteSeparator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Tag binds to the menu's DataContext, which ProjectItem_ContextMenu sets to the
            // separator project before opening the menu.
            if (sender is not MenuItem mi || mi.Tag is not ElneRo.Models.Project p) return;
            await Vm.DeleteSeparatorCommand.ExecuteAsync(p.Id);
        }


        /// <summary>
        /// Projects of the selected group in Vm.Projects order, separators included.
        /// </summary>
        private System.Collections.Generic.IEnumerable<ElneRo.Models.Project> CurrentProjects =>
            Vm.Projects.Where(Vm.IsInSelectedGroup);

        private System.Collections.IEnumerable ActiveProjectsSource()
        {
            // A new view is built only when Vm.Projects is a different instance; assigning Filter
            // again makes the existing view re-evaluate against the current group.
            if (_groupView == null || _groupView.SourceCollection != Vm.Projects)
                _groupView = new System.Windows.Data.ListCollectionView(Vm.Projects);
            _groupView.Filter = o => o is ElneRo.Models.Project p && Vm.IsInSelectedGroup(p);
            return _groupView;
        }

        private void OnProjectGroupFilterChanged()
        {
            // Only a real group change turns off the tree animation; repeated notifications for
            // the same group just reapply the filter.
            if (Vm.SelectedProjectGroupId != _filterGroupId)
            {
                _filterGroupId = Vm.SelectedProjectGroupId;
                // 목록을 통째로 바꾸는 전환이라 폴더 트리 애니메이션을 이 경로에서만
                // 껐다가 목록이 확정되면 다시 켠다.
                _skipFolderTreeAnim = true;
                // Background priority is below Loaded, so the refresh queued by ApplyActiveFilter
                // at Loaded runs first with animation off, and the flag resets after it.
                Dispatcher.InvokeAsync(() => _skipFolderTreeAnim = false, System.Windows.Threading.DispatcherPriority.Background);
            }
            UpdateHeaderTitle();
            ApplyActiveFilter();
        }

        private void UpdateHeaderTitle()
        {
            // Shows the unassigned label when no group is selected.
            HeaderTitleText.Text = Vm.SelectedProjectGroup?.Name ?? "미지정";
        }

        private void ToggleExpandAllProjects_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var set = _expandedProjectIds;
            // Acts as collapse-all when any project of the selected group is expanded, clearing
            // every id including other groups'; otherwise it expands each non-separator project in
            // the group and preloads its previews.
            if (AreAnyProjectsExpanded())
                set.Clear();
            else
                foreach (var p in CurrentProjects.Where(p => !p.IsSeparator))
                {
                    set.Add(p.Id);
                    _ = Vm.PreloadProjectPreviewsAsync(p.Id);
                }
            RefreshProjectVisuals();
        }

        /// <summary>
        /// Only projects of the selected group count, so an expanded project in another group
        /// leaves the button in its expand state.
        /// </summary>
        private bool AreAnyProjectsExpanded()
            => CurrentProjects.Any(project => _expandedProjectIds.Contains(project.Id));

        private void UpdateExpandAllVisual()
        {
            // Returns early if the named elements or the rotate transform are not available yet.
            if (ToggleExpandAllBtn == null || ToggleExpandAllIcon?.RenderTransform is not RotateTransform transform)
                return;

            var expanded = AreAnyProjectsExpanded();
            ToggleExpandAllBtn.ToolTip = expanded ? "모두 접기" : "모두 펼치기";
            // The chevron turns 180 degrees to point up while anything is expanded.
            transform.Angle = expanded ? 180 : 0;
        }

        private void ApplyActiveFilter()
        {
            // With no query, the list uses the filtered group view, which keeps the order of
            // Vm.Projects.
            if (string.IsNullOrEmpty(_searchQuery))
            {
                ProjectList.ItemsSource = ActiveProjectsSource();
                DeferRefresh();
            }
            else
            {
                var q = _searchQuery;
                // A project matches by its own name or by any folder name, case-insensitive, and
                // separators never match. Example: the query 'doc' matches project 'Work' through
                // its folder 'Docs', and matches project 'Docs' by name.
                var matched = Vm.Projects
                    .Where(Vm.IsInSelectedGroup)
                    .Where(p => !p.IsSeparator)
                    .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                Vm.FoldersForProject(p.Id).Any(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // Projects matched only through a folder are expanded so the matching folders
                // show; these ids stay in the set after the search is cleared.
                foreach (var p in matched)
                    if (!p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                        _expandedProjectIds.Add(p.Id);

                // A snapshot list rather than a live view of Vm.Projects.
                ProjectList.ItemsSource = matched;
                DeferRefresh();
            }
        }

        // ── 스크롤 페이드 ────────────────────────────────────
        private void ProjectScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // Each fade shows with a one-pixel tolerance. Example: extent 500 and viewport 300
            // give maxOffset 200; at offset 0 only the bottom fade shows, and at 199.5 only the
            // top one. When the content fits, maxOffset is 0 or less and neither fade shows.
            var offset = ProjectScroll.VerticalOffset;
            var maxOffset = ProjectScroll.ExtentHeight - ProjectScroll.ViewportHeight;
            ProjectFadeTop.Visibility    = offset > 1              ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ProjectFadeBottom.Visibility = offset < maxOffset - 1  ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private async void ProjectItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is ElneRo.Models.Project p)
            {
                if (p.IsSeparator) return;
                // Opening a collapsed project first asks the view model to unlock it; collapsing
                // needs no check.
                if (!_expandedProjectIds.Contains(p.Id) && !Vm.EnsureProjectUnlocked(p.Id)) return;
                // A project with no folders is not toggled: the click offers to create its first
                // folder and expands the project only if a name was entered.
                if (!Vm.FoldersForProject(p.Id).Any())
                {
                    var fname = PromptDialog.Show("새 폴더", "폴더 이름을 입력하세요 (최대 20자):", maxLength: 20);
                    if (fname != null)
                    {
                        await Vm.AddFolderCommand.ExecuteAsync((p.Id, fname));
                        _expandedProjectIds.Add(p.Id);
                        Vm.SelectedProject = p;
                        RefreshProjectVisuals();
                    }
                    return;
                }
                // Add returns false when the project is already expanded, so one call both tests
                // and expands; previews load only on expand.
                if (!_expandedProjectIds.Add(p.Id))
                    _expandedProjectIds.Remove(p.Id);
                else
                    _ = Vm.PreloadProjectPreviewsAsync(p.Id);
                Vm.SelectedProject = p;
                RefreshProjectVisuals();
            }
        }

        // 구분선 행은 우클릭 시 구분선 전용 메뉴를 연다.
        private void ProjectItem_ContextMenu(object sender, ContextMenuEventArgs e)
        {
            // Only separator rows take this path; other rows fall through to their own
            // ContextMenu.
            if (sender is not Button btn || btn.Tag is not Project p || !p.IsSeparator) return;

            // Handled stops the button's project menu from opening; the shared SeparatorMenu
            // resource is reused, with the separator as its DataContext.
            e.Handled = true;
            var menu = (ContextMenu)FindResource("SeparatorMenu");
            menu.DataContext = p;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void SidebarItemContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Keeps the row looking hovered while its menu is open.
            if (sender is ContextMenu { PlacementTarget: Button btn })
                ApplyContextHoverState(btn, true);

            // 프로젝트 메뉴면 다른 그룹으로 옮기기 하위 메뉴를 채운다.
            if (sender is ContextMenu menu && menu.Tag is Project p)
                FillMoveGroupMenu(menu, p);
        }

        private void FillMoveGroupMenu(ContextMenu menu, Project p)
        {
            // Finds the submenu by its AutomationId; if it is missing, nothing is filled.
            var sub = ((System.Windows.Controls.ItemsControl)menu).Items.OfType<MenuItem>()
                .FirstOrDefault(m => AutomationProperties.GetAutomationId(m) == "MoveGroupMenu");
            if (sub == null) return;

            // Rebuilt on each open so it lists the current groups; it is hidden when there are no
            // groups, though its items are still rebuilt.
            sub.Visibility = Vm.ProjectGroups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            sub.Items.Clear();
            foreach (var g in Vm.ProjectGroups)
                sub.Items.Add(MoveGroupItem(p, g.Name, g.Id));
            // The unassigned entry comes after a separator and carries a null group id.
            sub.Items.Add(new Separator());
            sub.Items.Add(MoveGroupItem(p, "미지정", null));
        }

        private MenuItem MoveGroupItem(Project p, string header, string? groupId)
        {
            var item = new MenuItem { Header = header };
            // The check mark goes on the entry equal to the project's effective group, so a
            // project with no group gets it on the null entry.
            if (Vm.EffectiveGroupId(p) == groupId)
            {
                var check = new System.Windows.Shapes.Path
                {
                    Style = (Style)FindResource("LucideIcon"), Data = (Geometry)FindResource("IconCheck"),
                    Width = 13, Height = 13,
                };
                check.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "PrimaryBrush");
                item.Icon = check;
            }

            // Errors from the move are shown to the user here, since nothing awaits this async
            // click handler.
            item.Click += async (_, _) =>
            {
                try { await Vm.MoveProjectToGroupAsync(p, groupId); }
                catch (Exception ex) { MainWindow.ShowProjectGroupError("프로젝트를 옮기지 못했습니다.", ex); }
            };
            return item;
        }

        private void SidebarItemContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu { PlacementTarget: Button btn })
                ApplyContextHoverState(btn, false);
        }

        private void ApplyContextHoverState(Button btn, bool active)
        {
            // A selected folder keeps its selected look, so only the open path is skipped for it.
            if (active && btn.Style == TryFindResource("SidebarSubItemSelected")) return;

            if (active)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "PanelSoftBrush");
                btn.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            }
            else
            {
                // ClearValue drops the local brushes so the style's values apply again.
                btn.ClearValue(Control.BackgroundProperty);
                btn.ClearValue(Control.ForegroundProperty);
            }
        }

        private async void AddFolderFromMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Adding a folder needs the project unlocked first; after a successful add the project
            // is expanded and selected.
            if (sender is System.Windows.Controls.MenuItem { Tag: ElneRo.Models.Project p } && Vm.EnsureProjectUnlocked(p.Id))
            {
                var name = PromptDialog.Show("새 폴더", "폴더 이름을 입력하세요 (최대 20자):", maxLength: 20);
                if (name != null)
                {
                    await Vm.AddFolderCommand.ExecuteAsync((p.Id, name));
                    _expandedProjectIds.Add(p.Id);
                    Vm.SelectedProject = p;
                    RefreshProjectVisuals();
                }
            }
        }

        private async void RenameProject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Project p }) return;
            var name = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", p.Name, 20);
            if (name != null)
                await Vm.RenameProjectCommand.ExecuteAsync((p.Id, name));
        }

        private async void ChangeProjectIconPicker_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Project p }) return;
            // A project without an icon opens the picker on the box icon, and a color outside the
            // picker palette is passed as null.
            var result = IconPickerDialog.Show(p.Icon ?? "IconBox", SanitizeColor(p.Color), p.Name);
            if (result == null) return;
            // Icon and color are saved by two commands, icon first, and the rows are repainted
            // after both.
            await Vm.ChangeProjectIconCommand.ExecuteAsync((p.Id, result.Value.Icon));
            await Vm.ChangeProjectColorCommand.ExecuteAsync((p.Id, result.Value.Color));
            RefreshProjectVisuals();
        }

        private async void ChangeFolderIconPicker_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Folder f }) return;
            // The picker title includes the project name when the folder's project is found.
            var proj = Vm.Projects.FirstOrDefault(pp => pp.Id == f.ProjectId);
            var title = proj != null ? $"{proj.Name} · {f.Name}" : f.Name;
            var result = IconPickerDialog.Show(f.Icon ?? "IconFolder", SanitizeColor(f.Color), title);
            if (result == null) return;
            await Vm.ChangeFolderIconCommand.ExecuteAsync((f.Id, result.Value.Icon));
            await Vm.ChangeFolderColorCommand.ExecuteAsync((f.Id, result.Value.Color));
            RefreshProjectVisuals();
        }

        private async void DeleteProject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Project p }) return;
            // Deletion runs only after the dialog is confirmed.
            if (!ConfirmDialog.Show("프로젝트 삭제", $"'{p.Name}' 프로젝트를 삭제하시겠습니까?", "삭제", "IconTrash2", danger: true)) return;
            await Vm.DeleteProjectCommand.ExecuteAsync(p.Id);
            RefreshProjectVisuals();
        }

        private void QuickFindBtn_Click(object sender, System.Windows.RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.ToggleGlobalSearch();

        private void FolderItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is ElneRo.Models.Folder f)
            {
                Vm.SelectedFolder = f;
                // Repaints at once so the selected style and the open-folder icon move to this
                // row.
                RefreshProjectVisuals();
            }
        }

        private async void RenameFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Folder f }) return;
            var name = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", f.Name, 20);
            if (name != null)
                await Vm.RenameFolderCommand.ExecuteAsync((f.Id, name));
        }

        private async void DeleteFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ElneRo.Models.Folder f }) return;
            if (!ConfirmDialog.Show("폴더 삭제", $"'{f.Name}' 폴더를 삭제하시겠습니까?", "삭제", "IconTrash2", danger: true)) return;
            await Vm.DeleteFolderCommand.ExecuteAsync(f.Id);
            RefreshProjectVisuals();
        }

        // ── 폴더 트리 애니메이션 ──────────────────────────────
        private static bool IsFolderTreeOpen(Border tree)
            => _treeAnims.TryGetValue(tree, out var anim) ? anim.Expand : tree.Visibility == Visibility.Visible;

        /// <summary>
        /// Stops any running animation and snaps the tree to its final state; removing the token
        /// first makes a pending Completed handler skip its cleanup.
        /// </summary>
        private static void SetFolderTreeVisibility(Border tree, bool visible)
        {
            _treeAnims.Remove(tree);
            tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            tree.BeginAnimation(UIElement.OpacityProperty, null);
            tree.MaxHeight = double.PositiveInfinity;
            tree.Opacity = 1;
            tree.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void AnimateFolderTree(Border tree, bool expand)
        {
            // Height and opacity animate over 220 ms with the same easing.
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var duration = new Duration(TimeSpan.FromMilliseconds(220));

            // 폴더 재정렬 중 남은 변환을 걷어낸다.
            tree.LayoutTransform = Transform.Identity;

            // The start height is the currently rendered height, so reversing mid-animation
            // continues from where the tree is.
            var currentlyOpen = tree.Visibility == Visibility.Visible;
            var from = currentlyOpen ? tree.ActualHeight : 0;
            double to = 0;
            if (!currentlyOpen)
            {
                // 닫혀 있던 트리는 투명한 상태에서 시작한다.
                tree.BeginAnimation(UIElement.OpacityProperty, null);
                tree.Opacity = 0;
            }
            if (expand)
            {
                // 열 때는 MaxHeight 캡을 풀고 부모 폭으로 콘텐츠 높이를 직접 측정한다.
                tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                tree.MaxHeight = double.PositiveInfinity;
                tree.Visibility = Visibility.Visible;
                // The target height is measured against the parent's width, or unbounded if that
                // width is 0; margins are subtracted because MaxHeight limits the border without
                // its margin.
                var availW = (System.Windows.Media.VisualTreeHelper.GetParent(tree) as FrameworkElement)?.ActualWidth ?? 0;
                tree.Measure(new Size(availW > 0 ? availW : double.PositiveInfinity, double.PositiveInfinity));
                to = Math.Max(0, tree.DesiredSize.Height - tree.Margin.Top - tree.Margin.Bottom);
            }

            var token = new TreeAnim(expand);
            // The new token replaces any earlier one, which disarms that animation's cleanup
            // unless it runs in the same direction.
            _treeAnims.AddOrUpdate(tree, token);

            // MaxHeight animates from the current height to the target; for a collapse the target
            // stays 0.
            var anim = new DoubleAnimation(from, to, duration) { EasingFunction = ease };
            anim.Completed += (_, _) =>
            {
                // 그 사이 반대 방향 애니메이션이 시작됐으면 이 정리는 건너뛴다.
                if (!_treeAnims.TryGetValue(tree, out var current) || current != token) return;
                _treeAnims.Remove(tree);
                tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                tree.BeginAnimation(UIElement.OpacityProperty, null);
                tree.MaxHeight = double.PositiveInfinity;
                tree.Opacity = 1;
                // Visibility becomes Collapsed only after a collapse finishes, so the tree stays
                // visible while it shrinks.
                if (!expand) tree.Visibility = Visibility.Collapsed;
            };
            tree.BeginAnimation(FrameworkElement.MaxHeightProperty, anim);
            tree.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(expand ? 1 : 0, duration) { EasingFunction = ease });
        }

        private void UpdateTrashHighlight() { }

        public void RefreshProjectVisuals()
        {
            // Ids of projects the view model reports as inaccessible are dropped first, so those
            // projects collapse on every refresh.
            _expandedProjectIds.RemoveWhere(id => !Vm.IsProjectAccessible(id));
            UpdateExpandAllVisual();

            // Works only on generated containers; ToList takes a snapshot of the buttons before
            // styles and item sources change the tree.
            foreach (var btn in FindVisualChildren<System.Windows.Controls.Button>(ProjectList)
                                    .Where(b => b.Name == "ProjectBtn").ToList())
            {
                if (btn.Tag is not ElneRo.Models.Project p) continue;
                var isExpanded = _expandedProjectIds.Contains(p.Id);

                btn.Style = (Style)FindResource(p.IsSeparator ? "SidebarSeparatorItem" : "SidebarItem");

                // The folder list and tree are looked up inside the row's own StackPanel, so each
                // project touches only its own children.
                var panel = FindParent<System.Windows.Controls.StackPanel>(btn);
                if (panel == null) continue;

                var folderList = FindInPanel<System.Windows.Controls.ItemsControl>(panel, "FolderList");
                if (folderList != null && isExpanded)
                {
                    var folders = Vm.FoldersForProject(p.Id).ToList();
                    // Each folder's room count is recomputed from Vm.ThreadRooms whenever its
                    // project is expanded.
                    foreach (var f in folders)
                        f.ThreadRoomCount = Vm.ThreadRooms.Count(t => t.FolderId == f.Id);

                    // During a search, a project matched by its own name shows all its folders,
                    // and one matched through folders shows only the matching ones.
                    if (!string.IsNullOrEmpty(_searchQuery) &&
                        !p.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase))
                        folders = folders.Where(f => f.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();

                    var current = folderList.ItemsSource as IEnumerable<ElneRo.Models.Folder>;
                    var oldList = current?.ToList();
                    // ItemsSource is replaced only when the sequence of folder ids differs, so
                    // unchanged lists keep their buttons. Example: going from [a,b] to [b,a]
                    // replaces the source, while [a,b] to [a,b] keeps it.
                    if (oldList == null || oldList.Count != folders.Count ||
                        !oldList.Zip(folders, (a, b) => a.Id == b.Id).All(eq => eq))
                    {
                        folderList.ItemsSource = folders;
                    }
                }

                var tree = FindInPanel<Border>(panel, "FolderTree");
                // Acts only when the wanted state differs from the tree's current or pending
                // state, so repeated refreshes do not restart animations.
                if (tree != null && isExpanded != IsFolderTreeOpen(tree))
                {
                    // Animation is skipped during a search and right after a group switch, when
                    // many trees change at once.
                    if (string.IsNullOrEmpty(_searchQuery) && !_skipFolderTreeAnim)
                        AnimateFolderTree(tree, isExpanded);
                    else
                        SetFolderTreeVisibility(tree, isExpanded);
                }

                var chevron = FindVisualChild<System.Windows.Shapes.Path>(btn, "Chevron");
                if (chevron != null)
                    chevron.Data = (Geometry)FindResource(isExpanded ? "IconChevronDown" : "IconChevronRight");

                var iconPath = FindVisualChild<System.Windows.Shapes.Path>(btn, "FolderIcon");
                if (iconPath != null)
                {
                    // An empty icon uses the box icon, and SidebarIcon also falls back to it for
                    // an unknown key.
                    var key = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon;
                    iconPath.Data = SidebarIcon(key, "IconBox");
                    IconColors.ApplyStroke(iconPath, SanitizeColor(p.Color), "TextMutedBrush");
                }

                if (folderList != null && isExpanded)
                {
                    // Folder buttons are styled in a second pass at Loaded priority, after a newly
                    // set ItemsSource has generated its buttons.
                    Dispatcher.BeginInvoke(() =>
                    {
                        foreach (var fb in FindVisualChildren<System.Windows.Controls.Button>(folderList)
                                           .Where(b => b.Name == "FolderBtn").ToList())
                        {
                            if (fb.Tag is not ElneRo.Models.Folder f) continue;
                            var isSelected = (Vm.SelectedFolder?.Id == f.Id);

                            var folderBtnIcon = FindVisualChild<System.Windows.Shapes.Path>(fb, "FolderBtnIcon");
                            if (folderBtnIcon != null)
                            {
                                // A custom icon is kept whether or not the folder is selected; a
                                // folder without one shows the open folder when selected and the
                                // closed folder otherwise, and that same icon is the fallback for
                                // an unknown key.
                                var key = string.IsNullOrEmpty(f.Icon) ? (isSelected ? "IconFolderOpen" : "IconFolder") : f.Icon;
                                var def = isSelected ? "IconFolderOpen" : "IconFolder";
                                folderBtnIcon.Data = SidebarIcon(key, def);
                                IconColors.ApplyStroke(folderBtnIcon, SanitizeColor(f.Color), isSelected ? "PrimaryBrush" : "TextMutedBrush");
                            }

                            // The selected style follows Vm.SelectedFolder and is reapplied on
                            // each refresh.
                            fb.Style = isSelected ? (Style)FindResource("SidebarSubItemSelected") : (Style)FindResource("SidebarSubItem");
                        }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        /// <summary>
        /// Only colors from the picker's palette pass; anything else, including null, becomes null.
        /// </summary>
        internal static string? SanitizeColor(string? hex)
            => hex != null && IconPickerDialog.ValidHexColors.Contains(hex) ? hex : null;

        /// <summary>
        /// Nearest ancestor of type T, starting from the parent, or null if the root is reached.
        /// </summary>
        private static T? FindParent<T>(System.Windows.DependencyObject obj) where T : System.Windows.DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search under the panel for an element of type T with the given name; the
        /// first match in child order wins.
        /// </summary>
        private static T? FindInPanel<T>(System.Windows.Controls.Panel panel, string name) where T : System.Windows.FrameworkElement
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(panel); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(panel, i);
                if (child is T cast && cast.Name == name) return cast;
                var found = FindInVisualTree<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Recursive depth-first search returning the first named match of type T, or null.
        /// </summary>
        private static T? FindInVisualTree<T>(System.Windows.DependencyObject parent, string name) where T : System.Windows.FrameworkElement
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T cast && cast.Name == name) return cast;
                var found = FindInVisualTree<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Frozen geometries per resource key, shared by every sidebar instance; entries are never
        /// removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Geometry> _sidebarIconCache = new();

        internal static System.Windows.Media.Geometry? SidebarIcon(string key, string fallbackKey)
        {
            // A cached key returns without a resource lookup; a missing key is never cached under
            // its own name, so it is looked up again on each call.
            if (_sidebarIconCache.TryGetValue(key, out var cached)) return cached;
            if (System.Windows.Application.Current.TryFindResource(key) is not System.Windows.Media.Geometry src)
            {
                // 없는 키면 대체 키의 아이콘을 쓴다.
                return key != fallbackKey ? SidebarIcon(fallbackKey, fallbackKey) : null;
            }
            // Builds a new PathGeometry from the resource and adds two segment-less figures at
            // fixed points before freezing it.
            var g = System.Windows.Media.PathGeometry.CreateFromGeometry(src);
            g.Figures.Add(new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(2, 2) });
            g.Figures.Add(new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(22, 22) });
            // Freezing lets one cached geometry be shared by many Path elements.
            g.Freeze();
            _sidebarIconCache[key] = g;
            return g;
        }

        /// <summary>
        /// Same depth-first search as FindInVisualTree.
        /// </summary>
        private static T? FindVisualChild<T>(System.Windows.DependencyObject parent, string name)
            where T : System.Windows.FrameworkElement
            => FindInVisualTree<T>(parent, name);

        /// <summary>
        /// Lazy depth-first walk that yields each element before its descendants and includes
        /// nested matches; a null parent yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject? parent)
            where T : System.Windows.DependencyObject
        {
            if (parent == null) yield break;
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private void OnProjectListPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A project drag takes all moves; the folder drop logic runs only for folder drags.
            if (_projectDrag != null)
            {
                _projectDrag.Update(e);
                e.Handled = true;
                return;
            }

            if (_folderDrag != null)
            {
                _folderDrag.Update(e);
                // The reorder drag updates first, then the cross-project target is worked out
                // again for the same cursor position.
                UpdateFolderDropTarget(e);
                e.Handled = true;
            }
        }

        private void UpdateFolderDropTarget(System.Windows.Input.MouseEventArgs e)
        {
            var srcFolder = _folderDrag?.Source;
            var window = srcFolder == null ? null : System.Windows.Window.GetWindow(this);
            // With no dragged folder or host window there is no target, so the drop project and
            // highlight are cleared.
            if (srcFolder == null || window == null) { _folderDropProject = null; CrossDrag.ClearHighlight(); return; }

            // The target is the button under the cursor: a project row counts as its own project,
            // a folder row as the project it belongs to, and a separator as nothing.
            var target = CrossDrag.ButtonUnderCursor(window, "ProjectBtn", "FolderBtn");
            var proj = target?.Tag switch
            {
                ElneRo.Models.Project p when !p.IsSeparator => p,
                ElneRo.Models.Folder f => Vm.Projects.FirstOrDefault(pp => pp.Id == f.ProjectId),
                _ => null
            };

            // Off any row: inside the list the current target and gap are kept, and outside it
            // everything is cleared and reordering resumes.
            if (proj == null)
            {
                if (CrossDrag.CursorOver(ProjectList)) return;              // 일시 정지 — 잔상 유지
                ClearFolderDropTarget();
                return;
            }

            // Only a different project is a cross-project target; over the folder's own project
            // the code falls through to ClearFolderDropTarget, so normal reordering continues.
            if (proj.Id != srcFolder.ProjectId)
            {
                _folderDropProject = proj;
                // Reordering inside the source project is paused while another project is the
                // target.
                _folderDrag?.SetSuspended(true);

                // 대상 프로젝트가 펼쳐져 있으면 그 아래에 "들어갈 칸"을 벌린다 — 위치 지정형 드롭의 위치 피드백
                if (_expandedProjectIds.Contains(proj.Id) && _destGapProjId != proj.Id)
                {
                    // A gap session starts once per project, and only when that project is
                    // expanded and has realized folder rows; otherwise the project is just
                    // highlighted.
                    var rows = GetFolderRows(proj.Id);
                    if (rows.Count > 0) BeginDestSession(proj, rows);
                }

                if (_destGapProjId == proj.Id && _destSlots.Count > 0)
                {
                    // Example: slots with tops 0, 32 and 64 and height 28. A cursor at 40 is below
                    // the first midpoint 14 but above the second midpoint 46, so the gap is 1 and
                    // the folder goes before the second folder. A cursor at 90 gives gap 3, after
                    // the last folder.
                    var gapIndex = ComputeDestGapIndex(CrossDrag.CursorYIn(ProjectList));
                    if (gapIndex < _destSlots.Count)
                    {
                        _folderDropAnchor = _destSlots[gapIndex].Folder;
                        _folderDropBefore = true;
                    }
                    else
                    {
                        _folderDropAnchor = _destSlots[^1].Folder;
                        _folderDropBefore = false;
                    }
                    // 선택 테두리는 걷는다 — 벌어진 칸이 드롭 위치를 말한다
                    CrossDrag.ClearHighlight();
                    ApplyDestGap(gapIndex);
                    return;
                }

                // A target without a gap, such as a collapsed project, has no anchor, so the move
                // gets a null anchor id.
                _folderDropAnchor = null;
                CloseDestGap();
                CrossDrag.Highlight(GetProjectRows().FirstOrDefault(r => r.Project.Id == proj.Id).Btn);
                return;
            }

            ClearFolderDropTarget();
        }

        private void ClearFolderDropTarget()
        {
            // Resets all cross-project state and lets the reorder drag resume.
            _folderDropProject = null;
            _folderDropAnchor = null;
            _folderDrag?.SetSuspended(false);
            CrossDrag.ClearHighlight();
            CloseDestGap();
        }

        private void BeginDestSession(ElneRo.Models.Project destProj,
            System.Collections.Generic.List<(System.Windows.Controls.Button Btn, ElneRo.Models.Folder Folder, double Top, double H)> rows)
        {
            // Any earlier gap is closed before the new project's rows are taken over.
            CloseDestGap();
            _destGapProjId = destProj.Id;
            _destSlots = rows;
            // Example: rows with tops 0 and 32 give a step of 32, and a single row of height 28
            // gives 28 + 4 = 32.
            _destPitch = rows.Count >= 2 ? rows[1].Top - rows[0].Top : rows[0].H + 4;
            // The FolderTree border is found by name from the first row's button upward.
            _destFolderTree = FindAncestorByName(rows[0].Btn, "FolderTree");
            if (_destFolderTree != null)
            {
                _destFolderTreeNatural = _destFolderTree.ActualHeight;
                // The tree's minimum height grows by one step so the pushed-down last row stays
                // inside the tree, which clips its content.
                CrossDrag.AnimateMinHeight(_destFolderTree, _destFolderTreeNatural, _destFolderTreeNatural + _destPitch);
            }
            // All rows are recorded up front, so CloseDestGap resets each of them even if only
            // some were shifted.
            foreach (var row in rows) _destShifted.Add(row.Btn);
        }

        // 커서 높이로 칸 위치를 정한다 — 높이를 모르면 직전 칸을 유지한다
        private int ComputeDestGapIndex(double cursorY)
        {
            // NaN means the cursor height is unknown, so the last gap is kept, or 0 if none was
            // set.
            if (double.IsNaN(cursorY)) return _destGapIndex >= 0 ? _destGapIndex : 0;
            // Each row's midpoint splits it: a cursor above the midpoint puts the gap before that
            // row.
            for (int i = 0; i < _destSlots.Count; i++)
                if (cursorY < _destSlots[i].Top + _destSlots[i].H / 2) return i;
            return _destSlots.Count;
        }

        private void ApplyDestGap(int gapIndex)
        {
            // Clamped to 0 through Count; Count puts the gap after the last row and shifts
            // nothing.
            gapIndex = Math.Clamp(gapIndex, 0, _destSlots.Count);
            _destGapIndex = gapIndex;
            // Example: with three rows and gap 1, row 0 stays in place and rows 1 and 2 move down
            // by one step.
            for (int i = 0; i < _destSlots.Count; i++)
            {
                // 보일 때까지 끝이 정해지지 않는 채우기 간격이 아니라 고정 픽셀을 쓴다
                CrossDrag.ShiftY(_destSlots[i].Btn, i >= gapIndex ? _destPitch : 0);
            }
        }

        private void CloseDestGap()
        {
            // Shifts are undone for every recorded element before the slot list is dropped.
            foreach (var el in _destShifted)
                CrossDrag.ResetShiftY(el);
            _destShifted.Clear();
            _destSlots = new();
            if (_destFolderTree != null)
            {
                var t = _destFolderTree;
                var mh = t.MinHeight;
                // A tree raised above half a pixel shrinks back over 160 ms, otherwise its minimum
                // is cleared at once; either way the animation is removed at the end so a plain
                // MinHeight of 0 applies.
                if (mh > 0.5)
                {
                    var anim = new DoubleAnimation { From = mh, To = 0, Duration = TimeSpan.FromMilliseconds(160),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    anim.Completed += (_, _) =>
                    {
                        t.BeginAnimation(FrameworkElement.MinHeightProperty, null);
                        t.MinHeight = 0;
                    };
                    t.BeginAnimation(FrameworkElement.MinHeightProperty, anim);
                }
                else
                {
                    t.BeginAnimation(FrameworkElement.MinHeightProperty, null);
                    t.MinHeight = 0;
                }
                _destFolderTree = null;
            }
            // With the project id cleared, hovering that project again starts a fresh session.
            _destGapProjId = null;
            _destGapIndex = -1;
        }

        /// <summary>
        /// Nearest ancestor Border with the given name, or null.
        /// </summary>
        private static System.Windows.Controls.Border? FindAncestorByName(
            System.Windows.DependencyObject obj, string name)
        {
            for (var p = System.Windows.Media.VisualTreeHelper.GetParent(obj); p != null;
                 p = System.Windows.Media.VisualTreeHelper.GetParent(p))
                if (p is System.Windows.Controls.Border b && b.Name == name) return b;
            return null;
        }

        private async void OnProjectListPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A release ends any pending press even when no drag started, so a plain click is
            // never turned into a drag later.
            _pendingProject = null;
            _pendingFolder = null;

            if (_projectDrag != null || _folderDrag != null)
            {
                e.Handled = true;
                // Drop target values are copied first because FinishDragsAsync clears these
                // fields.
                var folderMoveProject = _folderDropProject;
                var folderMoveAnchor = _folderDropAnchor?.Id;
                var folderMoveBefore = _folderDropBefore;
                var draggedFolder = _folderDrag?.Source;

                // A folder dropped on another project is moved there at the anchor the user saw;
                // the reorder drag is first finished with commit false.
                if (folderMoveProject != null && draggedFolder != null)
                {
                    // '들어갈 칸' 방식 — 사용자가 본 위치(앵커)에 저장한다.
                    await FinishDragsAsync(false);
                    await Vm.MoveFolderToProjectAsync(draggedFolder.Id, folderMoveProject.Id,
                        folderMoveAnchor, folderMoveBefore);
                    // The destination project is expanded so the moved folder shows.
                    _expandedProjectIds.Add(folderMoveProject.Id);
                    RefreshProjectVisuals();
                }
                else
                {
                    // Otherwise the reorder drag is committed, which runs its persist callback.
                    await FinishDragsAsync(commit: true);
                }
            }
        }

        private void OnProjectListLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _pendingProject = null;
            _pendingFolder = null;

            // If the control itself still holds capture, the event came from a child losing
            // capture, and the drag goes on.
            if (Mouse.Captured == this)
                return;

            // Any other loss of capture cancels the drag without committing.
            if (_projectDrag != null || _folderDrag != null)
                _ = FinishDragsAsync(commit: false);
        }

        private async System.Threading.Tasks.Task FinishDragsAsync(bool commit)
        {
            // All fields are cleared before any await, so mouse events that arrive meanwhile see
            // no active drag.
            var pd = _projectDrag;
            var fd = _folderDrag;
            _projectDrag = null;
            _folderDrag = null;
            _pendingProject = null;
            _pendingFolder = null;

            _folderDropProject = null;
            _folderDropAnchor = null;
            CrossDrag.ClearHighlight();
            CloseDestGap();

            // Hit testing is restored and capture released before the drags' own finish steps run.
            SuppressFolderHover(false);
            if (Mouse.Captured == this)
                Mouse.Capture(null);

            if (pd != null) await pd.FinishAsync(commit);
            if (fd != null) await fd.FinishAsync(commit);

            // A cancelled drag skips the refresh.
            if (commit)
                RefreshProjectVisuals();
        }

        private bool TryStartProjectDrag(System.Windows.Controls.Button sourceBtn, ElneRo.Models.Project project)
        {
            // The whole ProjectPanel moves with the drag, so an expanded project's folders travel
            // with it; the button itself is used if no panel is found.
            var sourcePanel = (System.Windows.FrameworkElement?)FindParent<System.Windows.Controls.StackPanel>(sourceBtn) ?? sourceBtn;
            // Entries come from GetProjectRows in on-screen order and cover only realized rows.
            var entries = GetProjectRows().Select(r => (r.Project, (System.Windows.FrameworkElement)r.Panel));

            _projectDrag = ReorderDrag<ElneRo.Models.Project>.TryStart(
                ProjectList,
                entries,
                source: project,
                sourcePanel: sourcePanel,
                persistAsync: async (src, newIdx, oldIdx) =>
                {
                    // The reference row is picked from the list without the dragged item. Example:
                    // rows A, B, C, D with B dragged to index 2 give others A, C, D, so B goes
                    // before D; index 3 equals others.Count, so B goes after D.
                    var projects = GetProjectRows().Select(r => r.Project).ToList();
                    var others = projects.Where(p => p.Id != src.Id).ToList();

                    // Indexes outside the current row count save nothing.
                    if (newIdx < 0 || newIdx >= projects.Count)
                        return;

                    ElneRo.Models.Project referenceProject;
                    bool placeBefore;
                    if (newIdx < others.Count)
                    {
                        referenceProject = others[newIdx];
                        placeBefore = true;
                    }
                    else
                    {
                        referenceProject = others[^1];
                        placeBefore = false;
                    }

                    await Vm.ReorderProjectAsync(src.Id, referenceProject.Id, placeBefore);
                },
                featherVertical: true,
                ignoreChildPanels: true);

            // TryStart can return null, and then no capture is taken.
            if (_projectDrag == null) return false;

            // SubTree capture keeps moves and the release reaching this control's handlers even
            // when the pointer leaves the list.
            Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
            SuppressFolderHover(true);
            return true;
        }

        private bool TryStartFolderDrag(System.Windows.Controls.Button sourceBtn, ElneRo.Models.Folder folder)
        {
            // Only folders of the dragged folder's own project take part in the reorder.
            var entries = GetFolderRows(folder.ProjectId)
                .Select(r => (r.Folder, (System.Windows.FrameworkElement)r.Btn));

            _folderDrag = ReorderDrag<ElneRo.Models.Folder>.TryStart(
                ProjectList,
                entries,
                source: folder,
                sourcePanel: sourceBtn,
                persistAsync: async (src, newIdx, oldIdx) =>
                {
                    // Uses the same index-to-reference mapping as the project drag, over the
                    // source project's folder rows only.
                    var folders = GetFolderRows(src.ProjectId).Select(r => r.Folder).ToList();
                    var others = folders.Where(f => f.Id != src.Id).ToList();

                    if (newIdx < 0 || newIdx >= folders.Count)
                        return;

                    ElneRo.Models.Folder referenceFolder;
                    bool placeBefore;
                    if (newIdx < others.Count)
                    {
                        referenceFolder = others[newIdx];
                        placeBefore = true;
                    }
                    else
                    {
                        referenceFolder = others[^1];
                        placeBefore = false;
                    }

                    var save = Vm.ReorderFolderAsync(src.Id, referenceFolder.Id, placeBefore); // visual update before awaiting save
                    RefreshProjectVisuals();
                    await save;
                },
                featherVertical: true,
                ignoreChildPanels: true);

            if (_folderDrag == null) return false;

            Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
            SuppressFolderHover(true);
            return true;
        }

        private void SuppressFolderHover(bool suppress)
        {
            if (suppress)
            {
                // Hit testing is switched off on every project and folder button for the drag, so
                // they take neither hover nor clicks, and the changed buttons are remembered.
                _hoverSuppressed.Clear();

                foreach (var button in FindVisualChildren<System.Windows.Controls.Button>(ProjectList)
                                           .Where(b => b.Name == "FolderBtn" || b.Name == "ProjectBtn"))
                {
                    button.IsHitTestVisible = false;
                    _hoverSuppressed.Add(button);
                }
            }
            else
            {
                // Only the buttons changed by the last suppress call are restored.
                foreach (var button in _hoverSuppressed)
                    button.IsHitTestVisible = true;
                _hoverSuppressed.Clear();
            }
        }

        private void ProjectBtn_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not ElneRo.Models.Project p) return;

            // A press only records the origin and the item; the drag itself starts in
            // PreviewMouseMove.
            _pressOrigin = e.GetPosition(null);
            _pendingProject = p;
            _pendingFolder = null;
        }

        private void ProjectBtn_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // No new drag starts while one runs or without a pending press on a project.
            if (_projectDrag != null || _folderDrag != null || _pendingProject == null) return;
            // A move with the button released drops the pending press.
            if (e.LeftButton != MouseButtonState.Pressed) { _pendingProject = null; return; }
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not ElneRo.Models.Project p) return;
            // Moves over a project row other than the pressed one are ignored.
            if (p.Id != _pendingProject.Id) return;

            var delta = _pressOrigin - e.GetPosition(null);
            // Within the system drag distance on both axes, the press stays a click. Example: with
            // a 4-pixel minimum, a move of 3 by 2 pixels does nothing, while 5 by 0 starts the
            // drag.
            if (Math.Abs(delta.X) <= System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) <= System.Windows.SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartProjectDrag(btn, p))
            {
                // The first Update uses this same move so the row follows the pointer at once, and
                // Handled stops further handling of the move.
                _projectDrag?.Update(e);
                e.Handled = true;
            }
            // The pending press is dropped whether or not the drag started, so a declined drag is
            // not retried during the same press.
            _pendingProject = null;
        }

        private void FolderBtn_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not ElneRo.Models.Folder f) return;

            // Clears the pending project, so only this folder can start a drag from this press.
            _pressOrigin = e.GetPosition(null);
            _pendingFolder = f;
            _pendingProject = null;
        }

        private void FolderBtn_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same checks and drag threshold as ProjectBtn_PreviewMouseMove, for folder rows.
            if (_projectDrag != null || _folderDrag != null || _pendingFolder == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) { _pendingFolder = null; return; }
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not ElneRo.Models.Folder f) return;
            if (f.Id != _pendingFolder.Id) return;

            var delta = _pressOrigin - e.GetPosition(null);
            if (Math.Abs(delta.X) <= System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) <= System.Windows.SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartFolderDrag(btn, f))
            {
                _folderDrag?.Update(e);
                e.Handled = true;
            }
            _pendingFolder = null;
        }

        /// <summary>
        /// Rows of realized project panels, each with its button, bound project, top within
        /// ProjectList and height, sorted by top; panels without a button or project are left out.
        /// </summary>
        private System.Collections.Generic.List<(System.Windows.Controls.StackPanel Panel,
            System.Windows.Controls.Button Btn,
            ElneRo.Models.Project Project,
            double Top,
            double H)> GetProjectRows()
            => FindVisualChildren<System.Windows.Controls.StackPanel>(ProjectList)
                .Where(p => p.Name == "ProjectPanel")
                .Select(panel =>
                {
                    var btn = FindVisualChildren<System.Windows.Controls.Button>(panel)
                        .FirstOrDefault(b => b.Name == "ProjectBtn");
                    var project = btn?.Tag as ElneRo.Models.Project;
                    return (panel, btn, project, GetTopWithinProjectList(panel), panel.ActualHeight);
                })
                .Where(x => x.btn != null && x.project != null)
                .OrderBy(x => x.Item4)
                .ToList();

        /// <summary>
        /// Realized folder buttons of one project with their top and height, sorted top to bottom.
        /// </summary>
        private System.Collections.Generic.List<(System.Windows.Controls.Button Btn,
            ElneRo.Models.Folder Folder,
            double Top,
            double H)> GetFolderRows(string projectId)
            => FindVisualChildren<System.Windows.Controls.Button>(ProjectList)
                .Where(b => b.Name == "FolderBtn" && b.Tag is ElneRo.Models.Folder f && f.ProjectId == projectId)
                .Select(button => ((System.Windows.Controls.Button, ElneRo.Models.Folder, double, double))(
                    button,
                    (ElneRo.Models.Folder)button.Tag,
                    GetTopWithinProjectList(button),
                    button.ActualHeight))
                .OrderBy(x => x.Item3)
                .ToList();

        /// <summary>
        /// Top edge of the element in ProjectList coordinates; TransformToAncestor throws when the
        /// element is not under ProjectList, and 0 is returned in that case.
        /// </summary>
        private double GetTopWithinProjectList(System.Windows.FrameworkElement element)
        {
            try
            {
                var origin = element.TransformToAncestor(ProjectList).Transform(new Point(0, 0));
                return origin.Y;
            }
            catch
            {
                return 0;
            }
        }
    }

}
