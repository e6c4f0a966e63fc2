using Rhino;
using Rhino.Commands;
using ShalePlugin.Auth;

namespace ShalePlugin;

/// <summary>
/// Logs the current user out of their Shale session.
/// </summary>
public class ShaleLogoutCommand : Command
{
    public ShaleLogoutCommand()
    {
        Instance = this;
    }

    /// <summary>The only instance of the ShaleLogoutCommand command.</summary>
    public static ShaleLogoutCommand Instance { get; private set; }

    public override string EnglishName => "ShaleLogout";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The sign-out call isn't awaited or checked here, so the command reports Success as soon
        // as the call returns.
        ShaleSession.Instance.LogoutAsync();
        return Result.Success;
    }
}
