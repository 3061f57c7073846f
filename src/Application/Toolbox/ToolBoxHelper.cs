using System;
using System.Linq;
using Application.Settings;
using Newtonsoft.Json.Linq;

namespace Application.Toolbox
{
    public class ToolBoxHelper
    {
        // True when both the Moodle site and its web-service token are configured.
        public bool CheckConfMoodle()
        {
            var settings = AppSettings.Current;
            return settings != null
                && !string.IsNullOrWhiteSpace(settings.SiteUrl)
                && !string.IsNullOrWhiteSpace(settings.TokenMoodle);
        }

        // The first user's id in Moodle.searchUserByDpi's answer (a JSON array of users); 0 when none or unparsable.
        public int getIdUser(string output)
        {
            try
            {
                var id = (JToken.Parse(output) as JArray)?.FirstOrDefault()?["id"];
                return id == null ? 0 : id.Value<int>();
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
