using System.Runtime.CompilerServices;

namespace FlightKit.Desktop;

/// <summary>
/// TextBox.PlaceholderText, which net48 lacks: a grey hint shown while the box is empty.
/// </summary>
internal static class TextBoxExtensions
{
    // One hint label per box, dropped with the box. Mono's TextBox raises no Paint event, so
    // the hint cannot be drawn onto the box; a grey Label child inside it shows it instead.
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set => Hints.GetValue(box, Attach).Text = value ?? "";
        }
    }

    private static Label Attach(TextBox box)
    {
        // Font and BackColor are left unset so the label inherits the box's own (ambient
        // properties), and follows them when they change.
        var hint = new Label
        {
            AutoSize = false,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted,
            Cursor = Cursors.IBeam,
            Visible = box.TextLength == 0
        };

        // The hint starts a few pixels in, where the box draws its text, which also leaves the
        // caret at the left edge uncovered.
        void Place() => hint.Bounds = new Rectangle(3, 1, Math.Max(0, box.ClientSize.Width - 6), Math.Max(0, box.ClientSize.Height - 2));

        Place();
        box.Resize += (_, _) => Place();
        box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
        // The hint lies over the box, so clicks on it are passed on as focus for the box.
        hint.MouseDown += (_, _) => box.Focus();
        box.Controls.Add(hint);
        return hint;
    }
}
