/*
 * Shows the print questions as modal dialogs. The single-document question lets the user pick one
 * of the allowed installed printers and a copy count. The group question lists every planned
 * document and asks one yes or no. Both build their controls inside OnOwnerThread, so the controls
 * are created and shown on the tray window's thread. Both take their form from Dialog. Cancel,
 * Escape or closing the window gives null or false.
 */
using JalnoBex.Client.Core;
using JalnoBex.Core;

namespace JalnoBex.Client.UI;

/// <summary>
/// Asks before a print. Called from the print thread; each dialog runs modally on the tray
/// window's thread, and the print thread waits for the answer.
/// </summary>
internal sealed class UiConfirmation(TrayWindow owner) : IConfirmation
{
    public Confirmation? Confirm(JobView job, string printer, List<string> allowedInstalled) => OnOwnerThread(() =>
    {
        // Only the allowed installed printers are offered; the resolved one is preselected.
        var printers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        // Printer names are added as plain strings, so SelectedItem can be cast back to string
        // below.
        printers.Items.AddRange(allowedInstalled.Cast<object>().ToArray());
        // FindIndex gives -1 when the resolved printer is not in the list, which leaves nothing
        // selected. Print then returns the resolved printer through the fallback below.
        printers.SelectedIndex = allowedInstalled.FindIndex(p => string.Equals(p, printer, StringComparison.OrdinalIgnoreCase));
        // Only the first document's copies are offered, and the confirmed count applies to the
        // whole answer. Minimum and Maximum are set before Value, and the clamp keeps Value in
        // range, because NumericUpDown throws on an out-of-range Value. For example, 150 shows as
        // 99 and 0 shows as 1.
        var copies = new NumericUpDown { Minimum = 1, Maximum = 99, Value = Math.Clamp(job.Documents[0].Printing.Copies, 1, 99), Width = 70 };

        // The form and its child controls are disposed when the method returns, after the answer
        // has been read from them.
        using var form = Dialog("Print \"" + DisplayText.Clean(job.Name) + "\"?",
            new Label { Text = "Printer:", AutoSize = true }, printers,
            new Label { Text = "Copies:", AutoSize = true }, copies);
        return form.ShowDialog() == DialogResult.OK
            ? new Confirmation((string?)printers.SelectedItem ?? printer, (int)copies.Value)
            : null;
    });

    public bool ConfirmGroup(JobView job, List<PlannedDocument> plan) => OnOwnerThread(() =>
    {
        var list = new ListView { View = View.Details, Width = 620, Height = 180, FullRowSelect = true };
        list.Columns.Add("Document", 200);
        list.Columns.Add("Printer", 150);
        list.Columns.Add("Copies", 55);
        list.Columns.Add("Size", 70);
        list.Columns.Add("Problem", 140);
        foreach (PlannedDocument row in plan)
            list.Items.Add(new ListViewItem(new[]
            {
                row.Name, row.Printer ?? "", row.Copies.ToString(), Math.Max(1, row.PdfBytes / 1024) + " KB", row.Problem ?? "",
            }));

        using var form = Dialog("Print the " + plan.Count + " documents of \"" + DisplayText.Clean(job.Name) + "\"?", list);
        return form.ShowDialog() == DialogResult.OK;
    });

    /// <summary>
    /// Invoke blocks the print thread until the delegate returns on the tray window's thread. It
    /// returns the result as object, which is cast back to T.
    /// </summary>
    private T OnOwnerThread<T>(Func<T> ask) => owner.InvokeRequired ? (T)owner.Invoke(ask) : ask();

    /// <summary>A fixed dialog: the question, the given controls, then Print and Cancel.</summary>
    private static Form Dialog(string question, params Control[] controls)
    {
        var form = new Form
        {
            Text = "JalnoBex - Print",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            // It opens unasked, from a print in the background, so it must not hide behind other windows.
            TopMost = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12)
        };
        // The width cap makes a long job name wrap. A height of 0 puts no limit on height.
        layout.Controls.Add(new Label { Text = question, AutoSize = true, MaximumSize = new Size(620, 0) });
        layout.Controls.AddRange(controls);

        var print = new Button { Text = "Print", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 380 };
        // With right-to-left flow, Cancel, added first, sits rightmost and Print sits to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(print);
        layout.Controls.Add(buttons);

        form.Controls.Add(layout);
        // Enter answers Print and Escape answers Cancel. Each button closes the modal form with
        // its own DialogResult.
        form.AcceptButton = print;
        form.CancelButton = cancel;
        return form;
    }
}
