/*
 * Declares the contract for applying and removing Windows integration under an install root.
 */
namespace MELVOLIN.Setup {
    public interface IWindowsIntegration { void Apply(string root, InstalledRelease release, bool desktopShortcut); void Remove(string root); }
}
