/*
 * Holds display data for search results. SearchResultKind tags each row, SearchResultItem
 * describes one result row with its text, icon, tree depth and click actions, and
 * SearchPreviewLine describes one line in a result's detail preview. Apart from IsExpanded and
 * IsSelected, which raise change notifications through the toolkit, every value is set once at
 * creation. The Has, Show and Can properties are recomputed from those values on each read.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Services;

namespace ElneRo.ViewModels;

public enum SearchResultKind
{
    Section,
    Room,
    Chat,
    Memo,
    Hashtag,
    Image,
    File,
    SectionHeader,
    Project,
    Folder,
    Tag,
    Message,
}

public partial class SearchResultItem : ObservableObject
{
    [ObservableProperty] private bool _isExpanded;

    public SearchResultKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Path { get; init; } = "";
    public string Meta { get; init; } = "";
    public int BadgeCount { get; init; }
    public string IconKey { get; init; } = "IconMessageSquare";
    public string IconColorHex { get; init; } = "";
    public string ItemId { get; init; } = "";

    // ── 섹션별 접기/펼치기 필드 ──
    /// <summary>Group ID (Chat 결과)</summary>
    public string? GroupId { get; init; }
    /// <summary>Room ID (Memo 결과)</summary>
    public string? RoomId { get; init; }
    /// <summary>트리 계층 깊이 (0=최상위, 1=하위)</summary>
    public int Depth { get; init; } = 0;
    /// <summary>클릭 시 실행할 액션 (이동 등)</summary>
    public Action? Action { get; init; }
    /// <summary>오른쪽 버튼(펼치기/접기) 클릭 시 실행할 독립 액션</summary>
    public Action? AltAction { get; init; }
    /// <summary>하위 항목 펼치기 가능 여부</summary>
    public bool CanExpand { get; init; } = false;
    public bool ShouldClose { get; init; } = true;

    // ── 계산 프로퍼티 ──
    public bool HasBadge    => BadgeCount  > 0;
    /// <summary>
    /// An empty Subtitle counts as absent.
    /// </summary>
    public bool HasSubtitle => Subtitle.Length > 0;
    /// <summary>Depth에 따른 왼쪽 들여쓰기</summary>
    public Thickness IndentMargin => new(Depth * 20, 0, 0, 0);
    /// <summary>Kind + ItemId 조합으로 항목 선택 상태 구분 키</summary>
    public string SelectionKey => $"{Kind}:{ItemId}:{GroupId}:{RoomId}";
}

// ─────────────────────────────────────────────────────────────────────────────
/// <summary>
/// 검색 결과 상세 미리보기에서 한 줄 항목 하나.
/// </summary>
public sealed partial class SearchPreviewLine : ObservableObject
{
    public string Text { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Time { get; init; } = "";
    /// <summary>요약 행 여부</summary>
    public bool IsRow { get; init; }
    public bool HasSub => Sub.Length > 0;
    public string? RoomId { get; init; }
    public string? MemoId { get; init; }
    /// <summary>라인을 클릭하여 해당 대화방으로 바로 점프 가능 여부</summary>
    public bool CanJump => RoomId != null && MemoId != null;
    public string? ImageUrl { get; init; }
    /// <summary>
    /// Null and empty ImageUrl are both treated as having no image.
    /// </summary>
    public bool HasImage => !string.IsNullOrEmpty(ImageUrl);
    public string? FileName { get; init; }
    public bool HasFile => !string.IsNullOrEmpty(FileName);
    public string FileMeta { get; init; } = "";
    public bool HasFileMeta => FileMeta.Length > 0;
    /// <summary>
    /// Text is hidden whenever an image is present, even if Text is not empty.
    /// </summary>
    public bool ShowText => !HasImage && Text.Length > 0;
    [ObservableProperty] private bool _isSelected;
    public string IconKey { get; init; } = "IconMessageSquare";

    /// <summary>
    /// 날짜 구분 칩 — 설정된 행에만 날짜 구분 표시.
    /// </summary>
    public string? DateChip { get;  init; }
    /// <summary>
    /// Null and empty DateChip both mean no date divider is shown for this line.
    /// </summary>
    public bool HasDateChip => !string.IsNullOrEmpty(DateChip);

    /// <summary>검색에 걸린 줄이면 true.</summary>
    public bool IsFound { get; init; }

    /// <summary>체크리스트 완료 줄 여부.</summary>
    public bool IsChecked { get; init; }

    /// <summary>
    /// 라인/아이콘 색상.
    /// </summary>
    public string? IconColorHex { get; init; }
}
