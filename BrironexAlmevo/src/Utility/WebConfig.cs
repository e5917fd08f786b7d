using System;

namespace Brironex.Almevo.Utility
{
    /// <summary>
    /// Addresses, key and names of the service's web API and optimiser. The service's address is a
    /// setting: ALMEVO_BASE_URL (e.g. http://127.0.0.1:5000) points every address at one server, so
    /// runs and tests reach the stand-in; unset, the service's own servers are used. ALMEVO_SOCKET_URL
    /// (e.g. ws://127.0.0.1:5001/socket) sets the optimiser's socket apart, as the stand-in serves it
    /// on its own port.
    /// </summary>
    class WebConfig
    {
        public const string BASE_URL_VARIABLE = "ALMEVO_BASE_URL";

        static readonly string SETTING = Environment.GetEnvironmentVariable(BASE_URL_VARIABLE)?.TrimEnd('/');

        public static readonly string BASE_DOMAIN = SETTING ?? "https://app.vrviewer.example";
        public static readonly string BASE_URL = BASE_DOMAIN + "/";
        static readonly string OPTIMIZER = SETTING ?? "http://opt.optimizer.example";
        public static readonly string OPTIMIZE_URL = OPTIMIZER + "/optimize";
        public static readonly string OPTIMIZE_POLL_URL = OPTIMIZER + "/pollRequest";
        public static readonly string STOP_OPTIMIZATION_URL = OPTIMIZER + "/cancelRequest?";
        public static readonly string OPTIMIZE_SOCKET_URL = Environment.GetEnvironmentVariable("ALMEVO_SOCKET_URL") ?? "ws" + OPTIMIZER.Substring(4) + "/socket";

        public const string API_KEY = "YOUR_API_KEY";
        public const string API_KEY_PARAM = "x-api-key";
        public const string X_CSRF_TOKEN_PARAM = "X-CSRF-TOKEN";
        public const string LARAVEL_SESSION = "laravel_session";
        public const string XSRF_TOKEN = "XSRF-TOKEN";
    }
}
