namespace JalnoBex.Protocol;

/// <summary>One document of a package: its name, where and how often it prints, and the PDF.</summary>
public sealed record CprintDocument(string Name, PrintHints Printing, byte[] Pdf);

/// <summary>What the sender asks for a document: a printer (a hint), the copies, and whether the user confirms first.</summary>
public sealed class PrintHints(string? printer, int copies, bool requiresConfirmation)
{
    public string? Printer() => printer;

    public int Copies { get; } = copies;

    public bool RequiresConfirmation { get; } = requiresConfirmation;
}
