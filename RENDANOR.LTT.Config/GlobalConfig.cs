using System;
using System.IO;
using System.Xml.Linq;
using MySqlConnector;

namespace RENDANOR.LTT.Config
{
    /// <summary>
    /// The main program's settings that the tool reads, and the database jobs that use them.
    /// </summary>
    public static class GlobalConfig
    {
        // The main program's config folder; the tool sits beside the main program.
        public static string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");

        public static string DbName = "ltt";
        public static string ConnectionString = "Server=localhost;Port=3306;User ID=ltt;Password=ltt";

        public static void LoadMainConfig(bool createIfMissing)
        {
            string file = Path.Combine(ConfigPath, "MainConfig.xml");
            if (File.Exists(file))
            {
                XElement root = XElement.Load(file);
                DbName = (string)root.Element("DbName") ?? DbName;
                ConnectionString = (string)root.Element("ConnectionString") ?? ConnectionString;
            }
            else if (createIfMissing)
            {
                Directory.CreateDirectory(ConfigPath);
                new XElement("MainConfig", new XElement("DbName", DbName),
                    new XElement("ConnectionString", ConnectionString)).Save(file);
            }
        }

        public static string ExportConfiguration(string file)
        {
            return RunBackup(backup => backup.ExportToFile(file));
        }

        public static string ExecuteSqlScript(string sqlFile)
        {
            return RunBackup(backup => backup.ImportFromFile(sqlFile));
        }

        // Opens the database DbName and runs the job on it; returns "" when done, else the error's message.
        static string RunBackup(Action<MySqlBackup> job)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(ConnectionString) { Database = DbName };
                using (var connection = new MySqlConnection(builder.ConnectionString))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    job(new MySqlBackup(command));
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
