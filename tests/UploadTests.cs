/*
 * TestConnection, DoAction and Cancel against the WebDAV server that scripts/webdav-server.sh
 * starts. The server's URL, served folder and users come from the WEBDAV_* variables
 * that the script's "run" sets; without them every test here fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivolix.Action.Example;
using Mivolix.Action.WebDAV;
using Xunit;

namespace Mivolix.Action.Tests
{
    /// <summary>
    /// Runs WebDavActionImpl against a live WebDAV server. Each test writes random local files into
    /// its own temporary folder, uploads them, and checks the served copies straight on disk under
    /// WEBDAV_ROOT. Env reads the server settings and throws when any of them is unset or empty.
    /// The random _prefix keeps the names apart from other tests and runs that share the served
    /// folder. Dispose deletes only the local folder, so the uploaded files stay on the server.
    /// </summary>
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh local folder, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _local = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Makes the names of this test's files and subfolder its own in the shared served folder.
        /// </summary>
        private readonly string _prefix = Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Directory.Delete(_local, true);
        }

        private static string Env(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset, so the test fails with a message that points to
            // the script.
            if (String.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(name + " is not set: run the tests through scripts/webdav-server.sh run");
            }
            return value;
        }

        /// <summary>
        /// When url is omitted, the action targets WEBDAV_URL. The connection tests pass their own
        /// URL to point valid credentials at a bad target.
        /// </summary>
        private static WebDavActionImpl NewAction(string userName, string password, string url = null)
        {
            WebDavActionImpl action = new WebDavActionImpl();
            action.TargetUri = new Uri(url ?? Env("WEBDAV_URL"));
            action.UserName = userName;
            action.Password = password;
            return action;
        }

        private static WebDavActionImpl NewAction()
        {
            return NewAction(Env("WEBDAV_USER"), Env("WEBDAV_PASSWORD"));
        }

        private static string MissingFolderUrl
        {
            get
            {
                return new Uri(new Uri(Env("WEBDAV_URL")), "../missing/").ToString();
            }
        }

        private static string LocalhostUrl
        {
            get
            {
                // Only the host changes: the scheme, port and path stay as in WEBDAV_URL.
                return new UriBuilder(Env("WEBDAV_URL")) { Host = "localhost" }.ToString();
            }
        }

        private ScannedFile AddFile(IAction action, string name, string hierachyFolder = null)
        {
            // The 4096 random bytes make each file's content its own, so the byte-for-byte
            // comparison can tell uploads apart. The prefix makes the name unique on the server.
            string path = Path.Combine(_local, _prefix + name);
            byte[] content = new byte[4096];
            new Random().NextBytes(content);
            File.WriteAllBytes(path, content);
            ScannedFile file = new ScannedFile(path, hierachyFolder);
            action.AddFile(file);
            return file;
        }

        private static string Served(ScannedFile file)
        {
            // A null HierachyFolder maps to the served root. Path.GetFileName drops the local
            // folder, because the test expects the served name to be the bare local file name.
            string folder = (string)file.GetProperty("HierachyFolder") ?? "";
            return Path.Combine(Env("WEBDAV_ROOT"), folder, Path.GetFileName(file.FileName));
        }

        [Fact]
        public void TestConnectionIsTrueOnlyForAnExistingFolderWithTheRightCredentials()
        {
            Assert.True(NewAction().TestConnection());
            // Both user accounts from the script must connect. The three failing cases are a wrong
            // password, a folder that does not exist, and the localhost host.
            Assert.True(NewAction(Env("WEBDAV_DOMAIN_USER"), Env("WEBDAV_DOMAIN_PASSWORD")).TestConnection());
            Assert.False(NewAction(Env("WEBDAV_USER"), "wrong").TestConnection());
            Assert.False(NewAction(Env("WEBDAV_USER"), Env("WEBDAV_PASSWORD"), MissingFolderUrl).TestConnection());
            Assert.False(NewAction(Env("WEBDAV_USER"), Env("WEBDAV_PASSWORD"), LocalhostUrl).TestConnection());
        }

        [Fact]
        public void DoActionUploadsEachFileIntoItsFolderAndReportsProgress()
        {
            WebDavActionImpl action = NewAction();
            List<string> progress = new List<string>();
            action.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage + " " + e.UserState);
            ScannedFile[] files =
            {
                AddFile(action, "a.pdf"),
                AddFile(action, "b.pdf", Path.Combine(_prefix + "new", "inner")),
                AddFile(action, "c.pdf"),
            };

            action.DoAction();

            foreach (ScannedFile file in files)
            {
                Assert.Equal(File.ReadAllBytes(file.FileName), File.ReadAllBytes(Served(file)));
            }
            // One event is expected per file, in the order the files were added. The percent is
            // files done times 100 over the file count, truncated: 1 of 3 gives 33, 2 of 3 gives
            // 66, 3 of 3 gives 100. UserState is the bare file name.
            Assert.Equal(new[] { "33 " + _prefix + "a.pdf", "66 " + _prefix + "b.pdf", "100 " + _prefix + "c.pdf" }, progress);
        }

        [Fact]
        public void AnExistingFileIsReplacedOnlyWithOverwriteFile()
        {
            WebDavActionImpl action = NewAction();
            ScannedFile file = AddFile(action, "a.pdf", _prefix);
            action.DoAction();
            // The second DoAction reuses the same file list, so the test expects the files to stay
            // added after a run.
            File.WriteAllText(file.FileName, "second scan");

            // Without OverwriteFile, the second run must throw TargetFileExistError and leave the
            // served copy as it was.
            ActionException refused = Assert.Throws<ActionException>(() => action.DoAction());
            Assert.Equal(Messages.TargetFileExistError(), refused.Message);
            Assert.NotEqual("second scan", File.ReadAllText(Served(file)));

            action.OverwriteFile = true;
            action.DoAction();
            Assert.Equal("second scan", File.ReadAllText(Served(file)));
        }

        [Fact]
        public void ServerErrorsAndLocalhostEndTheRunWithCannotConnectServer()
        {
            WebDavActionImpl wrongPassword = NewAction(Env("WEBDAV_USER"), "wrong");
            AddFile(wrongPassword, "a.pdf");
            WebDavActionImpl missingFolder = NewAction(Env("WEBDAV_USER"), Env("WEBDAV_PASSWORD"), MissingFolderUrl);
            AddFile(missingFolder, "b.pdf");
            WebDavActionImpl localhost = NewAction(Env("WEBDAV_USER"), Env("WEBDAV_PASSWORD"), LocalhostUrl);
            AddFile(localhost, "c.pdf");

            ActionException unauthorized = Assert.Throws<ActionException>(() => wrongPassword.DoAction());
            ActionException conflict = Assert.Throws<ActionException>(() => missingFolder.DoAction());
            ActionException refused = Assert.Throws<ActionException>(() => localhost.DoAction());

            // Server refusals are expected to give CannotConnectServer, then a newline, then text
            // that carries the status code: 401 for the wrong password, 409 for the missing
            // folder. The localhost run must give the bare message with nothing after it.
            Assert.StartsWith(Messages.CannotConnectServer() + "\n", unauthorized.Message);
            Assert.Contains("401", unauthorized.Message);
            Assert.StartsWith(Messages.CannotConnectServer() + "\n", conflict.Message);
            Assert.Contains("409", conflict.Message);
            Assert.Equal(Messages.CannotConnectServer(), refused.Message);
        }

        [Fact]
        public void CancelFromTheFirstProgressStopsAfterThatFile()
        {
            WebDavActionImpl action = NewAction();
            // Cancel is called from the first progress event. The test expects the first file to
            // be on the server and the second never to be sent.
            action.ProgressChanged += (sender, e) => action.Cancel();
            ScannedFile first = AddFile(action, "a.pdf");
            ScannedFile second = AddFile(action, "b.pdf");

            action.DoAction();

            Assert.True(File.Exists(Served(first)));
            Assert.False(File.Exists(Served(second)));
        }
    }
}
