/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the practitioner profile kept as
 * JSON, with the product's default until one is saved, and the folder picker the shell asks for a
 * save location (its WPF implementation lives in FortuneKit.Wpf).
 */
using FortuneKit.Application.Startup;

namespace FortuneKit.Application.Operations;

public interface IPractitionerProfileStore
{
    PractitionerProfile Load();

    void Save(PractitionerProfile profile);
}

/// <summary>A missing or unreadable file loads as the default profile given here.</summary>
public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaultProfile) : IPractitionerProfileStore
{
    public PractitionerProfile Load() => JsonFile.Read<PractitionerProfile>(path) ?? defaultProfile;

    public void Save(PractitionerProfile profile) => JsonFile.Write(path, profile);
}

public interface ISaveLocationPicker
{
    /// <summary>Asks for a folder; null when the user cancels.</summary>
    string? PickFolder(string title, string? initialFolder);
}
