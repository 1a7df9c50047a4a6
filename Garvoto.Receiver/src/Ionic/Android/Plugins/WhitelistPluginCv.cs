/*
 * Cordova plugin that answers the web view's checks on navigation, network requests and external
 * URLs from three Whitelist instances. Each check returns Java true when the URL matches the list
 * it consults. Requests pass if they match either the navigation list or the request list. Lists
 * come from the three-argument constructor or the setters. If no navigation list is present at
 * PluginInitialize, all three lists are replaced with new empty ones.
 */
using System;
using Android.Content;
using Android.Runtime;
using Org.Apache.Cordova;
using Org.XmlPull.V1;

namespace Garvoto.Receiver.Ionic.Android.Plugins
{
    public class WhitelistPluginCv : CordovaPlugin
    {
        private static string LOG_TAG = "WhitelistPlugin";
        private Whitelist allowedNavigations;
        private Whitelist allowedIntents;
        private Whitelist allowedRequests;

       public WhitelistPluginCv()
        { }

        public WhitelistPluginCv(Context context)
        {

        }

        public WhitelistPluginCv(XmlPullParser xmlParser) { }

        public WhitelistPluginCv(Whitelist allowedNavigations, Whitelist allowedIntents, Whitelist allowedRequests)
        {
            if (allowedRequests == null)
            {

                allowedRequests = new Whitelist();
                allowedRequests.AddWhiteListEntry("file:///*", false);
                allowedRequests.AddWhiteListEntry("data:*", false);

            }
            this.allowedNavigations = allowedNavigations;
            this.allowedIntents = allowedIntents;
            this.allowedRequests = allowedRequests;
        }

        protected override void PluginInitialize()
        {
            // Only a missing navigation list triggers this reset, and it then also replaces the
            // intent and request lists, discarding any set earlier.
            if (allowedNavigations == null)
            {
                allowedNavigations = new Whitelist();
                allowedIntents = new Whitelist();
                allowedRequests = new Whitelist();
            }
        }

        // A URL that is not on the list gets no answer (null), so the web view's default policy applies.
        public override Java.Lang.Boolean ShouldAllowNavigation(string url)
        {
            bool val = allowedNavigations.IsUrlWhiteListed(url);
            return val ? Java.Lang.Boolean.True : null;
        }

        public override Java.Lang.Boolean ShouldAllowRequest(string url)
        {
            if (ShouldAllowNavigation(url) == Java.Lang.Boolean.True)
            {
                return Java.Lang.Boolean.True;
            }
            bool val = allowedRequests.IsUrlWhiteListed(url);
            return val ? Java.Lang.Boolean.True : null;

        }

        /// <summary>
        /// Only the intent list is consulted, so navigation entries alone never allow an external
        /// open.
        /// </summary>
        public override Java.Lang.Boolean ShouldOpenExternalUrl(string url)
        {
            bool val = allowedIntents.IsUrlWhiteListed(url);
            return val ? Java.Lang.Boolean.True : null;
        }

        public Whitelist getAllowedNavigations()
        {
            return allowedNavigations;
        }

        /// <summary>
        /// Setters replace a list at any time. A null list makes the matching check throw when it
        /// is next called.
        /// </summary>
        public void setAllowedNavigations(Whitelist allowedNavigations)
        {
            this.allowedNavigations = allowedNavigations;
        }

        public Whitelist getAllowedIntents()
        {
            return allowedIntents;
        }

        public void setAllowedIntents(Whitelist allowedIntents)
        {
            this.allowedIntents = allowedIntents;
        }

        public Whitelist getAllowedRequests()
        {
            return allowedRequests;
        }

        public void setAllowedRequests(Whitelist allowedRequests)
        {
            this.allowedRequests = allowedRequests;
        }

    }
}
