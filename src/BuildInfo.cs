namespace Keepsake.Launcher
{
    // The client this build is meant for: its version, the sha1 of the
    // release file and where that file is published.
    static class BuildInfo
    {
        /// <summary>
        /// Keep the version, the sha1 and the file name in ClientUrl in step with each other.
        /// </summary>
        public const string ClientVersion = "0.10.1";
        public const string ClientSha1 = "36af00f9d3e20ffd89b49ae905d48f54975db785";

        public const string ClientUrl = "https://modpack-site.example/client/keepsake-client-0.10.1.jar";
    }
}
