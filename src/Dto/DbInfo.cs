namespace Dalnetix.WinClientInstaller.Dto;

/// <summary>
/// Contents of dbinfo.json in the database package.
/// </summary>
public class DbInfo
{
    public bool CreateShortcutsForAll { get; set; }
    public string InstallPath { get; set; }
    public string Login { get; set; }
}
