/*
 * Builds the EvlaRen ribbon tab in Excel and answers its callbacks. Excel reads the XML from
 * GetCustomUI and calls OnLoad once. After that it asks GetLabel for each label bound to getLabel
 * and calls OnAction on each click. Through OnLoad, every UiChanged event invalidates the ribbon,
 * so Excel asks for the labels again and they show the hub's current state.
 */
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using KeyHole3.Forms;
using KeyHoleDataModel;

namespace KeyHole3;

/// <summary>
/// The EvlaRen tab: its buttons open the dialogs and run the commands, and its labels show the
/// state that <see cref="EvlaRen.RibbonSnapshot"/> tracks, refreshed on <see cref="EvlaRen.UiChanged"/>.
/// </summary>
[ComVisible(true)]
public sealed class Ribbon : ExcelRibbon
{
    /// <summary>
    /// Each control id here must match a case in GetLabel or OnAction. An id with no case shows the
    /// id itself as its label, or does nothing when clicked.
    /// </summary>
    public override string GetCustomUI(string RibbonID) => """
        <customUI xmlns="http://schemas.microsoft.com/office/2009/07/customui" onLoad="OnLoad">
          <ribbon><tabs><tab id="evlaren" label="EvlaRen">
            <group id="account" label="Account">
              <button id="signIn" getLabel="GetLabel" onAction="OnAction" size="large" />
              <labelControl id="who" getLabel="GetLabel" />
            </group>
            <group id="streams" label="Streams">
              <button id="publish" label="Publish Selection" onAction="OnAction" size="large" />
              <button id="listen" label="Listen to Stream" onAction="OnAction" size="large" />
              <button id="share" label="Share" onAction="OnAction" />
              <button id="requests" getLabel="GetLabel" onAction="OnAction" />
              <button id="retry" label="Retry Now" onAction="OnAction" />
            </group>
            <group id="status" label="Status">
              <labelControl id="streaming" getLabel="GetLabel" />
              <labelControl id="listeners" getLabel="GetLabel" />
              <button id="activity" label="Activity" onAction="OnAction" />
              <button id="settings" getLabel="GetLabel" onAction="OnAction" />
            </group>
          </tab></tabs></ribbon>
        </customUI>
        """;

    // Excel takes the invalidate on its own thread, whichever thread the change came from.
    public void OnLoad(IRibbonUI ui) => EvlaRen.UiChanged += () => ExcelAsyncUtil.QueueAsMacro(ui.Invalidate);

    public string GetLabel(IRibbonControl control)
    {
        var hub = EvlaRen.Hub;
        // The "who" label assumes that SignedIn means Manager.Session is set. With 0 pending
        // requests the button reads "Requests", and with 3 it reads "Requests (3)".
        return control.Id switch
        {
            "signIn" => EvlaRen.Resuming ? "Signing in..." : hub.SignedIn ? "Sign Out" : "Sign In",
            "who" => (hub.SignedIn ? hub.Manager.Session!.Email : "Not signed in") + " - " + hub.Manager.Server.Name,
            "requests" => hub.PendingRequests.Count == 0 ? "Requests" : $"Requests ({hub.PendingRequests.Count})",
            "streaming" => $"Publishing {hub.PublishingCount}, listening {hub.ListeningCount}",
            "listeners" => $"{hub.LiveListeners} live listener(s), {KeyHoleStreamHub.FormatBytes(hub.BytesSent)} sent",
            "settings" => Logger.LogFileActive ? "Settings" : "Settings (no log file)",
            _ => control.Id,
        };
    }

    public void OnAction(IRibbonControl control)
    {
        switch (control.Id)
        {
            // This guarded case must stay above the plain signIn case. A signed-in user signs out
            // in the background, and anyone else gets the sign-in dialog.
            case "signIn" when EvlaRen.Hub.SignedIn: TaskHelpers.SafeFireAndForget(EvlaRen.SignOutAsync(), "Sign out"); break;
            case "signIn": Show(new SignInForm()); break;
            // With no current selection no case matches, so the click only refreshes the labels.
            case "publish" when ExcelOps.CurrentSelection() is { } selection: Show(new PublishForm(selection)); break;
            case "listen": Show(new ListenForm()); break;
            case "share": Show(new ShareForm()); break;
            case "requests": Show(new RequestsForm()); break;
            case "activity": ActivityForm.ShowSingle(); break;
            case "settings": Show(new SettingsForm()); break;
            case "retry": EvlaRen.Hub.RetryNow(); break;
        }
        // ShowDialog blocks, so this refresh runs after any dialog has closed.
        EvlaRen.RefreshUi();
    }

    private static void Show(Form dialog)
    {
        // The dialog is modal over the Excel window and is disposed as soon as it closes.
        using (dialog) dialog.ShowDialog(EvlaRen.ExcelWindow);
    }
}
