namespace FenleLio.Connector.SSO.Plugin
{
    internal static class Constants
    {
        // The lines that open and close the service's block in the hosts file; hosts-file comments.
        public const string BeginMarker = "# BEGIN FenleLio.Connector.SSO";
        public const string EndMarker = "# END FenleLio.Connector.SSO";
    }
}
