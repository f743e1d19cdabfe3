namespace Installer;

/// <summary>
/// Options recognised on the command line, or filled from the tokens embedded in the installer.
/// </summary>
public class InstallerOptions
{
    public bool     ConsoleMode         { get; set; }
    public bool     AllowForceReboot    { get; set; }
    public string?  ApiKey              { get; set; }
    public string?  PolicyId            { get; set; }
    public string?  CustomerId          { get; set; }
    public string?  FolderId            { get; set; }
    public string?  JwtPayload          { get; set; }
    public string?  ConfigJson          { get; set; }
}
