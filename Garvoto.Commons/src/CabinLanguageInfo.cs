/*
 * Serializable record that links a cabin to two language ids and an input unit type, with an
 * enabled flag for each of two tablets.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class CabinLanguageInfo
    {
        public int IdCabin { get; set; }
        public int IdLanguage1 { get; set; }
        public int IdLanguage2 { get; set; }
        public InputUnitType TypeAudioUnit { get; set; }
        public bool Tablet1Enabled { get; set; }
        public bool Tablet2Enabled { get; set; }
    }
}
