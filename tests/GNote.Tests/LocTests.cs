/*
 * Checks that switching language re-translates the menus and panel labels from their original
 * keys, and never the text a user typed. Also checks that the system UI culture maps to a
 * supported language, with English as the fallback, and that the translation table has no empty
 * cells.
 */
using System.Globalization;
using GNote.App;
using GNote.UI;
using Xunit;

namespace GNote.Tests;

// Loc 是静态的：每个测试结束后都切回简体中文
public sealed class LocTests : IDisposable
{
    public void Dispose() => Loc.SetLanguage("zh-Hans");

    [Fact]
    public void MainMenuSurvivesLanguageRoundTrips()
    {
        using var form = new MainForm(Array.Empty<string>());
        // Going back to zh-Hans after another language must give the key itself again, so menu
        // texts are translated from their keys and never from an earlier translation.
        form.SetLanguageForTest("zh-Hans");
        Assert.Equal("文件(&F)", form.FirstMenuTextForTest);

        form.SetLanguageForTest("de");
        Assert.NotEqual("文件(&F)", form.FirstMenuTextForTest);
        Assert.Equal(Loc.TS("文件(&F)"), form.FirstMenuTextForTest);

        form.SetLanguageForTest("zh-Hans");
        Assert.Equal("文件(&F)", form.FirstMenuTextForTest);

        form.SetLanguageForTest("ja");
        Assert.Equal(Loc.TS("文件(&F)"), form.FirstMenuTextForTest);
    }

    [Fact]
    public void FindPanelKeepsTypedTextEvenWhenItIsAKey()
    {
        using var panel = new FindPanel();
        // The typed pattern is exactly a table key, so any translation of user text would show up
        // here as a changed Pattern.
        panel.ShowPanel(true, "替换");   // 用户输入恰好是表中的键，也不能被翻译
        var label = panel.Controls.OfType<Label>().First();

        Loc.SetLanguage("de");
        panel.ApplyLanguage();
        Assert.Equal("替换", panel.Pattern);
        Assert.Equal(Loc.TS("查找"), label.Text);
        Assert.NotEqual("查找", label.Text);

        Loc.SetLanguage("zh-Hans");
        panel.ApplyLanguage();
        Assert.Equal("替换", panel.Pattern);
        Assert.Equal("查找", label.Text);
    }

    [Theory]
    [InlineData("zh-TW", "zh-Hant", "儲存(&S)")]
    [InlineData("zh-HK", "zh-Hant", "儲存(&S)")]
    [InlineData("zh-CN", "zh-Hans", "保存(&S)")]
    [InlineData("de-AT", "de", "&Speichern")]
    [InlineData("pt-BR", "en", "&Save")]
    public void FollowsTheSystemLanguage(string culture, string expected, string save)
    {
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            Assert.Equal(expected, Loc.DetectSystemLanguage());
            // Passing an empty code makes Loc follow the detected system language, so the Save key
            // comes out in that language.
            Loc.SetLanguage(string.Empty);
            Assert.Equal(save, Loc.TS("保存(&S)"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }

    /// <summary>
    /// MissingCells lists each key and language pair without a text, so an empty result means the
    /// table is complete.
    /// </summary>
    [Fact]
    public void EveryLanguageHasEveryText() => Assert.Empty(Loc.MissingCells());
}
