namespace Welranex.Mobile.Services;

/// <summary>System = follow the OS light/dark setting.</summary>
public enum ThemeMode { System, Light, Dark }
