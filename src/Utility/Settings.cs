/*
 * Keeps settings in a JSON file at the application root. The constructor and GetSettings create
 * the file with default values when it is missing, and reads return the parsed content as a
 * dynamic object. The file location comes from ToApplicationPath, which derives the root from the
 * assembly's location.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;


namespace subscribe.Utility
{
    class Settings
    {
        string _path = ToApplicationPath("settings.json");

        public Settings()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    SetSettings();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        public object SetSettings()
        {
            using FileStream fs = File.Create(_path);
            var obj = new
            {
                id = "UNSET",
                deviceId = "UNSET",
                host = "172.25.3.1",
                contentPath = "/WelveRen/MMS/TalvaLin",
                topicPrefix = "#",
                username = "talvaLin",
                password = "CHANGE_ME",
                port = 5000,
                deviceName = "UNSET",
                areaName = "UNSET",
                topic = "status",
                topicIn = "commands",
                statusReportInterval = 5000
            };
            var setJsonString = JsonConvert.SerializeObject(obj);
            byte[] data = new System.Text.UTF8Encoding(true).GetBytes(setJsonString);
            fs.Write(data, 0, data.Length);
            return obj;
        }

        public dynamic GetSettings()
        {
            if (!File.Exists(_path))
            {
                SetSettings();
            }
            using (StreamReader reader = File.OpenText(_path))
            {
                var fileContent = "";

                fileContent = reader.ReadToEnd();
                // With no target type, a JSON object comes back as a JObject whose fields callers
                // read dynamically.
                return JsonConvert.DeserializeObject(fileContent);
            }
        }
        public static string ToApplicationPath(string fileName)
        {
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            // Matches from a drive letter up to, but not including, the first bin folder, and
            // skips a letter preceded by fil, as in file:\. Example: file:\C:\app\bin\Debug gives
            // C:\app. With no match, the result is the bare file name, which is resolved against
            // the working directory.
            Regex appPathMatcher = new Regex(@"(?<!fil)[A-Za-z]:\\+[\S\s]*?(?=\\+bin)");
            string appRoot = appPathMatcher.Match(appPath).Value;
            return Path.Combine(appRoot, fileName);
        }
    }
}
