/*
 * Drives the account sheet from a step name so each account action can be triggered without the
 * UI. The switch runs on a background task, and every field write or command execution is routed
 * through OnUi. Action steps await the same async methods the sheet itself uses.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Returns at once; step picks one case, arg is read only by "reward", and an unrecognised step
    /// does nothing.
    /// </summary>
    private void DebugAcct2Async(string step, string? arg = null)
    {
        // The task is discarded, so the caller never waits for the chosen step to finish.
        _ = Task.Run(async () =>
            {
                switch (step)
                {
                    case "load":
                        await Acct2LoadAsync(true);

                        break;
                    case "menu":
                        OnUi(() => _acctSheet = Acct2Sheet.Root, nameof(DebugAcct2Async));

                        break;
                    case "invite":
                        await AcctInviteAsync(false);

                        break;
                    case "invite-pay":
                        await AcctInviteAsync(true);

                        break;
                    case "rename":
                    case "rename-ask":
                        // Each pair shares one block: the "-ask" step only opens the confirmation
                        // sheet, while the bare step performs the action.
                        if (step == "rename")
                        {
                            // When the rename sheet is not already open, a placeholder label is
                            // set first, with a short pause before the sheet switches and the
                            // rename runs.
                            if (_acctSheet != Acct2Sheet.Rename)
                            {
                                OnUi(() => _acctDeviceLabel = "New name", nameof(DebugAcct2Async));
                                await Task.Delay(300);
                            }

                            OnUi(() => _acctSheet = Acct2Sheet.Rename, nameof(DebugAcct2Async));
                            await Task.Delay(200);
                            await AcctRenameAsync();
                        }
                        else
                        {
                            OnUi(() => _acctSheet = Acct2Sheet.RenameAsk, nameof(DebugAcct2Async));
                        }

                        break;
                    case "remove":
                    case "remove-ask":
                        if (step == "remove")
                        {
                            // Unlike rename, the sheet is not switched here; only the token
                            // "debug" is set when the remove sheet is not open.
                            if (_acctSheet != Acct2Sheet.Remove)
                            {
                                OnUi(() => _acctRemoveToken = "debug", nameof(DebugAcct2Async));
                                await Task.Delay(300);
                            }

                            await AcctRemoveAsync();
                        }
                        else
                        {
                            OnUi(() => _acctSheet = Acct2Sheet.RemoveAsk, nameof(DebugAcct2Async));
                        }

                        break;
                    case "manage":
                        // Uses the first litter marked IsMine, falling back to an empty string
                        // when none exists.
                        await AcctToggleManageAsync(_acct2Litters.FirstOrDefault(l => l.IsMine)?.DeviceId ?? "");

                        break;
                    case "reward":
                        await AcctSetRewardAsync(arg);

                        break;
                    case "payments-all":
                        OnUi(() => _acctShowAllPayments = true, nameof(DebugAcct2Async));

                        break;
                    case "rotate":
                    case "rotate-ask":
                        if (step == "rotate")
                        {
                            if (_acctSheet != Acct2Sheet.Rotate)
                            {
                                // Both the result and error callbacks ignore their values, so a
                                // failed command is dropped silently.
                                OnUi(() => AcctRotateAskCmd.Execute().Subscribe(_ => { }, _ => { }), nameof(DebugAcct2Async));
                                await Task.Delay(300);
                            }

                            await AcctRotateAsync();
                        }
                        else
                        {
                            OnUi(() => _acctSheet = Acct2Sheet.RotateAsk, nameof(DebugAcct2Async));
                        }

                        break;
                    case "relogin":
                        OnUi(() => AcctReloginCmd.Execute().Subscribe(_ => { }, _ => { }), nameof(DebugAcct2Async));

                        break;
                    case "close":
                        // CloseAcctSheet is handed over as a method group and runs through OnUi.
                        OnUi(CloseAcctSheet, nameof(DebugAcct2Async));

                        break;
                }
            }
        );
    }
}
