/*
 * Checks that a two-argument split-collar check message, formatted in English, comes back
 * unchanged through CadEditorViewModel.SplitCollarArgument.
 */
using Brinelor.Desktop.App.ViewModels;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The split collar's check messages as its settings panel reads them outside Chinese.</summary>
public sealed class SplitCollarTextTests(HeadlessApp app)
{
    [Fact]
    public void CheckMessage_TwoArguments_IsReadThroughItsPattern() => app.Run(() =>
    {
        var texts = App.GetLanguageContext().Texts;
        var language = texts.LanguageCode;
        // The language is switched only for the test and restored in finally, so a failed assert
        // cannot leave the shared app in English.
        texts.SetLanguage("en-US");
        try
        {
            var message = SplitCollarGeometryText.T("sck.ring.ok", "1.5", "1.2");

            Assert.Equal(message, CadEditorViewModel.SplitCollarArgument(message));
        }
        finally
        {
            texts.SetLanguage(language);
        }
    });
}
