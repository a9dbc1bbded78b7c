namespace Flashback.Infrastructure.Windows;

/// <summary>A concrete foreign window inside an allowed shared host, before any intent normalization.</summary>
public sealed record SharedHostWindow(string Title, string ClassName, string ExecutablePath);
