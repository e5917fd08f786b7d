/*
 * Wraps one asynchronous RestSharp call: a subclass supplies path, headers, parameters and body,
 * and Execute builds a fresh request through Setup, sends it, and routes the answer through
 * CheckResponse to the Handle hooks and then the public callbacks. Typed requests deserialize into
 * TResponse and send the stored session and XSRF cookies. Raw requests read the body as a string
 * and, on success, store any of those cookies that the response sets. Because this session state
 * lives in UserData.Instance, a raw request that saves cookies must finish before the typed
 * requests that send them.
 */
using NLog;
using RestSharp;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Brironex.Almevo.WebRequest
{
    /// <summary>
    /// TResponse needs a parameterless constructor so that ExecuteAsync&lt;TResponse&gt; can create
    /// it while deserializing.
    /// </summary>
    internal abstract class BaseGetRequest<TRequest, TResponse> : IDisposable where TResponse : new()
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Invoked only on success and after the Handle hook; in raw mode it receives the response
        /// string cast to TResponse.
        /// </summary>
        public Action<TResponse> OnRequestComplete;
        /// <summary>
        /// Invoked from HandleError with RestSharp's error message, which may be null.
        /// </summary>
        public Action<string> OnReqestError;

        /// <summary>
        /// Left unset, it keeps the enum's default; POST subclasses assign it in their
        /// constructors, which run before Execute reads it in Setup.
        /// </summary>
        protected Method m_Method;

        private RestClient m_Client;
        private RestRequest m_Request;
        private RestRequestAsyncHandle m_AsyncHandle;
        /// <summary>
        /// Set by a subclass constructor to take the string path in Execute instead of
        /// deserializing.
        /// </summary>
        protected bool m_RawResponse;

        public abstract string GetRelativeURI();
        public abstract Dictionary<string, string> GetHeaders();
        public abstract Dictionary<string, string> GetParameters();

        protected virtual string GetBaseURL()
        {
            return WebConfig.BASE_URL;
        }

        protected virtual string GetAPIKey()
        {
            return WebConfig.API_KEY;
        }

        public BaseGetRequest()
        {
            // GetBaseURL is virtual and runs here, before the subclass constructor body, so an
            // override must return a value that needs no subclass fields.
            m_Client = new RestClient(GetBaseURL());
            // Adds a handler to the process-wide ServicePointManager on every construction; it
            // accepts a server certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback += delegate(object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
            { return sslPolicyErrors == SslPolicyErrors.None; };
        }

        public BaseGetRequest(string baseURL) 
        {
            m_Client = new RestClient(baseURL);
            ServicePointManager.ServerCertificateValidationCallback += delegate (object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
            { return sslPolicyErrors == SslPolicyErrors.None; };
        }

        /// <summary>
        /// Each call rebuilds m_Request, so Setup must run before AddCookies, which writes into it.
        /// Each callback ends with Dispose, which clears the handle so that AbortRequest does
        /// nothing afterwards.
        /// </summary>
        public void Execute()
        {
            Setup();
            if (!m_RawResponse)
            {
                AddCookies();
                m_AsyncHandle = m_Client.ExecuteAsync<TResponse>(m_Request, (response) =>
                {
                    CheckResponse(response.Data, (int)response.StatusCode, response.ResponseStatus, response.ErrorMessage);
                    Dispose();
                });
            }
            else
            {
                m_AsyncHandle = m_Client.ExecuteAsync(m_Request, response =>
                {
                    // Cookies are stored only for successful responses, and before CheckResponse,
                    // so a completion callback already sees the new values.
                    if (IsRequestSuccessful((int)response.StatusCode, response.ResponseStatus)) {
                        SaveCookies(response);
                    }
                    CheckResponse(response.Content, (int)response.StatusCode, response.ResponseStatus, response.ErrorMessage);
                    Dispose();
                });
            }
        }

        private void AddCookies()
        {
            m_Request.AddCookie(WebConfig.LARAVEL_SESSION, UserData.Instance.m_LaravelSession);
            m_Request.AddCookie(WebConfig.XSRF_TOKEN, UserData.Instance.m_XSRFToken);
        }

        /// <summary>
        /// Takes the one cookie of each name. Two cookies with the same name make SingleOrDefault
        /// throw; a name the response does not set keeps its stored value.
        /// </summary>
        void SaveCookies(IRestResponse response)
        {
            var laravelCookie =
            from x in response.Cookies
            where x.Name == "laravel_session"
            select x;

            var xsrfCookie =
                from x in response.Cookies
                where x.Name == "XSRF-TOKEN"
                select x;

            UserData.Instance.m_LaravelSession = laravelCookie.SingleOrDefault()?.Value ?? UserData.Instance.m_LaravelSession;
            UserData.Instance.m_XSRFToken = xsrfCookie.SingleOrDefault()?.Value ?? UserData.Instance.m_XSRFToken;
        }

        protected void Setup()
        {
            // A new request object per Execute keeps headers and parameters from an earlier run
            // from piling up; headers go first, then parameters, then the body hook.
            m_Request = new RestRequest(GetRelativeURI(), m_Method);
            AddHeaders();
            AddParameters();
            AddBody(m_Request);
        }

        private void AddParameters()
        {
            var parameters = GetParameters();
            // Null and empty both mean no parameters. Pairs use RestSharp's default parameter
            // type, so a GET sends them in the query string and a POST sends them as form fields.
            if (parameters == null || parameters.Count <= 0)
                return;

            foreach (var dictPair in parameters)
            {
                m_Request.AddParameter(dictPair.Key, dictPair.Value);
            }
        }

        private void AddHeaders()
        {
            // The API key header is always added first, even when GetHeaders returns null or an
            // empty dictionary.
            m_Request.AddHeader(WebConfig.API_KEY_PARAM, GetAPIKey());
            var headers = GetHeaders();
            if (headers == null || headers.Count <= 0)
                return;

            foreach (var dictPair in headers)
            {
                m_Request.AddHeader(dictPair.Key, dictPair.Value);
            }
        }

        private bool CheckResponse(object response, int statusCode, ResponseStatus responseStatus, string errorMessage)
        {
            logger.Debug("Request:{0} Response statusCode:{1} errorMessage:{2}", m_Request.Resource, statusCode, errorMessage);
            if (IsRequestSuccessful(statusCode, responseStatus))
            {

                // The Handle hook runs before OnRequestComplete, so subclass state is already
                // updated when callers are notified.
                if (m_RawResponse)
                    HandleRawResponse((string)response);
                else
                    HandleResponse((TResponse) response);

                if (OnRequestComplete != null)
                    OnRequestComplete((TResponse)response);
                return true;
            }
            else
            {
                HandleError(errorMessage);
            }

            return false;
        }

        protected virtual void HandleResponse(TResponse data)
        {
        
        }

        protected virtual void HandleRawResponse(string data)
        {

        }

        protected virtual void HandleError(string message)
        {
            logger.Error("Error in web request:{0} Exception:{1}", m_Request.Resource, message);
            if (OnReqestError != null)
                OnReqestError(message);
            // The error callback has already run at this point; only the console write is skipped
            // when the message is null.
            if (message != null)
                Console.WriteLine("Error in web request:" + m_Request.ToString() + " Exception:" + message);
        }

        protected virtual void AddBody(RestRequest restRequest)
        {
  
        }

        public void AbortRequest()
        {
            // The handle is null before Execute and after the callback has run, so an abort only
            // reaches a request still in flight.
            if(m_AsyncHandle != null)
                m_AsyncHandle.Abort();
        }

        public void Dispose() {
            m_AsyncHandle = null;
        }

        private bool IsRequestSuccessful(int responseCode, ResponseStatus responseStatus) {
            // The lower bound is inclusive and the upper exclusive: 200 and 399 pass, while 400
            // fails. A dropped connection fails through responseStatus whatever the code.
            return 200 <= responseCode && responseCode < 400 && responseStatus == ResponseStatus.Completed;
        }
    }
}
