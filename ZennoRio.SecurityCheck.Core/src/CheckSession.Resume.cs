/*
 * Refreshes first, then loads a model in the state's language only if none exists.
 */
namespace ZennoRio.SecurityCheck.Core;

public sealed partial class CheckSession
{
    private async Task ResumeCore()
    {
        await RefreshAsync();
        if (Model is null) await LoadModelAsync(State!.Language);
    }
}
