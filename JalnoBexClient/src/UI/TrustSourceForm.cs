/*
 * Shows a trust decision for a source file and carries out the import. SourceImportFlow.Run reads
 * the file and its zone identifier, asks SourceImport.Decide for a SourceDecision, shows it in
 * TrustSourceForm, and on OK calls SourceImport.Confirm with the typed environment name. The form
 * shows either a refusal, for an expired or otherwise unusable file, or the file's tenant,
 * environment, user, key and origin, with warnings chosen by the decision's kind and flags. The
 * Trust button starts disabled and is enabled either at once or only once the typed environment
 * name matches. After a successful add the file is deleted; after a cancel the user is asked
 * whether to delete it.
 */
using System.Globalization;
using JalnoBex.Client.Core;

namespace JalnoBex.Client.UI;

/// <summary>The dialog asking the user to trust a source file. It shows which tenant and environment the file is
/// for; the decision itself comes from <see cref="SourceImport.Decide"/>.</summary>
public sealed class TrustSourceForm : Form
{
    /// <summary>
    /// Only the constructor enables it, either directly or from the name box handler, and it is
    /// added to the dialog only when the decision can be trusted.
    /// </summary>
    public Button TrustButton { get; } = new() { AutoSize = true, Enabled = false };
    public Button CancelAction { get; }

    /// <summary>The environment name the user has typed, when one is asked for.</summary>
    public string TypedEnvironment => NameBox?.Text ?? "";

    /// <summary>
    /// Null unless the decision needs a typed name, in which case TypedEnvironment is the empty
    /// string.
    /// </summary>
    public TextBox? NameBox { get; }

    public TrustSourceForm(SourceDecision decision)
    {
        Provisioning? file = decision.File;
        Text = TrayBranding.ProductName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var contents = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(14)
        };

        // Labelled Close when nothing can be trusted, because it is then the only button.
        CancelAction = new Button
        {
            Text = decision.CanTrust ? "Cancel" : "Close",
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };

        // A trustable decision without a file is shown as unusable too, so the other branch can
        // use file without null checks.
        if (!decision.CanTrust || file is null)
        {
            contents.Controls.Add(Line(decision.Kind == ImportKind.Expired ? "This file has expired" : "This file cannot be used", bold: true, size: 12));
            contents.Controls.Add(Line(decision.Reason ?? "The file is not a valid trusted source file."));
        }
        else
        {
            // User and tenant names are passed through DisplayText.Clean before display; an empty
            // user name falls back to the user id, then to "(not stated)".
            string user = DisplayText.Clean(file.UserName);
            string tenantName = DisplayText.Clean(file.TenantName);

            contents.Controls.Add(Line("Trust printing from tenant " + file.TenantId + "?", bold: true, size: 12));
            contents.Controls.Add(Line("Environment: " + DisplayText.Clean(file.Environment), bold: true, size: 20));
            // An empty cleaned tenant name leaves out the line entirely.
            if (tenantName.Length > 0)
            {
                contents.Controls.Add(Line("Tenant name: " + tenantName + " (as stated in the file)", warning: false));
            }

            contents.Controls.Add(Line("Business Central user: " + (user.Length > 0 ? user : file.UserId ?? "(not stated)") + " (as stated in the file)", warning: false));
            contents.Controls.Add(Line("Key id: " + file.KeyId + "    Fingerprint: " + decision.NewFingerprint));
            contents.Controls.Add(Line("Downloaded from: " + (decision.DownloadedFrom ?? "(unknown)")));

            // Each kind is checked on its own and adds only its own line, while the ForeignOrigin
            // and OriginMismatch warnings are added whatever the kind.
            if (decision.Kind == ImportKind.Rotation)
            {
                contents.Controls.Add(Line($"Adds a new key for {DisplayText.Clean(decision.StoredUserName)}. The old key {decision.OldKeyId}, trusted since {Date(decision.StoredAdded)}, is removed after the first print with the new key.", bold: true));
            }

            if (decision.Kind == ImportKind.Refresh)
            {
                contents.Controls.Add(Line("This key is already trusted on this PC."));
            }

            if (decision.Kind == ImportKind.Conflict)
            {
                contents.Controls.Add(Line(
                    $"Warning: key {file.KeyId} is already trusted ({DisplayText.Clean(decision.StoredUserName)}, since {Date(decision.StoredAdded)}) "
                    + $"with a different secret (current fingerprint {decision.ExistingFingerprint}, new fingerprint {decision.NewFingerprint}). "
                    + "Replace it only if you expect this.", warning: true));
            }

            if (decision.ForeignOrigin)
            {
                contents.Controls.Add(Line("Warning: this file was not downloaded from a Business Central site. Trust it only if you created it there yourself.", warning: true));
            }

            if (decision.OriginMismatch)
            {
                contents.Controls.Add(Line("Warning: the address this file was downloaded from names another tenant or environment than the file does.", warning: true));
            }

            if (decision.Kind == ImportKind.OtherTenant)
            {
                contents.Controls.Add(Line($"This PC trusts tenant {string.Join(", ", decision.StoredTenantIds)}. This file is for a DIFFERENT tenant {file.TenantId}.", warning: true));
            }

            if (decision.NeedsTypedName)
            {
                contents.Controls.Add(Line("To go on, type the environment name:", warning: true));
                // Every text change evaluates the match again, so deleting a character disables
                // Trust once more.
                NameBox = new TextBox { Width = 360 };

                // Compared against the file's own environment name.
                NameBox.TextChanged += (_, _) => TrustButton.Enabled = SourceImport.EnvironmentNameMatches(file, NameBox.Text);
                contents.Controls.Add(NameBox);
            }
            else
            {
                TrustButton.Enabled = true;
            }

            // The Conflict kind also makes Run pass true to Confirm, so the button label and the
            // replace flag go together.
            TrustButton.Text = decision.Kind == ImportKind.Conflict ? "Replace key" : "Trust";
            TrustButton.DialogResult = DialogResult.OK;
        }

