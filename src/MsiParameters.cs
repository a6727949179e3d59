using System.Collections.Generic;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The PROPERTY=value list passed to the Windows Installer. A value with a space or a quote is
    /// quoted, and quotes inside it are doubled, as the Windows Installer command line expects.
    /// </summary>
    public class MsiParameters
    {
        private readonly List<string> parameters = new List<string>();

        public void Append(string property, string value)
        {
            value = value ?? string.Empty;
            if (value.Length == 0 || value.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
            {
                value = "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            parameters.Add(property + "=" + value);
        }

        public override string ToString()
        {
            return string.Join(" ", parameters);
        }
    }
}
