/*
 * The program's name, shown in the tray tooltip, the panel title and the log file name.
 */
namespace BaseTemplate.Core;

public static class AppInfo
{
    public const string Name = "BaseTemplate";
}
