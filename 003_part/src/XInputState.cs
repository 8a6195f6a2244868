/*
 * Mirrors the XInput gamepad and state records, with fields in the same order.
 */
internal struct XInputGamepad {
    public ushort wButtons;
    public byte bLeftTrigger, bRightTrigger;
    public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
}

internal struct XInputState {
    public uint dwPacketNumber;
    public XInputGamepad Gamepad;
}
