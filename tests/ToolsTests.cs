/*
 * Exercises the file manager end to end: publishing a folder into a catalog, installing and
 * updating products, request files left pending, the command queue, the stop flag, XML listings
 * and their comparison, ZIP packing, and the requirement and library files. Each test builds its
 * inputs with the helpers Put, Publish, Product and Line, then drives Tools and checks the files
 * it leaves in the repository folders. The constructor points the catalog variable at the test's
 * own folder and snapshots libraries.dic. Dispose deletes the work and repository folders and
 * restores that file, or deletes it if there was none before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using talnoza.FilesManager;
using Xunit;

namespace talnoza.FilesManager.Tests
{
    /// <summary>
    /// Tools guarda estado estático y Libraries es un archivo de toda la máquina, así que todas las
    /// pruebas están en una sola clase (xunit no las corre en paralelo). Cada una usa un repositorio
    /// nuevo y un catálogo en una carpeta temporal, leído por TALNOZA_CATALOG_URL como file://.
    /// </summary>
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// A GUID in the "N" format has no dashes, so it is usable directly as a folder name under
        /// Tools.basePath.
        /// </summary>
        private readonly string repo = Guid.NewGuid().ToString("N");
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string published, catalog;
        private readonly string librariesFile = Path.Combine(Tools.basePath, "libraries.dic");
        /// <summary>
        /// Null when the machine had no libraries file before the test; Dispose uses this to tell
        /// restore from delete.
        /// </summary>
        private readonly byte[] savedLibraries;

        public ToolsTests()
        {
            published = Directory.CreateDirectory(Path.Combine(work, "published")).FullName;
            catalog = Directory.CreateDirectory(Path.Combine(work, "catalog")).FullName;
            Environment.SetEnvironmentVariable("TALNOZA_CATALOG_URL", new Uri(catalog + "/").AbsoluteUri);
            // Read in the constructor, before any test can install and rewrite the file.
            savedLibraries = File.Exists(librariesFile) ? File.ReadAllBytes(librariesFile) : null;
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
            if (Directory.Exists(Path.Combine(Tools.basePath, repo))) Directory.Delete(Path.Combine(Tools.basePath, repo), true);
            if (savedLibraries != null) File.WriteAllBytes(librariesFile, savedLibraries);
            else if (File.Exists(librariesFile)) File.Delete(librariesFile);
        }

        /// <summary>
        /// Returns the full path so callers can hash or zip the file they just wrote.
        /// </summary>
        private static string Put(string folder, string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Publica la carpeta: un ZIP por archivo y la lista del catálogo.</summary>
        private void Publish()
        {
            Tools.PackFiles(published, catalog);
            Tools.XMLFilesList(published, Path.Combine(catalog, repo + "_cat.xml"));
        }

        /// <summary>
        /// Writes a product file into the catalog, one line per entry in the same name:MD5 form
        /// that Line builds.
        /// </summary>
        private void Product(string productId, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(catalog, productId + ".txt"), lines);
        }

        /// <summary>
        /// Hashes the published copy at call time, so it must be called after the last Put of that
        /// file; the update test calls it again after changing b.txt.
        /// </summary>
        private string Line(string name)
        {
            return name + ":" + Tools.FileMD5(Path.Combine(published, name));
        }

        private string Installed(string name)
        {
            return File.ReadAllText(Path.Combine(Tools.getPathRoot(repo), name));
        }

        [Fact]
        public void InstallBringsTheProductAndItsDependency()
        {
            Put(published, "a.dll", "A");
            Put(published, "b.txt", "B");
            Publish();
            Product("prod", ">" + Line("a.dll"), "@other");
            Product("other", Line("b.txt"));
            // The product's "@other" line is replaced by the lines of the product other, placed
            // ahead of prod's own lines, and the '>' prefix is kept.
            Assert.Equal(new[] { Line("b.txt"), ">" + Line("a.dll") }, Tools.getDAP("prod"));

            Tools.Start_InstallOrUpdate(repo, "prod");

            Assert.Equal("A", Installed("a.dll"));
            Assert.Equal("B", Installed("b.txt"));
            Assert.True(File.Exists(Path.Combine(Tools.getPathInstalled(repo), "prod.app")));
            Assert.NotNull(Tools.LastUpdate(repo));
            Assert.Equal(Pending.Nothing, Tools.ThereAreAnyPending(repo));
            Libraries libs = new Libraries();
            libs.Load();
            // The '>' line is expected to put the installed a.dll into the machine-wide library
            // set.
            Assert.Contains(Path.Combine(Tools.getPathRoot(repo), "a.dll"), libs);

            // Looking up "PROD" finds the app installed as "prod", so the id match ignores case.
            Assert.Equal("prod", Tools.getInstalledAppInfoById("PROD", Tools.InstalledApps(repo)).Id);
            Tools.UnInstall(repo, "prod");
            // Once the only app is uninstalled, the expected result is null rather than an empty
            // list.
            Assert.Null(Tools.InstalledApps(repo));
        }

        [Fact]
        public void UpdateBringsOnlyTheChangedFile()
        {
            Put(published, "a.dll", "A");
            Put(published, "b.txt", "B");
            Publish();
            Product("prod", Line("a.dll"), Line("b.txt"));
            Tools.Start_InstallOrUpdate(repo, "prod");

            Put(published, "b.txt", "B2");
            Publish();
            // The product file is rewritten because Line now hashes the new b.txt content.
            Product("prod", Line("a.dll"), Line("b.txt"));
            List<string> seen = new List<string>();
            // Called without a product, so it updates what is installed; only b.txt changed its
            // hash, so only b.txt is downloaded and installed.
            Tools.Start_InstallOrUpdate(repo, delegateStatus: (action, name, current, max) => seen.Add(action + " " + name));

            Assert.Equal(new[] { "Descargando b.txt", "Instalando b.txt" }, seen);
            Assert.Equal("B2", Installed("b.txt"));
        }

        [Fact]
        public void PendingRequestIsCarriedOutByContinue()
        {
            // With no request on disk, downloading or ending an install must fail.
            Assert.Throws<Exception>(() => Tools.DownloadRequest(repo));
            Assert.Throws<Exception>(() => Tools.End_InstallOrUpdate(repo));

            Put(published, "a.dll", "A");
            Publish();
            // Puts a new master listing and a download request where Tools looks for them, as if a
            // download had been interrupted.
            Tools.XMLFilesList(published, Tools.getNewMasterFileName(repo));
            UpdateRequirement request = new UpdateRequirement();
            request.AddFile(Line("a.dll"));
            request.SaveAs(Tools.getRequestDownloadFileName(repo));
            // A new install is refused while that request is still pending.
            Assert.Throws<Exception>(() => Tools.Start_InstallOrUpdate(repo, "prod"));

            Tools.Continue(repo);

            Assert.Equal("A", Installed("a.dll"));
            Assert.Equal(Pending.Nothing, Tools.ThereAreAnyPending(repo));
        }

        [Fact]
        public void AvailableAppsReadsTheCatalogList()
        {
            Assert.Null(Tools.AvailableApps(repo));
            // The root element must carry the shared XML namespace or deserialization fails.
            File.WriteAllText(Path.Combine(catalog, repo + "_apps.xml"),
                "<applications xmlns=\"http://dev.talnoza.net/xsd/file-compare.xsd\"><application id=\"prod\" name=\"Producto\" /></applications>");

            t_application app = Tools.AvailableApps(repo).application.Single();

            Assert.Equal("prod", app.id);
            Assert.Equal("Producto", app.name);
        }

        [Fact]
        public void PopCommandGivesTheOldestFirst()
        {
            Tools.PushCommand(repo, "primero");
            // The pause keeps the two pushes apart in time, so the oldest-first order being
            // checked is unambiguous.
            Thread.Sleep(50);
            Tools.PushCommand(repo, "segundo");

            Assert.Equal("primero", Tools.PopCommand(repo));
            Assert.Equal("segundo", Tools.PopCommand(repo));
            Assert.Null(Tools.PopCommand(repo));

            // Pushing again under an id that was already popped still enqueues the new command.
            Tools.PushCommand(repo, "repetido", "id");
            Assert.Equal("repetido", Tools.PopCommand(repo));
            Tools.PushCommand(repo, "otra vez", "id");
            Assert.Equal("otra vez", Tools.PopCommand(repo));
            Assert.Null(Tools.PopCommand(repo));
        }

        [Fact]
        public void StopFlagIsSetAndDeleted()
        {
            Tools.StopWinShell(repo, "prueba");
            Assert.True(Tools.ShouldStopWinShell(repo));
            Tools.DeleteStopWinShellMark(repo);
            Assert.False(Tools.ShouldStopWinShell(repo));
        }

        [Fact]
        public void FilesListsLoadBack()
        {
            string a = Put(published, "a.dll", "AAA");
            string b = Put(published, "b.txt", "B");
            string list = Path.Combine(work, "list.xml");

            Tools.XMLFilesList(published, list);
            files loaded = files.LoadFromFile(list);

            Assert.Equal(2, loaded.file.Count);
            // "AAA" is three bytes because WriteAllText writes UTF-8 without a byte order mark;
            // the upper-case lookup also relies on getFileByName ignoring case.
            Assert.Equal(3UL, loaded.getFileByName("A.DLL").size);
            Assert.Equal(Tools.FileMD5(a), loaded.getFileByName("a.dll").md5);
            Assert.Equal(Tools.FileMD5(b), loaded.getFileByName("b.txt").md5);
            // FileNamesList overwrites the same file with one plain name per line; the lines are
            // sorted because the listing order is not fixed.
            Tools.FileNamesList(published, list);
            Assert.Equal(new[] { "a.dll", "b.txt" }, File.ReadAllLines(list).OrderBy(x => x));
        }

        [Fact]
        public void CompareGivesEachStatus()
        {
            string replica = Directory.CreateDirectory(Path.Combine(work, "replica")).FullName;
            Put(published, "igual.txt", "1");
            Put(replica, "igual.txt", "1");
            Put(published, "cambio.txt", "2");
            Put(replica, "cambio.txt", "viejo");
            Put(replica, "borrado.txt", "3");
            Put(published, "nuevo.txt", "4");
            string master = Path.Combine(work, "m.xml"), copy = Path.Combine(work, "r.xml"), result = Path.Combine(work, "c.xml");
            Tools.XMLFilesList(published, master);
            Tools.XMLFilesList(replica, copy);

            // Each file falls into one status: same content gives equal, changed content
            // different, replica only erased, master only new.
            Tools.Compare(master, copy, result);
            Dictionary<string, e_file> status = filescomparation.LoadFromFile(result).file.ToDictionary(f => f.name, f => f.status);

            Assert.Equal(e_file.equal, status["igual.txt"]);
            Assert.Equal(e_file.different, status["cambio.txt"]);
            Assert.Equal(e_file.erased, status["borrado.txt"]);
            Assert.Equal(e_file.@new, status["nuevo.txt"]);
        }

        [Fact]
        public void PackFilesNamesEachZipByItsMD5AndUnZipStaysInsideTheFolder()
        {
            string a = Put(published, "a.dll", "A");
            Tools.PackFiles(published, catalog);
            // The ZIP is named after the MD5 of the file it holds; with no destination given,
            // UnZIP returns the folder it extracted to.
            string folder = Tools.UnZIP(Path.Combine(catalog, Tools.FileMD5(a) + ".zip"));
            Assert.Equal("A", File.ReadAllText(Path.Combine(folder, "a.dll")));
            Directory.Delete(folder, true);

            string evil = Path.Combine(work, "evil.zip");
            // The entry name climbs one level out of the destination, which would put the file
            // directly in work.
            using (ZipArchive zip = ZipFile.Open(evil, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../fuera.txt").Open()))
                writer.Write("x");
            // Extraction must throw before writing anything outside the destination folder.
            Assert.Throws<InvalidOperationException>(() => Tools.UnZIP(evil, Path.Combine(work, "destino")));
            Assert.False(File.Exists(Path.Combine(work, "fuera.txt")));
        }

        [Fact]
        public void UpdateRequirementParsesSavesAndLoads()
        {
            UpdateRequirement requirement = new UpdateRequirement();
            // A '>' line is both required and registered, a '<' line is only unregistered, and a
            // bare line is only required.
            requirement.AddLines(new[] { ">a.dll:h1", "<b.dll", "c.txt" });
            Assert.Equal(new[] { "a.dll", "c.txt" }, requirement.requiredFiles.Select(f => f.Name));
            Assert.Equal(new[] { "a.dll" }, requirement.registerFiles);
            Assert.Equal(new[] { "b.dll" }, requirement.unregisterFiles);
            string file = Path.Combine(work, "request.dwn");
            // Saving fails while c.txt still has no MD5; once it gets h3 below, the save succeeds.
            Assert.Throws<Exception>(() => requirement.SaveAs(file));
            // a.dll is already required, so adding it again under another case is rejected.
            Assert.Throws<Exception>(() => requirement.AddFile("A.DLL", "h2"));

            requirement.AddFile("c.txt", "h3");
            requirement.SaveAs(file);
            UpdateRequirement loaded = UpdateRequirement.LoadFromFile(file);

            Assert.Equal(new[] { "a.dll:h1", "c.txt:h3" }, loaded.requiredFiles.Select(f => f.Name + ":" + f.MD5));
            Assert.Equal(new[] { "a.dll" }, loaded.registerFiles);
            Assert.Equal(new[] { "b.dll" }, loaded.unregisterFiles);
        }

        [Fact]
        public void LibrariesLoadWhatWasSaved()
        {
            // The collection initializer and SetEquals show Libraries is a set of paths; saving
            // writes the machine-wide file that Dispose restores.
            Libraries libs = new Libraries { "/x/a.dll", "/x/b.dll" };
            libs.Save();
            Libraries loaded = new Libraries();
            loaded.Load();
            Assert.True(loaded.SetEquals(libs));
        }

        [Fact]
        public void FileMissingFromTheCatalogAbortsTheInstall()
        {
            Put(published, "a.dll", "A");
            Publish();
            // falta.txt was never published, so its ZIP cannot be found in the catalog.
            Product("prod", Line("a.dll"), "falta.txt:00");

            Assert.Throws<Exception>(() => Tools.Start_InstallOrUpdate(repo, "prod"));

            // The failure is expected to leave exactly one .err file and no request pending.
            Assert.Single(Directory.GetFiles(Tools.getPathError(repo), "*.err"));
            Assert.Equal(Pending.Nothing, Tools.ThereAreAnyPending(repo));
        }

        [Fact]
        public void ZipWithWrongContentIsRefused()
        {
            string a = Put(published, "a.dll", "A");
            string md5 = Tools.FileMD5(a);
            // The MD5 is taken before the content changes, so the ZIP below is named after a hash
            // its content no longer matches.
            Put(published, "a.dll", "otro");
            string zip = Path.Combine(Tools.getPathInbox(repo), md5 + ".zip");
            Tools.ZIP(new[] { a }, zip);
            UpdateRequirement request = new UpdateRequirement();
            request.AddFile("a.dll", md5);
            // Saved as an apply request, so End_InstallOrUpdate goes straight to checking and
            // installing the inbox ZIP.
            request.SaveAs(Tools.getRequestApplyFileName(repo));

            Exception ex = Assert.Throws<Exception>(() => Tools.End_InstallOrUpdate(repo));

            Assert.Contains("firma no válida", ex.Message);
            // The refused ZIP is expected to be removed from the inbox.
            Assert.False(File.Exists(zip));
            Assert.Equal(Pending.Nothing, Tools.ThereAreAnyPending(repo));
        }

        [Fact]
        public void ZipWithoutTheFileIsRefusedAndLeavesNothingRunning()
        {
            string md5 = Tools.FileMD5(Put(published, "a.dll", "A"));
            string zip = Path.Combine(Tools.getPathInbox(repo), md5 + ".zip");
            // Same content as a.dll but under another name, so the ZIP lacks the required file.
            Tools.ZIP(new[] { Put(work, "otro.dll", "A") }, zip);
            UpdateRequirement request = new UpdateRequirement();
            request.AddFile("a.dll", md5);
            request.SaveAs(Tools.getRequestApplyFileName(repo));

            Assert.Throws<Exception>(() => Tools.End_InstallOrUpdate(repo));

            // After the failure Tools.Perform must be back at Nothing, so no action stays marked
            // as running.
            Assert.Equal(PerformeActions.Nothing, Tools.Perform);
            Assert.Equal(Pending.Nothing, Tools.ThereAreAnyPending(repo));
        }
    }
}
