// Stand-in of the host SDK (not the host's code): configuration of the host server.
using System;
using System.IO;

namespace Thermo.Magellan.BL.Processing
{
    public static partial class ServerConfiguration
    {
        /// <summary>Folder that holds the external tools (apQuant/…); a setting pointing at this machine:
        /// the environment variable GARSANO_TOOLS_DIRECTORY, else the folder of the running program.</summary>
        public static string ToolsDirectory { get; set; } =
            Environment.GetEnvironmentVariable("GARSANO_TOOLS_DIRECTORY") ?? AppDomain.CurrentDomain.BaseDirectory;
    }
}
