/*
 * Holds one audio payload together with its timestamp and a mute flag.
 */
#region Namespaces


#endregion

namespace Garvoto.Commons.Audio
{
    public class Packet
    {
        #region Instance Variables

        public byte[] Bytes { get; set; }
        public long TimeStamp { get; set; }
        public bool IsMuted { get; set; }
        #endregion
    }
}
