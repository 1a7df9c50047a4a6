namespace Garvoto.Receiver.Droid.Utils
{
    /// <summary>
    /// Source of an audio-output state change: wired headset, Bluetooth headset, phone call.
    /// </summary>
    public enum TypeOutputState
    {
        Plug,
        Bt,
        AudiCall
    }
}
