using System.Collections.Generic;

namespace Obrotro.MetaInstaller.Vda
{
    /// <summary>
    /// The VDA setup program's command line, with its own switches: WEBSOCKETTOKEN, SERVERVDI and
    /// NO_MEDIAFOUNDATION_ACK.
    /// </summary>
    public class VdaArgumentParser : SetupArgumentParser
    {
        private const string WebSocketToken = "WEBSOCKETTOKEN";
        private const string ServerVdi = "SERVERVDI";
        private const string NoMediaFoundationAck = "NO_MEDIAFOUNDATION_ACK";

        public VdaArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
            OptionThrows.Add(WebSocketToken, false);
            OptionThrows.Add(ServerVdi, false);
            OptionThrows.Add(NoMediaFoundationAck, false);
            AddSwitchHelp("/" + WebSocketToken, "token", "Enrols the machine for web socket connections with this token.");
            AddSwitchHelp("/" + ServerVdi, "", "Installs the desktop VDA on a server.");
            AddSwitchHelp("/" + NoMediaFoundationAck, "", "Goes on although the Windows Media feature is not installed.");
        }

        protected override void ParseProductArgument(string arg)
        {
            switch (arg)
            {
                case WebSocketToken:
                    // The token is taken off the command line (the log masks it); the machine is
                    // then set up for web socket connections.
                    GetNextArgumentAsString(false);
                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.WebSocket;
                    break;
                case ServerVdi:
                    InstallationEnvironment.UserPrefs.IsServerVdi = true;
                    break;
                case NoMediaFoundationAck:
                    InstallationEnvironment.UserPrefs.UserOverridenMediaFeature = true;
                    break;
                default:
                    base.ParseProductArgument(arg);
                    break;
            }
        }
    }
}
