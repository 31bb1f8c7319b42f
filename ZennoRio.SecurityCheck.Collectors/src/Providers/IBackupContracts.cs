/*
 * Defines backup evidence levels, a provider contract that returns one result, and a source
 * contract for installed products, services, events and File History state.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// Values are numbered implicitly from zero in the listed order, NONE through DESTINATION.
/// </summary>
public enum BackupEvidenceLevel { NONE, PRODUCT_ONLY, CONFIGURATION, JOB, JOB_RESULT, LAST_SUCCESS, DESTINATION }

public interface IBackupProvider
{
    string Code { get; }

    BackupProviderResult Read();
}

public interface IBackupSource
{
    IReadOnlyList<InstalledProduct> Installed();
    string Service(string name);
    IReadOnlyList<BackupEvent> Events(string product);
    FileHistoryState FileHistory();
}
