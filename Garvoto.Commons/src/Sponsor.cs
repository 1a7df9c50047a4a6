/*
 * Serializable sponsor record holding raw image bytes and an IdDisertation that can be null.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class Sponsor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Back { get; set; }
        public byte[] DImage { get; set; }
        public int? IdDisertation { get; set; }
    }
}
