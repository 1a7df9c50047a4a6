/*
 * Serializable data holders for items, wireless networks, dissertations, audio channel state and
 * console resources; they carry values and hold no logic beyond one constructor. Item and ItemSp
 * have the same shape and differ only in Id, a string in one and a long in the other.
 * ConsoleResources gathers what a console needs about languages, speaker, event, questions,
 * channel and services into one object.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class ItemSp
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class WirelessNetworkInfo
    {
        public string Name { get; set; }
        public int Signal { get; set; }
        public int Frequency { get; set; }
        public bool HaveSecurity { get; set; }
        public bool Know { get; set; }
    }

    [Serializable]
    public class Dissertation
    {
        public long Id { get; set; }
        public Speaker Speaker { get; set; }
        public string Name { get; set; }
        public string Event { get; set; }
    }

    [Serializable]
    public class AudioChannelConnectionStatus
    {
        public string State { get; set; }
    }

    [Serializable]
    public class ConsoleResources
    {
        /// <summary>
        /// Only LanguagesAvailable gets a list here; Questions stays null until assigned, so check
        /// it before iterating.
        /// </summary>
        public ConsoleResources()
        {
            LanguagesAvailable = new List<Languages>();
        }

        public List<Languages> LanguagesAvailable { get; set; }
        public Speaker SelectedSpeaker { get; set; }
        public string DissertationName { get; set; }
        public string EventName { get; set; }
        public List<Questions> Questions { get; set; }
        public InfoInChannel InfoChannel { get; set; }
        public ServicesGarvoto ActiveServices { get; set; }
        public string EventCode { get; set; }
        public string Password { get; set; }
    }
}
