/*
 * Adds two things to types that lack them: a grey placeholder text on TextBox and reading a
 * NUL-terminated UTF-8 string from a pointer. It also starts visual styles. The placeholder is a
 * Label docked inside the box. A weak table keyed by the box keeps that label, so later sets find
 * it again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace DaltaZo;

/// <summary>Members that newer .NET has and net48 lacks.</summary>
internal static class Compat
{
    /// <summary>
    /// The table is weak on its keys, so an entry does not keep a disposed box alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(TextBox box)
    {
        /// <summary>Grey text shown while the box is empty and not focused.</summary>
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out var cue) ? cue.Text : "";
            set
            {
                // Only the first set on a box makes the label and wires the events; later sets
                // just change its text.
                if (!Cues.TryGetValue(box, out var cue))
                {
                    cue = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, UseMnemonic = false, AutoEllipsis = true, Cursor = Cursors.IBeam };
                    Cues.Add(box, cue);
                    // Sync shows the cue only while the box is empty and unfocused, and copies the
                    // box's back colour so the label blends in.
                    void Sync(object? s, EventArgs e) { cue.Visible = box.TextLength == 0 && !box.Focused; cue.BackColor = box.BackColor; }
                    box.TextChanged += Sync; box.GotFocus += Sync; box.LostFocus += Sync; box.BackColorChanged += Sync;
                    // Clicking the label would otherwise land on the label, so it hands focus to
                    // the box.
                    cue.MouseDown += (_, _) => box.Focus();
                    box.Controls.Add(cue);
                }
                cue.Text = value;
            }
        }
    }

    extension(Marshal)
    {
        /// <summary>A NUL-terminated UTF-8 string at p; null for a null pointer.</summary>
        public static unsafe string? PtrToStringUTF8(nint p)
        {
            // A zero pointer gives null rather than an empty string.
            if (p == 0) return null;
            var b = (byte*)p;
            int n = 0;
            while (b[n] != 0) n++;
            // n is the byte count before the NUL, which is left out: bytes 'h', 'i', 0 give n = 2
            // and "hi".
            return Encoding.UTF8.GetString(b, n);
        }
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before the first window is created; WinForms throws otherwise.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
