using System.Runtime.InteropServices;

// The first game controller, through XInput.
internal static class Pad
{
    [StructLayout(LayoutKind.Sequential)]
    struct State
    {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetState(int user, out State state);

    // The held buttons' bits, or 0 when no controller is connected. Throws
    // DllNotFoundException where XInput is missing.
    public static int Buttons()
    {
        State state;
        return XInputGetState(0, out state) == 0 ? state.Buttons : 0;
    }
}
