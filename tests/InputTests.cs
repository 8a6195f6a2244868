/*
 * Checks the gamepad layer. XInputPoller.Step turns a gamepad snapshot and a focus flag into one
 * EditionInputAction, and RegionSelectDialog.Gamepad uses those actions to change region, confirm
 * or cancel. The tests feed made-up snapshots straight into Step, so no controller is needed. They
 * check that an action fires only on a fresh press made after the input was seen released, and
 * that a focus loss disarms held inputs.
 */
using System.Windows.Forms;
using NUnit.Framework;

public class InputTests
{
    /// <summary>
    /// The first pad is left all-zero; the buttons and the left-stick X value go into the second
    /// entry.
    /// </summary>
    static XInputGamepad[] Pad(ushort buttons, short x = 0)
    {
        return new[] { new XInputGamepad(), new XInputGamepad { wButtons = buttons, sThumbLX = x } };
    }

    [Test]
    public void GamepadDrivesTheRegionPicker()
    {
        // The non-public UsaPath and JpPath setters are reached by reflection, which gives the
        // dialog two regions without scanning a real disc.
        var scan = new Launcher.PackageScan(Fixture.Temporary());
        typeof(Launcher.PackageScan).GetProperty("UsaPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(scan, "usa.iso");
        typeof(Launcher.PackageScan).GetProperty("JpPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(scan, "jp.iso");
        var poller = new XInputPoller();
        using (var dialog = new RegionSelectDialog(scan))
        {
            dialog.Show();
            // A released snapshot first arms the poller, so the press that follows can fire.
            poller.Step(Pad(0), true);
            // The stick at -20000 is past the threshold and counts as a press, moving the
            // selection from usa to jp.
            dialog.Gamepad(poller.Step(Pad(0, -20000), true));
            Assert.AreEqual("jp.iso", dialog.SelectedPath);
            // Released again, so the next press is seen as new.
            dialog.Gamepad(poller.Step(Pad(0), true));
            // Button value 1 acts as Switch; with two regions, it wraps from jp back to usa.
            dialog.Gamepad(poller.Step(Pad(1), true));
            Assert.AreEqual("usa.iso", dialog.SelectedPath, "Switch wraps to the first region");
            dialog.Gamepad(poller.Step(Pad(XInputPoller.ButtonRB), true));
            Assert.AreEqual(DialogResult.None, dialog.DialogResult, "language actions do nothing here");
            dialog.Gamepad(poller.Step(Pad(XInputPoller.ButtonA), true));
            Assert.AreEqual(DialogResult.OK, dialog.DialogResult);
            // Reset so that the Cancel check below sees only the effect of the B press.
            dialog.DialogResult = DialogResult.None;
            dialog.Gamepad(poller.Step(Pad(XInputPoller.ButtonB), true));
            Assert.AreEqual(DialogResult.Cancel, dialog.DialogResult);
        }
        // Without an XInput library the poller reports nothing.
        Assert.AreEqual(EditionInputAction.None, poller.Poll(true));
    }

    [Test]
    public void ActionsFireOncePerPress()
    {
        var poller = new XInputPoller();
        // Step ignores a press until it has seen that input released at least once.
        Assert.AreEqual(EditionInputAction.None, poller.Step(Pad(XInputPoller.ButtonA), true), "not yet seen released");
        poller.Step(Pad(0), true);
        Assert.AreEqual(EditionInputAction.Confirm, poller.Step(Pad(XInputPoller.ButtonA), true));
        Assert.AreEqual(EditionInputAction.None, poller.Step(Pad(XInputPoller.ButtonA), true), "held");
        // B wins over A, and A still held but re-armed fires on the next poll.
        poller.Step(Pad(0), true);
        // With A and B newly pressed together, Cancel is returned first and A stays armed, so the
        // identical next snapshot yields Confirm.
        Assert.AreEqual(EditionInputAction.Cancel, poller.Step(Pad(XInputPoller.ButtonA | XInputPoller.ButtonB), true));
        Assert.AreEqual(EditionInputAction.Confirm, poller.Step(Pad(XInputPoller.ButtonA | XInputPoller.ButtonB), true));
        // Losing focus disarms: an input held across it must be released first.
        poller.Step(Pad(0), true);
        // An unfocused step yields nothing and disarms LB, so the focused step after it still
        // yields nothing while LB is held.
        Assert.AreEqual(EditionInputAction.None, poller.Step(Pad(XInputPoller.ButtonLB), false));
        Assert.AreEqual(EditionInputAction.None, poller.Step(Pad(XInputPoller.ButtonLB), true));
        // A stick value of 16000 does not count as a press; short.MinValue does, and it maps to
        // Switch.
        Assert.AreEqual(EditionInputAction.None, poller.Step(Pad(0, 16000), true), "inside the stick threshold");
        Assert.AreEqual(EditionInputAction.Switch, poller.Step(Pad(0, short.MinValue), true));
    }
}
