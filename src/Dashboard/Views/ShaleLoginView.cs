/*
 * Shows a centred sign-in card and runs one browser sign-in at a time through
 * ShaleSession.Instance.LoginAsync. While a call is in progress, the _pending flag disables the
 * button and changes its text. When the call fails, the returned error appears in the status label
 * below the button. When it succeeds, this view does nothing more.
 */
using Eto.Drawing;
using Eto.Forms;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using System;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// The view shown until there's a session. The button starts the browser
    /// sign-in and awaits its result, showing any error below it.
    /// </summary>
    public class ShaleLoginView : Panel
    {
        private const int CardWidth = 340;

        private readonly Button _signInButton;
        private readonly Label _statusLabel;

        /// <summary>
        /// True from the moment a click is accepted until LoginAsync returns. It is read by both
        /// the click guard and UpdateSignInButtonState.
        /// </summary>
        private bool _pending;

        public ShaleLoginView()
        {
            BackgroundColor = ShaleStyle.Colors.Background;

            _signInButton = new Button { Text = "Sign In with Browser" };
            _statusLabel = new Label
            {
                TextColor = ShaleStyle.Colors.TextError,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Visible = false
            };

            ShaleStyle.Buttons.ApplyFlatButtonStyle(_signInButton);
            _signInButton.Click += OnSignInClicked;

            Content = BuildLayout();
        }

        /// <summary>
        /// The card has a fixed width and is centred by the layout built below.
        /// </summary>
        private Control BuildLayout()
        {
            var card = new TableLayout
            {
                Padding = new Padding(16),
                Spacing = new Size(0, 10),
                Width = CardWidth
            };

            card.Rows.Add(new TableRow(new TableCell(new ImageView
            {
                Image = ShaleStyle.Images.GetPrimaryLogo(160, 56)
            })));
            card.Rows.Add(new TableRow(new TableCell(new Label
            {
                Text = "Sign in with your browser to continue",
                TextColor = ShaleStyle.Colors.TextMuted,
                TextAlignment = TextAlignment.Center,
                Font = ShaleStyle.Fonts.Regular(11)
            })));
            card.Rows.Add(new TableRow(new TableCell(_signInButton)));
            card.Rows.Add(new TableRow(new TableCell(_statusLabel)));

            var layout = new TableLayout();
            // Empty scaling rows above and below, and empty scaling cells on the left and right,
            // keep the card centred both ways at any panel size.
            layout.Rows.Add(new TableRow { ScaleHeight = true });
            layout.Rows.Add(new TableRow(
                new TableCell(null, true),
                new TableCell(card),
                new TableCell(null, true)));
            layout.Rows.Add(new TableRow { ScaleHeight = true });
            return layout;
        }

        /// <summary>
        /// The button's Enabled state and text both come from _pending alone, so this is called
        /// after every change to the flag.
        /// </summary>
        private void UpdateSignInButtonState()
        {
            _signInButton.Enabled = !_pending;
            _signInButton.Text = _pending ? "Waiting for your browser..." : "Sign In with Browser";
        }

        private async void OnSignInClicked(object sender, EventArgs e)
        {
            // A second click while the sign-in is still running does nothing.
            if (_pending) return;
            _pending = true;
            // The previous error is hidden as soon as a new attempt starts.
            _statusLabel.Visible = false;
            UpdateSignInButtonState();

            // The error text is used only when success is false.
            var (success, error) = await ShaleSession.Instance.LoginAsync();
            // The flag is cleared before the failure check, so the button is enabled again after
            // both success and failure.
            _pending = false;

            if (!success)
            {
                _statusLabel.Text = error;
                _statusLabel.Visible = true;
            }
            // On success the session's AuthStateChanged swaps this view out for
            // the dashboard - no other work needed here.
            UpdateSignInButtonState();
        }
    }
}
