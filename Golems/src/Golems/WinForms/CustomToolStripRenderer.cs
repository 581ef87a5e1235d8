namespace Golems.WinForms;

/// <summary>
///  Provides a custom tool strip renderer that uses system colors and
///  draws no border around status strips.
/// </summary>
internal sealed class CustomToolStripRenderer : ToolStripProfessionalRenderer
{
    public CustomToolStripRenderer() : base(new CustomColorTable())
    {
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Status strips skip the border entirely; other strips keep the professional border.
        if (e.ToolStrip is StatusStrip)
        {
            return;
        }

        base.OnRenderToolStripBorder(e);
    }

    private sealed class CustomColorTable : ProfessionalColorTable
    {
        public CustomColorTable()
        {
            // Makes the table use system colours rather than the professional renderer's own
            // palette.
            this.UseSystemColors = true;
        }
    }
}
