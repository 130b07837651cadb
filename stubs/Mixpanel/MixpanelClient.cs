/*
 * Stand-in for the mixpanel-csharp package (namespace Mixpanel), which the package registry does
 * not serve. Mixpanel is an analytics service: this client keeps the calls that Utility makes and
 * sends nothing.
 */
using System.Threading.Tasks;

namespace Mixpanel
{
    public class MixpanelClient
    {
        private readonly string m_Token;

        public MixpanelClient(string token)
        {
            m_Token = token;
        }

        /// <summary>
        /// Would set the properties of a user profile; the stand-in sends nothing and reports failure.
        /// </summary>
        public Task<bool> PeopleSetAsync(string distinctId, object properties)
        {
            return Task.FromResult(false);
        }
    }
}
