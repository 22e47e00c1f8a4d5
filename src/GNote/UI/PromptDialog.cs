/*
 * Modal single-line text prompt built entirely in code, with a fixed-size, non-resizable layout
 * centred on its parent. Show builds the form, runs it modally against the owner and returns the
 * typed text only on OK. ShowNumber adds integer parsing and range clamping on top of Show.
 */
using GNote.App;

namespace GNote.UI;

/// <summary>
/// 单行输入框：替代 Microsoft.VisualBasic 的 InputBox，彻底消除 VB 运行库依赖。
/// 仅用于“跳转到行 / 列 / 缩放百分比”这类简短输入。
/// </summary>
public sealed class PromptDialog : Form
{
    private readonly TextBox _input = new();

    private PromptDialog(string title, string prompt, string initial)
    {
        Text = Loc.TS(title);
        Icon = AppIcon.Shared;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(340, 108);
        Font = new Font("Microsoft YaHei UI", 9.0F);

        var label = new Label { Text = prompt, AutoSize = false, Location = new Point(14, 14), Size = new Size(310, 20) };
        _input.Location = new Point(14, 40);
        _input.Width = 310;
        _input.Text = initial;

        var ok = new Button
        {
            Text = Loc.TS("确定"),
            DialogResult = DialogResult.OK,
            Location = new Point(164, 72),
            Size = new Size(76, 26),
        };
        var cancel = new Button
        {
            Text = Loc.TS("取消"),
            DialogResult = DialogResult.Cancel,
            Location = new Point(248, 72),
            Size = new Size(76, 26),
        };

        Controls.Add(label);
        Controls.Add(_input);
        Controls.Add(ok);
        Controls.Add(cancel);
        // Enter triggers OK and Esc triggers Cancel; both buttons carry a DialogResult, so either
        // one closes the form without a click handler.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>用户输入的文本；仅在对话框以 OK 关闭后有效。</summary>
    public string Value => _input.Text;

    /// <summary>弹出输入框并返回文本；用户取消时返回 null。</summary>
    public static string? Show(IWin32Window? owner, string title, string prompt, string initial)
    {
        // The using disposes the form after ShowDialog returns, so Value is read first, while the
        // text box still exists.
        using var dialog = new PromptDialog(title, prompt, initial);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Value : null;
    }

    /// <summary>弹出输入框并解析为整数；取消或无法解析时返回 null。</summary>
    public static int? ShowNumber(IWin32Window? owner, string title, string prompt, string initial, int min, int max)
    {
        var text = Show(owner, title, prompt, initial);
        if (text is null) return null;
        // Trim lets surrounding spaces parse; " 42 " gives 42, while "4.5" fails and returns null.
        if (!int.TryParse(text.Trim(), out var number)) return null;
        // Out-of-range numbers are clamped rather than rejected: with min 1 and max 100, input 250
        // returns 100 and 0 returns 1.
        return Math.Clamp(number, min, max);
    }
}
