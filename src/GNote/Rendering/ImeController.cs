/*
 * Keeps the input method's composition window in step with the editor. HandleMessage runs on
 * composition start and on each composition change. It calls the caretPoint and font delegates
 * afresh each time, so the window follows the current caret and zoom. It borrows the window's
 * input context, sets the position and font, and hands the context back. The message itself is
 * never changed or marked as handled.
 */
using System.Runtime.InteropServices;

namespace GNote.Rendering;

/// <summary>
/// 输入法定位：组字开始或变化时把输入法的组字窗口放到光标处，并使用编辑器字体；
/// 其余消息原样放行。
/// </summary>
internal sealed class ImeController(Control owner, Func<Point> caretPoint, Func<Font> font)
{
    private const int WM_IME_STARTCOMPOSITION = 0x010D;
    private const int WM_IME_COMPOSITION = 0x010F;
    private const int CFS_POINT = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct COMPOSITIONFORM
    {
        public int dwStyle;
        public Point ptCurrentPos;
        public Rectangle rcArea;
    }

    [DllImport("imm32.dll")]
    private static extern nint ImmGetContext(nint hWnd);

    [DllImport("imm32.dll")]
    private static extern bool ImmReleaseContext(nint hWnd, nint hIMC);

    [DllImport("imm32.dll")]
    private static extern bool ImmSetCompositionWindow(nint hIMC, ref COMPOSITIONFORM form);

    [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ImmSetCompositionFont(nint hIMC, [In] LOGFONT logFont);

    public void HandleMessage(ref Message m)
    {
        // Returning before reading owner.Handle keeps this call from forcing the window handle to
        // be created.
        if (m.Msg is not (WM_IME_STARTCOMPOSITION or WM_IME_COMPOSITION) || !owner.IsHandleCreated)
            return;
        var context = ImmGetContext(owner.Handle);
        // A zero context means the window has no input context to adjust, so there is nothing to
        // release either.
        if (context == 0)
            return;
        try
        {
            // With CFS_POINT only ptCurrentPos is used, which is why rcArea is left empty.
            var form = new COMPOSITIONFORM { dwStyle = CFS_POINT, ptCurrentPos = caretPoint() };
            ImmSetCompositionWindow(context, ref form);
            var logFont = new LOGFONT();
            // LOGFONT is a class, so ToLogFont fills this instance in place and the same object is
            // then marshalled to the native call.
            font().ToLogFont(logFont);
            ImmSetCompositionFont(context, logFont);
        }
        finally
        {
            // Releasing in finally returns the context even if either delegate throws.
            ImmReleaseContext(owner.Handle, context);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class LOGFONT
    {
        public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
        public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
        /// <summary>
        /// The face name is marshalled as a fixed 32-character inline buffer, matching the native
        /// LOGFONT layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName = string.Empty;
    }
}
