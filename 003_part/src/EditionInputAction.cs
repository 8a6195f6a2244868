/*
 * Enumerates input actions: none, switch, confirm, cancel, and stepping between languages.
 */
internal enum EditionInputAction {
    None,
    Switch,
    Confirm,
    Cancel,
    PrevLanguage,
    NextLanguage
}
