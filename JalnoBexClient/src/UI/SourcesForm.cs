/*
 * Lists, adds and removes the trusted sources held in a TrustedSourceStore. Pasted text and chosen
 * files both go through Import. There, SourceImport.Decide classifies the input, the form shows
 * every warning and asks for confirmation, and SourceImport.Confirm writes to the store. After a
 * commit or a removal, Reload rebuilds the list from the store, so the list always shows stored
 * state rather than local edits. The store is shared with the caller and is written directly, with
 * no separate save step.
 */
using System.Globalization;

using JalnoBex.Client.Core;

namespace JalnoBex.Client.UI;

/// <summary>Trusted sources: tenant + environment + signing key. Only documents signed with one
/// of these are printed.</summary>
public sealed class SourcesForm : Form
{
    private readonly TrustedSourceStore _store;
    /// <summary>
    /// Single selection, so RemoveSelected only needs to look at the first selected item.
    /// </summary>
    private readonly ListView _list = new()
    {
        View = View.Details,
        Width = 600,
        Height = 180,
        FullRowSelect = true,
        MultiSelect = false
    };

    public SourcesForm(TrustedSourceStore store)
    {
        _store = store;
        Text = "Trusted sources";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _list.Columns.Add("Tenant", 250);
        _list.Columns.Add("Environment", 130);
        _list.Columns.Add("Key id", 110);
        _list.Columns.Add("Added", 100);

        var importText = new Button { Text = "Import provisioning string...", AutoSize = true };
        importText.Click += (_, _) => ImportText();
        var importFile = new Button { Text = "Import file...", AutoSize = true };
        importFile.Click += (_, _) => ImportFile();
        var remove = new Button { Text = "Remove selected", AutoSize = true };
        remove.Click += (_, _) => RemoveSelected();
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { importText, importFile, remove, close });

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12)
        };
        layout.Controls.Add(new Label
        {
            Text = "Only documents signed with one of these keys are printed (unless unsigned documents are allowed)." + Environment.NewLine
                 + "Get the provisioning file from Business Central: choose Connect This PC (Cloud Printers page, or the Add a Printer guide).",
            AutoSize = true,
            MaximumSize = new Size(600, 0)
        });
        layout.Controls.Add(_list);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = close;
        // Fills the list once before the form is shown.
        Reload();
    }

    /// <summary>
    /// Rebuilds the list from scratch. Each row's Tag holds its TrustedSource, so removal uses the
    /// stored ids instead of the displayed text. Added is shown as a local date in a fixed format,
    /// whatever the user's culture.
    /// </summary>
    private void Reload()
    {
        _list.Items.Clear();
        foreach (var source in _store.List())
        {
            var item = new ListViewItem(source.TenantId);
            item.SubItems.Add(source.Environment);
            item.SubItems.Add(source.KeyId);
            item.SubItems.Add(source.Added.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            item.Tag = source;
            _list.Items.Add(item);
        }
    }

    /// <summary>
    /// The one place that turns pasted or saved text into a stored source. Decision logic lives in
    /// SourceImport; this only asks the user - every warning and the typed environment name - and
    /// then commits.
    /// </summary>
    private void Import(string text, string? zone = null)
    {
        // zone is the file's zone identifier text for file imports and null for pasted text. The
        // decision is made against the store as it is now, and Confirm rechecks it later.
        var decision = SourceImport.Decide(text, _store, zone, DateTimeOffset.UtcNow, true);
        var file = decision.File;
        // Input that cannot be read or cannot be trusted stops here. The store is not touched, and
        // Decide's reason is shown, or a generic one if it gives none.
        if (file is null || !decision.CanTrust)
        {
            MessageBox.Show(this, decision.Reason ?? "The text is not a provisioning string.", "Trusted sources", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Several warnings can apply at once. They are all shown together in a single Yes/No
        // question, not one dialog each.
        var warnings = new List<string>();
        if (decision.LegacyFormat)
        {
            warnings.Add("This file is in the old format: it has no user and no expiry, so anyone who gets it can use it again.");
        }
        if (decision.ForeignOrigin)
        {
            warnings.Add("This file was not downloaded from a Business Central site" + (decision.DownloadedFrom is null ? "." : " (it came from " + decision.DownloadedFrom + ")."));
        }
        if (decision.OriginMismatch)
        {
            warnings.Add("The address this file was downloaded from names another tenant or environment than the file does.");
        }
        // A rotation keeps the old key until the new key is first used for a print, as the message
        // states.
        if (decision.Kind == ImportKind.Rotation)
        {
            warnings.Add($"This adds a new key for {decision.StoredUserName}. The old key {decision.OldKeyId}, trusted since {decision.StoredAdded:yyyy-MM-dd}, "
                       + "is removed after the first print with the new key.");
        }
        if (decision.Kind == ImportKind.Conflict)
        {
            warnings.Add($"Key {file.KeyId} is already trusted ({decision.StoredUserName}, since {decision.StoredAdded:yyyy-MM-dd}) with a different secret "
                       + $"(current fingerprint {decision.ExistingFingerprint}, new fingerprint {decision.NewFingerprint}). Replace it only if you expect this.");
        }
        if (decision.Kind == ImportKind.OtherTenant)
        {
            warnings.Add($"This PC trusts tenant {string.Join(", ", decision.StoredTenantIds)}. This file is for a DIFFERENT tenant {file.TenantId}.");
        }
        // With no warnings, no question is asked. Button2 makes No the default, so pressing Enter
        // declines.
        if (warnings.Count > 0)
        {
            var yes = MessageBox.Show(this,
                string.Join(Environment.NewLine + Environment.NewLine, warnings) + Environment.NewLine + Environment.NewLine
                + $"Trust environment '{file.Environment}' of tenant {file.TenantId}?",
                "Trusted sources", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (yes != DialogResult.Yes)
            {
                return;
            }
        }
        string? typedName = null;
        // The typed name is checked here and then passed on to Confirm. Cancelling the prompt
        // returns null and ends the import silently.
        if (decision.NeedsTypedName)
        {
            typedName = Prompt("Type the environment name (" + file.Environment + ") to confirm:");
            if (typedName is null)
            {
                return;
            }
            if (!SourceImport.EnvironmentNameMatches(file, typedName))
            {
                MessageBox.Show(this, "The environment name does not match. Nothing was added.", "Trusted sources", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // replace is true only for a Conflict, so an existing key with a different secret is
        // overwritten only after that specific warning was accepted.
        var result = SourceImport.Confirm(decision, _store, DateTimeOffset.UtcNow, typedName,
            replace: decision.Kind == ImportKind.Conflict);
        if (result != ImportResult.Added)
        {
            MessageBox.Show(this,
                result == ImportResult.NeedsReconfirm
                    ? "The trusted sources changed while this window was open. Nothing was added; import the file again."
                    : "Nothing was added.",
                "Trusted sources", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Runs after a commit attempt whether it succeeded or not. The earlier returns skip it
        // because nothing was written.
        Reload();
    }

    /// <summary>A one-line custom dialog.</summary>
    private string? Prompt(string question)
    {
        using var form = new Form
        {
            Text = "Trusted sources",
            StartPosition = FormStartPosition.CenterParent,
            Width = 520,
            Height = 170,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var box = new TextBox { Dock = DockStyle.Top };
        var ok = new Button { Text = "Trust", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
        form.Controls.Add(new Label { Text = question, Dock = DockStyle.Fill });
        form.Controls.Add(box);
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        // Both Enter and Esc cancel, so trusting requires an explicit click on Trust.
        form.AcceptButton = cancel;
        form.CancelButton = cancel;
        return form.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>
    /// Collects pasted text in a modal box. Closing the box without clicking Import imports
    /// nothing.
    /// </summary>
    private void ImportText()
    {
        using var form = new Form
        {
            Text = "Import provisioning string",
            StartPosition = FormStartPosition.CenterParent,
            Width = 520,
            Height = 220,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var box = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        var ok = new Button { Text = "Import", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
        form.Controls.Add(box);
        form.Controls.Add(ok);
        form.AcceptButton = ok;
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            Import(box.Text);
        }
    }

    private void ImportFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Provisioning file",
            Filter = "Provisioning files (*.cpsource;*.txt)|*.cpsource;*.txt|All files|*.*"
        };
        // Cancelling the file picker returns with no message.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Import runs inside this try as well, so IO, access and format exceptions raised
            // anywhere during a file import are shown as a warning instead of ending the click
            // handler. A pasted-text import has no such handler.
            Import(SourceImport.ReadFile(dialog.FileName), SourceImport.ReadZoneIdentifier(dialog.FileName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            MessageBox.Show(this, exception.Message, "Trusted sources", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RemoveSelected()
    {
        // Does nothing when no row is selected or the row carries no TrustedSource.
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not TrustedSource source)
        {
            return;
        }
        var answer = MessageBox.Show(this,
            $"Remove key {source.KeyId} for {source.Environment}? Documents signed with it will be refused.",
            "Trusted sources", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (answer != DialogResult.OK)
        {
            return;
        }
        // Removes by key id, tenant and environment together, then rebuilds the list from the
        // store.
        _store.Remove(source.KeyId, source.TenantId, source.Environment);
        Reload();
    }
}
