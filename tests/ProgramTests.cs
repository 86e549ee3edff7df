/*
 * Exercises JSModelGenerator's Program.Main end to end against the CrmServer stub. Each test gets
 * a fresh temporary folder as the current directory and a stub server on a free loopback port,
 * loaded from organization.xml. A test writes .jsconfig files that point at that server and
 * folder, then runs Main with the console redirected. It then checks the printed text, the
 * captured error stream and the scripts written into the folder. Tests run one at a time because
 * they change process-wide state: the current directory and the console streams.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JSModelGenerator.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string Help = " /p - Prompt for credentials.";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _startFolder = Environment.CurrentDirectory;
        private readonly ServiceHost _server;
        private readonly int _port;
        /// <summary>
        /// Holds the error stream of the latest Run call only, so it is asserted right after that
        /// call.
        /// </summary>
        private string _error;

        public ProgramTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;

            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped again so the stub server can open on that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // organization.xml is loaded from the test assembly's own directory, not from the
            // temporary current directory.
            _server = CrmServer.Program.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organization.xml"), _port);
        }

        public void Dispose()
        {
            _server.Close();
            // The start directory is restored before the delete, because until then the folder
            // being deleted is still the current directory.
            Environment.CurrentDirectory = _startFolder;
            Directory.Delete(_folder, true);
        }

        private string Run(string input, params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            // The original streams are kept so the finally block can put them back even when Main
            // throws; otherwise later tests would write into this test's buffers.
            var stdout = Console.Out;
            var stderr = Console.Error;
            var stdin = Console.In;
            Console.SetOut(output);
            Console.SetError(error);
            Console.SetIn(new StringReader(input));
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Console.SetIn(stdin);
            }
            // Reached only when Main returns normally; if it throws, the exception propagates and
            // _error keeps its earlier value.
            _error = error.ToString();
            return output.ToString();
        }

        private void WriteConfig(string name, string entities)
        {
            // The entity markup is inserted as given, so a test can pass malformed or partial
            // Entity elements; CrmServer is the base address only, without the service path.
            File.WriteAllText(Path.Combine(_folder, name),
                "<JsConfig CrmServer=\"http://127.0.0.1:" + _port + "\" JsDirectory=\"" + _folder + "\"><Entities>" + entities + "</Entities></JsConfig>");
        }

        private string Script(string name)
        {
            return File.ReadAllText(Path.Combine(_folder, name));
        }

        [Theory]
        [InlineData(0, "No .jsconfig file found.")]
        [InlineData(2, "More than one .jsconfig file found.")]
        public void DefaultConfigNeedsExactlyOneFile(int files, string message)
        {
            // With 0 no file is written; with 2, 0.jsconfig and 1.jsconfig are written, so Main
            // with no /i argument must find exactly one.
            for (int i = 0; i < files; i++)
                WriteConfig(i + ".jsconfig", "");

            Assert.Contains(message, Run(""));
        }

        [Theory]
        [InlineData("/x:1")]
        [InlineData("/x")]
        public void UnknownArgumentIsReportedWithHelpAndNothingRead(string arg)
        {
            var output = Run("", arg);

            // The error stream must hold exactly this one line, so no other error text may be
            // written.
            Assert.Equal("Invalid Argument: \"" + arg + "\"" + Environment.NewLine, _error);
            Assert.Contains(Help, output);
            Assert.DoesNotContain("error has occurred", output);
        }

        [Fact]
        public void HelpSwitchPrintsHelpWithoutError()
        {
            var output = Run("", "/h");

            Assert.Equal("", _error);
            Assert.Contains(Help, output);
            Assert.DoesNotContain("error has occurred", output);
        }

        [Fact]
        public void PromptSwitchAsksForCredentialsThenReadsConfig()
        {
            var output = Run("user" + Environment.NewLine + "secret" + Environment.NewLine, "/p");

            // The two prompts appear back to back because the typed answers come from the
            // redirected input and are not echoed into the captured output.
            Assert.StartsWith("User Name: Password: ", output);
            Assert.Contains("No .jsconfig file found.", output);
        }

        [Fact]
        public void GeneratesModelIntoScriptAndReplacesItOnNextRun()
        {
            WriteConfig("account.jsconfig", "<Entity EntityName=\"account\" />");
            File.WriteAllText(Path.Combine(_folder, "account.js"), "function onLoad() {}");

            // The first run inserts the model; the second run, given the file by /i, must print
            // nothing and replace that model rather than add a second one.
            Run("");
            // A config that another reader holds open, sharing it for reading only, is still read.
            using (File.Open(Path.Combine(_folder, "account.jsconfig"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal("", Run("", "/i:" + Path.Combine(_folder, "account.jsconfig")));
            var script = Script("account.js");

            Assert.StartsWith("function onLoad() {}", script);
            // Splitting on the start marker and dropping the text before the first one leaves one
            // piece per marker, so exactly one piece means exactly one model block.
            Assert.Single(script.Split(new[] { "// START MODEL GENERATOR" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("var attributesIds=['name','telephone1','description'];", script);
            Assert.Contains("var tabsIds=['general','details'];", script);
            Assert.Contains("Form.Sections.accountinformation=new XrmSection('general', 'account information');", script);
            Assert.Contains("Form.Sections.description=new XrmSection('details', 'description');", script);
            Assert.Contains("var navigationIds=['navContacts'];", script);
            Assert.EndsWith("// END MODEL GENERATOR" + Environment.NewLine, script);
            Assert.False(File.Exists(Path.Combine(_folder, "account.js.bak")));
        }

        [Fact]
        public void ListedIdsLimitTheModel()
        {
            // The attribute Id is given in upper case, yet the model is expected to list it in
            // lower case; FileName form sends the output to form.js.
            WriteConfig("a.jsconfig", "<Entity EntityName=\"account\" FormName=\"Account\" FileName=\"form\" IncludeAllAttributes=\"false\" IncludeAllTabs=\"false\" IncludeAllSections=\"false\" IncludeAllLeftNavs=\"false\">"
                + "<Attributes><Attribute Id=\"TELEPHONE1\" /></Attributes><Sections><Section Id=\"description\" /></Sections></Entity>");
            File.WriteAllText(Path.Combine(_folder, "form.js"), "");

            Run("");
            var script = Script("form.js");

            Assert.Contains("var attributesIds=['telephone1'];", script);
            Assert.DoesNotContain("Form.Tabs", script);
            Assert.DoesNotContain("accountinformation", script);
            Assert.Contains("Form.Sections.description=new XrmSection('details', 'description');", script);
            Assert.DoesNotContain("Form.Navigation", script);
        }

        [Fact]
        public void FailedEntityKeepsItsScriptAndOthersGoOn()
        {
            // Four entities in order: one without EntityName, contact, which the data file lacks,
            // account with a script file that does not exist, and a valid account. Only the last
            // should get a model.
            WriteConfig("a.jsconfig", "<Entity /><Entity EntityName=\"contact\" /><Entity EntityName=\"account\" FileName=\"missing\" /><Entity EntityName=\"account\" />");
            File.WriteAllText(Path.Combine(_folder, "contact.js"), "var keep;");
            File.WriteAllText(Path.Combine(_folder, "account.js"), "");

            var output = Run("");

            Assert.StartsWith("EntityName not found.", output);
            Assert.Contains("Could not find entity contact.", output);
            // The entity the server rejects leaves its script untouched and creates no backup
            // file.
            Assert.Equal("var keep;", Script("contact.js"));
            Assert.False(File.Exists(Path.Combine(_folder, "contact.js.bak")));
            Assert.Contains("Could not find file", output);
            Assert.Contains("// START MODEL GENERATOR", Script("account.js"));
        }
    }
}
