/*
 * Plays the host program's part, and no more: fills a WebDavActionImpl as the host's settings
 * screen would, checks the connection, saves the settings, loads them back through ActionFactory,
 * adds the files and runs the upload, printing its progress.
 *   dotnet run --project example -- FOLDER_URL USER PASSWORD OVERWRITE(true|false) FILE...
 * A file given as a relative path such as scans/a.pdf goes into that subfolder of FOLDER_URL.
 */
using System;
using System.IO;
using Mivolix.Action.WebDAV;

namespace Mivolix.Action.Example
{
    /// <summary>
    /// A scanned file as the host hands it in.
    /// </summary>
    public class ScannedFile : IFileInfo
    {
        /// <summary>
        /// The subfolder to upload into, or null for the target folder itself.
        /// </summary>
        private readonly string _hierachyFolder;

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="fileName">the local file</param>
        /// <param name="hierachyFolder">the subfolder to upload into, or null</param>
        public ScannedFile(string fileName, string hierachyFolder)
        {
            FileName = fileName;
            _hierachyFolder = hierachyFolder;
        }

        /// <summary>
        /// The accessor of FileName.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets "HierachyFolder"; the host has no other property.
        /// </summary>
        public object GetProperty(string name)
        {
            return name == "HierachyFolder" ? _hierachyFolder : null;
        }
    }

    /// <summary>
    /// The console host.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: FOLDER_URL USER PASSWORD OVERWRITE(true|false) FILE...");
                return 2;
            }
            WebDavActionImpl settings = new WebDavActionImpl();
            settings.Name = "Example upload";
            settings.TargetUri = new Uri(args[0]);
            settings.UserName = args[1];
            settings.Password = args[2];
            settings.OverwriteFile = bool.Parse(args[3]);
            Console.WriteLine("TestConnection: " + settings.TestConnection());

            string settingsFile = Path.Combine(Path.GetTempPath(), "webdav-action.xml");
            settings.Save(settingsFile);
            Console.WriteLine("Settings saved to " + settingsFile);

            ActionFactory factory = new ActionFactory();
            if (!factory.IsSupportedType(settings.TypeId))
            {
                Console.Error.WriteLine("The factory does not support this action type.");
                return 1;
            }
            IAction action = factory.Create(settings.TypeId, settingsFile);
            for (int i = 4; i < args.Length; i++)
            {
                action.AddFile(new ScannedFile(Path.GetFullPath(args[i]), Path.GetDirectoryName(args[i])));
            }
            action.ProgressChanged += (sender, e) =>
                Console.WriteLine(e.ProgressPercentage + "% " + e.UserState);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                action.Cancel();
            };
            try
            {
                action.DoAction();
            }
            catch (ActionException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("Done.");
            return 0;
        }
    }
}
