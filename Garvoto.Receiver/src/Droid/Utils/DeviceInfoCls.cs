/*
 * Plain field holder for per-device session settings; GarvotoDeviceResources loads code,
 * languages, gain, volume, user name and user id into it from preferences.
 */
namespace Garvoto.Receiver.Droid.Utils
{
    /// <summary>
    /// Información del proceso del dispositivo.
    /// </summary>
    public class DeviceInfoCls
    {
        public string Code;
        public string ServerIpSelected;
        public string UserName;
        public string IdUser;
        public string IdLanguageInterface;
        public int IdLanguageSelected;
        public int VolumeValue;
        public int GainValue;
        public string IpServerLNL = "";
        public int PortServerLNL = 0;
    }
}
