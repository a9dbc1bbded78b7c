using System.Xml.Linq;

namespace Flashback.App.Windows;

/// <summary>Reads which executable a startup record launches.</summary>
internal static class StartupCommand
{
    /// <summary>
    /// The executable of a command line such as <c>"C:\...\Flashback.exe" --startup</c>: the quoted
    /// part, or the text up to the first space when it is not quoted. Null for a blank command.
    /// </summary>
    internal static string? GetTarget(string? command)
    {
        var text = command?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            return end < 0 ? null : text[1..end];
        }

        var space = text.IndexOf(' ');
        return space < 0 ? text : text[..space];
    }

    /// <summary>The executable of the task's first Exec action, or null when the XML holds none.</summary>
    internal static string? GetTaskTarget(string? taskXml)
    {
        if (string.IsNullOrWhiteSpace(taskXml))
        {
            return null;
        }

        try
        {
            var command = XElement.Parse(taskXml).Descendants().FirstOrDefault(element => element.Name.LocalName == "Command");
            // The Command element holds the executable alone; its arguments have their own element.
            var text = command?.Value.Trim().Trim('"');
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
