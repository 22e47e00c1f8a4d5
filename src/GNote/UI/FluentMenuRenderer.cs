/*
 * Draws menu bars, drop-downs, tool strips and status strips in a custom colour scheme instead of
 * system colours. FluentColorTable maps four colours supplied by the caller onto the professional
 * renderer's colour slots. Chrome colours the strips themselves, surface colours drop-downs and
 * image margins, hover colours selected and pressed items, and border colours menu outlines and
 * separators. FluentStripRenderer takes any such table, rounds strip edges, and suppresses the
 * border on status strips only.
 */
namespace GNote.UI;

/// <summary>
/// 菜单条 / 状态栏的配色表：由传入的主色、表面色、悬浮色与描边色组成，不使用系统颜色。
/// </summary>
internal sealed class FluentColorTable : ProfessionalColorTable
{
    private readonly Color _chrome;
    private readonly Color _surface;
    private readonly Color _hover;
    private readonly Color _border;

    public FluentColorTable(Color chrome, Color surface, Color hover, Color border)
    {
        _chrome = chrome;
        _surface = surface;
        _hover = hover;
        _border = border;
        // With system colours off, slots not overridden below take visual-style colours instead of
        // SystemColors.
        UseSystemColors = false;
    }

    public override Color MenuStripGradientBegin => _chrome;
    public override Color MenuStripGradientEnd => _chrome;
    public override Color ToolStripDropDownBackground => _surface;
    public override Color MenuBorder => _border;
    /// <summary>
    /// A transparent item border leaves the hover fill as the only sign of selection.
    /// </summary>
    public override Color MenuItemBorder => Color.Transparent;
    public override Color MenuItemSelected => _hover;
    public override Color MenuItemSelectedGradientBegin => _hover;
    public override Color MenuItemSelectedGradientEnd => _hover;
    public override Color MenuItemPressedGradientBegin => _hover;
    public override Color MenuItemPressedGradientEnd => _hover;
    public override Color ImageMarginGradientBegin => _surface;
    public override Color ImageMarginGradientMiddle => _surface;
    public override Color ImageMarginGradientEnd => _surface;
    public override Color ToolStripBorder => Color.Transparent;
    public override Color ToolStripGradientBegin => _chrome;
    public override Color ToolStripGradientMiddle => _chrome;
    public override Color ToolStripGradientEnd => _chrome;
    public override Color ToolStripContentPanelGradientBegin => _surface;
    public override Color ToolStripContentPanelGradientEnd => _surface;
    public override Color StatusStripGradientBegin => _chrome;
    public override Color StatusStripGradientEnd => _chrome;
    public override Color SeparatorDark => _border;
    /// <summary>
    /// The light separator line matches the strip chrome, so on a strip only the dark
    /// border-coloured line stands out.
    /// </summary>
    public override Color SeparatorLight => _chrome;
}

/// <summary>
/// 菜单条 / 状态栏的渲染器：使用圆角，状态栏不绘制边框。
/// </summary>
internal sealed class FluentStripRenderer : ToolStripProfessionalRenderer
{
    public FluentStripRenderer(ProfessionalColorTable table) : base(table)
    {
        // Rounded edges apply to the border drawn by the base renderer, so a status strip shows
        // none.
        RoundedEdges = true;
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Returning early for status strips skips the base border drawing entirely, while every
        // other strip type falls through to the default border.
        if (e.ToolStrip is StatusStrip)
        {
            return;
        }

        base.OnRenderToolStripBorder(e);
    }
}
