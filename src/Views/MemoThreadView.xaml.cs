/*
 * Wires up the memo thread screen. The constructor hooks the rich input box, the code input box,
 * IME composition tracking, paste and cut commands, the timer, tags, scrolling and view model
 * events. Typed text is pushed into the view model's NewMemoText, and the _suppressSync flag keeps
 * that write from echoing back through PropertyChanged into the UI. Each input change decides
 * which popup applies: slash commands, the hashtag dropdown or snippet suggestions, chosen by the
 * leading character, the caret and code mode. When DataContext is a MainViewModel, room switches
 * cancel edits and refocus input, and jump requests center, shake and briefly highlight the target
 * message.
 */
using ElneRo;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using SWPoint = System.Windows.Point;
using SWColors = System.Windows.Media.Colors;

namespace ElneRo.Views
{
    /// <summary>
    /// MemoThreadView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MemoThreadView : UserControl
    {
        /// <summary>
        /// These timer wrappers keep their values in dependency properties through GetValue and
        /// SetValue, not in fields, so XAML bindings and styles can read and change them.
        /// </summary>
        public string ActiveTimerText { get => (string)GetValue(ActiveTimerTextProperty); set => SetValue(ActiveTimerTextProperty, value); }
        public TimeSpan ActiveTimerTotal { get => (TimeSpan)GetValue(ActiveTimerTotalProperty); set => SetValue(ActiveTimerTotalProperty, value); }
        public double ActiveTimerRatio { get => (double)GetValue(ActiveTimerRatioProperty); set => SetValue(ActiveTimerRatioProperty, value); }
        public bool ActiveTimerIsActive { get => (bool)GetValue(ActiveTimerIsActiveProperty); set => SetValue(ActiveTimerIsActiveProperty, value); }
        public bool ActiveTimerIsPaused { get => (bool)GetValue(ActiveTimerIsPausedProperty); set => SetValue(ActiveTimerIsPausedProperty, value); }

        /// <summary>
        /// The cast gives null when DataContext is null but throws if DataContext holds an object
        /// that is not an IRoomVm. Handlers that use the pattern "DataContext is IRoomVm vm" simply
        /// skip in that case.
        /// </summary>
        private IRoomVm? Vm => (IRoomVm?)DataContext;

        private MemoMessage? _editingTimerMsg = null;
        private const string TimerLang = "timer";

        private CancellationTokenSource? _toastCts;

        private DateTime _lastContextMenuCloseTime = DateTime.MinValue;
        private bool _contextMenuOpen = false;
        /// <summary>
        /// Set around every write in either direction between the input boxes and vm.NewMemoText.
        /// The TextChanged or PropertyChanged handler raised by that write then returns early
        /// instead of copying the value back.
        /// </summary>
        private bool _suppressSync = false;
        private MemoMessage? _rightClickHighlightedBubble;
        private string _codeLanguage = "code";   // 현재 선택된 언어
        private bool _codeMode = false;           // 일반 InputBox가 코드 모드인지
        private bool _suppressCodeHighlight = false;
        /// <summary>
        /// The InputBox TextChanged handler treats zero or more as the slash popup being open and
        /// closes it only in that state.
        /// </summary>
        private int _slashCmdIdx = -1;
        private readonly List<Button> _slashSnippetButtons = new();
        private readonly List<SnippetItem> _slashSnippetItems = new();
        private string _searchQuery = "";
        private readonly List<(FrameworkElement bubble, double distance)> _gatheringBubbles = new();
        private DispatcherTimer? _highlightDebounce;
        /// <summary>
        /// Set true only when a FrameworkTextComposition starts, and cleared on any text input or
        /// loss of keyboard focus. While it is true, the code highlight debounce skips its work and
        /// text changes reschedule the IME caret.
        /// </summary>
        private bool _imeComposing = false;
        private bool _suppressEditCodeHighlight = false;
        private DispatcherTimer? _editCodeHighlightDebounce;
        private RichTextBox? _editingCodeRich;
        private DispatcherTimer? _dragOverTimer;
        private DateTime _lastToggleTime = DateTime.MinValue;
        private SWPoint _handlePressOrigin;
        private MemoMessage? _pendingBubbleDrag;
        private FrameworkElement? _pendingBubbleDragElement;
        private DragHelper.CrossWindowGhost? _bubbleGhost;
        private MemoMessage? _draggingBubble;
        private Border? _bubbleDropTarget;
        // 다른 스레드 사이드바로 드래그 이동 시 드롭 대상 방
        private ThreadRoom? _bubbleDropRoom;
        private MemoMessage?  _bubbleMergeTarget;
        private MemoMessage? _pendingSelectionToggle;
        private MemoMessage? _pendingUrlOpen;
        private ScrollViewer? _memoScroll;
        private object? _prependAnchorItem;
        private double _prependAnchorOffset;
        private Point? _rubberPendingOrigin;
        private double _rubberOriginVOffset;
        private bool _rubberActive;
        private bool _rubberAdditiveSelection;
        private HashSet<string> _rubberSelectionBase = new();
        // rubberband ScrollIntoView 대상 아이템 인덱스
        private int _rubberTopIdx = -1, _rubberBottomIdx = -1;
        private Point _rubberLastPoint;
        private DispatcherTimer? _rubberScrollTimer;
        private double _rubberScrollVelocity;
        private const int BubbleCollapsedLines = 10;
        private string? _selectionAnchorMemoId = null;
        /// <summary>
        /// A jump request clears this together with _scrollBottomPending before centering its
        /// target.
        /// </summary>
        private bool _stickToBottom = true;
        private bool _isPrepending;
        private bool _scrollBottomPending;
        private bool _dividerRefreshScheduled;
        private bool _notepadVisible;
        private const double BubbleTextChromeWidth = 30; // TextBox/RTB ~6+14+10

        // ── 메시지 검색바 ───────────────────────────
        private bool _searchBarOpen = false;
        private DoubleAnimation? _searchBarAnim;
        private DispatcherTimer? _searchDebounce;
        private bool _fullLoadForSearchScheduled = false;

        // ── 단축키 설정 창 (앱 전역 1개) ────────────────
        private Window? _shortcutWindow;

        // ── 메시지 말풍선 해시태그 드롭다운 ────────────────────────────────
        private bool _hashTagDropdownOpen = false;
        private int _hashTagCmdIdx = -1;
        private string _hashTagCurrentFilter = "";
        private readonly List<Button> _hashTagDropdownBtns = new();
        private readonly List<TagItem> _hashTagDropdownItems = new();
        private MemoMessage? _editingTagMessage = null;
        private int _hashTagActiveTokenLength = 0;   // 커밋 시 원자적 치환에 쓸 토큰 길이 (커서 기준 N글자)
        private TextBox? _hashTagInlineEditBox = null;   // 인라인 편집 중인 EditTagsText TextBox (말풍선 편집 RTB는 null)

        private readonly Dictionary<Popup, DoubleAnimation> _popupFades = new();
        private readonly List<string> _selectedTagIds = new();

        // ── 스니펫 자동완성 ──
        private int _suggestIdx = -1;
        private string _suggestToken = "";
        private readonly List<Button> _suggestButtons = new();
        private readonly List<SnippetItem> _suggestItems = new();
        private Rect _suggestCaretRect;

        // ── IME 캐럿 ──
        private ImeCaretAdorner? _imeCaretAdorner;
        private RichTextBox? _imeCaretTarget;

        private bool _closingRoom;
        private static bool _delDbgHooked;

        // ── UpdateInputMinHeight (폰트 크기가 바뀌면 한 줄 높이 + 패딩으로 최소 높이를 재계산) ──
        private void UpdateInputMinHeight()
        {
            // The minimum height is one line at the current font plus vertical padding, rounded
            // up. For example, FontSize 14 with LineSpacing 1.2 gives 16.8, and padding 4 and 4
            // gives 24.8, which becomes 25.
            var tf   = InputBox.FontFamily;
            double fs = InputBox.FontSize;
            double lineH = fs * tf.LineSpacing;
            InputTextGrid.MinHeight = Math.Ceiling(lineH + InputBox.Padding.Top + InputBox.Padding.Bottom);
        }

        /// <summary>
        /// Order matters here: ViewProxy.View and the named controls are only usable after
        /// InitializeComponent, and snippets are loaded before the slash buttons are built from
        /// them.
        /// </summary>
        public MemoThreadView()
        {
            InitializeComponent();
            // ViewProxy.View 설정은 InitializeComponent 이후(Resources가 파싱된 다음)
            ((ViewProxy)Resources["ViewProxy"]).View = this;

            HookDeleteDiag();
            // 슬래시 스니펫 버튼은 SnippetService.EnsureLoaded()로 로드된 항목 각각에 대해
            // 슬래시 팝업 Host에 버튼을 생성. 스니펫 목록이 변경되면 팝업 버튼을 재구성.
            SnippetService.EnsureLoaded();
            RebuildSlashSnippetButtons();
            // The static Changed event rebuilds the slash buttons whenever the snippet list
            // changes. Like the tag event below, it is held only while the view is loaded, and
            // each load rebuilds the buttons for changes made meanwhile.
            Loaded += (_, _) => { SnippetService.Changed += RebuildSlashSnippetButtons; RebuildSlashSnippetButtons(); };
            Unloaded += (_, _) => SnippetService.Changed -= RebuildSlashSnippetButtons;

            // 태그 라이브러리 로드
            TagService.EnsureLoaded();
            // Subscribing on Loaded and unsubscribing on Unloaded ties the static TagService event
            // to the view's time in the visual tree. The chips are rebuilt on each load so they
            // reflect the current tag library.
            Loaded  += (_, _) => { ElneRo.Services.TagService.Changed += OnTagServiceChanged; RebuildSelectedTagChips(); };
            Unloaded += (_, _) => { ElneRo.Services.TagService.Changed -= OnTagServiceChanged; };

            // 입력창 폰트 크기 변경을 실시간 감지 → 폰트 크기에 따라 minHeight 재계산
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                System.Windows.Controls.Control.FontSizeProperty, typeof(System.Windows.Controls.RichTextBox))
                .AddValueChanged(InputBox, (_, _) => UpdateInputMinHeight());

            // The static timer and font scale events are held only while the view is loaded.
            Loaded += (_, _) => TimerPopup.StateTick += OnTimerStateTick;
            Unloaded += (_, _) => TimerPopup.StateTick -= OnTimerStateTick;
            // 앱 시작 시 진행 중이던 타이머 복원
            TimerPopup.RestoreIfActive();
            // 서버 타이머 동기화 초기화
            TimerPopup.InitDbSyncAsync();

            // 다시 표시될 때에도 입력창 포커스
            IsVisibleChanged += (_, e) =>
            {
                // Input focus is scheduled only when the view becomes visible and no room is being
                // closed.
                if (e.NewValue is true && !_closingRoom) ScheduleRoomInputFocus();
            };

            // 폰트 확대/축소 시 헤더 아이콘 오프셋 갱신
            Loaded += (_, _) => { App.FontScaleChanged += ApplyHeaderIconScaleOffset; ApplyHeaderIconScaleOffset(SettingsService.LoadFontScale()); };
            Unloaded += (_, _) => App.FontScaleChanged -= ApplyHeaderIconScaleOffset;
            ApplyHeaderIconScaleOffset(SettingsService.LoadFontScale());

            // MemoList 내부 ScrollViewer에 ScrollChanged 핸들러 부착
            MemoList.Loaded += (_, _) =>
            {
                // WPF can raise Loaded again when the list is re-attached, so this guard keeps
                // ScrollChanged from being subscribed twice.
                if (_memoScroll != null) return;
                _memoScroll = FindScrollViewer(MemoList);
                if (_memoScroll is not null)
                {
                    _memoScroll.ScrollChanged += MemoScroll_ScrollChanged;
                }
            };

            Loaded += (_, _) => RestoreInputBoxMinHeight();
            Loaded += (_, _) => HookWindowSearchShortcut();
            Unloaded += (_, _) => UnhookWindowSearchShortcut();

            // Ctrl+X는 선택된 텍스트 범위만 잘라내고 잘라낸 범위가 없으면 아무 동작도 하지 않도록 보장 (앱 명세)
            InputBox.CommandBindings.Add(new CommandBinding(
                ApplicationCommands.Cut, InputBox_CutExecuted, InputBox_CutCanExecute));

            // IME 조합 상태 추적:
            //   StartComposition = 조합 시작 → 조합 중 표시용 IME 캐럿 표시
            //   TextInput        = 조합 종료/커밋 → 캐럿 위치 재설정
            TextCompositionManager.AddPreviewTextInputStartHandler(this, (_, e) =>
            {
                // Compositions that are not FrameworkTextComposition are ignored, so they neither
                // set the composing state nor show the IME caret.
                if (e.TextComposition is not FrameworkTextComposition) return;
                _imeComposing = true;
                if (Keyboard.FocusedElement is RichTextBox r) ShowImeCaret(r);
            });
            TextCompositionManager.AddPreviewTextInputHandler(this, (_, _) =>
            {
                _imeComposing = false;
                HideImeCaret();
            });

            // 조합 중 텍스트가 바뀌면 IME 캐럿 위치 재동기화
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { if (_imeComposing) ScheduleImeCaretUpdate(); }), handledEventsToo: true);

            // 포커스를 잃으면 조합 상태 초기화
            AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) => {
                _imeComposing = false;
                HideImeCaret();
            }), handledEventsToo: true);

            TextCompositionManager.AddTextInputHandler(this, (_, e) =>
            {
                if (e.TextComposition is not FrameworkTextComposition) return;
                // Deferred at Input priority so it runs after the committed text is applied. It is
                // skipped if a new composition has started in the meantime.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    if (_imeComposing) return;
                    if (Keyboard.FocusedElement is RichTextBox r)
                        r.CaretPosition = r.CaretPosition;
                });
            });

            // 슬래시 커맨드 + 입력창만 TextChanged 감지, 메모 수정창은 SyncEditBoxContent에서 동기화
            InputBox.TextChanged += (_, _) =>
            {
                if (_suppressSync) return;
                if (DataContext is not IRoomVm vm) return;

                _suppressSync = true;
                // The draft is stored as markup built from the document, not as plain text.
                vm.NewMemoText = GetMarkupFromDocument(InputBox);
                _suppressSync = false;

                // 슬래시 팝업
                var raw = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text.Trim();
                if (raw.StartsWith("/") && DataContext is IRoomVm)
                    FilterSlashPopup(raw[1..]);
                else if (_slashCmdIdx >= 0)
                    CloseSlashPopup();

                // 해시태그 감지
                var textBeforeCaret = new TextRange(InputBox.Document.ContentStart, InputBox.CaretPosition).Text;
                // Hashtag detection looks only at the text before the caret, and code mode is
                // passed in so the state function can account for it.
                var st = GetHashTagTriggerState(textBeforeCaret, _codeMode);
                if (st.IsActive)
                {
                    // A null inline box marks the main input as the dropdown's owner. The token
                    // length is kept so a commit replaces exactly that many characters before the
                    // caret.
                    _hashTagInlineEditBox = null;
                    _hashTagActiveTokenLength = st.TokenLength;
                    // A trigger state that commits on space closes the dropdown instead of
                    // filtering it.
                    if (st.CommitOnSpace) CloseHashTagDropdown();
                    else FilterHashDropdown(st.Query);
                }
                else if (_hashTagDropdownOpen)
                    CloseHashTagDropdown();

                // 슬래시/해시태그/코드모드 밖에서만 스니펫 자동완성 팝업 활성화
                if (!raw.StartsWith("/") && !raw.StartsWith("#") && !_codeMode)
                    UpdateSnippetSuggest(textBeforeCaret);
                else
                    CloseSnippetSuggest();
            };

            // 캐럿이 자동완성 토큰 밖으로 벗어나면 팝업을 닫음
            InputBox.SelectionChanged += (_, _) =>
            {
                if (_suggestIdx < 0) return;
                var before = new TextRange(InputBox.Document.ContentStart, InputBox.CaretPosition).Text;
                // The text before the caret is re-tested against the suggestion token pattern.
                // Moving the caret off the token closes the popup.
                if (!_suggestTokenRegex.IsMatch(before)) CloseSnippetSuggest();
            };

            // ── 입력창 붙여넣기 처리 ──
            DataObject.AddPastingHandler(InputBox, OnRichTextBoxPasting);
            CommandManager.AddPreviewCanExecuteHandler(InputBox, OnInputPasteCanExecute);
            CommandManager.AddPreviewExecutedHandler(InputBox, OnInputPasteExecuted);

            // ── 일정 탭 입력 UI 이벤트 ──
            SheetInput.ConfirmRequested += () => SendSheetAsync();
            // The to-do input list is bound to the view's own ObservableCollection, so adding or
            // removing items updates the UI directly.
            TodoInputItemsList.ItemsSource = _todoInputItems;

            // ── 코드 입력 ────────────────────────────────────────
            // 코드 입력창 전용 붙여넣기
            DataObject.AddPastingHandler(CodeInputBox, OnCodeInputBoxPasting);
            CommandManager.AddPreviewCanExecuteHandler(CodeInputBox, OnInputPasteCanExecute);
            CommandManager.AddPreviewExecutedHandler(CodeInputBox, OnInputPasteExecuted);

            // Each code box change stops and restarts this timer, so highlighting runs 100 ms
            // after the last change. During composition a tick returns without stopping the timer,
            // so it fires again every 100 ms until composition ends.
            _highlightDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _highlightDebounce.Tick += (_, _) =>
            {
                if (_imeComposing) return;  // IME 조합 중에는 재포매팅하지 않고 조합 완료 후 반영
                _highlightDebounce.Stop();
                ApplyCodeHighlighting();
            };

            // 하이라이팅 트리거 + VM 동기화
            CodeInputBox.TextChanged += (_, _) =>
            {
                // Returning here skips both the highlight restart and the view model sync below.
                if (_suppressCodeHighlight) return;
                _highlightDebounce.Stop();
                _highlightDebounce.Start();

                if (_suppressSync) return;
                if (DataContext is not IRoomVm vm) return;

                var text = GetCodeInputText();
                _suppressSync = true;
                // An empty code box clears the draft to "". Otherwise the text is wrapped by
                // CodeBlockParser.Format with the currently selected language.
                vm.NewMemoText = string.IsNullOrEmpty(text)
                    ? "" : Behaviors.CodeBlockParser.Format(_codeLanguage, text);
                _suppressSync = false;

                CodeInputPlaceholder.Visibility =
                    string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            };

            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            LostMouseCapture += Root_LostMouseCapture;
            PreviewKeyDown += Root_PreviewKeyDown;
            PreviewMouseLeftButtonDown += Root_PreviewMouseLeftButtonDown;

            // 채팅방 컨텍스트 변경 시 상태 동기화
            DataContextChanged += (_, _) =>
            {
                // Any IRoomVm gets its tag selection synced. Only a MainViewModel receives the
                // prepend, shared list, jump and property hooks below.
                if (DataContext is IRoomVm initVm)
                    SyncSelectedTagsFromVm(initVm.NewMemoTagIds);

                var vm = DataContext as MainViewModel;
                if (vm is not null) WirePrependCallbacks(vm);

                if (vm is not null)
                {
                    // 공유리스트 훅
                    WireSharedListBehaviors(vm);

                    vm.PropertyChanged += (_, pe) =>
                    {
                        if (pe.PropertyName == nameof(MainViewModel.NewMemoTagIds))
                            SyncSelectedTagsFromVm(vm.NewMemoTagIds);
                    };

                    vm.JumpToMemoRequested += (memoId) =>
                    {
                        // Deferred at Background priority so the search and centering run after
                        // pending layout work.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => {
                            var target = vm.MemoDisplayList.OfType<MemoMessage>()
                                            .FirstOrDefault(x => x.Id == memoId);
                            // An id that is not in MemoDisplayList makes the jump do nothing.
                            if (target == null) return;
                            _stickToBottom = false;
                            _scrollBottomPending = false;

                            CenterMemo(target);
                            // 컨테이너 배치 후 한 번 더 중앙 정렬하고 흔들기
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => {
                                CenterMemo(target);
                                ShakeBubble(target);
                            });

                            // The highlight is cleared by a one-shot timer. A jump at time 0
                            // leaves the bubble highlighted until about 2.5 s, and then the timer
                            // stops itself.
                            target.IsRightClickHighlighted = true;

                             var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                             timer.Tick += (_, _) => { target.IsRightClickHighlighted = false; timer.Stop(); };
                             timer.Start();
                         });
                     };

                    // 숨김 체크 모드 UI/상태 동기화
                    vm.PropertyChanged += (_, pe) =>
                    {
                        if (pe.PropertyName == nameof(MainViewModel.HideChecked))
                        {
                            ApplyHideCheckedUI();
                        }
                        else if (pe.PropertyName == nameof(MainViewModel.PinnedMessage))
                        {
                            // 핀 로드/지우기 시 말풍선을 배너 아래로 (배너 높이 40)
                            MemoList.Padding = vm.PinnedMessage != null ? new Thickness(0, 40, 0, 0) : new Thickness(0);
                        }
                        else if (pe.PropertyName == nameof(MainViewModel.SelectedThreadRoom))
                        {
                            // Pending edits are cancelled and inline dropdowns closed before the
                            // new room's UI is applied, so they do not carry over into the new
                            // room.
                            CancelAnyEdit(false);
                            CloseAllInlineDropdowns();
                            var srId = vm.SelectedThreadRoom?.Id;
                            // Rooms marked as notepad rooms show the notepad. Any other room hides
                            // it, but only when it is currently visible.
                            if (srId != null && SettingsService.IsNotepadRoom(srId)) ShowNotepad();
                            else if (_notepadVisible) HideNotepad();
                            ApplyRoomTypeHeaderUI();
                            if (vm.SelectedThreadRoom != null)
                            {
                                BeginRoomEnterTransition();
                                ScheduleRoomInputFocus();
                            }
                        }
                        else if (pe.PropertyName == nameof(MainViewModel.NewMemoText))
                        {
                            // The guard skips values that this view itself just wrote from
                            // InputBox or CodeInputBox. Only outside changes are applied to the
                            // UI.
                            if (_suppressSync) return;
                            _suppressSync = true;
                            ApplyNewMemoTextToUI(vm.NewMemoText ?? "");
                            _suppressSync = false;
                        }
                    };

                    ApplyFilterBinding();
                    ApplyRoomTypeHeaderUI();
                }
            };
        }

        // ── 스니펫 키보드 리스트 — 슬래시 팝업 ──
        private Button[] SlashItems
        {
            get
            {
                // Snippet buttons come first, followed by seven fixed items with Timer last. For
                // example, with 3 snippets the array length is 10: indices 0 to 2 are snippets, 3
                // is Code and 9 is Timer.
                var list = new Button[7 + _slashSnippetButtons.Count];
                var i = 0;
                foreach (var b in _slashSnippetButtons) list[i++] = b;
                list[i++] = SlashItemCode;
                list[i++] = SlashItemSql;
                list[i++] = SlashItemJson;
                list[i++] = SlashItemXml;
                list[i++] = SlashItemSheet;
                list[i++] = SlashItemTodo;
                list[i]   = SlashItemTimer;
                return list;
            }
        }

        // ── 일정 ──
        private bool _sheetMode = false;
        private bool _sheetInitialized = false;

        // ── 할 일 ──
        private bool _todoMode = false;
        private readonly ObservableCollection<TodoEditItem> _todoInputItems = new();

        // ── 타이머 ──
        private bool _timerMode = false;

        private static SolidColorBrush Frozen(System.Windows.Media.Color c)
        {
            // A frozen brush cannot be modified, can be shared across threads and skips change
            // tracking.
            var b = new SolidColorBrush(c); b.Freeze(); return b;
        }

        private void ToolMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens in special rooms or when DataContext is not an IRoomVm.
            if (IsSpecialRoom() || DataContext is not IRoomVm vm) return;

            var uploadDialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "첨부할 파일을 선택하세요."
            };
            // When uploads are not allowed, the picker is limited to the listed image extensions.
            // Otherwise no filter is set and any file can be chosen.
            if (!vm.CanUploadFiles)
            {
                uploadDialog.Filter = "이미지 (*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp";
            }
            // ShowDialog returns bool?, so cancelling or a null result both end here without
            // sending anything.
            if (uploadDialog.ShowDialog(Window.GetWindow(this)) != true) return;

            SendFilesWithPreview(vm, uploadDialog.FileNames);
        }
    }
}
