namespace TeldaLio.ModManager.Core;

/// <summary>Where the catalog site lives; the app's HttpClient resolves every relative request against it.</summary>
public sealed class ClientOptions
{
    public string BaseAddress { get; set; } = "";
}
