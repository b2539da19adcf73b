/*
 * Builds a JoinServiceInfo by walking the user through a chain of overlays: credential type, then
 * a badge scan or a user name and password, then TCP or HTTPS, the service URL, the port, and
 * optionally syncing device time to the service. Each prompt's callback stores its answer in the
 * shared mJoinServiceInfo and launches the next prompt, so control moves from callback to callback
 * instead of returning. Cancelling the badge, user name or URL step ends the flow with null.
 * Cancelling the password or port step goes back one prompt. Finish passes the completed object,
 * or null, to the caller's callback.
 */
using System;
using System.Windows.Input;
using Common;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.OverlayControls;

public class DeviceJoinServiceInfoEntryVM : AbstractOverlayVM
{
    private Action<JoinServiceInfo> mCallback;
    public string UserInstructions { get; } = GUIStrings.EnterServiceInfo;
    private JoinServiceInfo mJoinServiceInfo;

    public DeviceJoinServiceInfoEntryVM(JoinServiceInfo initialValues, IDisplayManagerInfo info,
        Action<JoinServiceInfo> callback)
        : base(info)
    {
        mCallback = callback;
        // When no starting values are given, a default object is built so every later step has
        // something to write into. The constructor then launches the first prompt straight away.
        mJoinServiceInfo = initialValues ?? new JoinServiceInfo("", 59008, false, "");
        PromptUserToPickCredentialType();
    }

    public ICommand FinishCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand HelpCommand { get; }
    public bool SupportsHelp { get; }

    private void Finish(JoinServiceInfo results)
    {
        // The log shows "cancelled" for a null result, and the caller is notified only after
        // OnFinished has run.
        Log.Write("Results: " + (results?.LogInfo() ?? "cancelled"));
        OnFinished();
        mCallback?.Invoke(results);
    }

    protected override void OnFinished()
    {
        base.OnFinished();
    }

    private void PromptUserToPickCredentialType()
    {
        new DialogOverlayVM(GUIStrings.CredentialTypeSelect, Info, OnCredentialTypeResponse, GUIStrings.Badge, $"{GUIStrings.UserName} / {GUIStrings.Password}", 
            0).Launch();
    }
        
    private void OnCredentialTypeResponse(bool useBadge)
    {
        if (useBadge)
        {
            mJoinServiceInfo.CredentialType = (int)CredentialAuthenticationType.Badge;
            // The other credential's fields are cleared so that only the chosen type's data is
            // kept.
            mJoinServiceInfo.UserNameCredential = null;
            mJoinServiceInfo.HashedUserLogin = null;
            PromptUserForBadgeScan();
        }
        else
        {
            mJoinServiceInfo.CredentialType = (int)CredentialAuthenticationType.UserLogin;
            mJoinServiceInfo.BadgeCredential = null;
            PromptUserForUserName();
        }
    }

    private void PromptUserForBadgeScan()
    {
        new UserScanRequestVM(GUIStrings.ScanBadge, OnUserBadgeResponse, Info).Launch();
    }

    private void OnUserBadgeResponse(string badge)
    {
        if (badge != null)
        {
            mJoinServiceInfo.BadgeCredential = badge;
            PromptUserToPickLayerType();
        }
        else
        {
            Finish(null);
        }
    }
        
