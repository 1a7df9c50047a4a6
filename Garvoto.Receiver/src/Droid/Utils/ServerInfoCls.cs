/*
 * Plain field holder for the connected event's server data. LoadReceiverInformation fills it, and
 * a background download later sets Sponsors and replaces the speaker details.
 */
using System.Collections.Generic;
using Garvoto.Commons;

namespace Garvoto.Receiver.Droid.Utils
{
    /// <summary>
    /// Información del servidor.
    /// </summary>
    public class ServerInfoCls
    {
        public FbEvent ConsoleInternet;
        public ConsoleInformation ConsoleGarvotoInformation;
        public ServicesGarvoto ActiveServices;
        public OutputUnitType OutChannelUnitType;
        public List<JsClientsPerLanguage> AvailableLanguages;
        public List<Sponsor> Sponsors;
        public JsReceiverConfig PlayerConfig;
    }
}