        // In a right-to-left flow the first control added sits rightmost, so Cancel is on the
        // right and Trust to its left.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        row.Controls.Add(CancelAction);
        if (decision.CanTrust)
        {
            row.Controls.Add(TrustButton);
        }

        contents.Controls.Add(row);
        Controls.Add(contents);

        // Enter and Escape both map to cancel, and focus starts there, so a key press alone never
        // trusts the file.
        AcceptButton = CancelAction;
        CancelButton = CancelAction;
        ActiveControl = CancelAction;
    }

    /// <summary>
    /// A null date gives "(unknown)"; otherwise the local date is written as yyyy-MM-dd with the
    /// invariant culture.
    /// </summary>
    private static string Date(DateTimeOffset? when)
    {
        return when?.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "(unknown)";
    }

    /// <summary>
    /// Each label wraps at 560 pixels wide; warnings are drawn in Firebrick and everything else in
    /// the system text colour.
    /// </summary>
    private static Label Line(string text, bool bold = false, float size = 9, bool warning = false)
    {
        Font baseFont = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(0, 3, 0, 3),
            Font = new Font(baseFont.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = warning ? Color.Firebrick : SystemColors.ControlText
        };
    }
}

/// <summary>Reads a source file, asks the user whether to trust it, and installs it if so.</summary>
public static class SourceImportFlow
{
    public static void Run(string path, TrustedSourceStore store)
    {
        SourceDecision decision;
        try
        {
            // Reading, zone lookup and Decide all sit inside the try, so an IO, access or format
            // failure in any of them ends with a message and no dialog.
            decision = SourceImport.Decide(SourceImport.ReadFile(path), store, SourceImport.ReadZoneIdentifier(path), DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            MessageBox.Show("The file could not be read: " + ex.Message, TrayBranding.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var form = new TrustSourceForm(decision);
        if (form.ShowDialog() == DialogResult.OK)
        {
            // Confirm checks the store again; anything other than Added means the store
            // changed after Decide.
            if (SourceImport.Confirm(decision, store, DateTimeOffset.UtcNow, form.TypedEnvironment, decision.Kind == ImportKind.Conflict) == ImportResult.Added)
            {
                // The file is deleted only after Confirm returned Added.
                TryDelete(path);
                return;
            }

            // The file is left in place here, so the user can open it again.
            MessageBox.Show("Nothing was trusted (the trusted sources changed while the window was open). Open the file again.", TrayBranding.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Reached on Cancel or Close, including for expired or unusable files; Yes is the default
        // button.
        if (MessageBox.Show("Delete the file?", TrayBranding.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            TryDelete(path);
        }
    }

    /// <summary>
    /// A failed delete is shown as information only and does not undo a trust that was already
    /// added.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("The file could not be deleted: " + ex.Message, TrayBranding.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
