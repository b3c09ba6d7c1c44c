/*
 * Holds the fields of an available update and turns the ones shown to the user into a JSON object
 * for the page, adding the running client version.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>Описание доступного обновления.</summary>
    public class UpdateInfo
    {
        public string Version = "";
        public string Url     = "";
        public long   Size;
        public string Sha256  = "";
        public string Notes   = "";
        public string Released = "";

        /// <summary>
        /// Url and Sha256 are left out; size_mb converts bytes to MiB at one decimal, e.g.
        /// 5,767,168 bytes gives 5.5.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["version"]     = Version,
            ["current"]     = Licensing.ClientVersion,
            ["notes"]       = Notes,
            ["released"]    = Released,
            ["size_mb"]     = Math.Round(Size / 1048576.0, 1),
        };
    }
}
