namespace Brasatro.Gui;

/// <summary>
/// A platform photo library that exports can be added to, by album. The desktop has none, so the main view's
/// PhotoLibrary stays null there and Photos is never offered.
/// </summary>
public interface IPhotoLibrary
{
    /// <summary>Asks for access to add to the library; false when it is refused.</summary>
    Task<bool> RequestAccessAsync();

    /// <summary>Adds a copy of <paramref name="file"/> to the library under <paramref name="album"/>.</summary>
    Task AddAsync(string file, string album);
}
