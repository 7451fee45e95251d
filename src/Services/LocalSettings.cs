/*
 * The settings kept per user in the local settings file that SettingsService reads and writes as
 * JSON. Defaults match what MigrateFromRegistry falls back to for a missing registry value.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ElneRo.Services;

/// <summary>
/// A new instance carries the defaults below. Deserializing sets only the keys present in the file,
/// so an older file without a newer setting keeps that setting's default.
/// </summary>
public class LocalSettings
{
    /// <summary>
    /// SendOnEnter and CloseToTray start as true and AutoLockMinutes as 5. Every other scalar
    /// starts as false, 0 or null.
    /// </summary>
    public bool SendOnEnter { get; set; } = true;
    public bool DoubleClickToCheck { get; set; }
    public bool DashSeparator { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool AutoLockEnabled { get; set; }
    public int AutoLockMinutes { get; set; } = 5;
    public bool HideMessageTime { get; set; }
    public bool ShowDateWithTime { get; set; }
    public bool EventNotificationEnabled { get; set; }
    public int EventNotificationLeadMinutes { get; set; }
    public bool CalendarOpen { get; set; }
    public bool CalendarListMode { get; set; }
    public int CalendarPeriodPreset { get; set; }
    public string? Theme { get; set; }
    public int FontScale { get; set; }
    public double ChatInputMinHeight { get; set; }
    public string? NotificationMonitorDevice { get; set; }
    // Server record values at the last sync, the base PushServerChangesAsync diffs against.
    public JsonObject? ServerSettingsBase { get; set; }

    /// <summary>
    /// The collections start empty, so a file without one of these keys still gives a usable set or
    /// dictionary. A key stored as JSON null would set the property to null instead.
    /// </summary>
    public HashSet<string> NotepadRoomIds { get; set; } = new();
    public Dictionary<string, string> PinnedMessages { get; set; } = new();
    public Dictionary<string, string> BrowserRoomUrls { get; set; } = new();
    public Dictionary<string, string> BrowserRoomLastUrls { get; set; } = new();
    /// <summary>
    /// The Dirs, Machines, Sessions and Launched dictionaries come in three parallel groups. Each
    /// is a separate dictionary, so removing an entry for a key has to be done in every dictionary
    /// that holds it.
    /// </summary>
    public Dictionary<string, string> ClaudeCodeRoomDirs { get; set; } = new();
    public Dictionary<string, string> ClaudeCodeRoomMachines { get; set; } = new();
    public Dictionary<string, string> ClaudeCodeRoomSessions { get; set; } = new();
    public Dictionary<string, bool> ClaudeCodeRoomLaunched { get; set; } = new();
    public Dictionary<string, string> OpenCodeRoomDirs { get; set; } = new();
    public Dictionary<string, string> OpenCodeRoomMachines { get; set; } = new();
    public Dictionary<string, string> OpenCodeRoomSessions { get; set; } = new();
    public Dictionary<string, bool> OpenCodeRoomLaunched { get; set; } = new();
    public Dictionary<string, string> AiChatRoomDirs { get; set; } = new();
    public Dictionary<string, string> AiChatRoomMachines { get; set; } = new();
    public Dictionary<string, string> AiChatRoomSessions { get; set; } = new();
    public Dictionary<string, bool> AiChatRoomLaunched { get; set; } = new();
    public Dictionary<string, PopupWindowState> PopupWindows { get; set; } = new();

    /// <summary>
    /// Holds the placement of one window, stored under its key in PopupWindows.
    /// </summary>
    public class PopupWindowState
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool WasOpen { get; set; }
        public bool Topmost { get; set; }
        /// <summary>
        /// FontSize defaults to 14 while position and size default to 0, so a saved state without
        /// FontSize still opens at 14.
        /// </summary>
        public double FontSize { get; set; } = 14;
    }
}
