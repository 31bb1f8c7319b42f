/*
 * Immutable record that groups a path, a body and a key.
 */
namespace ZennoRio.Security.Scanner;

internal sealed record ScannerOutbox(string Path, string Body, string Key);
