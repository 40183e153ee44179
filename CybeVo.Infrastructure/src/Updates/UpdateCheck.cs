/*
 * Carries an update message paired with the installer's file path.
 */
namespace CybeVo.Infrastructure.Updates;

public sealed record UpdateCheck(string Message, string InstallerPath);
