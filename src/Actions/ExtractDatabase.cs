/*
 * Unpacks the database archive and reads its install settings into the model. An .exe archive is
 * first scanned for an embedded XML ArchiveInfo header, and its entry whose Path is DB is copied
 * out as a .zip beside it. The zip is extracted into the temp folder, and the db folder there gets
 * everyone access. dbinfo.json then supplies the shortcut scope, the login and the install path,
 * unless Settings has a DefaultInstallPath. Progress spans 1–10 for the exe step and 10–80 for
 * extraction, then reaches 90 and 100.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using System.IO;
using System.Text;
using System.Text.Json;
using Welvolor.Dalnetix.AdminTool.DatabaseGenerator.Config;
using Welvolor.Dalnetix.AdminTool.DatabaseGenerator.Core.SelfExtact;
using System.Xml.Serialization;
using Dalnetix.WinClientInstaller.Services;
using Splat;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class ExtractDatabase : BaseAction
    {
        private readonly bool _deleteArchive;
        public ExtractDatabase(InstallationModel model, bool deleteArchive)
            : base(model, Texts.ExtractDatabaseAction, 3)
        {
            _deleteArchive = deleteArchive;
        }

        public override async Task<bool> Do()
        {
            Progress = 1;

            // unwrap DB backup from install DVD self-extracting archive 
            if (Path.GetExtension(Model.DbArchiveFilename) == ".exe")
            {
                // Maps 0–100 onto 1–10; for example, 50 gives 1 + 4 = 5.
                await ExtractFromInstallDvd(progress => Progress = 1 + (int)(0.09 * progress));
            }

            // Extraction progress maps 0–100 onto 10–80; for example, 50 gives 45.
            Progress = 10;
            // extract zip file to temp folder
            if (!await ExtractService.Extract(Model.DbArchiveFilename, Model.TempPath, progress => Progress = 10 + (int)(0.7 * progress)))
                return false;
            Progress = 80;

            // delete archive
            if (_deleteArchive)
                try { File.Delete(Model.DbArchiveFilename); } catch { }

            // Done after extraction, since the db folder is created by it.
            FileService.AddEveryoneAccess(Path.Combine(Model.TempPath, "db"));

            Progress = 90;

            // read DB info
            await using FileStream info = File.OpenRead(Path.Combine(Model.TempPath, "dbinfo.json"));
            DbInfo? dbInfo = await JsonSerializer.DeserializeAsync<DbInfo>(info);
            Model.CreateShortcutsForAll = dbInfo.CreateShortcutsForAll;
            Settings? settings = Splat.Locator.Current.GetService<Settings>();
            // A non-blank DefaultInstallPath wins over the dbinfo path; the dbinfo path has its
            // environment variables expanded.
            Model.AppPath = !string.IsNullOrWhiteSpace(settings?.DefaultInstallPath) ? settings.DefaultInstallPath : Environment.ExpandEnvironmentVariables(dbInfo.InstallPath);
            Model.Login = dbInfo.Login;

            Progress = 100;
            return true;
        }

        /// <summary>
        /// One serializer for the ArchiveInfo header, shared by all instances.
        /// </summary>
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(ArchiveInfo));

        /// <summary>
        /// Reading starts at a fixed offset and collects bytes until the UTF-8 closing tag has been
        /// seen. The buffer then holds the XML header, and the stream stands right after it, where
        /// the entry data begins.
        /// </summary>
        private async Task ExtractFromInstallDvd(Action<int> reportProgress)
        {
            byte[] closingTag = Encoding.UTF8.GetBytes("</ArchiveInfo>");
            using FileStream fs = new FileStream(Model.DbArchiveFilename, FileMode.Open, FileAccess.Read);
            // get archive size
            fs.Seek(919552, SeekOrigin.Begin);

            ArchiveInfo archiveInfo;
            using (var stream = new MemoryStream())
            {
                int matching = 0;
                while (fs.Position < fs.Length)
                {
                    byte b = (byte)fs.ReadByte();
                    if (b == closingTag[matching]) matching++;
                    else matching = 0;
                    stream.WriteByte(b);
                    if (matching >= closingTag.Length) break;
                }
                stream.Seek(0, SeekOrigin.Begin);
                archiveInfo = (ArchiveInfo)serializer.Deserialize(stream);
            }

            // Entries follow the header back to back in listed order, so non-DB entries are passed
            // over by seeking their Size forward.
            foreach (Welvolor.Dalnetix.AdminTool.DatabaseGenerator.Core.SelfExtact.FileInfo file in archiveInfo.Files)
            {
                if (file.Path != "DB")
                {
                    fs.Seek(file.Size, SeekOrigin.Current);
                    continue;
                }

                // For example, setup.exe becomes setup.zip in the same folder, which extraction
                // then reads.
                Model.DbArchiveFilename = Path.ChangeExtension(Model.DbArchiveFilename, ".zip");
                await HttpService.CopyWithProgress(fs, file.Size, Model.DbArchiveFilename, reportProgress);
            }
        }
    }
}
