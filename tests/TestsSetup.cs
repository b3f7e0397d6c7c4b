using Xunit;

// The stand-in's form-file folder is one setting for the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    // A test's own database: the form files of tests/data/<name>/forms (none without forms), a context named
    // by the test and its tables created; Dispose closes the database.
    internal sealed class TestDatabase : System.IDisposable
    {
        public TestDatabase(string name, bool withForms = true)
        {
            StandIn.FormFiles.Folder = withForms ? System.IO.Path.Combine(System.AppContext.BaseDirectory, "data", name, "forms") : null;
            this.Context = new Kingdee.BOS.Context { DBId = "tests_" + name, UserLocale = System.Globalization.CultureInfo.GetCultureInfo(2052) };
            StandIn.Database.CreateTables(this.Context);
        }

        public Kingdee.BOS.Context Context { get; }

        public void Dispose()
        {
            StandIn.Database.Close(this.Context);
        }
    }

    internal static class TestScenario
    {
        // Runs the scenario tests/data/<name>/<name>.json.
        public static string[] Run(string name)
        {
            return RunFile(name, name + ".json");
        }

        // Runs the scenario at the path under tests/data with the invariant culture, since the date validators
        // format dates with ToShortDateString, and returns its output lines.
        public static string[] RunFile(params string[] path)
        {
            System.IO.StringWriter output = new System.IO.StringWriter();
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            int exitCode;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                exitCode = Enterprise.Example.Scenario.Run(Path(path), output);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(0, exitCode);
            return output.ToString().Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        // Runs a copy of the scenario tests/data/<name>/<file> in which each text is replaced by the one after it.
        public static string[] RunChanged(string name, string file, params string[] replacements)
        {
            string text = System.IO.File.ReadAllText(Path(name, file));
            for (int i = 0; i < replacements.Length; i += 2)
            {
                Assert.Contains(replacements[i], text);
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            System.IO.File.WriteAllText(Path(name, "Changed." + file), text);
            return RunFile(name, "Changed." + file);
        }

        public static string Path(params string[] path)
        {
            return System.IO.Path.Combine(System.AppContext.BaseDirectory, "data", System.IO.Path.Combine(path));
        }
    }
}
