/*
 * Builds service URLs by inserting the endpoint name into a base template taken from
 * RELAY_SERVICE_ENDPOINT, or a built-in default when unset.
 */
namespace GeneralsOnlineRelay
{
    // ServiceHelper class to manage service endpoints
    public static class ServiceHelper
    {
        private static string m_baseEndpoint = Environment.GetEnvironmentVariable("RELAY_SERVICE_ENDPOINT") ?? "https://cloud.relay-service.example:9000/cloud/env:prod:token:relay/{0}";

        public static string GetEndpoint(string epuri)
        {
            return string.Format(m_baseEndpoint, epuri);
        }
    }
}
