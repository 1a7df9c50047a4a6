// Stand-in for Logz.io's NLog target (Logzio.DotNet.NLog): writes each event as one JSON line to standard output instead of the Logz.io listener.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NLog.Targets
{
    [Target("Logzio")]
    public class LogzioTarget : Target
    {
        /// <summary>
        /// Token, listener, buffer, retry and Debug settings are only stored here; the Logz.io
        /// target uses them to send batches.
        /// </summary>
        public string Token { get; set; }
        public string ListenerUrl { get; set; }
        public string LogzioType { get; set; }
        public int BufferSize { get; set; }
        public TimeSpan BufferTimeout { get; set; }
        public int RetriesMaxAttempts { get; set; }
        public TimeSpan RetriesInterval { get; set; }
        public bool Debug { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            var line = new Dictionary<string, object>
            {
                ["@timestamp"] = logEvent.TimeStamp.ToUniversalTime().ToString("o"),
                ["type"] = LogzioType,
                ["level"] = logEvent.Level.Name,
                ["logger"] = logEvent.LoggerName,
                ["message"] = logEvent.FormattedMessage
            };
            if (logEvent.Exception != null) line["exception"] = logEvent.Exception.ToString();
            Console.Out.WriteLine(JsonSerializer.Serialize(line));
        }
    }
}
