/*
 * Maps social networks to resource names and builds a speaker profile from a network's JSON.
 * SpeakersUtil returns fixed strings, and SocialNetworkProfile's constructor reads fields whose
 * key names depend on the network, reporting success through State.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Garvoto.Commons
{
    [Serializable]
    public class SpeakersUtil
    {
        public static string GetResourceSocialNetwork()
        {
            return "SocialNetwork";
        }

        /// <summary>
        /// Generic, Linkedin and Facebook each have a name; any other value returns null.
        /// </summary>
        public static string GetResourceNameBySocialNetwork(SocialNetwork type)
        {
            switch (type)
            {
                case SocialNetwork.Generic:
                    return "speakerGeneric";
                case SocialNetwork.Linkedin:
                    return "speakerLinkedin";
                case SocialNetwork.Facebook:
                    return "speakerFacebook";
                default:
                    return null;
            }
        }
    }

    [Serializable]
    public class SocialNetworkProfile
    {
        public SocialNetworkProfile()
        {

        }

        /// <summary>
        /// Id, DateLogged and Type are set before the switch, so they survive a later failure, but
        /// invalid JSON throws in Parse before they are set. A missing key gives a null token and
        /// calling into it throws; the empty catch then leaves State false and keeps the fields
        /// read so far.
        /// </summary>
        public SocialNetworkProfile(string data, SocialNetwork type, long identifier = 0)
        {
            try
            {
                var jse = JObject.Parse(data);
                Id = identifier;
                DateLogged = DateTime.Now;
                Type = type;

                // Linkedin and Facebook use different key names and nesting for the same fields;
                // Generic and any other value read nothing and leave State false.
                switch (type)
                {
                    case SocialNetwork.Linkedin:
                        IdSocial = jse["id"].ToObject<string>();
                        FirstName = jse["firstName"].ToObject<string>();
                        LastName = jse["lastName"].ToObject<string>();
                        CodeLocation = jse["location"]["country"]["code"].ToObject<string>();
                        ProfileUrl = jse["siteStandardProfileRequest"]["url"].ToObject<string>();
                        PictureUrl = jse["pictureUrl"].ToObject<string>();
                        State = true;
                        break;
                    case SocialNetwork.Facebook:
                        IdSocial = jse["id"].ToObject<string>();
                        FirstName = jse["first_name"].ToObject<string>();
                        LastName = jse["last_name"].ToObject<string>();
                        CodeLocation = jse["locale"].ToObject<string>();
                        ProfileUrl = jse["link"].ToObject<string>();
                        PictureUrl = jse["picture"]["data"]["url"].ToObject<string>();
                        State = true;
                        break;
                    default:
                        State = false;
                        break;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Set to true only when every field for Linkedin or Facebook was read; the parameterless
        /// constructor leaves it false.
        /// </summary>
        public bool State { get; private set; }
        public long Id { get; set; }
        public string IdSocial { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CodeLocation { get; set; }
        public DateTime DateLogged { get; set; }
        public SocialNetwork Type { get; set; }
        public string PictureUrl { get; set; }
        public string ProfileUrl { get; set; }
        public bool SaveProfile { get; set; }
        public int IdLanguage { get; set; }
    }
}
