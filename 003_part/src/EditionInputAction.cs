/*
 * Enumerates input actions: none, switch, confirm, cancel, and stepping between languages.
 */
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal enum EditionInputAction {
    None,
    Switch,
    Confirm,
    Cancel,
    PrevLanguage,
    NextLanguage
}
