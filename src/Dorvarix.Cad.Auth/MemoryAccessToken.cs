/*
 * Holds the access token in memory, using volatile reads and writes so other threads see changes.
 */
namespace Dorvarix.Cad.Auth;

public sealed class MemoryAccessToken
{
    private string? _token;

    public string? Value => Volatile.Read(ref _token);

    public void Set(string token) => Volatile.Write(ref _token, token);

    public void Clear() => Volatile.Write(ref _token, null);
}
