using System;

// Claude Discord Status: Zeigt in Discord, was Claude gerade macht.

internal static class AppDaten
{
    /// <summary>
    /// Id feeds registry keys, mutex names and update URLs; Ordner and Exe set the install folder
    /// and file name.
    /// </summary>
    public static Sky.AppInfo Erzeugen()
    {
        return new Sky.AppInfo
        {
            Id       = "claudediscord",
            Name     = "Claude Discord Status",
            Ordner   = "ClaudeDiscordStatus",
            Exe      = "ClaudeDiscordStatus.exe",
            Version  = "1.2.0",
            Kurz     = "Zeigt in Discord, was Claude gerade macht",
            Akzent   = "#F0875A"
        };
    }
}
