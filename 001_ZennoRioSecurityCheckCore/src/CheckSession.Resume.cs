namespace ZennoRio.SecurityCheck.Core;

public sealed partial class CheckSession
{
    private async Task ResumeCore()
    {
        Authority();
        await RefreshAsync();
        if (Model is null) await LoadModelAsync(State!.Language);
    }
}
