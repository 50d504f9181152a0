/*
 * IsTrialValid creates a TrialManager and then returns true in every case.
 */
namespace Host.DatabaseChat.Components.Services;

using Host.DatabaseChat.Components.classes;

public static class TrialService
{
    public static bool IsTrialValid()
    {
        var manager = new TrialManager();

        return true;
    }
}
