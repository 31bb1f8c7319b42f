namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>
/// Holds a reviewed file open for reading until disposed, so nobody can replace, write or delete it
/// while it is hashed or run. Not exclusive: the holder and other readers reopen it with FileShare.Read.
/// A missing file throws FileNotFoundException.
/// </summary>
public sealed class ReviewedFileLock : IDisposable
{
    private readonly FileStream file;

    public ReviewedFileLock(string path)
        => file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    public void Dispose() => file.Dispose();
}
