/*
 * Configures NLog once to send Debug through Fatal entries from every logger to a buffered Logz.io
 * target, which flushes at 100 entries or after 5 s and retries 3 times, 2 s apart. Init does
 * nothing after its first call until Dispose clears the configuration. Logger returns the logger
 * named "Logzio".
 */
using System;
using Garvoto.Commons.Components;
using NLog.Config;
using NLog.Targets;
using NLog;

namespace Garvoto.Receiver.Droid.Others
{
    public class Logs
    {
        private static LoggingConfiguration _config;
        private static LogzioTarget _logzioTarget;

        public static void Init()
        {
            if (_config != null) return;

            _config = new LoggingConfiguration();
            _logzioTarget = new LogzioTarget()
            {
                Token = "LOGZIO_TOKEN_PLACEHOLDER",
                ListenerUrl = "https://listener.logz.io:8071",
                LogzioType = "player",
                BufferSize = 100,
                BufferTimeout = TimeSpan.FromSeconds(5),
                RetriesMaxAttempts = 3,
                RetriesInterval = TimeSpan.FromSeconds(2),
                Debug = false
            };

            // The rule below routes Debug through Fatal, from every logger name, to this target.
            _config.AddTarget("Logzio", _logzioTarget);

            // Step 4. Define rules
            _config.AddRule(LogLevel.Debug, LogLevel.Fatal, "Logzio", "*");

            // Step 5. Activate the configuration
            NLog.LogManager.Configuration = _config;

        }

        public static NLog.Logger Logger => LogManager.GetLogger("Logzio");

        /// <summary>
        /// If called before Init, the target is null and the resulting exception is only logged;
        /// after a successful call Init can configure logging again.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                _logzioTarget.Dispose();
                _logzioTarget = null;
                _config = null;
            }
            catch(Exception ex)
            {
                BaseLogger.Log(ex, "Logs Dispose");
            }
        }
    }
}
