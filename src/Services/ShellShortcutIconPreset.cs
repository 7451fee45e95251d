namespace ElneRo.Services;

/// <summary>
/// A desktop shell-shortcut icon preset.
/// </summary>
public sealed record ShellShortcutIconPreset(string Id, string Label);
