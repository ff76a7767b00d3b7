/*
 * Pure decision functions for full-traffic tunnel mode. Decide picks the action from the current
 * settings and privilege, OnStartup decides what a restarted process does with the saved flag, and
 * AfterAsk maps the restart prompt result.
 */
namespace ServiceLib.Services;

public static class GalvimexTunPlan
{
    public enum Step { NotWanted, AlreadyOn, MacAuthorize, WinEnableAsAdmin, WinAskRestart, BrowsersOnly }

    public static Step Decide(bool allTraffic, bool isTestInstance, bool isMac, bool isWindows,
        bool tunAlreadyOn, bool isAdmin, bool browsersOnlyThisSession)
    {
        // These checks run first, so test instances and other operating systems never reach the
        // tunnel check.
        if (!allTraffic || isTestInstance || !(isMac || isWindows))
        {
            return Step.NotWanted;
        }

        if (tunAlreadyOn)
        {
            return Step.AlreadyOn;
        }

        if (isMac)
        {
            return Step.MacAuthorize;
        }

        if (isAdmin)
        {
            return Step.WinEnableAsAdmin;
        }

        // A non-admin Windows process asks to restart unless browsers-only was already chosen this
        // session.
        return !browsersOnlyThisSession ? Step.WinAskRestart : Step.BrowsersOnly;
    }

    public enum StartupStep { Nothing, ClearFlagOnly, ConnectAfterRestart }

    public static StartupStep OnStartup(bool flagSet, bool isAdmin, bool isWindows)
    {
        if (!flagSet)
        {
            return StartupStep.Nothing;
        }

        // The flag leads to connecting only in an admin process on Windows; otherwise it is just
        // cleared.
        return isWindows && isAdmin ? StartupStep.ConnectAfterRestart : StartupStep.ClearFlagOnly;
    }

    public enum AskOutcome { Restarting, Declined, BrowsersOnly }

    public static AskOutcome AfterAsk(bool choseContinue, bool elevatedProcessStarted)
    {
        if (!choseContinue)
        {
            return AskOutcome.BrowsersOnly;
        }

        // The user chose to continue, so failing to start the elevated process counts as Declined.
        return elevatedProcessStarted ? AskOutcome.Restarting : AskOutcome.Declined;
    }
}
