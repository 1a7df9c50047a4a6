/*
 * Holds two integer constants, 15000 and 15001, for PS_ID and PS_ID2.
 */
namespace Garvoto.Receiver.Ionic.Android.Others
{
    public class PhotoSelect
    {
        public const int PS_ID = 15000;
        public const int PS_ID2 = 15001;
    }
}
