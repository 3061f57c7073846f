/*
 * Wraps Moodle web-service functions: finding, creating and updating a user, setting a custom
 * profile field, enrolling and unenrolling, and reading a course grade. Every public method builds
 * its form fields and hands them to Call, which adds the token, function name and JSON format,
 * posts to the site's REST endpoint and returns the raw answer. Users are keyed by their DPI as
 * Moodle username, and their e-mail is read from the linked application user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Application.Settings;
using Domain;
using Newtonsoft.Json.Linq;
using Persistence;

namespace Application.ExternalServices
{
    // Moodle's web-service REST endpoint (<SiteUrl>/webservice/rest/server.php). Moodle's course id is the edition id.
    public class Moodle(HttpClient http, DataContext context)
    {
        public Task<string> searchUserByDpi(string dpi)
        {
            // Matches on username, the field CreateMoodleUser fills with the DPI, so it finds the
            // user created for that DPI.
            return Call("core_user_get_users_by_field", new Dictionary<string, string> { ["field"] = "username", ["values[0]"] = dpi });
        }

        public Task<string> CreateMoodleUser(SGPersona persona, string password)
        {
            return Call("core_user_create_users", new Dictionary<string, string>
            {
                ["users[0][username]"] = persona.DPI,
                ["users[0][password]"] = password,
                ["users[0][firstname]"] = persona.Nombres,
                ["users[0][lastname]"] = persona.Apellidos,
                ["users[0][email]"] = EmailOf(persona)
            });
        }

        public Task<string> updateMoodleUser(SGPersona persona, int userId)
        {
            // Only names and e-mail are sent; username and password stay as they are in Moodle.
            return Call("core_user_update_users", new Dictionary<string, string>
            {
                ["users[0][id]"] = userId.ToString(),
                ["users[0][firstname]"] = persona.Nombres,
                ["users[0][lastname]"] = persona.Apellidos,
                ["users[0][email]"] = EmailOf(persona)
            });
        }

        // throwOnError: throw when Moodle answers an exception (callers retry on it); otherwise its raw answer is returned.
        public Task<string> enrollStudentToCourse(string roleId, string userId, string courseId, bool throwOnError)
        {
            return Call("enrol_manual_enrol_users", new Dictionary<string, string>
            {
                ["enrolments[0][roleid]"] = roleId,
                ["enrolments[0][userid]"] = userId,
                ["enrolments[0][courseid]"] = courseId
            }, throwOnError);
        }

        public Task<string> UpdateUserCustomField(string userId, string field, string value)
        {
            return Call("core_user_update_users", new Dictionary<string, string>
            {
                ["users[0][id]"] = userId,
                ["users[0][customfields][0][type]"] = field,
                ["users[0][customfields][0][value]"] = value
            });
        }

        public Task<string> UnenrollStudent(int userId, int courseId)
        {
            return Call("enrol_manual_unenrol_users", new Dictionary<string, string>
            {
                ["enrolments[0][userid]"] = userId.ToString(),
                ["enrolments[0][courseid]"] = courseId.ToString()
            });
        }

        // The student's final grade in the course (the course total's graderaw); null when there is none.
        public async Task<double?> GetGrade(int userId, int courseId)
        {
            string answer = await Call("gradereport_user_get_grade_items", new Dictionary<string, string>
            {
                ["courseid"] = courseId.ToString(),
                ["userid"] = userId.ToString()
            });
            // Walks usergrades[0].gradeitems to the item whose itemtype is course; for
            // {"usergrades":[{"gradeitems":[{"itemtype":"mod"},{"itemtype":"course","graderaw":85.5}]}]}
            // the result is 85.5, and any missing step yields null.
            var total = (JToken.Parse(answer) as JObject)?["usergrades"]?.FirstOrDefault()?["gradeitems"]?
                .FirstOrDefault(i => (string)i["itemtype"] == "course")?["graderaw"];
            // A graderaw that is present but JSON null also gives null, since Value<double> cannot
            // convert it.
            return total == null || total.Type == JTokenType.Null ? (double?)null : total.Value<double>();
        }

        private string EmailOf(SGPersona persona)
        {
            // Empty string when the persona's AppUserId matches no user or that user has no
            // e-mail.
            return context.Users.Where(u => u.Id == persona.AppUserId).Select(u => u.Email).FirstOrDefault() ?? string.Empty;
        }

        private async Task<string> Call(string function, Dictionary<string, string> parameters, bool throwOnError = true)
        {
            // Writes into the caller's dictionary, overwriting any keys of the same name.
            parameters["wstoken"] = AppSettings.Current.TokenMoodle;
            parameters["wsfunction"] = function;
            parameters["moodlewsrestformat"] = "json";
            string url = AppSettings.Current.SiteUrl.TrimEnd('/') + "/webservice/rest/server.php";
            using var response = await http.PostAsync(url, new FormUrlEncodedContent(parameters));
            string answer = await response.Content.ReadAsStringAsync();
            // With throwOnError false neither the HTTP status nor a Moodle exception is checked;
            // the caller gets the body as it came.
            if (throwOnError)
            {
                response.EnsureSuccessStatusCode();
                // Moodle reports failures as a JSON object with an exception key; successful
                // answers may be arrays, which are not parsed here because JObject.Parse rejects
                // them.
                var error = answer.TrimStart().StartsWith("{") ? JObject.Parse(answer) : null;
                if (error?["exception"] != null)
                {
                    throw new Exception((string)error["message"]);
                }
            }
            return answer;
        }
    }
}
