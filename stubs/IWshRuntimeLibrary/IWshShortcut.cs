// Stand-in for the IWshRuntimeLibrary COM interop (Windows Script Host): the shortcut interface
// the program casts WScript.Shell's CreateShortcut result to.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
