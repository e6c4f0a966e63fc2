/*
 * Shows one note as a chat-style thread of reply bubbles, with a back button, a resolve/reopen
 * toggle and a reply box. The constructor builds the whole layout once, subscribes to the
 * ShaleNoteSession singleton and renders the cached replies. It then starts a reply refresh for
 * the note. Each NotesChanged event rebuilds the thread and button state from the session cache,
 * using CurrentNote to find the latest copy of the note by id. Replies and status changes go
 * through the session, and errors from it appear in the status label. Dispose removes both event
 * subscriptions.
 */
namespace ShalePlugin.Notes.Views;

using System;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using global::ShalePlugin.Auth;
using global::ShalePlugin.Core;

public class ShaleNoteDetailView : Panel
{
    private readonly string _noteId;
    /// <summary>
    /// This is the note passed to the constructor. It is used only when the session cache holds no
    /// note with the same id.
    /// </summary>
    private ShaleNote _initialNote;
    private readonly Label _titleLabel;
    private readonly Button _backButton;
    private readonly Button _resolveToggleButton;
    private readonly StackLayout _threadContainer;
    private readonly Scrollable _threadScrollable;
    private readonly TextBox _replyBox;
    private readonly Button _replyButton;
    private readonly TableLayout _replyRow;
    private readonly Label _legacyReplyLabel;
    private readonly Panel _replyAreaContainer;
    private readonly Label _statusLabel;
    /// <summary>
    /// Set while a reply is being posted, so that Enter and the Reply button cannot send the same
    /// text twice.
    /// </summary>
    private bool _submittingReply;

    /// <summary>
    /// Raised by the back button. The view does not navigate by itself; its host decides what
    /// happens.
    /// </summary>
    public event Action? BackRequested;

    public ShaleNoteDetailView(ShaleNote note)
    {
        _initialNote = note;
        _noteId = note.Id;

        BackgroundColor = ShaleStyle.Colors.Background;

        _backButton = new Button { Text = "‹ Back" };
        ShaleStyle.Buttons.FitToText(_backButton);
        _backButton.Click += (s, e) => BackRequested?.Invoke();

        _titleLabel = ShaleStyle.Cards.MakeContextTitle();
        _titleLabel.Text = note.DisplayTitle;
        _titleLabel.Wrap = WrapMode.Word;

        _resolveToggleButton = new Button();
        ShaleStyle.Buttons.FitToText(_resolveToggleButton);
        _resolveToggleButton.Click += OnResolveToggleClicked;

        _threadContainer = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Spacing = 8
        };

        _threadScrollable = new ShaleVerticalScrollable { Content = _threadContainer };

        _replyBox = new TextBox { PlaceholderText = "Write a reply…" };
        _replyBox.KeyDown += OnReplyBoxKeyDown;

        _replyButton = new Button { Text = "Reply" };
        ShaleStyle.Buttons.ApplyFlatButtonStyle(_replyButton);
        _replyButton.Click += OnReplyClicked;

        _legacyReplyLabel = new Label
        {
            Text = "Legacy note, replies no longer supported",
            TextColor = ShaleStyle.Colors.TextMuted,
            TextAlignment = TextAlignment.Center,
            Font = ShaleStyle.Fonts.Regular(11)
        };

        _statusLabel = new Label
        {
            TextColor = ShaleStyle.Colors.TextError,
            TextAlignment = TextAlignment.Center,
            Wrap = WrapMode.Word,
            Visible = false
        };

        // The label is computed once from the constructor's note. Unlike the title area's resolve
        // button, RebuildThread does not refresh it.
        var versionLabel = new Label
        {
            Text = ShaleNoteVersion.GetVersionLabel(note),
            TextColor = ShaleStyle.Colors.TextMuted,
            Font = ShaleStyle.Fonts.Regular(9)
        };

        var titleStack = new TableLayout(
            new TableRow(new TableCell(_titleLabel)),
            new TableRow(new TableCell(versionLabel)))
        { Spacing = new Size(0, 2) };

        var contextBarContent = new TableLayout(
            new TableRow(
                new TableCell(_backButton),
                new TableCell(titleStack) { ScaleWidth = true },
                new TableCell(_resolveToggleButton)))
        { Spacing = new Size(8, 0) };

        _replyRow = new TableLayout(
            new TableRow(
                new TableCell(_replyBox) { ScaleWidth = true },
                new TableCell(_replyButton)))
        { Spacing = new Size(4, 0) };

        // This container swaps its content between the reply row and the legacy label each time
        // RebuildThread runs.
        _replyAreaContainer = new Panel();

        var threadSection = new TableLayout
        {
            Padding = new Padding(12),
            Spacing = new Size(0, 10),
            Rows =
            {
                new TableRow(new TableCell(_statusLabel)),
                new TableRow(new TableCell(_threadScrollable)) { ScaleHeight = true },
                new TableRow(new TableCell(_replyAreaContainer))
            }
        };

        var detailLayout = new TableLayout
        {
            Rows =
            {
                new TableRow(new TableCell(ShaleStyle.Cards.MakeContextBar(contextBarContent))),
                new TableRow(new TableCell(threadSection)) { ScaleHeight = true }
            }
        };

        Content = detailLayout;

        // These handlers attach to a long-lived singleton. Dispose must detach them, or the
        // session keeps this view alive and keeps calling into it.
        ShaleNoteSession.Instance.NotesChanged += OnNotesChanged;
        ShaleNoteSession.Instance.StatusMessage += OnStatusMessage;

