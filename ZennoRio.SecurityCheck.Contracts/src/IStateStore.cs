namespace ZennoRio.SecurityCheck.Contracts;

/// <summary>Survives restart; deleted on forget. Not a security boundary.</summary>
public interface IStateStore
{
    /// <summary>Returns the persisted state, or a pristine one when nothing is saved yet.</summary>
    CheckState Load();

    /// <summary>Persists the state, replacing any earlier one.</summary>
    void Save(CheckState state);

    /// <summary>Forgets the persisted state — the explicit, user-initiated reset.</summary>
    void Clear();
}
