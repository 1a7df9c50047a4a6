namespace Garvoto.Commons.Res
{
    public class Topics
    {
        public Topics()
        {
        }

        /// <summary>
        /// Static initializers read resources once at type load, using the culture set then; a
        /// later change to GarvotoResources.Culture leaves these topic strings unchanged.
        /// </summary>
        public static string SwQuestions = $"{GarvotoResources.Mqtt_Member_Switcher}/{GarvotoResources.Mqtt_Topic_QuestionService}";

        public static string SwVote = $"{GarvotoResources.Mqtt_Member_Switcher}/{GarvotoResources.Mqtt_Topic_VoteService}";

        public static string SwControl = $"{GarvotoResources.Mqtt_Member_Switcher}/{GarvotoResources.Mqtt_Topic_Control}";

        /// <summary>
        /// Bare member name with no "/suffix", unlike the switcher topics.
        /// </summary>
        public static string AllSpeakers = GarvotoResources.Mqtt_Member_Speaker;

        public static string SwStatistics = $"{GarvotoResources.Mqtt_Member_Switcher}/{GarvotoResources.Mqtt_Topic_Statistics}";

    }
}
