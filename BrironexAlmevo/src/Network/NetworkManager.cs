/*
 * Checks that a fixed list of hosts can be reached, in two separate ways, and raises a
 * network-issue external event on the first failure. CheckDomain pings each host up to three times
 * and stops at the first one that never answers. CheckUrl sends a HEAD request to one URL at a
 * time and moves to the next from the completion callback, with urlIndex holding its place. The
 * class is a lazily created singleton whose constructor creates the external event.
 */
using Autodesk.Revit.UI;
using NLog;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.WebRequest;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Brironex.Almevo.Network
{
    class NetworkManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private static NetworkManager instance = null;
        /// <summary>
        /// This is the position of the URL that CheckUrl is on, shared by CheckUrl and its
        /// callbacks.
        /// </summary>
        private int urlIndex = 0;
        private ExternalEvent networkIssueEvent;
        private List<string> urls = new List<string>{
                                        "http://plugins.example/index.html",
                                        "https://data.example/",
                                        "http://opt.example/",
                                        "https://assets.example/index.html"
                                    };
        
        private NetworkManager() {
            NetworkIssueEventHandler networkIssueEventHandler = new NetworkIssueEventHandler();
            networkIssueEvent = ExternalEvent.Create(networkIssueEventHandler);
        }

        public static NetworkManager Instance() {
            if(instance == null) {
                instance = new NetworkManager();
            }

            return instance;
        }

        public void CheckDomain() {
            Ping pingSender = new Ping();
            try
            {
                foreach (string url in urls)
                {
                    PingReply reply = null;
                    // For example, a host that fails twice and then answers passes; a host that
                    // fails all three attempts raises the event and ends the check.
                    for (int i = 0; i < 3; i++)
                    {
                        // Only the host part of each URL is pinged, so its scheme and path play no
                        // part here.
                        reply = pingSender.Send(new Uri(url).Host);
                        if (reply.Status == IPStatus.Success)
                        {
                            // Atleast one ping was successfull
                            // Do not check further
                            break;
                        }
                    }
                    if (reply.Status != IPStatus.Success)
                    {
                        // Failed to ping one of the hosts
                        // Do not check further
                        networkIssueEvent.Raise();
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a host that cannot be resolved, is logged and also raises
                // the network-issue event.
                logger.Error("Pinging error: " + ex.Message);
                networkIssueEvent.Raise();
            }
            finally
            {
                // The Ping object is disposed on every path, including the early return after a
                // failed host.
                pingSender.Dispose();
            }
        }

        public void CheckUrl() {
            HeadRequest request = new HeadRequest(urls[urlIndex]);
            request.OnRequestComplete += OnRequestComplete;
            request.OnReqestError += OnRequestError;
            request.Execute();
        }

        private void OnRequestError(string message) {
            // An error ends the chain with urlIndex still on the failing URL, so the next CheckUrl
            // starts from that URL.
            networkIssueEvent.Raise();
        }

        private void OnRequestComplete(object obj) {
            logger.Debug("Request complete :{0}", urls[urlIndex]);
            // Once all URLs complete, urlIndex goes back to the first, so a later CheckUrl starts
            // the list again.
            urlIndex++;
            // With four URLs, the completions at indexes 0, 1 and 2 each request the next URL, and
            // the completion at index 3 ends the chain.
            if (urlIndex < urls.Count) {
                CheckUrl();
            } else {
                urlIndex = 0;
            }
        }
    }
}
