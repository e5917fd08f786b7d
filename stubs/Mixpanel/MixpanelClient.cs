// Stand-in for the analytics client of mixpanel-csharp (not served here). Analytics is not rebuilt:
// the client keeps its token and sends nothing.
using System.Threading.Tasks;

namespace Mixpanel
{
    public class MixpanelClient
    {
        public string Token { get; }

        public MixpanelClient(string token)
        {
            Token = token;
        }

        /// <summary>Would send one event for distinctId with its properties; sends nothing here.</summary>
        public Task<bool> TrackAsync(string @event, object distinctId, object properties)
        {
            return Task.FromResult(true);
        }
    }
}
