/*
 * A fixed-size modal dialog, owned by Rhino's main window, that confirms sign-out. Continue closes
 * it with true and Cancel closes it with false. DefaultButton and AbortButton tie those same two
 * buttons to the dialog's default and abort actions. The dark title bar is applied once the dialog
 * is shown.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using ShalePlugin.Core;
using System;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// The dashboard header's sign-out confirmation. Returns true when the
    /// user continues, false when they cancel.
    /// </summary>
    public class ShaleSignOutConfirmDialog : Dialog<bool>
    {
        public ShaleSignOutConfirmDialog()
        {
            Title = "Sign Out";
            BackgroundColor = ShaleStyle.Colors.Background;
            ClientSize = new Size(340, 140);
            Resizable = false;
            Owner = RhinoEtoApp.MainWindow;

            // Styling the title bar waits for Shown because it needs NativeHandle, the native
            // window handle.
            Shown += OnShowHandler;

            var message = new Label
            {
                Text = "Are you sure you want to sign out?",
                TextColor = ShaleStyle.Colors.TextMuted,
                Font = ShaleStyle.Fonts.Regular(12),
                Wrap = WrapMode.Word,
                VerticalAlignment = VerticalAlignment.Top
            };

            var cancelButton = new Button { Text = "Cancel" };
            var confirmButton = new Button { Text = "Continue" };

            ShaleStyle.Buttons.ApplyNeutralButtonV2Style(cancelButton);
            ShaleStyle.Buttons.ApplyNeutralButtonV2Style(confirmButton);

            cancelButton.Click += (sender, e) => Close(false);
            confirmButton.Click += (sender, e) => Close(true);

            var buttonRow = new TableLayout(new TableRow(
                null,
                new TableCell(cancelButton),
                new TableCell(confirmButton))) { Spacing = new Size(8, 0) };

            var layout = new TableLayout
            {
                Padding = new Padding(12, 10),
                Spacing = new Size(0, 10)
            };
            // The message row takes the extra height, which keeps the button row at the bottom of
            // the dialog.
            layout.Rows.Add(new TableRow(new TableCell(message)) { ScaleHeight = true });
            layout.Rows.Add(new TableRow(new TableCell(buttonRow)));
            Content = layout;

            // Continue is the default button and Cancel is the abort button, so those actions
            // close the dialog with true and false respectively.
            DefaultButton = confirmButton;
            AbortButton = cancelButton;
        }

        private void OnShowHandler(object sender, EventArgs e)
        {
            ShaleStyle.Windows.ApplyDarkTitleBar(NativeHandle);
        }
    }
}
