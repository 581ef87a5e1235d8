namespace Golems.WinForms.Editors;

/// <summary>
/// Represents a list box whose items are boxed ARGB <see cref="uint"/> colors, each drawn as a
/// swatch followed by its index and hexadecimal RGB value.
/// </summary>
internal sealed class PaletteListBox : ListBox
{
    public PaletteListBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        // 16 items of 16 pixels fill the 260-pixel list of the editor.
        ItemHeight = 16;
        IntegralHeight = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();

        if (e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is uint argb)
        {
            var bounds = e.Bounds;
            // The swatch is drawn opaque, whatever the alpha of the item.
            var swatch = new Rectangle(bounds.X + 2, bounds.Y + 2, bounds.Height - 4, bounds.Height - 4);
            using (var brush = new SolidBrush(Color.FromArgb(unchecked((int)(argb | 0xFF00_0000)))))
            {
                e.Graphics.FillRectangle(brush, swatch);
            }
            e.Graphics.DrawRectangle(SystemPens.WindowText, swatch);

            var textBounds = Rectangle.FromLTRB(swatch.Right + 3, bounds.Top, bounds.Right, bounds.Bottom);
            var text = $"{e.Index,2} {argb & 0xFF_FFFF:X6}";
            TextRenderer.DrawText(e.Graphics, text, e.Font, textBounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        e.DrawFocusRectangle();
        base.OnDrawItem(e);
    }
}