    private void PromptUserForUserName()
    {
        new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.WithUnderscore, GUIStrings.EnterUserName, mJoinServiceInfo.UserNameCredential, 55, OnUserNameResponse, CannotBeBlankValidator).Launch();
    }

    private bool CannotBeBlankValidator(string value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    private void OnUserNameResponse(string userName)
    {
        if (userName != null)
        {
            mJoinServiceInfo.UserNameCredential = userName;
            PromptUserForPassword();
        }
        else
        {
            Finish(null);
        }
    }
        
    private void PromptUserForPassword()
    {
        new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.WithUnderscore, GUIStrings.PasswordEnter,null,256, OnPasswordResponse, isPassword:true).Launch();
    }

    private void OnPasswordResponse(string pass)
    {
        if (pass != null)
        {
            // Only a salted hash of the password is stored; the plain text is never kept in
            // mJoinServiceInfo.
            mJoinServiceInfo.HashedUserLogin = SaltedHasher.GetHash(pass, "SALT_PLACEHOLDER");
            PromptUserToPickLayerType();
        }
        else
        {
            // Cancelling the password returns to the user name prompt, which is prefilled with the
            // previous entry, instead of ending the flow.
            PromptUserForUserName();
        }
    }

    private void PromptUserToPickLayerType()
    {
        new DialogOverlayVM(GUIStrings.Select ?? "", Info, OnConnectionLayerResponse, GUIStrings.Tcp + " (" + GUIStrings.Default + ")", GUIStrings.Https ?? "").Launch();
    }

    private void OnConnectionLayerResponse(bool useTcp)
    {
        // The TCP option is labelled as the default; only choosing the HTTPS option turns UseHttps
        // on.
        mJoinServiceInfo.UseHttps = !useTcp;
        PromptUserForUrl();
    }

    private void PromptUserForUrl()
    {
        new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.WithUnderscore, GUIStrings.ServiceURLEnter, mJoinServiceInfo.ServiceURL, 256, OnUrlResponse, UriValidator).Launch();
    }

    private bool UriValidator(string uri)
    {
        // Rejects blank text and any string that is neither a well-formed absolute nor a relative
        // URI. A bare host name such as "server01" passes as a relative URI.
        return !string.IsNullOrWhiteSpace(uri) && Uri.IsWellFormedUriString(uri, UriKind.RelativeOrAbsolute);
    }

    private void OnUrlResponse(string url)
    {
        if (url != null)
        {
            mJoinServiceInfo.ServiceURL = url;
            PromptUserForPort();
        }
        else
        {
            Finish(null);
        }
    }

    private void PromptUserForPort()
    {
        new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.NumbersOnly, GUIStrings.ServicePortEnter, mJoinServiceInfo.ServicePort.ToString("D"), 5, OnPortResponse, PortValidator).Launch();
    }

    private bool PortValidator(string port)
    {
        // Accepts only values from 0 to 65535: "65535" passes, while "65536" and "-1" fail.
        return ushort.TryParse(port, out _);
    }

    private void OnPortResponse(string port)
    {
        if (port != null)
        {
            mJoinServiceInfo.ServicePort = int.Parse(port);
            PromptForTimeServer();
        }
        else
        {
            // Cancelling the port goes back to the URL prompt instead of ending the flow.
            PromptUserForUrl();
        }
    }

    private void PromptForTimeServer()
    {
        //don't prompt of the URL is a local IP
        if (NetworkHelper.IsLocalIpAddress(mJoinServiceInfo.ServiceURL))
        {
            Finish(mJoinServiceInfo);
            return;
        }

        // The service URL is probed as a time server. An exception or a null time both count as
        // "not a time server", and the flow finishes without asking.
        DateTime? result;
        try
        {
            result = TimeServerHelper.GetTimeServerTime(mJoinServiceInfo.ServiceURL);
        }
        catch (Exception ex)
        {
            Log.Write($"PromptForTimeServer: GetTimeServerTime returned an unexpected error so assuming the service is not configured as a time server.  {ex.Message}");
            Finish(mJoinServiceInfo);
            return;
        }

        if (!result.HasValue)
        {
            Finish(mJoinServiceInfo);
            return;
        }

        // This is reached only when the service returned a time. The dialog notes that the change
        // needs elevated rights.
        new DialogOverlayVM(GUIStrings.SyncDeviceTimeToService + "\n(🛡" + GUIStrings.Elevated + ")", Info, OnTimeServerResponse).Launch();
    }

    private void OnTimeServerResponse(bool useService)
    {
        if (useService)
        {
            // The device's NTP client is pointed at the service URL before finishing; declining
            // leaves the time settings unchanged.
            TimeSyncer.ConfigureNtpServerClient(mJoinServiceInfo.ServiceURL);
        }

        Finish(mJoinServiceInfo);
    }
}
