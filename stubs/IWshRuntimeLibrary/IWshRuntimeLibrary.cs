namespace IWshRuntimeLibrary
{
    public interface IWshShortcut { string TargetPath { get; } }
    public class WshShell { public object CreateShortcut(string pathLink) { throw new System.NotImplementedException(); } }
}