        RebuildThread();
        // The returned task is discarded. The constructor does not wait for the refresh, and no
        // failure from it is observed here.
        _ = ShaleNoteSession.Instance.RefreshRepliesAsync(_noteId);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ShaleNoteSession.Instance.NotesChanged -= OnNotesChanged;
            ShaleNoteSession.Instance.StatusMessage -= OnStatusMessage;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// This lookup searches the cache on every access, so callers always act on the most recent
    /// cached copy of the note.
    /// </summary>
    private ShaleNote CurrentNote =>
        ShaleNoteSession.Instance.CachedNotes.FirstOrDefault(n => n.Id == _noteId)
        ?? _initialNote;

    private void RebuildThread()
    {
        var note = CurrentNote;

        // The thread is always cleared and rebuilt in full; it is never updated in place.
        _threadContainer.Items.Clear();

        // DateCreated strings are compared character by character. This matches time order only
        // when every value shares one fixed-width format with the largest units first.
        var replies = ShaleNoteSession.Instance.GetReplies(_noteId)
            .OrderBy(c => c.DateCreated, StringComparer.Ordinal);

        foreach (var comment in replies)
        {
            _threadContainer.Items.Add(BuildBubble(comment));
        }

        // Only the exact status "resolved" shows "Reopen". Any other value, including null, shows
        // "Mark Resolved".
        bool isResolved = note.Status == "resolved";
        _resolveToggleButton.Text = isResolved ? "Reopen" : "Mark Resolved";
        _resolveToggleButton.BackgroundColor = isResolved
            ? ShaleStyle.Colors.Section
            : ShaleStyle.Colors.Accent;

        // Legacy notes replace the text box and button with a notice, so replies cannot be
        // entered.
        _replyAreaContainer.Content = note.IsLegacy ? _legacyReplyLabel : _replyRow;
    }

    private static Control BuildBubble(ShaleNoteComment comment)
    {
        // An empty UserId never counts as the current user's, even when the signed-in user id is
        // also empty.
        bool isOwn = !string.IsNullOrEmpty(comment.UserId) &&
                     comment.UserId == ShaleSession.Instance.Credentials.UserId;

        var bubble = new Panel
        {
            BackgroundColor = isOwn ? ShaleStyle.Colors.Accent : ShaleStyle.Colors.BubbleOther,
            Padding = new Padding(8)
        };

        var bodyLabel = new Label
        {
            Text = comment.Body,
            TextColor = ShaleStyle.Colors.TextLabel,
            Font = ShaleStyle.Fonts.Regular(11),
            Wrap = WrapMode.Word
        };

        bubble.Content = bodyLabel;

        // A missing author name shows as "Unknown". The line aligns to the same side as the bubble
        // owner: right for the current user, left for others.
        var metaLabel = new Label
        {
            Text = $"{(string.IsNullOrEmpty(comment.AuthorName) ? "Unknown" : comment.AuthorName)} · {ShaleNote.FormatDate(comment.DateCreated)}",
            TextColor = ShaleStyle.Colors.TextMuted,
            Font = ShaleStyle.Fonts.Regular(9),
            TextAlignment = isOwn ? TextAlignment.Right : TextAlignment.Left
        };

        return new TableLayout
        {
            Spacing = new Size(0, 2),
            Rows =
            {
                new TableRow(new TableCell(bubble)),
                new TableRow(new TableCell(metaLabel))
            }
        };
    }

    private void OnNotesChanged()
    {
        RebuildThread();
    }

    private void OnStatusMessage(string message)
    {
        _statusLabel.Text = message;
        // An empty or null message hides the label. Failed replies reuse this label through
        // SubmitReplyAsync.
        _statusLabel.Visible = !string.IsNullOrEmpty(message);
    }

    private async void OnResolveToggleClicked(object? sender, EventArgs e)
    {
        // The handler is async void because it is an event handler. It has no busy flag, so
        // repeated clicks can start overlapping toggles.
        await ShaleNoteSession.Instance.ToggleStatusAsync(CurrentNote);
    }

    private void OnReplyBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Keys.Enter)
        {
            return;
        }

        // Marking the key as handled keeps Enter from being processed further by the text box
        // before the reply is sent.
        e.Handled = true;
        _ = SubmitReplyAsync();
    }

    private void OnReplyClicked(object? sender, EventArgs e)
    {
        _ = SubmitReplyAsync();
    }

    private async Task SubmitReplyAsync()
    {
        // Whitespace-only input is dropped without any message, and so is a second submit while
        // the first is still being posted.
        string body = _replyBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(body) || _submittingReply) return;

        _submittingReply = true;
        bool success;
        string message;
        try
        {
            (success, message) = await ShaleNoteSession.Instance.AddCommentAsync(CurrentNote, body);
        }
        finally
        {
            // The flag is cleared in finally so that a throwing AddCommentAsync does not block
            // later replies. The exception still ends this discarded task.
            _submittingReply = false;
        }

        if (success)
        {
            _replyBox.Text = string.Empty;
            // The box is cleared only on success, so failed text stays available to resend. The
            // largest vertical offset is requested to move to the end of the thread, where newer
            // replies sort.
            _threadScrollable.ScrollPosition = new Point(0, int.MaxValue);
        }
        else
        {
            OnStatusMessage(message);
        }
    }
}
