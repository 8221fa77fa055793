using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Reloads the language-bound academy content in the current language: the articles and their
    /// sections, then the online courses, videos, manuals and STEM levels. The load is captured in
    /// the content language session, so a language change cancels it; the loaded language is
    /// recorded only after it completed, so ActivateAcademyPageAsync retries an interrupted load.
    /// </summary>
    private async Task RefreshDesktopContentAsync(CancellationToken cancellationToken)
    {
        using DesktopContentLanguageRequest contentRequest =
            _contentLanguageSession.Capture(LanguageCode, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The articles ship with the app, one knowledge file a language; the first is featured.
            var knowledgePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Academy", $"knowledge.{contentRequest.LanguageCode}.json");
            if (File.Exists(knowledgePath))
            {
                _academySourceArticles = await _contentService.LoadAcademyAsync(knowledgePath, contentRequest.CancellationToken, contentRequest.LanguageCode);
            }
            FeaturedAcademyArticle = _academySourceArticles.FirstOrDefault();
            ReplaceCollection(AcademyArticles, _academySourceArticles);
            RebuildAcademySections();
            await RefreshAcademyOnlineAsync(contentRequest.CancellationToken);
            AcademyStatus = AcademyOnlineStatus;
            _loadedAcademyLanguage = contentRequest.LanguageCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The language changed during the load: OnWorkspaceLanguageChanged has cleared the
            // academy, and the next activation loads it in the new language.
        }
    }
}
