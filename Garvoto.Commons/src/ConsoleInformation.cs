/*
 * Serializable models for console state, speakers, audience questions and users.
 * ConsoleInformation refers to one speaker through IdActiveSpeaker and lists all of them in
 * SpeakersInformation, which no constructor creates. Questions is the only type with logic: two
 * read-only properties format its Date for display.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class ConsoleInformation
    {
        public string ConsoleName { get; set; }
        public bool DisertationState { get; set; }
        public string DisertationName { get; set; }
        public string DisertationDescription { get; set; }
        public string Event { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Holds a speaker id only; nothing checks that it matches an entry in SpeakersInformation.
        /// </summary>
        public int IdActiveSpeaker { get; set; }
        public List<Speaker> SpeakersInformation { get; set; }
    }

    [Serializable]
    public class Speaker
    {
        public int Id { get; set; }
        public long Identifier { get; set; }
        public string Sid { get; set; }
        public string Name { get; set; }
        public int IdLanguage { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Image is kept both as raw bytes here and as the string SImage; the two are separate
        /// fields and are not kept in step by this class.
        /// </summary>
        public byte[] Image { get; set; }
        public string SImage { get; set; }
        public string ProfileUrl { get; set; }
        public SocialNetwork TypeSocialNetwork { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public string Information { get; set; }
        public string WebPage { get; set; }
    }

    [Serializable]
    public class Questions
    {
        public long Id { get; set; }
        public long IdAction { get; set; }
        public TypeActionQuestion Type { get; set; }
        public string IdUser { get; set; }
        public string LanguageFrom { get; set; }
        public string LanguageTo { get; set; }
        public string SpeakerSocialId { get; set; }
        public string Question { get; set; }
        public string Translate { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public int Qlikes { get; set; }
        public bool Like { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// The quoted slashes are literal, so the separator is always '/' whatever the current
        /// culture's date separator is.
        /// </summary>
        public string SDate { get { return Date.ToString("dd'/'MM'/'yyyy"); } }
        /// <summary>
        /// Uses a 24-hour clock with a literal colon, so 3:07:09 in the afternoon prints as
        /// 15:07:09.
        /// </summary>
        public string STime { get { return Date.ToString("HH':'mm':'ss"); } }
    }

    [Serializable]
    public class QuestionsData
    {
        public Questions[] ListQuestions { get; set; }
        public long[] ListLikes { get; set; }
        public long IdLastAction { get; set; }
    }

    [Serializable]
    public class User
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
