/*
 * Edits a ClientSettings instance through a fixed dialog. The constructor copies each setting into
 * its own control, and Apply copies the controls back onto that same instance and returns the
 * result of Normalize. Apply is the only method that writes to the settings, so a caller that
 * never calls it leaves them unchanged. Trusted signing keys are handled differently: they are
 * edited in a separate SourcesForm that writes straight to the TrustedSourceStore, outside Apply.
 */
using JalnoBex.Client.Core;

namespace JalnoBex.Client.UI;

/// <summary>Local print policy, with access to the trusted sources.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// The instance passed in by the caller. Apply mutates it in place, so the caller's reference
    /// sees the new values even if the return value is ignored.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly CheckedListBox _allowed;
    private readonly ComboBox _default;
    private readonly CheckBox _confirm;
    private readonly CheckBox _history;
    private readonly CheckBox _fit;
    private readonly CheckBox _delete;
    private readonly CheckBox _watch;
    private readonly TextBox _tenants;
    private readonly TextBox _envs;
    private readonly NumericUpDown _maxMb;
    private readonly NumericUpDown _maxDocs;
    private readonly NumericUpDown _maxBatchMb;
    private readonly CheckBox _unsigned;

    public SettingsForm(ClientSettings settings, IReadOnlyList<string> installedPrinters, TrustedSourceStore? sources = null)
    {
        _settings = settings;
        Text = "JalnoBex - Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _allowed = new CheckedListBox { Height = 110, Width = 380, CheckOnClick = true };
        foreach (var name in installedPrinters)
        {
            // Printer names are matched case-insensitively against the saved list. A saved printer
            // that is no longer installed gets no row, so the next Apply leaves it out of
            // AllowedPrinters.
            _allowed.Items.Add(name, settings.AllowedPrinters.Contains(name, StringComparer.OrdinalIgnoreCase));
        }
        _default = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        // Index 0 is a placeholder meaning "no printer named"; Apply turns it back into an empty
        // string.
        _default.Items.Add("(Windows default printer)");
        _default.Items.AddRange(installedPrinters.Cast<object>().ToArray());
        // IndexOf returns -1 when the saved printer is empty or not installed. Math.Max turns that
        // into 0, the placeholder. For example, "" gives -1, which becomes 0.
        _default.SelectedIndex = Math.Max(0, _default.Items.IndexOf(settings.DefaultPrinter));
        _confirm = new CheckBox { Text = "Ask before every print job", Checked = settings.ConfirmBeforePrint, AutoSize = true };
        _history = new CheckBox { Text = "Keep a history log", Checked = settings.KeepHistory, AutoSize = true };
        _fit = new CheckBox { Text = "Scale pages to fit the printable area", Checked = settings.FitToPage, AutoSize = true };
        _delete = new CheckBox { Text = "Delete the .cprint file after printing", Checked = settings.DeleteFileAfterPrint, AutoSize = true };
        _watch = new CheckBox { Text = "Print .cprint files from the Downloads folder automatically", Checked = settings.WatchDownloads, AutoSize = true };
        _tenants = new TextBox { Multiline = true, Height = 50, Width = 380, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, settings.TrustedTenants) };
        _envs = new TextBox { Multiline = true, Height = 40, Width = 380, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, settings.TrustedEnvironments) };
        _maxMb = new NumericUpDown { Minimum = 1, Maximum = 250, Value = settings.MaxPdfMegabytes, Width = 70 };
        // Clamped because NumericUpDown rejects values outside Minimum..Maximum. For example, a
        // stored 0 shows as 1 and a stored 900 shows as 500, and Apply then saves the clamped
        // value.
        _maxDocs = new NumericUpDown { Minimum = 1, Maximum = 500, Value = Math.Clamp(settings.MaxDocumentsPerFile, 1, 500), Width = 70 };
        _maxBatchMb = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = Math.Clamp(settings.MaxBatchMegabytes, 1, 1000), Width = 70 };
        _unsigned = new CheckBox
        {
            Text = "Allow unsigned documents (NOT recommended)",
            Checked = settings.AllowUnsigned,
            AutoSize = true
        };

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12)
        };
        layout.Controls.Add(new Label { Text = "Allowed printers (none checked = all installed printers):", AutoSize = true });
        layout.Controls.Add(_allowed);
        layout.Controls.Add(new Label { Text = "Default printer (when the job does not name one):", AutoSize = true });
        layout.Controls.Add(_default);
        layout.Controls.Add(new Label { Text = "Trusted Entra tenant ids, one per line (empty = any):", AutoSize = true });
        layout.Controls.Add(_tenants);
        layout.Controls.Add(new Label { Text = "Trusted Business Central environments, one per line (empty = any):", AutoSize = true });
        layout.Controls.Add(_envs);
        layout.Controls.Add(new Label { Text = "Maximum PDF size (MB):", AutoSize = true });
        layout.Controls.Add(_maxMb);
        layout.Controls.Add(new Label { Text = "Most documents in one file / most MB in one file:", AutoSize = true });
        var limits = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
        limits.Controls.Add(_maxDocs);
        limits.Controls.Add(_maxBatchMb);
        layout.Controls.Add(limits);
        // Without a store, no button is added and trusted sources cannot be reached from this
        // form.
        if (sources is not null)
        {
            // Managed here (like allowed printers): the list states who may send print jobs.
            var sourcesButton = new Button { Text = "Trusted sources (signing keys)...", AutoSize = true };
            sourcesButton.Click += (_, _) =>
            {
                // Modal and owned by this form; using disposes it once it closes. Its changes
                // reach the store immediately, so pressing Cancel on this form does not undo them.
                using var dialog = new SourcesForm(sources);
                dialog.ShowDialog(this);
            };
            layout.Controls.Add(sourcesButton);
        }
        layout.Controls.Add(_unsigned);
        layout.Controls.Add(new Label
        {
            Text = "Unsigned documents can come from anyone who can put a file in front of this client.",
            AutoSize = true,
            ForeColor = Color.DarkRed,
            MaximumSize = new Size(380, 0)
        });
        layout.Controls.Add(_confirm);
        layout.Controls.Add(_fit);
        layout.Controls.Add(_delete);
        layout.Controls.Add(_watch);
        layout.Controls.Add(_history);
        layout.Controls.Add(HelpLinks.CreateLink());

        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // With RightToLeft flow, the first control added sits rightmost, so Cancel ends up right
        // of Save.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 380 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // Enter triggers Save and Esc triggers Cancel. Each button closes the form with its
        // DialogResult, which the caller can check before calling Apply.
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>
    /// Reads every control back onto _settings, then returns whatever Normalize returns.
    /// </summary>
    public ClientSettings Apply()
    {
        _settings.AllowedPrinters = _allowed.CheckedItems.Cast<string>().ToList();
        // SelectedIndex 0 is the placeholder and -1 means nothing is selected; both store "" so
        // the job or Windows picks the printer.
        _settings.DefaultPrinter = _default.SelectedIndex <= 0 ? "" : (string)_default.SelectedItem!;
        _settings.ConfirmBeforePrint = _confirm.Checked;
        _settings.KeepHistory = _history.Checked;
        _settings.FitToPage = _fit.Checked;
        _settings.DeleteFileAfterPrint = _delete.Checked;
        _settings.WatchDownloads = _watch.Checked;
        _settings.TrustedTenants = Lines(_tenants.Text);
        _settings.TrustedEnvironments = Lines(_envs.Text);
        _settings.MaxPdfMegabytes = (int)_maxMb.Value;
        _settings.MaxDocumentsPerFile = (int)_maxDocs.Value;
        _settings.MaxBatchMegabytes = (int)_maxBatchMb.Value;
        _settings.AllowUnsigned = _unsigned.Checked;
        return _settings.Normalize();
    }

    /// <summary>
    /// Splitting on both '\r' and '\n' handles CRLF text, and empty entries are dropped. Trimming
    /// and then filtering also removes lines that hold only spaces. For example, "a\r\n  \r\nb "
    /// gives ["a", "b"].
    /// </summary>
    private static List<string> Lines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
}
