namespace Obrotro.MetaInstaller
{
    /// <summary>
    ///  Enumeration for WEM infrastructure types. Each type stands for a kind of service
    /// </summary>
    public enum WemInfrastructureType
    {
        /// <summary>
        /// Undefined is the default value and is treated as cloud by the WEM agent component.
        /// </summary>
        Undefined = 0,
        Cloud = 1,
        OnPrem = 2
    }
}
