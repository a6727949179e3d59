namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A URL that a component's service listens on, with its SSL form when it has one, and the
    /// path part that HttpApi uses to find an existing reservation for the same service.
    /// </summary>
    public class ComponentUrl
    {
        public string Url { get; set; }
        public string SslUrl { get; set; }
        public string Path { get; set; }
    }
}
