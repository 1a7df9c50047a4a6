/*
 * Plain records for users, questions, likes, ratings and marks, linked to each other through uid
 * strings such as UidEvent, UidPlayer and UidQuestion. None has a constructor, so RDbUser's lists
 * start null and every DateTime holds its default value until assigned.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    public class RDbUser
    {
        public string Uid { get; set; }
        public bool Active { get; set; }
        public List<string> MyEvents { get; set; }
        public List<string> EventsAsParticipant { get; set; }
        public List<string> LikeQuestions { get; set; }
    }

    public class RDbLike
    {
        public string UidQuestion { get; set; }
        public string UidPlayer { get; set; }
        public DateTime Date { get; set; }
    }

    public class RDbQuestion
    {
        public string Uid { get; set; }
        public string UidEvent { get; set; }
        public string UidPlayer { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Likes is a stored count; nothing in this class ties it to the RDbLike records for the
        /// question.
        /// </summary>
        public int Likes { get; set; }
        public string Text { get; set; }
    }

    public class RDbRate
    {
        public string UidEvent { get; set; }
        public string UidPlayer { get; set; }
        public DateTime Date { get; set; }
        public double Rate { get; set; }
        public string Comment { get; set; }
    }

    public class RDbMark
    {
        public string Uid { get; set; }
        public string UidEvent { get; set; }
        public string UidPlayer { get; set; }
        public DateTime Date { get; set; }
        public long Time { get; set; }
        public int IdLanguage { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
    }
}
