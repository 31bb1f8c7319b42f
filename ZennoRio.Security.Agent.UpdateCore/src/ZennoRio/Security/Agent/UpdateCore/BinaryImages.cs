/*
 * Manages three sibling directories under one root: the running agent image, a preserved previous
 * image and a staged next image. Calling Preserve and then Activate swaps in a staged image by
 * directory moves, and Restore rolls back. Remove deletes only the previous or next slot, and
 * refuses if the slot or any nested entry is a reparse point.
 */
namespace ZennoRio.Security.Agent.UpdateCore;

public sealed class BinaryImages
{
    string root;
    public BinaryImages(string parent) => root = parent;
    public string Current => Path.Combine(root, "SecurityAgent");  public string Previous =>
        Path.Combine(root, "SecurityAgent.previous");
    public string Next => Path.Combine(root, "SecurityAgent.next");
    public void Remove(string path)
    {
        if (path != Previous &&
            path != Next) throw new InvalidOperationException();
        Release.RejectLinks(path);
        if (Directory.Exists(path))
        {
            RejectNestedLinks(path);
            Directory.Delete(path, true);
        }
    }
    static void RejectNestedLinks(string directory)
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            Release.RejectLinks(entry);
            if (Directory.Exists(entry)) RejectNestedLinks(entry);
        }
    }
    public void Preserve() => Directory.Move(Current, Previous);
    public void Activate() => Directory.Move(Next, Current);
    /// <summary>
    /// Directory.Move fails on an existing target, so Next is cleared before the live image is
    /// parked there; Previous can then take Current, and the parked image is deleted last.
    /// </summary>
    public void Restore()
    {
        if (Directory.Exists(Current))
        {
            Remove(Next);
            Directory.Move(Current, Next);
        }
        Directory.Move(Previous, Current);
        Remove(Next);
    }
}
