/*
 * Runs GlobalConfig against a live MySQL server, using the settings loaded from the config folder
 * beside the test binaries. Tests seed and read tables through Query, which opens its own
 * connection the same way RunBackup does, so both see the same database. Export and import must
 * return "" on success and a non-empty message on failure.
 */
using System;
using System.IO;
using MySqlConnector;
using RENDANOR.LTT.Config;
using Xunit;

namespace RENDANOR.LTT.Config.Tests
{
    // One class, so the tests that change GlobalConfig's static settings never run at the same time.
    public class GlobalConfigTests
    {
        /// <summary>
        /// Read once, before any test points ConfigPath at a temp folder, so the constructor can
        /// put the path back.
        /// </summary>
        static readonly string DefaultConfigPath = GlobalConfig.ConfigPath;

        // Each test starts from the sample config, loaded as the window loads it.
        public GlobalConfigTests()
        {
            GlobalConfig.ConfigPath = DefaultConfigPath;
            GlobalConfig.LoadMainConfig(false);
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, so results for the DDL and
        /// INSERT statements are ignored.
        /// </summary>
        static object Query(string sql, string value = null)
        {
            var builder = new MySqlConnectionStringBuilder(GlobalConfig.ConnectionString) { Database = GlobalConfig.DbName };
            using var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@value", value);
            return command.ExecuteScalar();
        }

        [Fact]
        public void LoadMainConfig_ReadsTheFile_AndWritesNoneWhenMissing()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "MainConfig.xml"),
                "<MainConfig><DbName>other</DbName><ConnectionString>Server=elsewhere</ConnectionString></MainConfig>");
            GlobalConfig.ConfigPath = folder;
            GlobalConfig.LoadMainConfig(false);
            Assert.Equal("other", GlobalConfig.DbName);
            Assert.Equal("Server=elsewhere", GlobalConfig.ConnectionString);

            // With createIfMissing false, a missing file leaves the values from the previous load
            // in place and creates no folder.
            GlobalConfig.ConfigPath = Path.Combine(folder, "missing");
            GlobalConfig.LoadMainConfig(false);
            Assert.Equal("other", GlobalConfig.DbName);
            Assert.False(Directory.Exists(GlobalConfig.ConfigPath));
        }

        [Fact]
        public void Export_WritesTableAndRows_AndLoadingItBringsThemBack()
        {
            Query("DROP TABLE IF EXISTS exported");
            Query("CREATE TABLE exported (name VARCHAR(50))");
            Query("INSERT INTO exported VALUES (@value)", "first row");
            string file = Path.GetTempFileName();

            Assert.Equal("", GlobalConfig.ExportConfiguration(file));
            string script = File.ReadAllText(file);
            Assert.Contains("CREATE TABLE", script);
            Assert.Contains("first row", script);

            // Dropping the table means the final query only succeeds if the exported script
            // recreates it.
            Query("DROP TABLE exported");
            Assert.Equal("", GlobalConfig.ExecuteSqlScript(file));
            Assert.Equal("first row", Query("SELECT name FROM exported"));
        }

        [Fact]
        public void ExecuteSqlScript_RunsEveryStatement()
        {
            string file = Path.GetTempFileName();
            // The 'a;b' literal holds a semicolon, so a script split on every ';' would break that
            // insert; COUNT(*) comes back as a long.
            File.WriteAllText(file, "DROP TABLE IF EXISTS loaded;\nCREATE TABLE loaded (name VARCHAR(50));\n"
                + "INSERT INTO loaded VALUES ('a;b');\nINSERT INTO loaded VALUES ('c');\n");
            Assert.Equal("", GlobalConfig.ExecuteSqlScript(file));
            Assert.Equal(2L, Query("SELECT COUNT(*) FROM loaded"));
            Assert.Equal(1L, Query("SELECT COUNT(*) FROM loaded WHERE name = @value", "a;b"));
        }

        [Fact]
        public void Errors_ComeBackAsMessages()
        {
            // Both failures are caught inside RunBackup and come back as the exception's message.
            Assert.NotEmpty(GlobalConfig.ExecuteSqlScript(""));
            // An unknown database makes the connection fail.
            GlobalConfig.DbName = "no_such_db";
            Assert.NotEmpty(GlobalConfig.ExportConfiguration(Path.GetTempFileName()));
        }
    }
}
