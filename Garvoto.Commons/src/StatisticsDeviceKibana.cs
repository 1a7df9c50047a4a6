/*
 * Extends StatisticsDevice with a flattened InfoPacketsKibana, created after the base constructor
 * has built the other nested objects.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class StatisticsDeviceKibana : StatisticsDevice
    {
        public InfoPacketsKibana PacketsInfoKibana { get; set; }


        public StatisticsDeviceKibana()
        {
            PacketsInfoKibana = new InfoPacketsKibana();
        }
    }
}
