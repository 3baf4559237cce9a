/*
 * Gives every instance access to one static AppResources object through the LocalizedResources
 * property, so all instances share the same resources.
 */
using braravex.w7p.mtsbalance.resources;

namespace braravex.w7p.mtsbalance
{
    public class LocalizedStrings
    {
        public LocalizedStrings()
        {
        }

        private static AppResources localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return localizedResources; } }
    }
}
