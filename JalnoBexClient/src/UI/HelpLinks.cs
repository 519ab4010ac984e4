using System.Diagnostics;

namespace JalnoBex.Client.UI;

/// <summary>The documentation links shown on the client's own windows.</summary>
public static class HelpLinks
{
    public const string DocumentationUrl = "https://cloudprinter.example/en/docs/cloud-printer";

    /// <summary>A Help menu item that opens the documentation.</summary>
    public static ToolStripMenuItem CreateMenuItem()
    {
        var item = new ToolStripMenuItem("Help", null, (_, _) => OpenDocumentation())
        {
            Name = "HelpMenuItem"
        };
        // The Tag holds the URL, so the link target can be read from the control without opening a
        // browser.
        item.Tag = DocumentationUrl;
        return item;
    }

    /// <summary>An inline link for forms that have buttons instead of a Help menu.</summary>
    public static LinkLabel CreateLink()
    {
        var link = new LinkLabel
        {
            Name = "DocumentationLink",
            Text = "Documentation",
            AutoSize = true,
            Tag = DocumentationUrl
        };
        // Both entry points share OpenDocumentation, so the error handling stays in one place.
        link.LinkClicked += (_, _) => OpenDocumentation();
        return link;
    }

    /// <summary>Opens the documentation in the default browser. A missing browser or a refused
    /// shell is ignored, since the caller is a UI event.</summary>
    public static void OpenDocumentation()
    {
        try
        {
            // UseShellExecute is needed so that a URL opens in the default browser and is not run
            // as an executable.
            Process.Start(new ProcessStartInfo(DocumentationUrl) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception)
        {
            // No browser or the shell refused: nothing left to do that would not fail the same way.
        }
    }
}
