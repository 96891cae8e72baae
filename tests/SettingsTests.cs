/*
 * WebDavActionImpl.Save writes the settings file and ActionFactory.Create reads it
 * back through ReadXml.
 */
using System;
using System.IO;
using Mivolix.Action.WebDAV;
using Xunit;

namespace Mivolix.Action.Tests
{
    /// <summary>
    /// Round-trips the settings of a WebDavActionImpl through one temporary file: each test fills
    /// the file, either by Save or by writing the XML by hand, then reads it back with
    /// ActionFactory.Create and compares the loaded settings. xUnit builds a new instance for each
    /// test, so each test gets its own file, and Dispose deletes it afterwards.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates the empty file right away, so Save and File.WriteAllText
        /// write over a file that already exists.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_file);
        }

        private WebDavActionImpl SaveAndLoad(WebDavActionImpl saved)
        {
            saved.Save(_file);
            // Create returns an IAction, so the cast relies on the factory giving back a
            // WebDavActionImpl for this TypeId; a null result for an unsupported type casts to
            // null and fails at the first assert.
            return (WebDavActionImpl)new ActionFactory().Create(saved.TypeId, _file);
        }

        [Fact]
        public void SaveThenCreateGivesEverySettingBack()
        {
            WebDavActionImpl saved = new WebDavActionImpl();
            saved.Name = "Scans";
            saved.UserName = @"OFFICE\clerk";
            saved.Password = "s3cret pass";
            saved.OverwriteFile = true;
            saved.TargetUri = new Uri("http://127.0.0.1:8089/scans/");

            WebDavActionImpl loaded = SaveAndLoad(saved);

            // The raw XML is checked as well as the loaded values: the bool must stand as
            // XmlConvert writes it, and the password text must not appear, since XmlValueWriter
            // stores it as Base64 of its UTF-8 bytes.
            string xml = File.ReadAllText(_file);
            Assert.Contains("<OverwriteFile>true</OverwriteFile>", xml);
            Assert.DoesNotContain("s3cret", xml);
            Assert.Equal(saved.Name, loaded.Name);
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal(saved.UserName, loaded.UserName);
            Assert.Equal(saved.Password, loaded.Password);
            Assert.True(loaded.OverwriteFile);
            Assert.Equal(saved.TargetUri, loaded.TargetUri);
        }

        [Fact]
        public void EmptyUserNameAndPasswordComeBackEmpty()
        {
            WebDavActionImpl saved = new WebDavActionImpl();
            saved.Name = "Anonymous";
            // Empty strings make an empty Base64 text, and the test expects them to load back as
            // empty strings rather than null.
            saved.UserName = "";
            saved.Password = "";
            saved.TargetUri = new Uri("http://127.0.0.1:8089/scans/");

            WebDavActionImpl loaded = SaveAndLoad(saved);

            Assert.Equal("", loaded.UserName);
            Assert.Equal("", loaded.Password);
            // OverwriteFile is never set here, so the false default must be written and read back.
            Assert.False(loaded.OverwriteFile);
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal(saved.TargetUri, loaded.TargetUri);
        }

        [Fact]
        public void UnknownElementsArePassedOverAndAnUndecodablePasswordLoadsEmpty()
        {
            // The first child repeats the root name and carries the format version. Extra has no
            // reading rule, so ReadXmlBody skips it whole, and its inner Name must not reach the
            // settings. The Password text is not valid Base64, and the test expects the load to
            // leave it empty rather than throw.
            File.WriteAllText(_file,
                "<WebDavAction><WebDavAction>0.0.0.2</WebDavAction><Extra><Name>no</Name></Extra>" +
                "<Name>Scans</Name><UserName>clerk</UserName><Password>not base64!</Password>" +
                "<TargetUri>http://127.0.0.1:8089/scans/</TargetUri></WebDavAction>");

            // Nothing was saved through Save here, so a fresh instance supplies the TypeId.
            WebDavActionImpl loaded = (WebDavActionImpl)new ActionFactory().Create(new WebDavActionImpl().TypeId, _file);

            Assert.Equal("Scans", loaded.Name);
            Assert.Equal("clerk", loaded.UserName);
            Assert.Equal("", loaded.Password);
            Assert.Equal(new Uri("http://127.0.0.1:8089/scans/"), loaded.TargetUri);
        }

        [Fact]
        public void OnlyTheWebDavTypeIsSupported()
        {
            ActionFactory factory = new ActionFactory();
            Guid typeId = new WebDavActionImpl().TypeId;

            // The factory is expected to know exactly one type, and Create is expected to return
            // null for any other id rather than throw.
            Assert.Equal(new[] { typeId }, factory.GetSupportedTypeId());
            Assert.True(factory.IsSupportedType(typeId));
            Assert.False(factory.IsSupportedType(Guid.NewGuid()));
            Assert.Null(factory.Create(Guid.NewGuid(), _file));
        }
    }
}
